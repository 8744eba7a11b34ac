/*
 * View model for a production-and-waste page. LoadAsync fills four bound lists from the catalog,
 * menu and production services. ProduceAsync and WasteAsync each check typed text, build a request
 * dated today with a fresh idempotency key, and post it through AppHost.Run inside RunAsync. Both
 * operations use the one selected Warehouse. After a successful post, production clears its inputs
 * and reloads so the new batch appears; waste only clears its inputs. FsPreLineRow is a bindable
 * row of product, quantity text and notes.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed class FsProductionViewModel : PageViewModel
{
    /// <summary>
    /// Caption for the info dialogs shown after a successful post.
    /// </summary>
    private const string AppCaption = "دفتر الحسابات";

    public ObservableCollection<ProductView> Produced { get; } = new();
    public ObservableCollection<ProductView> StockItems { get; } = new();
    public ObservableCollection<WarehouseView> Warehouses { get; } = new();
    /// <summary>
    /// Reloaded by LoadAsync with batches from thirty days before today up to today.
    /// </summary>
    public ObservableCollection<ProductionView> Batches { get; } = new();

    private ProductView? _product;
    private ProductView? _wasteProduct;
    private WarehouseView? _warehouse;
    private DateTime? _expiry;
    /// <summary>
    /// Quantities stay as raw text and are parsed only when a command runs, so bad input is
    /// reported through Error.
    /// </summary>
    private string _qty = "", _notes = "", _wasteQty = "", _wasteReason = "";

    public FsProductionViewModel(INavigator navigator) : base(navigator)
    {
        // Produce's can-execute also checks the session permission "fs.production"; Waste's checks
        // only its product and warehouse.
        ProduceCommand = new AsyncCommand(ProduceAsync, () => Product is not null && Warehouse is not null && Session.Can("fs.production"));
        WasteCommand = new AsyncCommand(WasteAsync, () => WasteProduct is not null && Warehouse is not null);
        RefreshCommand = new AsyncCommand(LoadAsync, null);
    }

    public override string Title => "الإنتاج والهدر";

    public ProductView? Product { get => _product; set => Set(ref _product, value); }
    public WarehouseView? Warehouse { get => _warehouse; set => Set(ref _warehouse, value); }
    public string Quantity { get => _qty; set => Set(ref _qty, value); }
    public DateTime? Expiry { get => _expiry; set => Set(ref _expiry, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    public ProductView? WasteProduct { get => _wasteProduct; set => Set(ref _wasteProduct, value); }
    public string WasteQuantity { get => _wasteQty; set => Set(ref _wasteQty, value); }
    public string WasteReason { get => _wasteReason; set => Set(ref _wasteReason, value); }

    public AsyncCommand ProduceCommand { get; }
    public AsyncCommand WasteCommand { get; }
    public AsyncCommand RefreshCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var products = await AppHost.Run((CatalogService s) => s.ListProductsAsync(false));
        var menu = await AppHost.Run((FoodMenuService s) => s.GetMenuAsync(null, true));
        // Recipe-driven prep items are the ones that get produced.
        var withRecipe = menu.Items.Where(i => i.HasRecipe && i.PrepMode == Domain.FoodService.PrepMode.ReadyMade)
                                   .Select(i => i.ProductId).ToHashSet();
        Produced.Clear();
        // Only products referenced by a menu item that has a recipe and ReadyMade prep mode,
        // sorted by Arabic name with current-culture rules.
        foreach (var p in products.Where(p => withRecipe.Contains(p.Id)).OrderBy(p => p.NameAr, StringComparer.CurrentCulture)) Produced.Add(p);
        StockItems.Clear();
        foreach (var p in products.Where(p => p.IsStock).OrderBy(p => p.NameAr, StringComparer.CurrentCulture)) StockItems.Add(p);

        var ws = await AppHost.Run((CatalogService s) => s.ListWarehousesAsync());
        Warehouses.Clear();
        foreach (var w in ws) Warehouses.Add(w);
        // The field is assigned directly so an existing selection survives reloads, which bypasses
        // Set, hence the explicit notification; with no warehouses it stays null and both commands
        // stay unavailable.
        _warehouse ??= Warehouses.FirstOrDefault();
        OnPropertyChanged(nameof(Warehouse));

        var today = DateOnly.FromDateTime(DateTime.Today);
        var batches = await AppHost.Run((FoodProductionService s) => s.ListProductionAsync(today.AddDays(-30), today));
        Batches.Clear();
        foreach (var b in batches) Batches.Add(b);
    });

    private async Task ProduceAsync()
    {
        // Repeats the can-execute checks because the selection may change before the command runs.
        if (Product is null || Warehouse is null) return;
        // Up to four decimal places are accepted; "0", "-2" or non-numeric text set Error and
        // return before any request is built.
        if (!Amount.TryParseAny(Quantity, out var qty, maxScale: 4) || qty <= 0m)
        { Error = "كمية الإنتاج رقم أكبر من صفر."; return; }

        // The key is "prd-" plus a 32-hex-digit GUID, new on every invocation.
        var request = new ProductionRequest(Product.Id, Warehouse.Id, DateOnly.FromDateTime(DateTime.Today), qty,
            $"prd-{Guid.NewGuid():N}", Expiry is { } e ? DateOnly.FromDateTime(e) : null,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes);

        ProductionView? result = null;
        // RunAsync reports failure by returning false; the inputs are then left intact for another
        // attempt.
        if (!await RunAsync(async () => result = await AppHost.Run((FoodProductionService s) => s.ProduceAsync(request)))) return;

        // Inputs are cleared before LoadAsync so the refreshed Batches list includes the new
        // batch.
        Quantity = ""; Notes = ""; Expiry = null;
        await LoadAsync();
        // result is non-null here because RunAsync succeeded only after assigning it.
        ErrorPresenter.Info($"سُجّلت دفعة الإنتاج {result!.Number}: {Display.Qty(result.Quantity)} من «{result.Product}» بتكلفة {Display.Money(result.Cost)} ({Display.Money(result.UnitCost)} للوحدة).", AppCaption);
    }

    private async Task WasteAsync()
    {
        if (WasteProduct is null || Warehouse is null) return;
        // Waste additionally needs a non-blank reason.
        if (!Amount.TryParseAny(WasteQuantity, out var qty, maxScale: 4) || qty <= 0m || string.IsNullOrWhiteSpace(WasteReason))
        { Error = "الكمية رقم أكبر من صفر، والسبب مطلوب."; return; }

        var request = new WasteRequest(WasteProduct.Id, Warehouse.Id, DateOnly.FromDateTime(DateTime.Today), qty, WasteReason!,
            IdempotencyKey: $"w-{Guid.NewGuid():N}");
        Ralrotix.Application.Operations.DocumentPostResult? result = null;
        if (!await RunAsync(async () => result = await AppHost.Run((FoodProductionService s) => s.WasteAsync(request)))) return;

        // The product and warehouse selections stay set for the next entry.
        WasteQuantity = ""; WasteReason = "";
        ErrorPresenter.Info("سُجّل الهدر بقيمة " + Display.Money(result!.GrandTotal) + " ريال.", AppCaption);
    }
}

/// <summary>
/// Bindable editable line whose quantity text starts at "1".
/// </summary>
public sealed class FsPreLineRow : ObservableObject
{
    private ProductView? _product;
    private string _qty = "1", _notes = "";
    public ProductView? Product { get => _product; set => Set(ref _product, value); }
    public string Quantity { get => _qty; set => Set(ref _qty, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
}
