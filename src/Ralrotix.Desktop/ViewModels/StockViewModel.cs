/*
 * Lists stock balances, shows the movement card for the selected balance and posts stock
 * adjustments. LoadAsync fills the product and warehouse lookups once, then reloads every balance
 * row and the summary line. Selecting a row points the adjustment form's product and warehouse at
 * that row and loads its card in the background. AdjustAsync validates the form, asks for
 * confirmation, posts the request with the current _key, and then clears the form and calls
 * LoadAsync again.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed class StockViewModel : PageViewModel
{
    public ObservableCollection<StockRow> Rows { get; } = [];
    public ObservableCollection<ItemCardRow> Card { get; } = [];
    public ObservableCollection<ProductOption> Products { get; } = [];
    public ObservableCollection<WarehouseView> Warehouses { get; } = [];
    /// <summary>
    /// Sent as the adjustment request key. It is replaced only after a successful post, so a failed
    /// attempt that is retried resends the same key.
    /// </summary>
    private string _key = $"adj:{Guid.NewGuid():N}";

    private StockRow? _selected; private ProductOption? _product; private WarehouseView? _warehouse;
    private bool _increase; private string _qty = ""; private string _unitCost = ""; private string _reason = "";
    private string _summary = "";

    public StockViewModel(INavigator navigator) : base(navigator)
    {
        AdjustCommand = new AsyncCommand(AdjustAsync, () => CanAdjust);
        RefreshCommand = new AsyncCommand(LoadAsync);
    }

    public override string Title => "أرصدة المخزون والتسويات";
    public bool CanAdjust => Session.Can("inventory.adjust");
    public AsyncCommand AdjustCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public string CardTitle => _selected is null ? "اختر صنفاً لعرض كرت الحركة" : "كرت الصنف: " + _selected.Code + " — " + _selected.Name;

    public StockRow? Selected
    {
        get => _selected;
        set
        {
            // Set returns false when the value is unchanged, so reselecting the same row neither
            // refreshes the title nor reloads the card.
            if (!Set(ref _selected, value)) return;
            OnPropertyChanged(nameof(CardTitle));
            if (value is null) return;
            // If the product is not among the loaded stock products, Product becomes null, while
            // Warehouse keeps its previous value.
            Product = Products.FirstOrDefault(p => p.Id == value.Data.ProductId);
            Warehouse = Warehouses.FirstOrDefault(w => w.Id == value.Data.WarehouseId) ?? Warehouse;
            // The card loads with busy set to false, so the view stays usable while the card is
            // fetched.
            RunAsync(LoadCardAsync, busy: false);
        }
    }
    public ProductOption? Product { get => _product; set => Set(ref _product, value); }
    public WarehouseView? Warehouse { get => _warehouse; set => Set(ref _warehouse, value); }
    public bool Increase { get => _increase; set { if (Set(ref _increase, value)) OnPropertyChanged(nameof(Decrease)); } }
    /// <summary>
    /// Mirrors Increase, so a radio pair can bind to both; setting Decrease to false sets Increase
    /// to true.
    /// </summary>
    public bool Decrease { get => !_increase; set => Increase = !value; }
    public string QuantityText { get => _qty; set => Set(ref _qty, value); }
    public string UnitCostText { get => _unitCost; set => Set(ref _unitCost, value); }
    public string Reason { get => _reason; set => Set(ref _reason, value); }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Lookups load only while Products is empty, so a refresh reloads balances but keeps the
        // existing product and warehouse lists.
        if (Products.Count == 0)
        {
            foreach (var p in (await AppHost.Run(s => s.ListProductsAsync())).Where(p => p.IsStock)) Products.Add(new ProductOption(p));
            foreach (var w in await AppHost.Run(s => s.ListWarehousesAsync())) Warehouses.Add(w);
            Warehouse = Warehouses.FirstOrDefault();
        }

        var bal = await AppHost.Run(s => s.ListBalancesAsync());
        Rows.Clear();
        foreach (var b in bal) Rows.Add(new StockRow(b));
        Summary = $"{bal.Count} رصيد · القيمة الإجمالية {Display.Money(bal.Sum(b => b.TotalValue))} · تحت حد الطلب: {bal.Count(b => b.IsLow)}";
    });

    private async Task LoadCardAsync()
    {
        if (_selected is not { } row) return;
        var productId = row.Data.ProductId; var warehouseId = row.Data.WarehouseId;
        var lines = await AppHost.Run(s =>
            s.GetItemCardAsync(productId, warehouseId, DateOnly.FromDateTime(DateTime.Today)));
        // If the selection changed during the await, the result belongs to an older row and is
        // dropped, so it cannot overwrite the newer card.
        if (!ReferenceEquals(_selected, row)) return;
        Card.Clear();
        // Card rows are shown in the reverse of the order the service returns them.
        foreach (var l in lines.Reverse()) Card.Add(new ItemCardRow(l));
    }

    private async Task AdjustAsync()
    {
        if (Product is null || Warehouse is null) { ErrorPresenter.Warn("اختر الصنف والمستودع."); return; }
        if (!Amount.TryParseAny(QuantityText, out var qty) || qty <= 0) { ErrorPresenter.Warn("أدخل كمية صحيحة."); return; }
        if (!ProductsViewModel.TryDec(UnitCostText, out var cost)) { ErrorPresenter.Warn("تكلفة الوحدة غير صالحة."); return; }
        if (string.IsNullOrWhiteSpace(Reason)) { ErrorPresenter.Warn("أدخل سبب التسوية."); return; }
        if (!ErrorPresenter.Confirm($"{(Increase ? "زيادة" : "نقص")} {Display.Qty(qty)} من «{Product.View.NameAr}»؟ سيُنشأ قيد محاسبي بالتكلفة."))
            return;

        var req = new StockAdjustmentRequest(Product.Id, Warehouse.Id, DateOnly.FromDateTime(DateTime.Today), qty, Increase, Reason.Trim(), _key,
            Increase ? cost : null);
        DocumentPostResult? result = null;
        // ok is false when RunAsync reports a failure; otherwise result was assigned inside the
        // lambda.
        var ok = await RunAsync(async () => result = await AppHost.Run(s => s.AdjustAsync(req)));
        if (!ok) return;
        // An empty document number means no journal entry was created.
        ErrorPresenter.Info(result!.Number.Length > 0
            ? $"تمت التسوية بقيمة {Display.Money(result.GrandTotal)} — القيد {result.Number}."
            : "تمت التسوية (بدون قيمة محاسبية).");
        _key = $"adj:{Guid.NewGuid():N}"; QuantityText = UnitCostText = Reason = "";
        await LoadAsync();
    }
}
