/*
 * Builds a stock transfer between two warehouses. Products are added by scanning or searching,
 * quantities are edited per row, and the document is posted through the stock documents service.
 * Balances are loaded once into a product/warehouse map, and each row's available figure is read
 * from it for the current source warehouse. One idempotency key is sent with each post and
 * replaced only after a successful post. After that the page clears and reloads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>سطر تحويل مستودع: الكمية قابلة للتحرير والمتاح في المستودع المصدر.</summary>
public sealed class TransferRow : ObservableObject
{
    string _qty = "1";

    public TransferRow(ProductView p, decimal available) { Product = p; Available = available; }
    public ProductView Product { get; }
    /// <summary>
    /// Settable because the view model rewrites it whenever the source warehouse changes; the row
    /// itself never recomputes it.
    /// </summary>
    public decimal Available { get; set; }
    public string Code => Product.Code;
    public string Name => Product.NameAr;
    public string Unit => Product.UnitName;
    public string AvailableText => Display.Qty(Available);
    public string QuantityText { get => _qty; set => Set(ref _qty, value); }
    public void RefreshAvailable() => OnPropertyChanged(nameof(AvailableText));
}

/// <summary>تحويل بضاعة بين مستودعات: مسح ثم الكميات ثم الترحيل (يخرج من المصدر ويدخل إلى الوجهة).</summary>
public sealed class StockTransferViewModel : PageViewModel
{
    WarehouseView? _from, _to;
    ProductSuggestion? _selectedSuggestion;
    bool _suggestionsOpen;
    DateTime? _date = DateTime.Today;
    string _scan = "", _notes = "";
    /// <summary>
    /// Sent with the transfer request as its key ("desktop:" plus 32 hex digits). It stays the same
    /// across failed attempts, so a retry carries the same key.
    /// </summary>
    string _key = $"desktop:{Guid.NewGuid():N}";
    List<ProductView> _products = [];
    /// <summary>
    /// Quantities keyed by product and warehouse, filled from one balance listing in LoadAsync; a
    /// pair missing from it counts as zero.
    /// </summary>
    Dictionary<(Guid Product, Guid Warehouse), decimal> _qty = [];

    public ObservableCollection<WarehouseView> Warehouses { get; } = new();
    public ObservableCollection<TransferRow> Rows { get; } = new();
    public ObservableCollection<ProductSuggestion> Suggestions { get; } = new();

    public StockTransferViewModel(INavigator navigator) : base(navigator)
    {
        RemoveCommand = new RelayCommand(p => { if (p is TransferRow r) Rows.Remove(r); });
        // The command only checks that there are rows and that both warehouses are chosen; the
        // check that they differ and the quantity validation happen inside PostAsync.
        PostCommand = new AsyncCommand(PostAsync, () => Rows.Count > 0 && From is not null && To is not null);
        ListCommand = new RelayCommand(() => Navigator.NavigateTo("transfers"));
        Rows.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasNoLines));
    }

    public override string Title => "تحويل بين المستودعات";
    public RelayCommand RemoveCommand { get; }
    public AsyncCommand PostCommand { get; }
    public RelayCommand ListCommand { get; }
    public bool HasNoLines => Rows.Count == 0;

    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
    public string Scan
    {
        get => _scan;
        set { if (Set(ref _scan, value)) UpdateSuggestions(); }
    }

    public ProductSuggestion? SelectedSuggestion { get => _selectedSuggestion; set => Set(ref _selectedSuggestion, value); }
    public bool IsSuggestionsOpen { get => _suggestionsOpen; set => Set(ref _suggestionsOpen, value); }
    public string PriceColumn => "متوسط التكلفة";

    public WarehouseView? From
    {
        get => _from;
        // Only the source affects availability, so changing it re-reads every row's available
        // quantity; changing the destination does not.
        set { if (Set(ref _from, value)) RefreshAvailable(); }
    }

    public WarehouseView? To { get => _to; set => Set(ref _to, value); }

    public override string? UnsavedChangesWarning => Rows.Count > 0 ? "التحويل لم يُرحَّل بعد." : null;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        Warehouses.Clear();
        foreach (var w in await AppHost.Run((CatalogService s) => s.ListWarehousesAsync()))
            Warehouses.Add(w);
        From = Warehouses.FirstOrDefault();
        // Defaults to the second warehouse so that source and destination differ; with a single
        // warehouse this is null and posting stays disabled.
        To = Warehouses.Skip(1).FirstOrDefault(); // أول مستودع مختلف افتراضياً
        _products = (await AppHost.Run((CatalogService s) => s.ListProductsAsync(false))).Where(p => p.IsStock).ToList();
        _qty = (await AppHost.Run((InventoryService s) => s.ListBalancesAsync(null))).ToDictionary(b => (b.ProductId, b.WarehouseId), b => b.Quantity);
        RefreshAvailable();
        if (Warehouses.Count < 2)
            ErrorPresenter.Info("يوجد مستودع واحد فقط. أضف مستودعاً آخر من «المخزون ← المستودعات» قبل التحويل.", "برنامج الحسابات");
    });

    /// <summary>
    /// Returns 0 when no source is selected or when the map has no balance for the pair.
    /// </summary>
    decimal AvailableOf(Guid productId) => From is null ? 0 : _qty.GetValueOrDefault((productId, From.Id));

    void RefreshAvailable()
    {
        foreach (var r in Rows)
        {
            r.Available = AvailableOf(r.Product.Id);
            r.RefreshAvailable();
        }
    }

    void UpdateSuggestions()
    {
        // Any quantity part of the scan text is ignored here, and only the product part is
        // searched, with at most 50 matches.
        var (_, query) = ProductSearch.SplitQuantity(Scan);
        Suggestions.Clear();
        if (ProductSearch.Normalize(query).Length > 0)
            foreach (var p in ProductSearch.Search(_products, query, 50))
                Suggestions.Add(new ProductSuggestion(new ProductOption(p), SalesPrice: false));
        SelectedSuggestion = Suggestions.FirstOrDefault();
        IsSuggestionsOpen = Suggestions.Count > 0;
    }

    public void MoveSuggestion(int delta)
    {
        if (Suggestions.Count == 0) return;
        // The first arrow key press after the list was closed only reopens it and does not move
        // the selection.
        if (!IsSuggestionsOpen) { IsSuggestionsOpen = true; return; }
        var index = SelectedSuggestion is null ? -1 : Suggestions.IndexOf(SelectedSuggestion);
        // Clamped to the list bounds. With five suggestions, delta +1 from index 4 stays at 4, and
        // with nothing selected (-1), delta -1 gives -2, which clamps to the first item.
        SelectedSuggestion = Suggestions[Math.Clamp(index + delta, 0, Suggestions.Count - 1)];
    }

    public void CloseSuggestions() => IsSuggestionsOpen = false;

    public void AddScanned()
    {
        var (qty, query) = ProductSearch.SplitQuantity(Scan);
        if (query.Length == 0) return;
        // Resolution order: an exact code match wins, then the highlighted suggestion if the list
        // is open, then the only suggestion if exactly one exists.
        var product = ProductSearch.ExactCode(_products, query)
            ?? (IsSuggestionsOpen ? SelectedSuggestion?.Option.View : null)
            ?? (Suggestions.Count == 1 ? Suggestions[0].Option.View : null);
        if (product is null)
        {
            // With several candidates and no clear choice, the list is reopened so the user can
            // pick one instead of getting an error.
            if (Suggestions.Count > 1) { IsSuggestionsOpen = true; return; }
            ErrorPresenter.Warn("لا يوجد صنف مخزني بالاسم أو الرمز «" + query + "».", "تنبيه");
            return;
        }
        Add(product, qty);
    }

    public void AddSuggestion(ProductSuggestion s) => Add(s.Option.View, ProductSearch.SplitQuantity(Scan).Quantity);

    void Add(ProductView p, decimal qty)
    {
        var existing = Rows.FirstOrDefault(r => r.Product.Id == p.Id);
        // Scanning a product already in the list adds to its quantity instead of adding a new row;
        // "2.5" plus 1 becomes "3.5", written with at most four decimals and invariant culture.
        if (existing is not null && Amount.TryParseAny(existing.QuantityText, out var c, 4))
            existing.QuantityText = (c + qty).ToString("0.####", CultureInfo.InvariantCulture);
        else
            Rows.Add(new TransferRow(p, AvailableOf(p.Id)) { QuantityText = qty.ToString("0.####", CultureInfo.InvariantCulture) });
        Scan = "";
        Suggestions.Clear();
        IsSuggestionsOpen = false;
    }

    async Task PostAsync()
    {
        // Checked again here even though the command requires both warehouses, because the same
        // warehouse may still be picked on both sides.
        if (From is null || To is null) { ErrorPresenter.Warn("اختر المستودعين.", "تنبيه"); return; }
        if (From.Id == To.Id) { ErrorPresenter.Warn("المستودع المحوَّل منه والمحوَّل إليه يجب أن يختلفا.", "تنبيه"); return; }
        var lines = new List<StockLineRequest>();
        foreach (var r in Rows)
        {
            // Every row is validated before anything is sent; the first invalid or non-positive
            // quantity stops the whole post.
            if (!Amount.TryParseAny(r.QuantityText, out var q, 4) || q <= 0)
            { ErrorPresenter.Warn("«" + r.Name + "»: الكمية غير صالحة.", "تنبيه"); return; }
            lines.Add(new StockLineRequest(r.Product.Id, q));
        }
        if (!ErrorPresenter.Confirm($"تحويل {lines.Count} صنف من «{From.NameAr}» إلى «{To.NameAr}»؟", "تأكيد")) return;
        var request = new StockTransferRequest(Display.ToDateOnly(Date), From.Id, To.Id, lines, _key,
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());
        DocumentPostResult? result = null;
        // On failure the method returns with rows, notes and key unchanged, so the user can
        // correct the problem and retry with the same key.
        if (!await RunAsync(async () => result = await AppHost.Run((StockDocumentsService s) => s.TransferAsync(request)))) return;
        // AlreadyExisted means the service recognised the key as a transfer that was already
        // posted, so only its number is reported.
        ErrorPresenter.Info(result!.AlreadyExisted
            ? "هذا التحويل رُحّل مسبقاً برقم " + result.Number + "."
            : $"تم ترحيل التحويل رقم {result.Number}\nقيمة البضاعة المحوّلة: {Display.Money(result.GrandTotal)} ريال", "برنامج الحسابات");
        // A new key is made only after success, so the next transfer is not mistaken for this one.
        _key = $"desktop:{Guid.NewGuid():N}";
        Rows.Clear();
        Notes = "";
        // Reloading resets both warehouses to their defaults and refreshes the balance map, so
        // availability reflects the transfer just posted.
        await LoadAsync();
    }
}
