/*
 * Lists the documents of one InvoiceMode over a date range and runs the commands that act on the
 * selected row. LoadAsync picks a service by mode and turns its results into DocumentRow values
 * kept in _all. Apply then copies those rows into Rows, honouring ShowCancelled, and rebuilds the
 * summary totals. The period picker and the From/To properties feed each other: choosing a period
 * sets both dates under a guard flag, while editing a date by hand moves the picker to the custom
 * option. Command availability depends on the mode flags, the selected row's state and Session
 * permissions. Cancelling splits into a draft path, a sales credit-note path and a purchase path,
 * and the last two offer an approval request when the service raises ApprovalRequiredException.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// قائمة مستندات واحدة بحسب النوع ونطاق التواريخ (مبيعات / مشتريات / مرتجع مبيعات / مرتجع مشتريات / عرض / أمر / أمر شراء).
/// </summary>
public sealed class DocumentListViewModel : PageViewModel
{
    /// <summary>
    /// Set once in the constructor; every title, header, service choice and command predicate
    /// switches on it.
    /// </summary>
    private readonly InvoiceMode _mode;
    /// <summary>
    /// The default range runs from the first of the current month to today, which matches the
    /// ThisMonth option chosen for _period below. A null bound means open-ended, and LoadAsync
    /// replaces it with DatePeriods.Min or Max.
    /// </summary>
    private DateTime? _from = new(DateTime.Today.Year, DateTime.Today.Month, 1), _to = DateTime.Today;
    private DocumentRow? _selected;
    private string _summary = "";
    /// <summary>
    /// _applyingPeriod is true only while the Period setter writes From and To, so ToCustom leaves
    /// the picker alone during that time.
    /// </summary>
    private bool _showCancelled = true, _applyingPeriod;
    /// <summary>
    /// Holds every loaded row, cancelled ones included; Rows is the filtered copy shown on screen,
    /// and the summary totals are taken from here.
    /// </summary>
    private List<DocumentRow> _all = new();

    public ObservableCollection<DocumentRow> Rows { get; } = new();

    public DocumentListViewModel(INavigator navigator, InvoiceMode mode) : base(navigator)
    {
        _mode = mode;
        RefreshCommand = new AsyncCommand(LoadAsync);
        // The quotation id goes in the fourth editor argument and an order id in the fifth. A
        // sales order opens a sales editor, and any other draft list opens a purchase editor. The
        // command is enabled only for an open draft row when the user has create permission.
        ConvertCommand = new RelayCommand(
            () => { if (Selected is { } s) Navigator.Navigate(_mode switch
                {
                    InvoiceMode.Quotation => new InvoiceEditorViewModel(Navigator, InvoiceMode.Sales, null, s.Id),
                    InvoiceMode.SalesOrder => new InvoiceEditorViewModel(Navigator, InvoiceMode.Sales, null, null, s.Id),
                    _ => new InvoiceEditorViewModel(Navigator, InvoiceMode.Purchase, null, null, s.Id),
                }); },
            () => IsDraftList && Selected is { IsOpen: true } && Session.Can(IsSales ? "sales.create" : "purchases.create"));
        // Return lists open a return editor on the sales or purchase side, and every other list
        // opens an invoice editor in the list's own mode. The required permission follows the same
        // split.
        NewCommand = new RelayCommand(() => Navigator.Navigate(IsReturnList
                ? new ReturnEditorViewModel(Navigator, IsSales ? InvoiceMode.Sales : InvoiceMode.Purchase)
                : new InvoiceEditorViewModel(Navigator, _mode)),
            () => Session.Can(IsReturnList
                ? (IsSales ? "sales.return" : "purchases.return")
                : (IsSales ? "sales.create" : "purchases.create")));
        OpenCommand = new RelayCommand(Open, () => Selected != null);
        PrintCommand = new RelayCommand(() => { if (Selected is { } s) InvoicePrinter.Preview(_mode, s.Id); }, () => Selected != null);
        // Never enabled on return lists. Draft lists need an open row and create permission, while
        // invoice lists need a row that is not cancelled and void permission.
        CancelCommand = new AsyncCommand(CancelAsync, () => !IsReturnList && (IsDraftList
            ? Selected is { IsOpen: true } && Session.Can(IsSales ? "sales.create" : "purchases.create")
            : Selected is { IsCancelled: false } && Session.Can(IsSales ? "sales.void" : "purchases.void")));
        // Offered only on the sales invoice list, and the only permission it checks is
        // "sales.view".
        CorrectCommand = new RelayCommand(
            () => { if (Selected is { } s) Navigator.Navigate(new InvoiceCorrectionViewModel(Navigator, s.Id)); },
            () => _mode == InvoiceMode.Sales && Selected is { IsCancelled: false } && Session.Can("sales.view"));
        // Enabled only on the sales and purchase invoice lists, for a row that is not cancelled.
        ReturnCommand = new RelayCommand(
            () => { if (Selected is { } s) Navigator.Navigate(new ReturnEditorViewModel(Navigator, _mode, s.Id)); },
            () => IsInvoiceList && Selected is { IsCancelled: false } && Session.Can(IsSales ? "sales.return" : "purchases.return"));
    }

    public override string Title => _mode switch
    {
        InvoiceMode.Sales => "فواتير المبيعات",
        InvoiceMode.Purchase => "فواتير المشتريات",
        InvoiceMode.SalesReturn => "مرتجعات المبيعات",
        InvoiceMode.Quotation => "عروض الأسعار",
        InvoiceMode.SalesOrder => "أوامر البيع",
        InvoiceMode.PurchaseOrder => "أوامر الشراء",
        _ => "مرتجعات المشتريات",
    };

    /// <summary>
    /// These flags overlap. For example, SalesReturn is both IsSales and IsReturnList, and
    /// Quotation is both IsSales and IsDraftList. The purchase-side modes all give IsSales false.
    /// </summary>
    public bool IsSales => _mode is InvoiceMode.Sales or InvoiceMode.SalesReturn or InvoiceMode.Quotation or InvoiceMode.SalesOrder;
    public bool IsReturnList => _mode is InvoiceMode.SalesReturn or InvoiceMode.PurchaseReturn;
    public bool IsDraftList => _mode is InvoiceMode.Quotation or InvoiceMode.SalesOrder or InvoiceMode.PurchaseOrder;
    public bool IsInvoiceList => _mode is InvoiceMode.Sales or InvoiceMode.Purchase;

    /// <summary>قوائم الفواتير والعروض/الأوامر — المرتجع لا يُلغى من القائمة.</summary>
    public bool CanCancelInList => !IsReturnList;

    public string CancelText => _mode switch
    {
        InvoiceMode.Quotation => "إلغاء العرض",
        InvoiceMode.SalesOrder or InvoiceMode.PurchaseOrder => "إلغاء الأمر",
        InvoiceMode.Sales => "إلغاء (إشعار دائن)",
        _ => "إلغاء الفاتورة",
    };

    public RelayCommand ConvertCommand { get; }

    /// <summary>للمبيعات فقط: يفتح شاشة تصحيح الفاتورة المحددة.</summary>
    public RelayCommand CorrectCommand { get; }
    public bool IsSalesInvoiceList => _mode == InvoiceMode.Sales;

    /// <summary>ينشئ مرتجعاً من الفاتورة المحددة (قوائم الفواتير فقط).</summary>
    public RelayCommand ReturnCommand { get; }

    /// <summary>
    /// Quotation is tested before the IsDraftList guard because a quotation also counts as a draft
    /// list, so the order of these cases matters.
    /// </summary>
    public string KindHeader => _mode switch
    {
        InvoiceMode.Quotation => "صالح حتى",
        _ when IsDraftList => "تاريخ التسليم",
        _ when IsReturnList => "الفاتورة الأصلية",
        _ => "النوع",
    };

    public string PartyHeader => IsSales ? "العميل" : (IsReturnList || IsDraftList ? "المورد" : "المورد (رقم فاتورته)");
    public string NewText => _mode switch
    {
        InvoiceMode.Sales => "فاتورة مبيعات",
        InvoiceMode.Purchase => "فاتورة مشتريات",
        InvoiceMode.SalesReturn => "مرتجع مبيعات",
        InvoiceMode.Quotation => "عرض سعر",
        InvoiceMode.SalesOrder => "أمر بيع",
        InvoiceMode.PurchaseOrder => "أمر شراء",
        _ => "مرتجع مشتريات",
    };
    public string OpenText => IsReturnList ? "عرض وطباعة" : "عرض / تعديل";

    /// <summary>
    /// A hand edit switches the picker to custom only when the value really changes, because Set
    /// returns false otherwise. It does not reload the list.
    /// </summary>
    public DateTime? From { get => _from; set { if (Set(ref _from, value)) ToCustom(); } }
    public DateTime? To { get => _to; set { if (Set(ref _to, value)) ToCustom(); } }

    /// <summary>فلتر التواريخ: فترة سريعة أو سنة مالية، أو المخصّص لاختيار يدوي من/إلى.</summary>
    public IReadOnlyList<PeriodOption> Periods => DatePeriods.Options;
    private PeriodOption _period = DatePeriods.Options.First(o => o.Kind == PeriodKind.ThisMonth);
    public PeriodOption Period
    {
        get => _period;
        set
        {
            if (!Set(ref _period, value)) return;
            // If Range yields no pair for the chosen kind, the var pattern fails, so the dates
            // stay as they were and no reload happens.
            if (DatePeriods.Range(value.Kind, DateOnly.FromDateTime(DateTime.Today)) is not var (f, t)) return;
            // Without this flag the From and To setters below would call ToCustom and switch the
            // picker straight back to custom.
            _applyingPeriod = true;
            // A bound equal to DatePeriods.Min or Max is stored as null, which leaves the date box
            // empty; LoadAsync turns null back into that bound.
            From = f == DatePeriods.Min ? null : Display.ToDateTime(f);
            To = t == DatePeriods.Max ? null : Display.ToDateTime(t);
            _applyingPeriod = false;
            // The load is started without being awaited, because a property setter cannot await.
            LoadAsync();
        }
    }
    /// <summary>
    /// Assumes Options[0] is the custom option. It writes the field and raises PropertyChanged
    /// itself, so the Period setter, and with it the range lookup and reload, is skipped.
    /// </summary>
    private void ToCustom() { if (!_applyingPeriod && _period.Kind != PeriodKind.Custom) { _period = DatePeriods.Options[0]; OnPropertyChanged(nameof(Period)); } }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }
    public DocumentRow? Selected { get => _selected; set => Set(ref _selected, value); }
    /// <summary>
    /// Toggling only re-filters the rows already in memory; it makes no service call.
    /// </summary>
    public bool ShowCancelled { get => _showCancelled; set { if (Set(ref _showCancelled, value)) Apply(); } }

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }
    public RelayCommand PrintCommand { get; }
    public AsyncCommand CancelCommand { get; }

    /// <summary>
    /// Null dates become the Min/Max bounds. The Quotation check has to run before IsDraftList,
    /// since quotations would otherwise be routed to OrderService.
    /// </summary>
    public override async Task LoadAsync() => await RunAsync(async () =>
    {
        var from = From.HasValue ? DateOnly.FromDateTime(From.Value) : DatePeriods.Min;
        var to = To.HasValue ? DateOnly.FromDateTime(To.Value) : DatePeriods.Max;
        if (_mode == InvoiceMode.Quotation)
        {
            var rows = await AppHost.Run<QuotationService, IReadOnlyList<QuotationSummary>>(s => s.ListAsync(from, to));
            _all = rows.Select(DocumentRow.FromQuotation).ToList();
            Apply();
            return;
        }
        if (IsDraftList)
        {
            var kind = _mode == InvoiceMode.SalesOrder ? OrderKind.Sales : OrderKind.Purchase;
            var rows = await AppHost.Run<OrderService, IReadOnlyList<OrderSummary>>(s => s.ListAsync(kind, from, to));
            _all = rows.Select(DocumentRow.FromOrder).ToList();
            Apply();
            return;
        }
        // The default arm serves PurchaseReturn and any other mode not matched above.
        var list = _mode switch
        {
            InvoiceMode.Sales => await AppHost.Run<SalesService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(from, to)),
            InvoiceMode.Purchase => await AppHost.Run<PurchaseService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(from, to)),
            InvoiceMode.SalesReturn => await AppHost.Run<ReturnsService, IReadOnlyList<DocumentSummary>>(s => s.ListSalesReturnsAsync(from, to)),
            _ => await AppHost.Run<ReturnsService, IReadOnlyList<DocumentSummary>>(s => s.ListPurchaseReturnsAsync(from, to)),
        };
        _all = list.Select(d => new DocumentRow(d)).ToList();
        Apply();
    });

    /// <summary>العودة إلى القائمة تُعيد تحميل المستندات.</summary>
    public override Task OnActivatedAsync() => LoadAsync();

    private void Apply()
    {
        // The selection is restored by Id because reloaded rows are new record instances. If the
        // row is gone or now hidden, Selected becomes null.
        var keep = Selected?.Id;
        Rows.Clear();
        foreach (var r in _all.Where(r => ShowCancelled || !r.IsCancelled)) Rows.Add(r);
        Selected = Rows.FirstOrDefault(r => keep != null && r.Id == keep);
        // Counts and sums leave out cancelled rows whatever ShowCancelled says. For example, with
        // 5 rows loaded and 2 of them cancelled, the text starts with 3 and ends with a note
        // naming 2 cancelled.
        var active = _all.Where(r => !r.IsCancelled).Select(r => r.Data).ToList();
        var cancelled = _all.Count - active.Count;
        Summary = $"{active.Count} {(_mode == InvoiceMode.Quotation ? "عرض" : IsDraftList ? "أمر" : IsReturnList ? "مرتجع" : "فاتورة سارية")} · الصافي {Display.Money(active.Sum(d => d.TotalNet))} · الضريبة {Display.Money(active.Sum(d => d.TotalTax))} · الإجمالي {Display.Money(active.Sum(d => d.GrandTotal))}"
            + (cancelled > 0 ? $"   (ملغاة: {cancelled} — غير داخلة في المجاميع)" : "");
    }

    /// <summary>
    /// Return lists only open a print preview; every other list opens the editor in its own mode
    /// with the selected id.
    /// </summary>
    public void Open()
    {
        if (Selected is not { } s) return;
        if (IsReturnList) InvoicePrinter.Preview(_mode, s.Id);
        else Navigator.Navigate(new InvoiceEditorViewModel(Navigator, _mode, s.Id));
    }

    /// <summary>
    /// إلغاء فاتورة مبيعات بإشعار دائن مرتبط بها (أو بقيد عكسي)، مع تاريخ للإشعار افتراضيه اليوم؛ ويبقى الأصل كما هو.
    /// </summary>
    private async Task CancelSalesAsync(DocumentRow row)
    {
        // The prompt returns null when dismissed, and in that case nothing happens. The
        // credit-note date defaults to today.
        var ask = PromptWindow.Ask("إلغاء الفاتورة", $"إلغاء الفاتورة {row.Number} بإجمالي {row.Total} ريال.\nيصدر إشعار دائن مرتبط بها بكل ما تبقى منها (يعيد المخزون ويعكس الإيراد والضريبة والذمة/النقد)، "
            + "ويبقى الأصل وسجله الإلكتروني كما هما.", "سبب الإلغاء *", true, date: DateTime.Today, dateLabel: "تاريخ الإشعار");
        if (ask is null) return;
        var reason = ask.Text;
        var date = Display.ToDateOnly(ask.Date);
        // The key is built only from the invoice id, so every attempt on the same invoice sends
        // the same key.
        var key = "cancel:" + row.Id;
        // The default! is never read: the try assigns it, and each catch returns before r is used.
        CorrectionResult r = default!;
        try
        {
            IsBusy = true;
            r = await AppHost.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(row.Id, reason, date, key));
            IsBusy = false;
        }
        catch (Exception ex) when (ErrorPresenter.Unwrap(ex) is Ralrotix.Application.Common.ApprovalRequiredException)
        {
            // IsBusy is cleared before the dialog opens. The confirmation message appears only
            // when RunAsync reports that the approval request succeeded.
            IsBusy = false;
            if (ErrorPresenter.Confirm("سياسة المنشأة تتطلب اعتماداً مزدوجاً لإلغاء الفواتير المرحّلة.\nهل تريد إرسال طلب اعتماد إلى مستخدم مخوّل؟", "تأكيد")
                && await RunAsync(() => AppHost.Run<Ralrotix.Application.Approvals.ApprovalService>(s => s.RequestAsync(
                    "document.cancel", "sales_invoice", row.Id, reason))))
                ErrorPresenter.Info("تم إرسال طلب الاعتماد.");
            return;
        }
        catch (Exception ex) { IsBusy = false; ErrorPresenter.Show(ex); return; }
        // Runs only after a successful cancel, and it is awaited before the result message is
        // shown.
        await EInvoicingBackground.AfterPostAsync();
        // ByReversal picks between an accounting reversal message and one that names the credit
        // note returned by the service.
        ErrorPresenter.Info(r.ByReversal
            ? $"أُلغيت الفاتورة {row.Number} محاسبياً (مرفوضة من الهيئة أو بلا ربط مفعّل)."
            : $"أُلغي أثر الفاتورة {row.Number} بالإشعار الدائن {r.CreditNoteNumber}.");
        await LoadAsync();
    }

    private async Task CancelAsync()
    {
        if (Selected is not { } row) return;
        if (IsDraftList)
        {
            // The mode is copied into a local for the lambda. The list reloads only if RunAsync
            // reports success.
            var draftWord = InvoiceEditorViewModel.DraftLabel(_mode);
            if (!ErrorPresenter.Confirm($"إلغاء {draftWord} {row.Number}؟ يبقى في السجلات بحالة «ملغى».", $"إلغاء {draftWord}")) return;
            var mode = _mode;
            if (await RunAsync(() => mode == InvoiceMode.Quotation
                    ? AppHost.Run<QuotationService>(s => s.CancelAsync(row.Id))
                    : AppHost.Run<OrderService>(s => s.CancelAsync(mode == InvoiceMode.SalesOrder ? OrderKind.Sales : OrderKind.Purchase, row.Id)))) await LoadAsync();
            return;
        }
        // Sales invoices take the credit-note path. Return lists never reach this point through
        // the command because its predicate excludes them, so what remains here is the purchase
        // invoice.
        if (IsSales) { await CancelSalesAsync(row); return; }
        if (!ErrorPresenter.Confirm($"إلغاء الفاتورة {row.Number} بإجمالي {row.Total} ريال؟\nتُعكس قيودها وتُعاد/تُخرج كمياتها، وتبقى في السجلات بحالة «ملغاة».", "إلغاء فاتورة مرحّلة")) return;
        // Purchase cancellation does not ask for a reason; this fixed text is passed both to the
        // service and to any approval request.
        var reason = "إلغاء الفاتورة";
        try
        {
            IsBusy = true;
            await AppHost.Run<PurchaseService>(s => s.CancelAsync(row.Id, reason));
            IsBusy = false;
            ErrorPresenter.Info($"تم إلغاء الفاتورة {row.Number}.");
            await LoadAsync();
        }
        catch (Exception ex) when (ErrorPresenter.Unwrap(ex) is Ralrotix.Application.Common.ApprovalRequiredException)
        {
            IsBusy = false;
            // IsBusy is cleared first. Declining the dialog ends the method without sending a
            // request.
            if (!ErrorPresenter.Confirm("سياسة المنشأة تتطلب اعتماداً مزدوجاً لإلغاء الفواتير المرحّلة.\nهل تريد إرسال طلب اعتماد إلى مستخدم مخوّل؟", "تأكيد")) return;
            await RunAsync(() => AppHost.Run<Ralrotix.Application.Approvals.ApprovalService>(s => s.RequestAsync(
                "document.cancel", "purchase_invoice", row.Id, reason)));
            ErrorPresenter.Info("تم إرسال طلب الاعتماد.");
        }
        catch (Exception ex) { IsBusy = false; ErrorPresenter.Show(ex); }
    }
}
