/*
 * Drives the workshop work order screen through its stages. While no id exists, it lists active
 * vehicles and opens a new order. After that, every action calls a WorkshopService method through
 * AppHost.Run and, on success, reloads the order, so the WorkOrderView the service returns decides
 * which commands are enabled. The editable quote lives in Lines as EstimateLineRow objects rebuilt
 * on each reload, and editing any row field except Move sets a dirty flag that blocks approval,
 * issuing parts, invoicing and quote printing until the quote is saved. LoadAsync must run first,
 * because it fills the setup, warehouse, parts and choice lists that later steps read.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Workshop;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Workshop;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// The work order form: open it on the intake date, book the labour and parts, quote it (VAT computed), and when the customer
/// approves, freeze the work and issue every accounting document from it (approved parts, the tax invoice, the payment). The
/// invoice reaches ZATCA like any other sales invoice. Every step is one confirmed document that books and reports like the rest.
/// </summary>
public sealed class WorkOrderViewModel : PageViewModel
{
    /// <summary>
    /// Null while the order is new; OpenAsync sets it from the posted result. Methods that read
    /// _id!.Value are reached through commands whose CanExecute needs a loaded View, and
    /// ReloadAsync sets View only after an id exists.
    /// </summary>
    private Guid? _id;
    /// <summary>
    /// Latest order snapshot from the service. Its Can* flags gate most commands, and the status
    /// texts read from it.
    /// </summary>
    private WorkOrderView? _view;
    /// <summary>
    /// Fetched once per view model through ??= in LoadAsync. TryBuildLines takes LaborProductId
    /// from it for every labour line.
    /// </summary>
    private WorkshopSetupView? _setup;

    private string _vehicleSearch = "";
    private VehicleView? _vehicle;
    private string _odometer = "";
    private string _complaint = "";
    private string _diagnosis = "";
    private string _technician = "";
    private string _notes = "";
    private DateTime? _promised;

    private string _approvedBy = "";
    private Choice<ApprovalMethod>? _approvalMethod;
    private string _approvalNote = "";

    private Choice<Guid>? _warehouse;
    private Choice<SettlementType>? _settlement;
    private Choice<SettlementType>? _paymentMethod;
    private string _paymentAmount = "";
    private string _cancelReason = "";

    /// <summary> Quote text boxes only count once they themselves change — never a blur that moves nothing. </summary>
    private bool _dirtyQuote;

    /// <summary>
    /// Used only in new-order mode after the first vehicle search. If that id is not among the
    /// active vehicles returned, Vehicle ends up null.
    /// </summary>
    private readonly Guid? _preselectVehicle;
    public WorkOrderViewModel(INavigator navigator, Guid? id = null, Guid? vehicleId = null) : base(navigator)
    {
        _id = id;
        _preselectVehicle = vehicleId;

        // Opening needs no id yet, a chosen vehicle and a complaint that is not blank. The
        // odometer is checked inside OpenAsync instead.
        OpenCommand = new AsyncCommand(OpenAsync, () => CanManage && _id is null && Vehicle is not null && _complaint.Trim().Length > 0);
        SaveDetailsCommand = new AsyncCommand(SaveDetailsAsync, () => CanManage && View?.CanEditQuote == true);
        AddLaborCommand = new RelayCommand(() => AddLine(false), () => CanEditQuote);
        AddPartCommand = new RelayCommand(() => AddLine(true), () => CanEditQuote);
        // The row arrives as the command parameter. With a null CanExecute the command stays
        // enabled, so the edit permission is checked inside the action.
        RemoveLineCommand = new RelayCommand(p => { if (p is EstimateLineRow r && CanEditQuote) { Lines.Remove(r); MarkQuoteDirty(); } }, null);
        SaveQuoteCommand = new AsyncCommand(SaveQuoteAsync, () => CanEditQuote && Lines.Count > 0);
        // Disabled while the quote is dirty, so the printed quotation matches what was last saved.
        PrintQuoteCommand = new RelayCommand(() => { if (_view?.QuotationId is { } q) InvoicePrinter.Preview(InvoiceMode.Quotation, q); }, () => _view?.QuotationId is not null && !_dirtyQuote);
        // Approval needs a saved, clean quote and an approver name at least two characters long
        // after trimming.
        ApproveCommand = new AsyncCommand(ApproveAsync, () => CanManage && View?.CanApprove == true && !_dirtyQuote && _approvedBy.Trim().Length > 1);

        // Works only on the screen: each part row's Move gets its remaining quantity, so 2.5
        // becomes "2.5" and 3 becomes "3". Rows with nothing remaining are cleared. Move changes
        // are ignored by dirty tracking, so this never dirties the quote.
        IssueAllCommand = new RelayCommand(() =>
        {
            foreach (var line in Lines)
                if (line.IsPart)
                    line.Move = line.Remaining > 0 ? line.Remaining.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        });
        // Issuing is blocked while the quote is dirty. ReturnCommand below does not check the
        // dirty flag.
        IssueCommand = new AsyncCommand(() => MovePartsAsync(issue: true), () => CanManage && View?.CanIssueParts == true && _warehouse is not null && !_dirtyQuote);
        ReturnCommand = new AsyncCommand(() => MovePartsAsync(issue: false), () => CanManage && View?.CanReturnParts == true && _warehouse is not null);
        CompleteCommand = new AsyncCommand(CompleteAsync, () => CanManage && View?.CanComplete == true);
        // Invoicing needs a settlement choice and a saved quote.
        InvoiceCommand = new AsyncCommand(InvoiceAsync, () => CanManage && View?.CanInvoice == true && _settlement is not null && !_dirtyQuote);
        PrintInvoiceCommand = new RelayCommand(() => { if (_view?.InvoiceId is { } inv) InvoicePrinter.Preview(InvoiceMode.Sales, inv); }, () => _view?.InvoiceId is not null);
        PayCommand = new AsyncCommand(PayAsync, () => CanManage && View?.CanPay == true && _paymentMethod is not null);
        // The cancel reason must have at least three characters after trimming.
        CancelOrderCommand = new AsyncCommand(CancelAsync, () => CanManage && View?.CanCancel == true && _cancelReason.Trim().Length > 2);
        RefreshCommand = new AsyncCommand(LoadAsync);

        // HasLines is computed, so it is re-announced on every add, remove or clear.
        Lines.CollectionChanged += (_, _) => OnPropertyChanged(nameof(HasLines));
    }

    // ---------------- header ----------------
    public override string Title => _view is null ? "أمر شغل جديد" : $"أمر الشغل {_view.Number}";
    /// <summary>
    /// Read again on every CanExecute evaluation, so the permission is checked at each requery.
    /// </summary>
    private bool CanManage => Session.Can("workshop.manage");
    private bool CanEditQuote => CanManage && _view?.CanEditQuote == true;
    public bool IsNew => _id is null;
    /// <summary>
    /// Setting View also re-announces IsNew and the title, which both depend on it.
    /// </summary>
    public WorkOrderView? View { get => _view; private set { Set(ref _view, value); OnPropertyChanged(nameof(IsNew)); OnPropertyChanged("IsOpen"); RaiseTitleChanged(); } }

    public bool HasLines => Lines.Count > 0;

    // ---------------- opening screen ----------------
    public ObservableCollection<VehicleView> Vehicles { get; } = [];
    /// <summary>
    /// Each change to the search text starts a search without awaiting it. Failures are caught
    /// inside SearchVehiclesAsync and shown through Error.
    /// </summary>
    public string VehicleSearch { get => _vehicleSearch; set { if (Set(ref _vehicleSearch, value ?? "")) _ = SearchVehiclesAsync(); } }
    public VehicleView? Vehicle
    {
        get => _vehicle;
        // Picking a vehicle fills the odometer from its last reading only while the field is
        // empty, so a typed reading is kept. For example, LastOdometer 85000 with a blank field
        // gives "85000".
        set { if (Set(ref _vehicle, value) && value?.LastOdometer is int km && _odometer.Length == 0) Odometer = km.ToString(System.Globalization.CultureInfo.InvariantCulture); }
    }
    public string Odometer { get => _odometer; set => Set(ref _odometer, value ?? ""); }
    public string Complaint { get => _complaint; set => Set(ref _complaint, value ?? ""); }
    public string Diagnosis { get => _diagnosis; set => Set(ref _diagnosis, value ?? ""); }
    public string Technician { get => _technician; set => Set(ref _technician, value ?? ""); }
    public string Notes { get => _notes; set => Set(ref _notes, value ?? ""); }
    public DateTime? Promised { get => _promised; set => Set(ref _promised, value); }

    // ---------------- quote lines ----------------
    public ObservableCollection<EstimateLineRow> Lines { get; } = [];
    public ObservableCollection<ProductView> Parts { get; } = [];

    public ObservableCollection<Choice<Guid>> Warehouses { get; } = [];
    /// <summary>
    /// One choice for each ApprovalMethod enum value, labelled by WorkshopService.MethodText.
    /// </summary>
    public IReadOnlyList<Choice<ApprovalMethod>> ApprovalMethods { get; } = Enum.GetValues<ApprovalMethod>().Select(m => new Choice<ApprovalMethod>(m, WorkshopService.MethodText(m))).ToList();

    /// <summary>
    /// Invoice settlement choices include Credit. PaymentMethods below offers only Cash, Card and
    /// Bank.
    /// </summary>
    public IReadOnlyList<Choice<SettlementType>> Settlements { get; } = new[]
    {
        new Choice<SettlementType>(SettlementType.Cash, "نقداً (مسدد)"),
        new Choice<SettlementType>(SettlementType.Card, "شبكة / مدى (مسدد)"),
        new Choice<SettlementType>(SettlementType.Bank, "تحويل بنكي (مسدد)"),
        new Choice<SettlementType>(SettlementType.Credit, "آجل على حساب العميل")
    };
    public IReadOnlyList<Choice<SettlementType>> PaymentMethods { get; } = new[]
    {
        new Choice<SettlementType>(SettlementType.Cash, "نقداً"),
        new Choice<SettlementType>(SettlementType.Card, "شبكة / مدى"),
        new Choice<SettlementType>(SettlementType.Bank, "تحويل بنكي")
    };

    // ---------------- approval ----------------
    public string ApprovedBy { get => _approvedBy; set => Set(ref _approvedBy, value ?? ""); }
    public Choice<ApprovalMethod>? ApprovalMethod { get => _approvalMethod; set => Set(ref _approvalMethod, value); }
    public string ApprovalNote { get => _approvalNote; set => Set(ref _approvalNote, value ?? ""); }

    // ---------------- parts & invoicing ----------------
    public Choice<Guid>? Warehouse { get => _warehouse; set => Set(ref _warehouse, value); }
    public Choice<SettlementType>? Settlement { get => _settlement; set => Set(ref _settlement, value); }
    public Choice<SettlementType>? PaymentMethod { get => _paymentMethod; set => Set(ref _paymentMethod, value); }
    public string PaymentAmount { get => _paymentAmount; set => Set(ref _paymentAmount, value ?? ""); }
    public string CancelReason { get => _cancelReason; set => Set(ref _cancelReason, value ?? ""); }

    // ---------------- status lines shown at each stage ----------------
    public bool QuoteDirty => _dirtyQuote;
    /// <summary>
    /// Checked in this order: no quotation yet, then unsaved edits, then edits made since approval,
    /// otherwise the saved totals.
    /// </summary>
    public string QuoteStatus => _view is null
        ? ""
        : _view.QuotationNumber is null
            ? "لم يُعدّ عرض السعر بعد. أضف الأجور والقطع ثم احفظ."
            : _dirtyQuote
                ? "تعديلات غير محفوظة على العرض — احفظ العرض (وأي تعديل بعد الموافقة يتطلب موافقة جديدة)."
                : _view.QuoteChangedSinceApproval
                    ? "عُدّل العرض بعد الموافقة: سجّل موافقة العميل من جديد."
                    : $"عرض السعر {_view.QuotationNumber}: الإجمالي قبل الضريبة {_view.TotalNet:N2} — الضريبة {_view.TotalTax:N2} — الإجمالي {_view.GrandTotal:N2} ريال";

    /// <summary>
    /// When ApprovedAt is set, the approval is shown in local time and ApprovalMethod is read with
    /// !. Otherwise the text depends on whether the status is Quoted.
    /// </summary>
    public string ApprovalStatus => _view is null
        ? "تُسجَّل الموافقة بعد حفظ عرض السعر."
        : _view.ApprovedAt is { } at
            ? $"وافق {_view.ApprovedByName} ({WorkshopService.MethodText(_view.ApprovalMethod!.Value)}) في {at.ToLocalTime():yyyy/MM/dd HH:mm} على {_view.ApprovedTotal:N2} ريال" + (string.IsNullOrWhiteSpace(_view.ApprovalNote) ? "" : " — " + _view.ApprovalNote)
            : _view.Status == WorkOrderStatus.Quoted ? "بانتظار موافقة العميل على عرض السعر." : "تُسجَّل الموافقة بعد حفظ عرض السعر.";

    /// <summary>
    /// Checked in this order: the issued invoice with paid and outstanding amounts, then ready to
    /// invoice, then parts not yet complete, otherwise waiting for approval.
    /// </summary>
    public string InvoiceStatusText => _view is null
        ? "تصدر الفاتورة بعد موافقة العميل."
        : _view.InvoiceNumber is { } inv
            ? $"الفاتورة {inv} ({_view.InvoiceStatus}) — الإجمالي {_view.InvoiceTotal:N2} — المسدد {_view.PaidAmount:N2} — المتبقي {_view.Outstanding:N2} ريال"
            : _view.CanInvoice ? "جاهز للفوترة: تصدر فاتورة مبيعات مطابقة لعرض السعر المعتمد وتُبلّغ للهيئة كباقي الفواتير."
            : !_view.PartsComplete ? "اصرف كل القطع المعتمدة (أو أرجع الزائد) قبل الفوترة."
            : "تصدر الفاتورة بعد موافقة العميل.";

    // ---------------- commands ----------------
    public AsyncCommand OpenCommand { get; }
    public AsyncCommand SaveDetailsCommand { get; }
    public RelayCommand AddLaborCommand { get; }
    public RelayCommand AddPartCommand { get; }
    public RelayCommand RemoveLineCommand { get; }
    public AsyncCommand SaveQuoteCommand { get; }
    public RelayCommand PrintQuoteCommand { get; }
    public AsyncCommand ApproveCommand { get; }
    public RelayCommand IssueAllCommand { get; }
    public AsyncCommand IssueCommand { get; }
    public AsyncCommand ReturnCommand { get; }
    public AsyncCommand CompleteCommand { get; }
    public AsyncCommand InvoiceCommand { get; }
    public RelayCommand PrintInvoiceCommand { get; }
    public AsyncCommand PayCommand { get; }
    public AsyncCommand CancelOrderCommand { get; }
    public AsyncCommand RefreshCommand { get; }

    /// <summary>
    /// Only a dirty quote raises the leave-page warning. Unsaved header details or approval fields
    /// do not.
    /// </summary>
    public override string? UnsavedChangesWarning => _dirtyQuote ? "لم يُحفظ تعديل عرض السعر." : null;

    /// <summary>
    /// Lists are filled only while empty and choices are defaulted with ??=, so RefreshCommand can
    /// rerun this without duplicating entries or resetting what the user chose.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        _setup ??= await AppHost.Run<WorkshopService, WorkshopSetupView>(s => s.EnsureSetupAsync());

        if (Warehouses.Count == 0)
        {
            foreach (var (id, name) in _setup.PartsWarehouses) Warehouses.Add(new Choice<Guid>(id, name));
            // Preselects the first warehouse. With no parts warehouse it stays null, which keeps
            // Issue and Return disabled.
            Warehouse = Warehouses.FirstOrDefault();   
        }

        // Keeps only stock products, sorted by Arabic name. This list must be loaded before
        // ReloadAsync, which matches each part line to it by product id.
        if (Parts.Count == 0)
            foreach (var p in (await AppHost.Run<CatalogService, IReadOnlyList<ProductView>>(s => s.ListProductsAsync(false))).Where(p => p.Type == ProductType.Stock).OrderBy(p => p.NameAr))
                Parts.Add(p);

        Settlement ??= Settlements[0];
        PaymentMethod ??= PaymentMethods[0];
        ApprovalMethod ??= ApprovalMethods[0];

        // A new order only needs the vehicle list and an optional preselection; there is nothing
        // to reload yet.
        if (_id is null)
        {
            await SearchVehiclesAsync();
            if (_preselectVehicle is { } pv) Vehicle = Vehicles.FirstOrDefault(v => v.Id == pv);
            return;
        }
        await ReloadAsync();
    });

    /// <summary>
    /// Rebuilds the whole form from the server copy. Header fields are overwritten, so detail edits
    /// that were not saved are lost.
    /// </summary>
    private async Task ReloadAsync()
    {
        var id = _id!.Value;
        var view = await AppHost.Run<WorkshopService, WorkOrderView>(s => s.GetAsync(id));
        View = view;

        Complaint = view.Complaint;
        Diagnosis = view.Diagnosis ?? "";
        Technician = view.Technician ?? "";
        Notes = view.Notes ?? "";
        Promised = view.PromisedDate?.ToDateTime(TimeOnly.MinValue);
        // The approver defaults to the customer name only while the field is empty, so a name
        // already typed survives reloads.
        if (_approvedBy.Length == 0) ApprovedBy = view.CustomerName;
        // Prefills the outstanding balance, for example 115.5 becomes "115.5". The field is blank
        // once nothing is owed.
        PaymentAmount = view.Outstanding > 0 ? view.Outstanding.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";

        // Rows are recreated, so any Move quantities typed earlier are dropped.
        Lines.Clear();
        foreach (var l in view.Lines)
        {
            // Quantity and price keep up to four decimals and discount two, all in invariant
            // culture, matching how TryDecimal parses them back.
            var row = new EstimateLineRow(l.IsPart)
            {
                Description = l.Description,
                Quantity = l.Quantity.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                Price = l.UnitPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture),
                Discount = l.Discount.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                Total = l.Total,
                Issued = l.Issued,
                Remaining = l.Remaining
            };
            // A product not found in Parts leaves Part null, and TryBuildLines then rejects the
            // row until a part is chosen.
            if (l.IsPart) row.Part = Parts.FirstOrDefault(p => p.Id == l.ProductId);
            row.Description = l.Description;
            row.Price = l.UnitPrice.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

            // The handler is attached after the row is filled, so loading does not mark the quote
            // dirty. Move is excluded because issue and return quantities are not part of the
            // quote.
            row.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(EstimateLineRow.Move)) MarkQuoteDirty();
            };
            Lines.Add(row);
        }
        // Cleared last, so the freshly loaded quote counts as saved.
        _dirtyQuote = false;
        RaiseStatus();
    }

    /// <summary>
    /// Re-announces the status texts and forces WPF to requery every command, since many CanExecute
    /// checks read fields that raise no notification.
    /// </summary>
    private void RaiseStatus()
    {
        OnPropertyChanged(nameof(QuoteDirty));
        OnPropertyChanged(nameof(QuoteStatus));
        OnPropertyChanged(nameof(ApprovalStatus));
        OnPropertyChanged(nameof(InvoiceStatusText));
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Only the first change after a save raises notifications; later edits return early.
    /// </summary>
    private void MarkQuoteDirty()
    {
        if (_dirtyQuote) return;
        _dirtyQuote = true;
        RaiseStatus();
    }

    /// <summary>
    /// New rows are hooked the same way as reloaded rows and mark the quote dirty at once, so even
    /// a blank line blocks approval until it is saved.
    /// </summary>
    private void AddLine(bool isPart)
    {
        var row = new EstimateLineRow(isPart) { Description = isPart ? "" : "" };
        row.PropertyChanged += (_, e) => { if (e.PropertyName != nameof(EstimateLineRow.Move)) MarkQuoteDirty(); };
        Lines.Add(row);
        MarkQuoteDirty();
    }

    /// <summary>
    /// Captures the search text before awaiting. Only active vehicles are listed, and the current
    /// selection is kept if it is still in the results, otherwise it becomes null.
    /// </summary>
    private async Task SearchVehiclesAsync()
    {
        var search = _vehicleSearch;
        try
        {
            var list = await AppHost.Run<WorkshopService, IReadOnlyList<VehicleView>>(s => s.ListVehiclesAsync(search));
            var keep = _vehicle?.Id;
            Vehicles.Clear();
            foreach (var v in list.Where(v => v.IsActive)) Vehicles.Add(v);
            // Assigns the field directly, so the odometer prefill in the Vehicle setter does not
            // run again.
            if (keep is Guid id) _vehicle = Vehicles.FirstOrDefault(v => v.Id == id);
        }
        catch (Exception ex) { Error = ex.Message; }
    }

    // ---------------- flow ----------------
    private async Task OpenAsync()
    {
        // A non-numeric odometer stops here, before any service call.
        if (!VehiclesViewModel.TryInt(_odometer, out var km)) { Error = "قراءة العداد أرقام فقط."; return; }
        // Dated with the local Today and sent with a fresh "wo-" key. The promised DateTime is
        // reduced to a DateOnly.
        var request = new OpenWorkOrderRequest(_vehicle!.Id, Today, km, _complaint, _technician, Promised is { } p ? DateOnly.FromDateTime(p) : null, _notes, "wo-" + Guid.NewGuid().ToString("N"));
        Ralrotix.Application.Operations.DocumentPostResult? result = null;
        // RunAsync returns false when the call fails; the lambda stores the posted result for the
        // next step.
        if (!await RunAsync(async () => { result = await AppHost.Run<WorkshopService, Ralrotix.Application.Operations.DocumentPostResult>(s => s.OpenAsync(request)); })) return;

        // With the id set, the reload switches the form to existing-order mode.
        _id = result!.Id;
        await RunAsync(ReloadAsync);
    }

    private async Task SaveDetailsAsync()
    {
        // Sends the current header fields, then reloads only if the update succeeded.
        var input = new WorkOrderDetailsInput(_complaint, _diagnosis, _technician, _promised is { } p ? DateOnly.FromDateTime(p) : null, _notes);
        var id = _id!.Value;
        if (await RunAsync(() => AppHost.Run<WorkshopService>(s => s.UpdateDetailsAsync(id, input)))) await RunAsync(ReloadAsync);
    }

    /// <summary>
    /// Stops at the first bad row, numbering rows from 1 in the error. A blank labour description
    /// gets a default written back to the row, which marks the quote dirty until the next reload
    /// clears it.
    /// </summary>
    private bool TryBuildLines(out List<EstimateLine> lines)
    {
        lines = [];
        var labor = _setup!.LaborProductId;
        foreach (var (r, n) in Lines.Select((r, i) => (r, i + 1)))
        {
            if (!TryDecimal(r.Quantity, out var qty) || !TryDecimal(r.Price, out var price) || !TryDecimal(r.Discount, out var disc))
            { Error = $"السطر {n}: الكمية والسعر والخصم أرقام."; return false; }
            if (r.IsPart && r.Part is null) { Error = $"السطر {n}: اختر القطعة من المخزون."; return false; }
            if (!r.IsPart && string.IsNullOrWhiteSpace(r.Description)) r.Description = "أجور عمل";

            // Parts use the chosen product id and labour uses the setup's labour product. The
            // description is trimmed, or null when blank.
            lines.Add(new EstimateLine(r.IsPart ? r.Part!.Id : labor, qty, price, disc, string.IsNullOrWhiteSpace(r.Description) ? null : r.Description.Trim()));
        }
        return true;
    }

    /// <summary>
    /// Blank text counts as 0 and succeeds, so an empty quantity, price or discount is sent as
    /// zero. Parsing uses NumberStyles.Number in invariant culture, so "1,250.5" gives 1250.5.
    /// </summary>
    private static bool TryDecimal(string text, out decimal value)
    {
        var t = VehiclesViewModel.Normalize(text);
        if (t.Length == 0) { value = 0; return true; }
        return decimal.TryParse(t, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// The quote is sent whole with today's date. On failure the flag stays dirty, and on success
    /// ReloadAsync clears it.
    /// </summary>
    private async Task SaveQuoteAsync()
    {
        if (!TryBuildLines(out var lines)) return;
        var id = _id!.Value;
        if (!await RunAsync(
                () => AppHost.Run<WorkshopService, Ralrotix.Application.Operations.DocumentPostResult>(
                    s => s.SaveEstimateAsync(id, new EstimateRequest(Today, lines)))))
            return;

        await ReloadAsync();
    }

    private async Task ApproveAsync()
    {
        // Sends the approver, method and note. The note is cleared only after success, so a failed
        // attempt keeps what was typed.
        var request = new CustomerApproval(_approvedBy, _approvalMethod!.Value, _approvalNote);
        var id = _id!.Value;
        if (await RunAsync(() => AppHost.Run<WorkshopService>(s => s.ApproveAsync(id, request)))) { ApprovalNote = ""; await RunAsync(ReloadAsync); }
    }

    /// <summary> Issue (approved → issued) what the mechanic typed in that row, or return part of it. </summary>
    private async Task MovePartsAsync(bool issue)
    {
        // Only part rows with a product and a non-blank Move are collected. One zero, negative or
        // unreadable quantity cancels the whole request.
        var moves = new List<PartQuantity>();
        foreach (var r in Lines.Where(l => l.IsPart && l.Part is not null && l.Move.Trim().Length > 0))
        {
            if (!TryDecimal(r.Move, out var q) || q <= 0) { Error = $"«{r.Description}»: كمية الصرف/الإرجاع رقم موجب."; return; }
            moves.Add(new PartQuantity(r.Part!.Id, q));
        }
        if (moves.Count == 0) { Error = issue ? "اكتب الكمية في عمود «صرف/إرجاع» أو اضغط «تعبئة المتبقي»." : "اكتب كمية الإرجاع في عمود «صرف/إرجاع»."; return; }

        var id = _id!.Value;
        // All moves go in one request from the selected warehouse, with a fresh key whose prefix
        // differs for issue and return.
        var request = new PartsMoveRequest(_warehouse!.Value, Today, moves, (issue ? "wo-issue-" : "wo-return-") + Guid.NewGuid().ToString("N"));
        if (await RunAsync(() => issue ? AppHost.Run<WorkshopService>(s => s.IssuePartsAsync(id, request)) : AppHost.Run<WorkshopService>(s => s.ReturnPartsAsync(id, request)))) await RunAsync(ReloadAsync);
    }

    /// <summary>
    /// Completion carries no input, and the refreshed View then decides what comes next.
    /// </summary>
    private async Task CompleteAsync()
    {
        var id = _id!.Value;
        if (await RunAsync(() => AppHost.Run<WorkshopService>(s => s.CompleteAsync(id)))) await RunAsync(ReloadAsync);
    }

    /// <summary>
    /// Asks for confirmation showing the grand total and settlement. The key is built from the
    /// order id, so every attempt for the same order sends the same key.
    /// </summary>
    private async Task InvoiceAsync()
    {
        var settlement = _settlement!.Value;
        if (!ErrorPresenter.Confirm($"إصدار فاتورة المبيعات بمبلغ {_view!.GrandTotal:N2} ريال ({_settlement.Name})؟\nبعد الإصدار لا يُعدّل أمر الشغل، والتصحيح بإشعار دائن/مدين أو مرتجع.", "تأكيد")) return;

        var id = _id!.Value;
        var request = new WorkOrderInvoiceRequest(Today, settlement, "wo-inv-" + id.ToString("N"));
        Ralrotix.Application.Operations.DocumentPostResult? invoice = null;
        if (!await RunAsync(async () => { invoice = await AppHost.Run<WorkshopService, Ralrotix.Application.Operations.DocumentPostResult>(s => s.InvoiceAsync(id, request)); })) return;
        await RunAsync(ReloadAsync);
        // Reloads first so the screen shows the invoice, then offers to print it only if one was
        // returned.
        if (invoice is not null && ErrorPresenter.Confirm($"صدرت الفاتورة {invoice.Number}. طباعتها الآن؟", "الفاتورة"))
            InvoicePrinter.Preview(InvoiceMode.Sales, invoice.Id);
    }

    private async Task PayAsync()
    {
        // A blank amount parses as 0 and is rejected along with negative or unreadable amounts.
        if (!TryDecimal(_paymentAmount, out var amount) || amount <= 0) { Error = "اكتب مبلغ السداد."; return; }
        var id = _id!.Value;
        var request = new WorkOrderPaymentRequest(Today, _paymentMethod!.Value, amount, "wo-pay-" + Guid.NewGuid().ToString("N"));
        if (await RunAsync(() => AppHost.Run<WorkshopService, Ralrotix.Application.Operations.DocumentPostResult>(s => s.RecordPaymentAsync(id, request)))) await RunAsync(ReloadAsync);
    }

    private async Task CancelAsync()
    {
        // Needs an explicit confirmation. The reason is cleared only after the service accepts the
        // cancellation.
        if (!ErrorPresenter.ConfirmDanger($"إلغاء أمر الشغل {_view!.Number}؟ يُلغى عرض السعر المرتبط به أيضاً.", "تحذير")) return;
        var id = _id!.Value;
        var reason = _cancelReason;
        if (await RunAsync(() => AppHost.Run<WorkshopService>(s => s.CancelAsync(id, reason)))) { CancelReason = ""; await RunAsync(ReloadAsync); }
    }

    /// <summary>
    /// Local machine date, used for every document this form posts.
    /// </summary>
    private static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);
}
