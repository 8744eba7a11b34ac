/*
 * Runs the goods-receipt screen for a supplier delivery. LoadAsync fills the supplier, warehouse
 * and stock-product lists and the set of expiry-tracking products. The user then edits ReceiveRow
 * lines, whose changes keep the running total current. PostAsync checks the header and each filled
 * row, builds one GroceryPurchaseRequest carrying the current retry key and sends it to
 * GroceryService. After a result comes back it reports it, offers printing, and only then clears
 * the form and issues a new key, so a failed attempt can be resent under the same key.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Grocery;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.ViewModels;

public sealed class GroceryReceiveViewModel : PageViewModel
{
    private PartyView? _supplier;
    private WarehouseView? _warehouse;
    private string _supplierInvoice = "";
    private DateTime? _date = DateTime.Today;
    private Choice<SettlementType>? _settlement;
    private string _notes = "";
    // الأصناف التي تتتبع الصلاحية — يُحدَّث عند التحميل.
    private HashSet<Guid> _tracked = [];

    /// <summary>
    /// Stays the same across failed or rejected attempts, so a resend after an error carries the
    /// same key.
    /// </summary>
    private string _key = NewKey();   // unique per attempt — fresh after a post lands

    public ObservableCollection<PartyView> Suppliers { get; } = [];
    public ObservableCollection<WarehouseView> Warehouses { get; } = [];
    public ObservableCollection<ProductOption> Products { get; } = [];
    public ObservableCollection<ReceiveRow> Rows { get; } = [];
    public ObservableCollection<Choice<SettlementType>> Settlements { get; } = [];

    public GroceryReceiveViewModel(INavigator navigator) : base(navigator)
    {
        AddRowCommand = new RelayCommand(AddRow);
        RemoveRowCommand = new RelayCommand(p =>
        {
            if (p is ReceiveRow r) Rows.Remove(r);
            OnPropertyChanged(nameof(TotalText));
        });
        // A row without a product still counts towards Rows.Count, so PostAsync rechecks for real
        // lines.
        PostCommand = new AsyncCommand(PostAsync, () => Session.Can("purchases.post") && Rows.Count > 0);

        // الافتراضي: آجل على الحساب.
        Settlements.Add(new Choice<SettlementType>(SettlementType.Credit, "آجل على حساب المورد"));
        Settlements.Add(new Choice<SettlementType>(SettlementType.Cash, "نقداً"));
        Settlements.Add(new Choice<SettlementType>(SettlementType.Bank, "تحويل بنكي"));
        // The default selection is the first entry, Credit.
        _settlement = Settlements[0];
    }

    /// <summary>
    /// The N format gives 32 hex digits with no hyphens after the prefix.
    /// </summary>
    private static string NewKey() => $"grocery-receive:{Guid.NewGuid():N}";
    public override string Title => "استلام بضاعة من المورد";
    public PartyView? Supplier { get => _supplier; set => Set(ref _supplier, value); }
    public WarehouseView? Warehouse { get => _warehouse; set => Set(ref _warehouse, value); }
    public string SupplierInvoice { get => _supplierInvoice; set => Set(ref _supplierInvoice, value); }
    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    public Choice<SettlementType>? Settlement { get => _settlement; set => Set(ref _settlement, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
    /// <summary>
    /// A blank quantity or cost counts as 0. For example, rows 3 × 2.5 and 2 × (empty) give 7.5.
    /// </summary>
    public string TotalText => "الإجمالي قبل الضريبة: " + Display.Money(Rows.Sum(r => (r.Quantity ?? 0) * (r.Cost ?? 0))) + " ريال";

    public RelayCommand AddRowCommand { get; }
    public RelayCommand RemoveRowCommand { get; }
    public AsyncCommand PostCommand { get; }

    /// <summary>
    /// Only rows with a chosen product count, so a blank starter row raises no warning.
    /// </summary>
    public override string? UnsavedChangesWarning =>
        Rows.Any(r => r.Product is not null) ? "توجد أسطر استلام لم تُرحّل." : null;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        Suppliers.Clear();
        foreach (var s in await AppHost.Run((PartyService x) => x.ListAsync(PartyKind.Supplier)))
            Suppliers.Add(s);

        Warehouses.Clear();
        foreach (var w in await AppHost.Run((CatalogService x) => x.ListWarehousesAsync()))
            Warehouses.Add(w);
        // Keeps a warehouse the user already chose and defaults to the first one only when none is
        // set.
        Warehouse ??= Warehouses.FirstOrDefault();

        Products.Clear();
        foreach (var p in (await AppHost.Run((CatalogService x) => x.ListProductsAsync()))
                         .Where(p => p.IsStock))
            Products.Add(new ProductOption(p));

        // الأصناف المتتبِّعة للصلاحية تحدّد حقل التاريخ في الصفوف.
        var items = await AppHost.Run((GroceryService x) => x.ListItemSettingsAsync());
        _tracked = items.Where(x => x.TracksExpiry).Select(x => x.ProductId).ToHashSet();
        // A blank row is added only when none exist, so reloading keeps the lines already entered.
        if (Rows.Count == 0) AddRow();
    }, busy: false);

    private void AddRow()
    {
        var row = new ReceiveRow { TracksExpiry = id => _tracked.Contains(id) };
        // Any edit to the row raises TotalText again.
        row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(TotalText));
        Rows.Add(row);
    }

    private async Task PostAsync()
    {
        if (Supplier is null) { ErrorPresenter.Warn("اختر المورد.", "تنبيه"); return; }
        if (Warehouse is null) { ErrorPresenter.Warn("اختر المستودع.", "تنبيه"); return; }
        if (string.IsNullOrWhiteSpace(SupplierInvoice))
        { ErrorPresenter.Warn("اكتب رقم فاتورة المورد.", "تنبيه"); return; }

        var lines = new List<GroceryPurchaseLine>();
        foreach (var (r, i) in Rows.Where(r => r.Product is not null).Select((r, i) => (r, i + 1)))
        {
            // The first invalid line stops the whole post, so no lines are sent.
            if (r.Quantity is not decimal qty) { ErrorPresenter.Warn($"السطر {i}: الكمية غير صالحة.", "تنبيه"); return; }
            if (r.Cost is not decimal cost) { ErrorPresenter.Warn($"السطر {i}: التكلفة غير صالحة.", "تنبيه"); return; }
            if (r.NeedsExpiry && r.Expiry is null)
            { ErrorPresenter.Warn($"السطر {i}: الصنف يتتبع الصلاحية؛ أدخل تاريخ الانتهاء.", "تنبيه"); return; }

            // Discount is fixed at zero. The date part of the expiry becomes a DateOnly, and a
            // blank batch number becomes null, otherwise it is trimmed.
            lines.Add(new GroceryPurchaseLine(
                r.Product!.Id, qty, cost,
                r.Unit?.PackagingId,
                Discount: 0m,
                r.Expiry is DateTime d ? DateOnly.FromDateTime(d) : null,
                string.IsNullOrWhiteSpace(r.BatchNo) ? null : r.BatchNo.Trim()));
        }
        if (lines.Count == 0) { ErrorPresenter.Warn("أضف صنفاً واحداً على الأقل.", "تنبيه"); return; }

        var request = new GroceryPurchaseRequest(
            Display.ToDateOnly(Date), Supplier.Id, SupplierInvoice.Trim(),
            Settlement?.Value ?? SettlementType.Credit, Warehouse.Id, lines, _key,
            null, string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

        DocumentPostResult? result = null;
        var ok = await RunAsync(async () =>
        {
            result = await AppHost.Run((GroceryService s) => s.ReceivePurchaseAsync(request));
        }, busy: false);
        // On failure the rows and _key stay as they were, so the next attempt resends the same
        // key.
        if (!ok || result is null) return;

        // AlreadyExisted means an earlier post used this key, and the existing number is shown.
        ErrorPresenter.Info(result.AlreadyExisted
            ? $"هذا الاستلام رُحّل مسبقاً بالفاتورة {result.Number}."
            : $"رُحّلت فاتورة المشتريات {result.Number}\n" +
              $"الإجمالي شامل الضريبة: {Display.Money(result.GrandTotal)} ريال\n" +
              "حُدّث المخزون وحساب المورد.", "ellalin المحاسبي");

        if (ErrorPresenter.Confirm("طباعة فاتورة المشتريات؟", "تأكيد"))
            InvoicePrinter.Preview(InvoiceMode.Purchase, result.Id);

        // بعد الترحيل الناجح فقط: تصفير الصفوف ومفتاح إعادة المحاولة.
        Rows.Clear();
        // The chained assignment clears both fields through their setters.
        SupplierInvoice = Notes = "";
        _key = NewKey();
        AddRow();
        OnPropertyChanged(nameof(TotalText));
    }
}
