/*
 * Drives one editor page that serves sales and purchase invoices and also quotation, sales-order
 * and purchase-order drafts, with `_mode` deciding labels, services and validation. `LoadAsync`
 * first fills the product, party and warehouse lists. It then opens an existing document,
 * pre-fills the page from a source quotation or order, or leaves the page empty. Every change to a
 * line row or to the document discount runs `Recalculate`, which passes the valid rows to
 * `InvoiceTaxCalculator` and writes the totals back. The scan field feeds suggestions and
 * `AddProduct`. `PostAsync` validates the lines and then saves a draft, corrects a posted invoice,
 * or creates and posts a new one, sending the per-document key `_key` each time.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// الفواتير، عروض الأسعار وأوامر البيع/الشراء: إدخال بالباركود (<c>الكمية*باركود</c> بـEnter)، تعدد الأسطر،
/// الحساب بمحرّك الضريبة، وتنبيه البيع بأقل من السعر المحدد أو التكلفة قبل الترحيل.
/// تصحيح الفاتورة المرحّلة: إلغاء + بديلة مع السبب.
/// </summary>
public sealed class InvoiceEditorViewModel : PageViewModel
{
    /// <summary>
    /// Fixed for the editor's lifetime; it selects which service is called, which settlement order
    /// is offered and every mode-dependent label.
    /// </summary>
    private readonly InvoiceMode _mode;
    /// <summary>
    /// Id of the document being viewed or edited, or null for a new one. `LoadAsync` branches on
    /// it, `PostAsync` sends posted invoices to `EditAsync` when it is set, and printing works only
    /// while it has a value.
    /// </summary>
    private Guid? _editId;
    /// <summary>
    /// Stays null for a new document, which makes `Title` show the "new" wording; it is filled from
    /// the loaded document's number.
    /// </summary>
    private string? _editNumber;
    /// <summary>
    /// Set after a successful save so `UnsavedChangesWarning` stops asking; `Reset` clears it for
    /// the next document.
    /// </summary>
    private bool _posted;
    /// <summary>
    /// Re-entry guard, because `Recalculate` writes many row fields that raise change notifications
    /// while it runs.
    /// </summary>
    private bool _recalculating;
    private KindOption _kind;
    private SettlementOption _settlement;
    private PartyOption? _party;
    private WarehouseView? _warehouse;
    private InvoiceLineRow? _selectedLine;
    private string? _calcError;
    private ProductSuggestion? _selectedSuggestion;
    private bool _suggestionsOpen;
    /// <summary>
    /// Raised by `AddProduct` while it empties `Scan`, so the setter does not rebuild suggestions
    /// for the cleared text.
    /// </summary>
    private bool _suppressSuggest;
    /// <summary>
    /// Set by the constructor from the quotation or order id to convert, and cleared again if that
    /// source turns out to be closed. `_sourceNumber` is filled only after an open source has
    /// loaded, and `Title` reads it.
    /// </summary>
    private InvoiceMode? _sourceKind;
    private Guid? _sourceId;
    private string? _sourceNumber;

    /// <summary>
    /// Both `Sales` and `Purchase` fall to the default branch, so plain invoices share one label.
    /// </summary>
    public static string DraftLabel(InvoiceMode mode) => mode switch
    {
        InvoiceMode.Quotation => "عرض السعر",
        InvoiceMode.SalesOrder => "أمر البيع",
        InvoiceMode.PurchaseOrder => "أمر الشراء",
        _ => "الفاتورة",
    };

    /// <summary>نص العنوان حسب الحالة (جديد/تعديل/تصحيح/للعرض).</summary>
    public override string Title => _editNumber is null
            ? _mode switch
            {
                InvoiceMode.Sales => _sourceNumber is not null
                    ? "فاتورة من " + DraftLabel(_sourceKind!.Value) + " " + _sourceNumber
                    : "فاتورة مبيعات جديدة",
                InvoiceMode.Quotation => "عرض سعر جديد",
                InvoiceMode.SalesOrder => "أمر بيع جديد",
                InvoiceMode.PurchaseOrder => "أمر شراء جديد",
                _ => _sourceNumber is not null
                    ? "فاتورة مشتريات من أمر الشراء " + _sourceNumber
                    : "فاتورة مشتريات جديدة",
            }
            : IsReadOnly
            ? (IsDraft ? DraftLabel(_mode) + " " + _editNumber : "فاتورة " + _editNumber)
            : (IsDraft ? "تعديل " + DraftLabel(_mode) + " " + _editNumber : "تصحيح الفاتورة " + _editNumber);

    /// <summary>
    /// Quotations and sales orders count as sales too, so they list customers, show sale prices,
    /// use the cash-first settlement list and get below-price warnings.
    /// </summary>
    public bool IsSales => _mode is InvoiceMode.Sales or InvoiceMode.Quotation or InvoiceMode.SalesOrder;
    public bool IsQuotation => _mode == InvoiceMode.Quotation;
    public bool IsOrder => _mode is InvoiceMode.SalesOrder or InvoiceMode.PurchaseOrder;
    /// <summary>
    /// Drafts are saved through `SaveDraftAsync` without posting and skip the warehouse and
    /// supplier-invoice checks.
    /// </summary>
    public bool IsDraft => IsQuotation || IsOrder;
    public bool IsInvoice => !IsDraft;
    public bool IsSalesInvoice => _mode == InvoiceMode.Sales;
    public bool IsPurchase => _mode == InvoiceMode.Purchase;

    /// <summary>
    /// One field serves both the quotation validity date and the order delivery date. It starts
    /// from `DefaultDueDate` and `Reset` restores it, so it is null for invoices.
    /// </summary>
    private DateTime? _validUntil;
    /// <summary>عرض السعر: «صالح حتى» — أوامر البيع: «تاريخ التسليم».</summary>
    public DateTime? ValidUntil { get => _validUntil; set => Set(ref _validUntil, value); }
    public string ValidUntilLabel => IsQuotation ? "صالح حتى" : "تاريخ التسليم";

    /// <summary>المدة الافتراضية: خمسة عشر يوماً للعرض وأسبوع للأوامر.</summary>
    private DateTime? DefaultDueDate => _mode switch
    {
        InvoiceMode.Quotation => DateTime.Today.AddDays(15),
        InvoiceMode.SalesOrder or InvoiceMode.PurchaseOrder => DateTime.Today.AddDays(7),
        _ => null,
    };

    /// <summary>تعديل مستند موجود قابل للتعديل.</summary>
    public bool IsEditing => _editId is not null && !IsReadOnly;

    private bool _isReadOnly;
    /// <summary>
    /// Switching to read-only disables every edit command through their `CanExecute` checks and
    /// through `AddScannedAsync` and `AddSuggestion`.
    /// </summary>
    public bool IsReadOnly
    {
        get => _isReadOnly;
        // `Refresh` runs only when the value really changes, so the title, the post button text
        // and command states are re-queried once.
        private set { if (Set(ref _isReadOnly, value)) Refresh(); }
    }

    public bool CanEdit => !IsReadOnly;

    private string? _banner;
    public string? Banner { get => _banner; private set => Set(ref _banner, value); }

    /// <summary>
    /// Purchases require a supplier (checked in `PostAsync`); sales can go without a customer and
    /// fall back to the walk-in name.
    /// </summary>
    public string PartyLabel => IsSales ? "العميل (اختياري للمبيعات النقدية)" : "المورد *";
    public string PriceHeader => IsSales ? "سعر البيع" : "تكلفة الوحدة";

    /// <summary>
    /// Five outcomes. Example: editing a posted sales invoice shows the correction text that
    /// mentions a credit note plus a replacement, while a new purchase invoice shows the purchase
    /// post text.
    /// </summary>
    public string PostText => IsDraft
            ? (IsEditing ? "حفظ تعديل " + DraftLabel(_mode) : "حفظ " + DraftLabel(_mode))
            : IsEditing ? IsSales ? "حفظ التصحيح (إشعار دائن + فاتورة بديلة)" : "حفظ التصحيح وإعادة الترحيل"
            : IsSales ? "حفظ وترحيل الفاتورة"
            : "حفظ وترحيل فاتورة المشتريات";

    /// <summary>
    /// Both lists are built once in the constructor, and their first entry is the default choice.
    /// </summary>
    public IReadOnlyList<KindOption> Kinds { get; }
    public IReadOnlyList<SettlementOption> Settlements { get; }
    /// <summary>
    /// For purchase modes this holds only stock products (see `LoadAsync`). Any product missing
    /// from it is treated as unknown by `ProductOf`, suggestions and scanning.
    /// </summary>
    public ObservableCollection<ProductOption> Products { get; } = [];
    public ObservableCollection<PartyOption> Parties { get; } = [];
    public ObservableCollection<WarehouseView> Warehouses { get; } = [];
    /// <summary>
    /// `CollectionChanged` is wired to `LinesChanged` in the constructor, which keeps row numbers,
    /// row subscriptions and totals in step.
    /// </summary>
    public ObservableCollection<InvoiceLineRow> Lines { get; } = [];
    public RelayCommand AddLineCommand { get; }
    public RelayCommand RemoveLineCommand { get; }
    public RelayCommand MoveUpCommand { get; }
    public RelayCommand MoveDownCommand { get; }
    /// <summary>
    /// Enabled only while editable and while at least one row has a product chosen; empty rows are
    /// ignored when posting.
    /// </summary>
    public AsyncCommand PostCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand ListCommand { get; }

    public KindOption Kind { get => _kind; set => Set(ref _kind, value!); }
    public SettlementOption Settlement { get => _settlement; set => Set(ref _settlement, value!); }
    public PartyOption? Party { get => _party; set => Set(ref _party, value); }
    public WarehouseView? Warehouse { get => _warehouse; set => Set(ref _warehouse, value); }
    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    public InvoiceLineRow? SelectedLine { get => _selectedLine; set => Set(ref _selectedLine, value); }

    /// <summary>
    /// Key sent with every save or post request for this document. It stays the same across
    /// repeated clicks, so a repeat comes back as `AlreadyExisted` and is reported as saved before.
    /// `Reset` replaces it for the next document.
    /// </summary>
    private string _key;
    private DateTime? _date = DateTime.Today;
    private string _supplierInvoiceNo = "";
    private string _walkInName = "";
    private string _documentDiscount = "";
    private string _notes = "";
    private string _scan = "";
    /// <summary>
    /// Totals are kept as display strings; "0.00" means there was nothing valid to compute.
    /// </summary>
    private string _totalGross = "0.00", _totalDiscount = "0.00", _totalNet = "0.00", _totalTax = "0.00", _grandTotal = "0.00";

    public string SupplierInvoiceNo { get => _supplierInvoiceNo; set => Set(ref _supplierInvoiceNo, value); }
    public string WalkInName { get => _walkInName; set => Set(ref _walkInName, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    /// <summary>حقل الباركود/الصنف الموحّد: <c>الكمية*الباركود</c> بـEnter = إضافة مباشرة كما هي؛ نص عادي = تظهر الاقتراحات.</summary>
    public string Scan
    {
        get => _scan;
        // Only a real change rebuilds the suggestion list.
        set { if (Set(ref _scan, value)) UpdateSuggestions(); }
    }

    /// <summary>الاقتراحات المطابقة لما تكتبه في حقل الإضافة (باسم أو برمز أو بباركود، جزء من كلمة).</summary>
    public ObservableCollection<ProductSuggestion> Suggestions { get; } = [];

    public ProductSuggestion? SelectedSuggestion { get => _selectedSuggestion; set => Set(ref _selectedSuggestion, value); }

    public bool IsSuggestionsOpen { get => _suggestionsOpen; set => Set(ref _suggestionsOpen, value); }

    /// <summary>لا يوجد سطر واحد في الفاتورة.</summary>
    public bool HasNoLines => Lines.Count == 0;

    public string PriceColumn => IsSales ? "سعر البيع" : "متوسط التكلفة";

    /// <summary>خصم على إجمالي الفاتورة.</summary>
    public string DocumentDiscount { get => _documentDiscount; set { if (Set(ref _documentDiscount, value)) Recalculate(); } }

    /// <summary>
    /// Written only by `Recalculate`.
    /// </summary>
    public string TotalGross { get => _totalGross; private set => Set(ref _totalGross, value); }
    public string TotalDiscount { get => _totalDiscount; private set => Set(ref _totalDiscount, value); }
    public string TotalNet { get => _totalNet; private set => Set(ref _totalNet, value); }
    public string TotalTax { get => _totalTax; private set => Set(ref _totalTax, value); }
    public string GrandTotal { get => _grandTotal; private set => Set(ref _grandTotal, value); }
    /// <summary>
    /// Holds the calculator's error message; `PostAsync` refuses to continue while it is set.
    /// </summary>
    public string? CalcError { get => _calcError; private set => Set(ref _calcError, value); }

    /// <summary>تأكيد قبل الإغلاق عند وجود أسطر لم تُرحَّل بعد.</summary>
    public override string? UnsavedChangesWarning => !IsReadOnly && !_posted && Lines.Any()
        ? IsDraft ? DraftLabel(_mode) + " لم يُحفظ." : IsEditing ? "لم يُحفظ تعديل الفاتورة." : "الفاتورة لم تُرحَّل بعد."
        : null;

    /// <summary>
    /// The optional ids choose the starting state: `editId` opens an existing document, and
    /// `fromQuotationId` or `fromOrderId` converts a source into a new invoice.
    /// </summary>
    public InvoiceEditorViewModel(INavigator navigator, InvoiceMode mode, Guid? editId = null,
        Guid? fromQuotationId = null, Guid? fromOrderId = null) : base(navigator)
    {
        _key = $"desktop:{Guid.NewGuid():N}";
        _mode = mode;
        _editId = editId;
        _validUntil = DefaultDueDate;
        // A quotation id takes precedence over an order id. The order's kind follows the mode: a
        // purchase invoice converts a purchase order, and any other mode converts a sales order.
        if (fromQuotationId is { } q) { _sourceKind = InvoiceMode.Quotation; _sourceId = q; }
        else if (fromOrderId is { } o) { _sourceKind = mode == InvoiceMode.Purchase ? InvoiceMode.PurchaseOrder : InvoiceMode.SalesOrder; _sourceId = o; }
        // The simplified kind comes first and is the default until a loaded sales invoice
        // overrides it.
        Kinds = [new KindOption(SalesInvoiceKind.Simplified, "مبسطة (لمستهلك)"), new KindOption(SalesInvoiceKind.Standard, "ضريبية (لمنشأة)")];
        _kind = Kinds[0];
        // Sales-side modes list cash first, so cash is the default; purchases list credit first,
        // so credit is the default.
        Settlements = mode is InvoiceMode.Sales or InvoiceMode.Quotation or InvoiceMode.SalesOrder
            ? [new SettlementOption(SettlementType.Cash, "نقدي"), new SettlementOption(SettlementType.Card, "شبكة (مدى / بطاقة)"),
                new SettlementOption(SettlementType.Bank, "تحويل بنكي"), new SettlementOption(SettlementType.Credit, "آجل")]
            : [new SettlementOption(SettlementType.Credit, "آجل"), new SettlementOption(SettlementType.Cash, "نقدي"),
                new SettlementOption(SettlementType.Bank, "تحويل بنكي"), new SettlementOption(SettlementType.Card, "شبكة (بطاقة)")];
        _settlement = Settlements[0];
        // Hooked before any row exists, so every row added later gets its `LineChanged`
        // subscription through `LinesChanged`.
        Lines.CollectionChanged += LinesChanged;
        AddLineCommand = new RelayCommand(() => Lines.Add(new InvoiceLineRow()), () => !IsReadOnly);
        RemoveLineCommand = new RelayCommand(p => { if (p is InvoiceLineRow r) Lines.Remove(r); }, _ => !IsReadOnly);
        // Moving up needs the row to be in the list and not already first (index > 0).
        MoveUpCommand = new RelayCommand(p => Move(p as InvoiceLineRow, -1), p => !IsReadOnly && p is InvoiceLineRow r && Lines.IndexOf(r) > 0);
        // Moving down needs a found row (index ≥ 0) that is not the last; for example, with 3 rows
        // only indexes 0 and 1 qualify.
        MoveDownCommand = new RelayCommand(p => Move(p as InvoiceLineRow, 1), p => !IsReadOnly && p is InvoiceLineRow r && Lines.IndexOf(r) is var i && i >= 0 && i < Lines.Count - 1);
        PostCommand = new AsyncCommand(PostAsync, () => !IsReadOnly && Lines.Any(l => l.ProductId is not null));
        // Does nothing for a new unsaved document; after posting, printing is offered from the
        // result message instead.
        PrintCommand = new RelayCommand(() => { if (_editId is { } id) InvoicePrinter.Preview(_mode, id); });
        // Opens a fresh editor in the same mode, allowed by the create permission for the sales or
        // purchase side.
        NewCommand = new RelayCommand(() => Navigator.Navigate(new InvoiceEditorViewModel(Navigator, _mode)),
            () => Session.Can(IsSales ? "sales.create" : "purchases.create"));
        ListCommand = new RelayCommand(() => Navigator.NavigateTo(
            _mode switch
            {
                InvoiceMode.Quotation => "quotations", InvoiceMode.SalesOrder => "sales-orders",
                InvoiceMode.PurchaseOrder => "purchase-orders", InvoiceMode.Sales => "sales", _ => "purchases",
            }));
    }

    /// <summary>
    /// Order matters here: products and parties must be loaded before an existing or source
    /// document is read, so `ProductOf` finds line products and `PartyFor` finds the party.
    /// </summary>
    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            var products = await AppHost.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync());
            Products.Clear();
            // Purchase modes keep only stock products; sales modes keep services as well.
            foreach (var p in products.Where(p => IsSales || p.IsStock)) Products.Add(new ProductOption(p));

            var kind = IsSales ? PartyKind.Customer : PartyKind.Supplier;
            var parties = await AppHost.Run<PartyService, IReadOnlyList<PartyView>>(s => s.ListAsync(kind));
            Parties.Clear();
            // Each party is shown as its code and Arabic name joined by a dash.
            foreach (var p in parties) Parties.Add(new PartyOption(p.Id, p.Code + " — " + p.NameAr));

            var warehouses = await AppHost.Run<CatalogService, IReadOnlyList<WarehouseView>>(s => s.ListWarehousesAsync());
            Warehouses.Clear();
            foreach (var w in warehouses) Warehouses.Add(w);
            // Defaults to the first warehouse; `LoadExistingAsync` may replace it with the
            // document's warehouse.
            Warehouse = Warehouses.FirstOrDefault();

            // Draft modes reload their own draft through `LoadSourceAsync` with `forEdit`; posted
            // invoices go through `LoadExistingAsync`.
            if (_editId is { } editId)
            {
                if (IsDraft) await LoadSourceAsync(_mode, editId, forEdit: true);
                else await LoadExistingAsync(editId);
            }
            else if (_sourceId is { } src)
                await LoadSourceAsync(_sourceKind!.Value, src, forEdit: false);
        });
    }

    /// <summary>
    /// Common shape for a quotation or an order, so that one loader can fill the page from either.
    /// </summary>
    private sealed record SourceDoc(string Number, Guid? PartyId, string PartyName, string? Notes, decimal DocumentDiscount,
        IEnumerable<DocumentLine> Lines, bool IsOpen, bool IsCancelled, string? ConvertedNumber, DateOnly Date, DateOnly? DueDate);

    private static async Task<SourceDoc> FetchSourceAsync(InvoiceMode kind, Guid id)
    {
        // Only `Quotation` uses the quotation service; every other kind is read as an order, with
        // `PurchaseOrder` mapped to the purchase order kind and anything else to the sales kind.
        if (kind == InvoiceMode.Quotation)
        {
            var q = await AppHost.Run<QuotationService, Quotation>(x => x.GetAsync(id));
            return new SourceDoc(q.Number, q.CustomerId, q.CustomerName, q.Notes, q.DocumentDiscount, q.Lines,
                q.IsOpen, q.IsCancelled, q.ConvertedNumber, q.IssueDate, q.ValidUntil);
        }
        var orderKind = kind == InvoiceMode.PurchaseOrder ? OrderKind.Purchase : OrderKind.Sales;
        var o = await AppHost.Run<OrderService, OrderDocument>(x => x.GetAsync(orderKind, id));
        return new SourceDoc(o.Number, o.PartyId, o.PartyName, o.Notes, o.DocumentDiscount, o.GetLines(),
            o.IsOpen, o.IsCancelled, o.ConvertedNumber, o.IssueDate, o.DeliveryDate);
    }

    /// <summary>تعبئة من مستند مصدر: عرض سعر → فاتورة (فاتحة قابلة للتعديل) / أمر بيع/شراء → فاتورة.</summary>
    private async Task LoadSourceAsync(InvoiceMode kind, Guid id, bool forEdit)
    {
        var s = await FetchSourceAsync(kind, id);
        var kindLabel = DraftLabel(kind);
        // `PartyFor` adds the party to the list if it is missing, so the selection can still show
        // it.
        Party = s.PartyId is { } pid ? PartyFor(pid, s.PartyName) : null;
        // The walk-in name is kept only when there is no party id and the stored name is not the
        // default cash-customer label.
        WalkInName = s.PartyId is null && s.PartyName != "عميل نقدي" ? s.PartyName : "";
        Notes = s.Notes ?? "";
        // A zero discount is shown as an empty field; otherwise up to two decimals in the
        // invariant culture, for example 12.5 → "12.5".
        DocumentDiscount = s.DocumentDiscount == 0 ? "" : s.DocumentDiscount.ToString("0.##", CultureInfo.InvariantCulture);
        FillLines(s.Lines);
        if (forEdit)
        {
            // تعديل مسودة موجودة (فاتحة): نفس عرض السعر أو أمر البيع
            _editNumber = s.Number;
            Date = Display.ToDateTime(s.Date);
            ValidUntil = s.DueDate is { } d ? Display.ToDateTime(d) : null;
            // A closed draft opens read-only, with a banner saying whether it was cancelled or
            // already converted to an invoice.
            if (!s.IsOpen)
            {
                IsReadOnly = true;
                Banner = s.IsCancelled ? $"{kindLabel} ملغى — للعرض والطباعة فقط."
                    : $"حُوِّل {kindLabel} إلى الفاتورة {s.ConvertedNumber} — للعرض والطباعة فقط.";
            }
        }
        else
        {
            // A closed source cannot be converted. The links are dropped, so a later post makes a
            // plain invoice, and the lines are cleared, while the party, notes and discount
            // already filled stay.
            if (!s.IsOpen)
            {
                ErrorPresenter.Warn(s.IsCancelled ? $"{kindLabel} ملغى." : $"حُوِّل {kindLabel} مسبقاً إلى الفاتورة {s.ConvertedNumber}.");
                _sourceId = null;
                _sourceKind = null;
                Lines.Clear();
                return;
            }
            // From here `Title` names the source, and posting links the new invoice to it.
            _sourceNumber = s.Number;
            Banner = $"فاتورة من {kindLabel} {s.Number} — الأسعار والكميات منه ويمكن تعديلها. عند الترحيل يُغلق {kindLabel} ويُربط بالفاتورة.";
        }
        // `Refresh` updates the title and post text for the new state; `Recalculate` recomputes
        // the totals from the filled lines.
        Refresh();
        Recalculate();
    }

    /// <summary>إضافة سطر فارغ لكل بند ثم تعبئته (ليُحدَّث وصف الصنف).</summary>
    private void FillLines(IEnumerable<DocumentLine> lines)
    {
        // The row is added before `ProductId` is set, so `LineChanged` is already subscribed and
        // fills the product info. `PriceText` is then overwritten with the document's own unit
        // price in place of the catalogue price.
        Lines.Clear();
        foreach (var l in lines)
        {
            var row = new InvoiceLineRow();
            Lines.Add(row);
            row.ProductId = l.ProductId;
            row.QuantityText = l.Quantity.ToString("0.####", CultureInfo.InvariantCulture);
            row.PriceText = l.UnitPrice.ToString("0.####", CultureInfo.InvariantCulture);
            row.DiscountText = l.LineDiscount == 0 ? "" : l.LineDiscount.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    /// <summary>تحميل فاتورة مرحّلة للعرض أو التصحيح.</summary>
    private async Task LoadExistingAsync(Guid id)
    {
        InvoiceDocument doc;
        IReadOnlyList<DocumentLine> lines;
        if (IsSales)
        {
            var inv = await AppHost.Run<SalesService, SalesInvoice>(x => x.GetAsync(id));
            doc = inv;
            lines = inv.Lines;
            // `First` throws if the stored kind matches neither option.
            Kind = Kinds.First(k => k.Kind == inv.Kind);
            Party = inv.CustomerId is { } c ? PartyFor(c, inv.CustomerName!) : null;
            // Same walk-in rule as for source documents: there must be no customer id and the name
            // must not be the default cash-customer label.
            WalkInName = inv.CustomerId is null && inv.CustomerName != "عميل نقدي" ? inv.CustomerName : "";
        }
        else
        {
            var inv = await AppHost.Run<PurchaseService, PurchaseInvoice>(x => x.GetAsync(id));
            doc = inv;
            lines = inv.Lines;
            Party = PartyFor(inv.SupplierId, inv.SupplierName);
            SupplierInvoiceNo = inv.OriginalSupplierInvoiceNumber;
        }
        _editNumber = doc.Number;
        // Unknown settlement types fall back to the first option, and unknown warehouses keep the
        // current default.
        Settlement = Settlements.FirstOrDefault(x => x.Type == doc.Settlement) ?? Settlements[0];
        Warehouse = Warehouses.FirstOrDefault(w => w.Id == doc.WarehouseId) ?? Warehouse;
        Date = Display.ToDateTime(doc.IssueDate);
        Notes = doc.Notes ?? "";
        DocumentDiscount = doc.DocumentDiscount == 0 ? "" : doc.DocumentDiscount.ToString("0.##", CultureInfo.InvariantCulture);
        Lines.Clear();
        var missing = new List<string>();
        foreach (var l in lines)
        {
            var row = new InvoiceLineRow();
            Lines.Add(row);
            // A line whose product is not in the loaded list is still added, but `ProductOf`
            // returns null for it. It then gets no info, is left out of the totals, and its
            // description is listed in the banner.
            if (Products.All(p => p.Id != l.ProductId)) missing.Add(l.Description);
            row.ProductId = l.ProductId;
            row.QuantityText = l.Quantity.ToString("0.####", CultureInfo.InvariantCulture);
            row.PriceText = l.UnitPrice.ToString("0.####", CultureInfo.InvariantCulture);
            row.DiscountText = l.LineDiscount == 0 ? "" : l.LineDiscount.ToString("0.##", CultureInfo.InvariantCulture);
        }
        // Correcting posted invoices needs the void permission of the matching side.
        var canVoid = Session.Can(IsSales ? "sales.void" : "purchases.void");
        // The banner is chosen by precedence: cancelled first, then point-of-sale invoices, then
        // missing permission; only the last branch leaves the document editable.
        if (doc.IsCancelled)
        {
            IsReadOnly = true;
            Banner = "هذه الفاتورة ملغاة (" + doc.CancelReason + ") — للعرض والطباعة فقط.";
        }
        else if (doc is SalesInvoice { PosShiftId: not null } si)
        {
            // فواتير نقطة البيع لا تُصحَّح من هذه الشاشة؛ للتصحيح: الإلغاء أو المرتجع.
            IsReadOnly = true;
            // For mixed settlement the banner shows the cash and card parts, with a missing amount
            // shown as zero.
            Banner = si.Settlement != SettlementType.Mixed
                ? "فاتورة نقطة بيع — للعرض والطباعة؛ للتصحيح استخدم الإلغاء أو المرتجع."
                : $"فاتورة نقطة بيع (نقد {Display.Money(si.PaidCash.GetValueOrDefault())} + شبكة {Display.Money(si.PaidCard.GetValueOrDefault())}) — للعرض والطباعة؛ للتصحيح استخدم الإلغاء أو المرتجع.";
        }
        else if (!canVoid)
        {
            IsReadOnly = true;
            Banner = "عرض فقط — لا تملك صلاحية تصحيح الفواتير المرحّلة.";
        }
        else
        {
            // The editable banner explains how the correction works, and adds the list of missing
            // products collected above when there are any.
            Banner = (IsSales
                ? "تصحيح فاتورة صادرة: الأصل لا يُعدَّل. عند الحفظ يصدر إشعار دائن مرتبط بالأصل بكل المتبقي منه، ثم فاتورة بديلة برقم جديد — ويُرسلان للهيئة إن كان الربط مفعّلاً. للتصحيح الجزئي استخدم «تصحيح الفاتورة» من قائمة الفواتير (إشعار دائن/مدين)."
                : "تصحيح فاتورة مشتريات: تُلغى بقيود عكسية وتصدر بديلة برقم جديد مرتبطة بها، ويبقى الأصل في السجلات.") +
                (missing.Count > 0 ? "\nتنبيه: أصناف موقوفة أو محذوفة من القائمة: " + string.Join("، ", missing) : "");
        }
        Refresh();
        Recalculate();
    }

    /// <summary>
    /// Returns the listed party or appends a new entry built from the id and name, for example a
    /// party absent from the loaded list.
    /// </summary>
    private PartyOption PartyFor(Guid id, string name)
    {
        return Parties.FirstOrDefault(x => x.Id == id) ?? Add();
        PartyOption Add() { var o = new PartyOption(id, name); Parties.Add(o); return o; }
    }

    /// <summary>
    /// Re-raises the state-dependent properties and asks WPF to re-evaluate every command's
    /// `CanExecute`.
    /// </summary>
    private void Refresh()
    {
        RaiseTitleChanged();
        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(CanEdit));
        OnPropertyChanged(nameof(PostText));
        CommandManager.InvalidateRequerySuggested();
    }

    // ---- سطور ----

    private void LinesChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // A move reports the same row as both removed and added, so handler changes are skipped
        // for it.
        if (e.Action != System.Collections.Specialized.NotifyCollectionChangedAction.Move)
        {
            if (e.OldItems is not null) foreach (InvoiceLineRow r in e.OldItems) r.PropertyChanged -= LineChanged;
            if (e.NewItems is not null) foreach (InvoiceLineRow r in e.NewItems) r.PropertyChanged += LineChanged;
        }
        // Renumbers rows from 1 after every change, including moves; the validation messages in
        // `PostAsync` use these numbers.
        for (var i = 0; i < Lines.Count; i++) Lines[i].No = i + 1;
        OnPropertyChanged(nameof(HasNoLines));
        Recalculate();
    }

    private void Move(InvoiceLineRow? row, int delta)
    {
        // A move that would leave the list, or a row that is not found, is ignored; the moved row
        // stays selected afterwards.
        if (row is null) return;
        var i = Lines.IndexOf(row);
        var j = i + delta;
        if (i < 0 || j < 0 || j >= Lines.Count) return;
        Lines.Move(i, j);
        SelectedLine = row;
    }

    /// <summary>
    /// Null when the row has no product or the product is not in the loaded list.
    /// </summary>
    private ProductView? ProductOf(InvoiceLineRow r) =>
        r.ProductId is { } id ? Products.FirstOrDefault(p => p.Id == id)?.View : null;

    private void LineChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Picking a product fills the price from the catalogue: the sale price for sales-side
        // modes and the average cost for purchases. It also builds an info line with the tax name,
        // the stock on hand (or a service marker) and a note when the price includes tax.
        if (sender is InvoiceLineRow row && e.PropertyName == nameof(InvoiceLineRow.ProductId))
        {
            var p = ProductOf(row);
            if (p is not null)
            {
                row.PriceText = (IsSales ? p.SalePrice : p.AverageCost).ToString("0.####", CultureInfo.InvariantCulture);
                row.Info = $"{p.TaxName}{(p.IsStock ? $" · المتوفر {Display.Qty(p.QuantityOnHand)} {p.UnitName}" : " · خدمة")}" +
                           (IsSales && p.PriceIncludesTax ? " · السعر شامل الضريبة" : "");
            }
        }
        // Only the four input fields trigger recalculation; the output fields that `Recalculate`
        // writes do not.
        if (e.PropertyName is nameof(InvoiceLineRow.ProductId) or nameof(InvoiceLineRow.QuantityText)
            or nameof(InvoiceLineRow.PriceText) or nameof(InvoiceLineRow.DiscountText))
            Recalculate();
    }

    private void Recalculate()
    {
        if (_recalculating) return;
        _recalculating = true;
        try
        {
            var inputs = new List<(InvoiceLineRow Row, InvoiceLineInput Input)>();
            foreach (var r in Lines)
            {
                // Outputs are cleared first, so rows skipped below show blanks and a zero
                // `CalcQuantity`, which `PriceWarnings` relies on.
                r.TotalText = r.TaxText = r.NetText = "";
                r.CalcQuantity = r.CalcNet = r.CalcUnitPrice = 0;
                var product = ProductOf(r);
                if (product is null) continue;
                // A row is skipped unless it has a known product, a quantity greater than zero,
                // and a parsable price and discount.
                if (!Amount.TryParseAny(r.QuantityText, out var qty) || qty <= 0) continue;
                if (!Amount.TryParseAny(r.PriceText, out var price)) continue;
                if (!Amount.TryParse(r.DiscountText, out var discount)) continue;
                // Each line id is its position among the accepted rows, which keeps `t.Lines[i]`
                // aligned with `inputs[i]`. For example, if only rows 1 and 3 are valid they
                // become "0" and "1". Tax-inclusive pricing applies only on the sales side.
                inputs.Add((r, new InvoiceLineInput((inputs.Count).ToString(CultureInfo.InvariantCulture), qty, price, discount, product.TaxCategory, product.TaxRate,
                    IsSales && product.PriceIncludesTax)));
            }
            // With no valid rows, or an unparsable document discount, the totals drop to zero and
            // no error is shown.
            if (inputs.Count == 0 || !Amount.TryParse(DocumentDiscount, out var docDisc))
            {
                TotalGross = TotalDiscount = TotalNet = TotalTax = GrandTotal = "0.00";
                CalcError = null;
                return;
            }
            var t = InvoiceTaxCalculator.Calculate(inputs.Select(i => i.Input).ToList(), docDisc);
            for (var i = 0; i < inputs.Count; i++)
            {
                inputs[i].Row.CalcQuantity = inputs[i].Input.Quantity;
                inputs[i].Row.CalcNet = t.Lines[i].NetAmount;
                inputs[i].Row.CalcUnitPrice = inputs[i].Input.UnitPrice;
                inputs[i].Row.NetText = Display.Money(t.Lines[i].NetAmount);
                inputs[i].Row.TaxText = Display.Money(t.Lines[i].TaxAmount);
                inputs[i].Row.TotalText = Display.Money(t.Lines[i].TotalAmount);
            }
            TotalGross = Display.Money(t.TotalGross);
            TotalDiscount = Display.Money(t.TotalDiscount);
            TotalNet = Display.Money(t.TotalNet);
            TotalTax = Display.Money(t.TotalTax);
            GrandTotal = Display.Money(t.GrandTotal);
            CalcError = null;
        }
        catch (Exception ex) { CalcError = ErrorPresenter.MessageOf(ex); }
        finally { _recalculating = false; }
    }

    // ---- اقتراحات الصنف ----

    /// <summary>تحديث الاقتراحات حسب النص المكتوب (اسم/رمز/باركود، جزئياً) مع تظليل أولها.</summary>
    private void UpdateSuggestions()
    {
        if (_suppressSuggest) return;
        // A leading quantity is stripped before searching, so "3*123" searches for "123".
        var (_, query) = ProductSearch.SplitQuantity(Scan);
        Suggestions.Clear();
        if (ProductSearch.Normalize(query).Length >= 1)
            foreach (var p in ProductSearch.Search(Products.Select(p => p.View), query))
                Suggestions.Add(new ProductSuggestion(Products.First(x => x.Id == p.Id), IsSales));
        // The first match is highlighted, so Enter can add it directly.
        SelectedSuggestion = Suggestions.FirstOrDefault();
        IsSuggestionsOpen = Suggestions.Count > 0;
    }

    /// <summary>تنقّل لوحة الاقتراحات بالأسهم (فتح اللائحة إن كانت مغلقة).</summary>
    public void MoveSuggestion(int delta)
    {
        if (Suggestions.Count == 0) return;
        // When the list is closed, the first arrow press only opens it.
        if (!IsSuggestionsOpen) { IsSuggestionsOpen = true; return; }
        var index = SelectedSuggestion is null ? -1 : Suggestions.IndexOf(SelectedSuggestion);
        // Clamped rather than wrapped: moving up from index 0 stays at 0, and moving down from the
        // last item stays there.
        SelectedSuggestion = Suggestions[Math.Clamp(index + delta, 0, Suggestions.Count - 1)];
    }

    public void CloseSuggestions() => IsSuggestionsOpen = false;

    /// <summary>Enter في حقل الصنف: رمز أو باركود مطابق، أو اقتراح مظلّل، أو نتيجة واحدة → إضافة؛
    /// عدة بلا اختيار → تظهر اللائحة.</summary>
    public async Task AddScannedAsync()
    {
        if (IsReadOnly) return;
        var (qty, query) = ProductSearch.SplitQuantity(Scan);
        if (query.Length == 0) return;
        // Candidates are tried in order: an exact code or barcode match, then the highlighted
        // suggestion while the list is open, then a single remaining suggestion.
        var exact = ProductSearch.ExactCode(Products.Select(p => p.View), query);
        var found = exact
            ?? (IsSuggestionsOpen ? SelectedSuggestion?.Option.View : null)
            ?? (Suggestions.Count == 1 ? Suggestions[0].Option.View : null);
        // Several matches and no chosen one: the list is opened instead of guessing.
        if (found is null && Suggestions.Count > 1)
        {
            IsSuggestionsOpen = true;
            return;
        }
        // بحث لدى الخدمة عند عدم وجود نتيجة محلية
        if (found is null)
        {
            // With no local match, the catalogue service is asked; a failure is shown and nothing
            // is added.
            try { found = await AppHost.Run<CatalogService, ProductView?>(s => s.FindAsync(query)); }
            catch (Exception ex) { ErrorPresenter.Show(ex); return; }
        }
        // A product the service finds but that is absent from the loaded list (for example a
        // non-stock item in purchase modes) is rejected like a product that was not found.
        if (found is null || Products.All(p => p.Id != found.Id))
        {
            ErrorPresenter.Warn($"لا يوجد صنف نشط بالاسم أو الرمز أو الباركود «{query}».");
            return;
        }
        AddProduct(found, qty);
    }

    /// <summary>اختيار اقتراح: لا يُعبّأ في حقل الإدخال بل يُضاف مباشرة (بكمية حقل الإضافة).</summary>
    public void AddSuggestion(ProductSuggestion s)
    {
        if (IsReadOnly) return;
        // The quantity comes from the scan field's prefix even though the product was picked from
        // the list.
        AddProduct(s.Option.View, ProductSearch.SplitQuantity(Scan).Quantity);
    }

    /// <summary>يضيف الصنف بسطر (أو يزيد كمية السطر الأخير إن كان للصنف نفسه)، ثم يفرّغ حقل الإضافة والاقتراحات.</summary>
    private void AddProduct(ProductView product, decimal qty)
    {
        var last = Lines.LastOrDefault();
        InvoiceLineRow row;
        // Only the last row is merged with. For example, if the last row holds product X with
        // quantity "2", scanning "3*X" changes it to "5". The same product in an earlier row gets
        // a new row instead.
        if (last is not null && last.ProductId == product.Id &&
            Amount.TryParseAny(last.QuantityText, out var current))
        {
            row = last;
            row.QuantityText = (current + qty).ToString("0.####", CultureInfo.InvariantCulture);
        }
        else
        {
            // The first row with no product is reused before a new row is appended. Setting
            // `ProductId` then fills the price through `LineChanged`.
            row = Lines.FirstOrDefault(l => l.ProductId is null) ?? new InvoiceLineRow();
            if (!Lines.Contains(row)) Lines.Add(row);
            row.ProductId = product.Id;
            row.QuantityText = qty.ToString("0.####", CultureInfo.InvariantCulture);
        }
        SelectedLine = row;
        // The flag stops the `Scan` setter from searching again for the emptied text.
        _suppressSuggest = true;
        Scan = "";
        _suppressSuggest = false;
        Suggestions.Clear();
        SelectedSuggestion = null;
        IsSuggestionsOpen = false;
    }

    // ---- حفظ وترحيل ----

    /// <summary>التحقق من الأسطر ثم حفظ المسودة أو ترحيل الفاتورة (أو تصحيحها)، بمفتاح ثابت يمنع تكرار الترحيل.</summary>
    private async Task PostAsync()
    {
        var requests = new List<DocumentLineRequest>();
        // Rows without a product are skipped. Each remaining row is validated in order, and
        // posting stops at the first bad value, naming the row's number.
        foreach (var r in Lines.Where(l => l.ProductId is not null))
        {
            if (!Amount.TryParseAny(r.QuantityText, out var q) || q <= 0) { ErrorPresenter.Warn($"السطر {r.No}: الكمية غير صالحة."); return; }
            if (!Amount.TryParseAny(r.PriceText, out var price)) { ErrorPresenter.Warn($"السطر {r.No}: السعر غير صالح."); return; }
            if (!Amount.TryParse(r.DiscountText, out var disc)) { ErrorPresenter.Warn($"السطر {r.No}: الخصم غير صالح."); return; }
            requests.Add(new DocumentLineRequest(r.ProductId!.Value, q, price, disc));
        }
        if (!Amount.TryParse(DocumentDiscount, out var docDisc)) { ErrorPresenter.Warn("خصم الفاتورة غير صالح."); return; }
        // A failed calculation blocks saving, because the totals shown would not match the lines.
        if (CalcError is not null) { ErrorPresenter.Warn(CalcError); return; }

        // Drafts branch off before the warehouse, supplier and supplier-invoice checks, which
        // apply to invoices only.
        if (IsDraft) { await SaveDraftAsync(requests, docDisc); return; }

        if (Warehouse is null) { ErrorPresenter.Warn("اختر المستودع."); return; }
        if (IsPurchase && Party is null) { ErrorPresenter.Warn("اختر المورد."); return; }
        if (IsPurchase && string.IsNullOrWhiteSpace(SupplierInvoiceNo)) { ErrorPresenter.Warn("أدخل رقم فاتورة المورد."); return; }
        var date = Display.ToDateOnly(Date);
        var notes = Notes.Trim() is { Length: > 0 } n ? n : null;
        // The source id is attached only to the matching link field, for example a quotation id
        // goes only into `QuotationId`.
        SalesInvoiceRequest? sales = IsSales
            ? new SalesInvoiceRequest(Kind.Kind, date, Party?.Id, Settlement.Type, Warehouse.Id,
            requests, _key, docDisc, notes,
            WalkInCustomerName: WalkInName.Trim() is { Length: > 0 } w ? w : null, QuotationId: _sourceKind == InvoiceMode.Quotation ? _sourceId : null,
            SalesOrderId: _sourceKind == InvoiceMode.SalesOrder ? _sourceId : null)
            : null;
        // `Party` has been checked non-null above for purchases.
        PurchaseInvoiceRequest? purchase = IsPurchase
            ? new PurchaseInvoiceRequest(date, Party!.Id, SupplierInvoiceNo.Trim(), Settlement.Type, Warehouse.Id,
            requests, _key, docDisc, notes, null, _sourceKind == InvoiceMode.PurchaseOrder ? _sourceId : null)
            : null;

        // Warnings apply to sales only. Confirming them replaces the ordinary post confirmation
        // further down, so the user is asked once.
        var warnings = IsSales ? PriceWarnings() : [];
        if (warnings.Count > 0 && !ErrorPresenter.ConfirmDanger("أنت تبيع بأقل من السعر المحدد للصنف:\n\n" + string.Join("\n", warnings) + "\n\nهل أنت متأكد؟",
            "تحذير: سعر البيع"))
            return;

        // Existing invoices are never posted again in place; they go through correction or edit.
        if (_editId is { } originalId)
        {
            await EditAsync(originalId, sales, purchase);
            return;
        }

        if (warnings.Count == 0 && !ErrorPresenter.Confirm($"ترحيل الفاتورة بإجمالي {GrandTotal} ريال؟", "تأكيد")) return;

        DocumentPostResult? result = null;
        // `RunAsync` reports whether the work succeeded; the result is captured by the lambda.
        var ok = IsSales
            ? await RunAsync(async () => result = await AppHost.Run<SalesService, DocumentPostResult>(s => s.CreateAndPostAsync(sales!)))
            : await RunAsync(async () => result = await AppHost.Run<PurchaseService, DocumentPostResult>(s => s.CreateAndPostAsync(purchase!)));
        if (!ok || result is null) return;
        _posted = true;
        // The e-invoicing background step runs only after sales postings.
        if (IsSales) await EInvoicingBackground.AfterPostAsync();

        // `AlreadyExisted` means the same `_key` was posted earlier, and the message reports that
        // invoice's number.
        var message = result.AlreadyExisted
            ? $"هذه الفاتورة رُحّلت مسبقاً برقم {result.Number}."
            : $"تم ترحيل الفاتورة رقم {result.Number}\nالإجمالي: {Display.Money(result.GrandTotal)} ريال";
        if (ErrorPresenter.Confirm(message + "\n\nطباعة الفاتورة الآن؟", "تم الترحيل"))
            InvoicePrinter.Preview(_mode, result.Id);
        // An invoice converted from a source closes the page; otherwise the page resets for the
        // next invoice with a new key.
        if (_sourceId is not null) { Navigator.Close(this); return; }
        Reset();
    }

    /// <summary>حفظ مسودة (فاتحة بلا حركة): عرض سعر/أمر بيع/أمر شراء — قابلة للتعديل وتتحوّل لاحقاً إلى فاتورة.</summary>
    private async Task SaveDraftAsync(List<DocumentLineRequest> requests, decimal docDisc)
    {
        // Purchase orders need a supplier; quotations and sales orders may be saved without a
        // customer.
        if (_mode == InvoiceMode.PurchaseOrder && Party is null) { ErrorPresenter.Warn("اختر المورد."); return; }
        // البيع بأقل من السعر المحدد أو التكلفة يُنبَّه عنه هنا أيضاً
        if (IsSales)
        {
            var warnings = PriceWarnings();
            if (warnings.Count > 0 && !ErrorPresenter.ConfirmDanger("السعر أقل من السعر المحدد للصنف:\n\n" + string.Join("\n", warnings) + "\n\nهل أنت متأكد؟",
                "تحذير: سعر البيع"))
                return;
        }
        var date = Display.ToDateOnly(Date);
        var due = ValidUntil is { } d ? DateOnly.FromDateTime(d) : (DateOnly?)null;

        var name = WalkInName.Trim() is { Length: > 0 } w ? w : null;
        var notes = Notes.Trim() is { Length: > 0 } n ? n : null;
        // A null id makes the service create a new draft; a value saves over the existing one.
        var editId = _editId;
        DocumentPostResult? result = null;
        switch (_mode)
        {
            // العرض أو الأمر → مسودة فاتحة بلا حركة (قابلة للتعديل والتحويل)
            case InvoiceMode.Quotation:
                if (!await RunAsync(async () => result = await AppHost.Run<QuotationService, DocumentPostResult>(s => s.SaveAsync(editId,
                    new QuotationRequest(date, due, Party?.Id, name, requests, _key, docDisc, notes)))))
                    return;
                break;
            default:
                var orderKind = _mode == InvoiceMode.SalesOrder ? OrderKind.Sales : OrderKind.Purchase;
                if (!await RunAsync(async () => result = await AppHost.Run<OrderService, DocumentPostResult>(s => s.SaveAsync(editId,
                    new OrderRequest(orderKind, date, due, Party?.Id, name, requests, _key, docDisc, notes)))))
                    return;
                break;
        }
        if (result is null) return;
        _posted = true;
        var kindLabel = DraftLabel(_mode);
        if (ErrorPresenter.Confirm($"تم حفظ {kindLabel} رقم {result.Number}\nالإجمالي: {Display.Money(result.GrandTotal)} ريال\n\nطباعته الآن؟", "تم الحفظ"))
            InvoicePrinter.Preview(_mode, result.Id);
        // A new draft resets the page for another draft; an edited draft closes the page.
        if (editId is null) Reset();
        else Navigator.Close(this);
    }

    /// <summary>بنود بصافي سعر وحدة أقل من التكلفة، أو بسعر أقل من سعر البيع المحدد للصنف.</summary>
    private List<string> PriceWarnings()
    {
        // Uses the figures stored by the last `Recalculate`, so rows it skipped (`CalcQuantity` of
        // 0) are ignored.
        var list = new List<string>();
        foreach (var r in Lines)
        {
            var p = ProductOf(r);
            if (p is null || r.CalcQuantity <= 0) continue;
            // Net per unit, rounded to four places: for example a net of 95 over a quantity of 2
            // gives 47.5.
            var unitNet = Math.Round(r.CalcNet / r.CalcQuantity, 4);
            // The cost check applies only to stock items with a positive average cost. Because of
            // the `else if`, each row yields at most one warning, and the cost warning wins.
            if (p.IsStock && p.AverageCost > 0 && unitNet < p.AverageCost)
                list.Add($"• {p.NameAr}: صافي سعر الوحدة {Display.Money(unitNet)} أقل من التكلفة {Display.Money(p.AverageCost)}");
            else if (p.SalePrice > 0 && r.CalcUnitPrice < p.SalePrice)
                list.Add($"• {p.NameAr}: السعر {Display.Money(r.CalcUnitPrice)} أقل من سعر البيع المحدد {Display.Money(p.SalePrice)}");
        }
        return list;
    }

    /// <summary>تصحيح فاتورة مبيعات: إشعار دائن بكل المتبقي من الأصل ثم فاتورة بديلة، مع سبب التصحيح.</summary>
    private async Task CorrectSalesAsync(Guid originalId, SalesInvoiceRequest replacement)
    {
        // A null result means the user cancelled; the entered text becomes the correction reason.
        var dlg = PromptWindow.Ask("تصحيح الفاتورة",
            $"سيصدر إشعار دائن مرتبط بالفاتورة {_editNumber} بكل ما تبقى منها، ثم فاتورة بديلة بإجمالي {GrandTotal} ريال برقم جديد.\n" +
            "الفاتورة الأصلية وسجلها الإلكتروني لا يتغيران.", "سبب التصحيح *", multiline: true);
        if (dlg is null) return;

        CorrectionResult? result = null;
        if (!await RunAsync(async () => result = await AppHost.Run<InvoiceCorrectionService, CorrectionResult>(
            s => s.CorrectAsync(originalId, replacement, dlg.Text))))
            return;
        _posted = true;
        await EInvoicingBackground.AfterPostAsync();

        // Three outcomes are reported: a repeat of an earlier correction, a credit note plus a
        // replacement, or an accounting reversal plus a replacement.
        var message = !result!.AlreadyExisted
            ? (!result.ByReversal
                ? $"تم التصحيح:\n• إشعار دائن {result.CreditNoteNumber} مرتبط بالفاتورة {_editNumber}\n" +
                $"• فاتورة بديلة {result.ReplacementNumber} بإجمالي {Display.Money(result.ReplacementTotal.GetValueOrDefault())} ريال"
                : $"تم التصحيح بإلغاء محاسبي للفاتورة {_editNumber} (مرفوضة من الهيئة أو بلا ربط مفعّل)، وصدرت البديلة {result.ReplacementNumber} بإجمالي {Display.Money(result.ReplacementTotal.GetValueOrDefault())} ريال.")
            : "هذا التصحيح محفوظ مسبقاً: الفاتورة البديلة " + result.ReplacementNumber + ".";
        // Printing is offered only when a replacement id came back; the page closes in every
        // successful case.
        if (result.ReplacementId is { } replacementId
            && ErrorPresenter.Confirm(message + "\n\nطباعة الفاتورة البديلة الآن؟", "تم التصحيح"))
            InvoicePrinter.Preview(_mode, replacementId);
        // الفاتورة القديمة ملغاة الآن — تُغلق الشاشة
        Navigator.Close(this);
    }

    /// <summary>تعديل مستند مرحّل: إلغاء+بديلة مع السبب؛ إن تطلّبت سياسة «اعتماد مزدوج» يُعرض إرسال طلب اعتماد.</summary>
    private async Task EditAsync(Guid originalId, SalesInvoiceRequest? sales, PurchaseInvoiceRequest? purchase)
    {
        // Sales go through the credit-note correction; only purchases continue below.
        if (IsSales) { await CorrectSalesAsync(originalId, sales!); return; }
        if (!ErrorPresenter.Confirm($"ستُلغى الفاتورة {_editNumber} بقيود عكسية وتُعاد كمياتها للمخزون، ثم تصدر فاتورة بديلة بإجمالي {GrandTotal} ريال برقم جديد.\n\nتأكيد التعديل؟",
            "تعديل فاتورة مرحّلة"))
            return;
        var reason = IsSales ? "تعديل الفاتورة" : "تعديل الفاتورة";
        // Busy state is managed by hand here, outside `RunAsync`, so the approval exception can be
        // caught and handled separately.
        try
        {
            IsBusy = true;
            var result = IsSales
                ? await AppHost.Run<SalesService, DocumentEditResult>(s => s.EditAsync(originalId, sales!, reason))
                : await AppHost.Run<PurchaseService, DocumentEditResult>(s => s.EditAsync(originalId, purchase!, reason));
            IsBusy = false;
            _posted = true;
            if (IsSales) await EInvoicingBackground.AfterPostAsync();
            var m = result.AlreadyExisted
                ? $"هذا التعديل محفوظ مسبقاً: الفاتورة البديلة {result.Number}."
                : $"تم التعديل.\nأُلغيت الفاتورة {result.CancelledNumber} وصدرت بدلاً منها الفاتورة {result.Number}\nالإجمالي: {Display.Money(result.GrandTotal)} ريال";
            if (ErrorPresenter.Confirm(m + "\n\nطباعة الفاتورة الجديدة الآن؟", "تم التعديل"))
                InvoicePrinter.Preview(_mode, result.Id);
            Navigator.Close(this);
        }
        catch (Exception ex) when (ErrorPresenter.Unwrap(ex) is ApprovalRequiredException)
        {
            // The dual-approval policy rejected the edit. The user can send an approval request
            // for cancelling the original and then save again after approval.
            IsBusy = false;
            // سياسة «اعتماد مزدوج»: عرض إرسال طلب اعتماد
            if (!ErrorPresenter.Confirm("سياسة المنشأة تتطلب اعتماداً مزدوجاً لتعديل الفواتير المرحّلة.\n" +
                "هل تريد إرسال طلب اعتماد إلى مستخدم مخوّل؟\n\nبعد اعتماده، أعد حفظ التعديل من هنا."))
                return;
            await RunAsync(() => AppHost.Run<ApprovalService, Guid>(s => s.RequestAsync(
                "document.cancel", IsSales ? "sales_invoice" : "purchase_invoice", originalId, reason)));
            ErrorPresenter.Info("تم إرسال طلب الاعتماد.");
        }
        catch (Exception ex) { IsBusy = false; ErrorPresenter.Show(ex); }
    }

    private void Reset()
    {
        // A fresh key makes the next document count as new rather than as a repeat of the one just
        // saved.
        _key = $"desktop:{Guid.NewGuid():N}";
        _posted = false;
        Lines.Clear();
        Party = null;
        SupplierInvoiceNo = WalkInName = Notes = Scan = "";
        // Clearing the discount and the lines triggers `Recalculate`, which resets the totals to
        // zero.
        DocumentDiscount = "";
        Date = DateTime.Today;
        ValidUntil = DefaultDueDate;
    }
}
