/*
 * Drives the correction page for one sales invoice. It loads the invoice's correction status from
 * InvoiceCorrectionService, mirrors its lines into row collections, and keeps a live summary of
 * the planned increase. Changing the debit type, the independent-sale switch or any debit line
 * reruns Recalc, which rewrites the summary strings and raises their notifications. Issuing runs
 * preview, confirmation and creation in that order, then the e-invoicing background step, a reload
 * and an offer to print. Credit returns and full corrections open other editor pages, while
 * cancellation and debit issuing are handled here and gated on the loaded status and session
 * permissions.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

public sealed class InvoiceCorrectionViewModel : PageViewModel
{
    private readonly Guid _id;
    /// <summary>
    /// Null until LoadAsync has run; CanAct, CanDebitNote and most display properties treat null as
    /// "nothing to act on".
    /// </summary>
    private CorrectionStatus? _status;
    /// <summary>
    /// Stays null until the first LoadAsync, which picks the first option (customer credit) only if
    /// nothing is chosen yet, so the user's choice survives reloads.
    /// </summary>
    private SettlementOption _settlement = null!;
    private DebitTypeOption _debitType = null!;
    // false = زيادة على الفاتورة الأصلية جزئياً — true = فاتورة مستقلة جديدة بتسلسلها (زيادة الكمية فقط).
    private bool _independentSale;
    private string _reason = "";
    private string _notes = "";
    private DateTime? _date = DateTime.Today;
    /// <summary>
    /// The random part of the request key for preview and create. It stays the same across retries
    /// of one issue and is replaced only after an issue succeeds, so the next debit or additional
    /// sale gets a new key.
    /// </summary>
    private string _debitKey = Guid.NewGuid().ToString("N");

    public InvoiceCorrectionViewModel(INavigator navigator, Guid invoiceId) : base(navigator)
    {
        _id = invoiceId;
        Settlements =
        [
            new SettlementOption(SettlementType.Credit, "على حساب العميل"),
            new SettlementOption(SettlementType.Cash, "نقداً"),
            new SettlementOption(SettlementType.Bank, "تحويل بنكي"),
            new SettlementOption(SettlementType.Card, "شبكة")
        ];
        DebitTypes =
        [
            new DebitTypeOption(DebitNoteType.QuantityIncrease, "زيادة الكمية",
                "كمية إضافية بسعر الوحدة في الأصل — تُصرف من المخزون وتُقيَّد تكلفتها"),
            new DebitTypeOption(DebitNoteType.PriceDifference, "فرق سعر البيع",
                "زيادة متفق عليها في سعر التوريد نفسه — لا حركة مخزون"),
            new DebitTypeOption(DebitNoteType.AdditionalCharges, "رسوم إضافية",
                "رسوم على التوريد نفسه (شحن، تركيب...) — لا حركة مخزون"),
            new DebitTypeOption(DebitNoteType.DiscountCorrection, "تصحيح الخصم",
                "خصم مُنح بالخطأ أو بأكثر من المتفق — لا يتجاوز الخصم الممنوح، ولا حركة مخزون"),
            new DebitTypeOption(DebitNoteType.Other, "أسباب أخرى",
                "زيادة أخرى في قيمة التوريد الأصلي — لا حركة مخزون")
        ];
        _debitType = DebitTypes[0];

        // Returns are edited on the return editor page; the command is enabled only while the
        // invoice is neither cancelled nor fully credited and the session holds sales.return.
        CreditCommand = new RelayCommand(() => Navigator.Navigate(
            new ReturnEditorViewModel(Navigator, InvoiceMode.Sales, _id)),
            () => CanAct && Session.Can("sales.return"));
        DebitCommand = new AsyncCommand(DebitAsync, CanDebitNote);
        // Full correction reopens the invoice in the sales editor and is refused for POS invoices,
        // as well as for cancelled or fully credited ones.
        FullCommand = new RelayCommand(() => Navigator.Navigate(
            new InvoiceEditorViewModel(Navigator, InvoiceMode.Sales, _id)),
            () => CanAct && _status is { IsPos: false } && Session.Can("sales.void"));
        // CanAct is false while _status is null, so CancelAsync can safely dereference _status.
        CancelCommand = new AsyncCommand(CancelAsync, () => CanAct && Session.Can("sales.void"));
        PrintCommand = new RelayCommand(() => InvoicePrinter.Preview(InvoiceMode.Sales, _id));
        PrintRelatedCommand = new RelayCommand(PrintRelated, () => SelectedRelated is not null);
    }

    public override string Title => _status is { } s ? "تصحيح الفاتورة " + s.Number : "تصحيح الفاتورة";

    public IReadOnlyList<SettlementOption> Settlements { get; }
    public IReadOnlyList<DebitTypeOption> DebitTypes { get; }

    public DebitTypeOption DebitType
    {
        get => _debitType;
        set
        {
            // Set reports no change for an identical value; returning early avoids clearing the
            // user's inputs when the same type is reselected.
            if (!Set(ref _debitType, value)) return;
            // Quantity and value types read the same input box differently, so stale input would
            // be misread after a switch.
            foreach (var l in DebitLines) l.Input = ""; // الخيارات المتاحة تختلف بين الكمية والقيمة
            // An independent sale is only allowed in quantity mode. Resetting it here keeps
            // CanDebitNote and IssueLabel from following the independent-sale path in a value
            // mode.
            if (!IsQuantityMode) IndependentSale = false; // الفاتورة المستقلة بكميات فقط
            foreach (var p in new[] { nameof(IsQuantityMode), nameof(IsValueMode), nameof(TypeHint), nameof(IssueLabel) }) OnPropertyChanged(p);
            // Cleared inputs change the totals, so the summary is rebuilt immediately.
            Recalc();
        }
    }

    /// <summary>زيادة كمية: وحدات إضافية تُصرف من المخزون.</summary>
    public bool IsQuantityMode => _debitType?.Type == DebitNoteType.QuantityIncrease;
    public bool IsValueMode => !IsQuantityMode;
    public string TypeHint => _debitType?.Hint ?? "";

    public bool IndependentSale
    {
        get => _independentSale;
        set
        {
            if (!Set(ref _independentSale, value)) return;
            OnPropertyChanged(nameof(CorrectionOfOriginal));
            OnPropertyChanged(nameof(IssueLabel));
            // Recalc is needed because SummaryDocument switches between the debit-note text and
            // the new-invoice text.
            Recalc();
        }
    }

    /// <summary>زيادة على الفاتورة الأصلية جزئياً — الوضع الافتراضي، ويبقى الإشعار المدين الإلكتروني.</summary>
    public bool CorrectionOfOriginal
    {
        get => !_independentSale;
        set => IndependentSale = !value;
    }

    /// <summary>
    /// The new-invoice label needs both quantity mode and the independent flag. The flag is forced
    /// off outside quantity mode, but the check keeps the label consistent if that ever lapses.
    /// </summary>
    public string IssueLabel => IsQuantityMode && _independentSale
        ? "معاينة وإصدار الفاتورة الجديدة" : "معاينة وإصدار الإشعار المدين";

    /// <summary>
    /// Sums net and tax over every debit line, asks each row to refresh, formats the three money
    /// totals, then rebuilds the document and stock descriptions and raises change notifications
    /// for all five summary properties.
    /// </summary>
    private void Recalc()
    {
        var net = DebitLines.Sum(l => l.NetValue);
        var tax = DebitLines.Sum(l => l.TaxValue);
        foreach (var l in DebitLines) l.Refresh();
        SummaryNet = Display.Money(net);
        SummaryTax = Display.Money(tax);
        SummaryTotal = Display.Money(net + tax);
        // The label depends on whether the loaded invoice is simplified; before loading, _status
        // is null and the B2B text is used.
        var tax0 = _status?.Simplified == true ? "مبسط (B2C — إبلاغ)" : "ضريبي (B2B — اعتماد)";
        SummaryDocument = IsQuantityMode && _independentSale
            ? "فاتورة مبيعات جديدة مستقلة بتسلسلها — " + tax0 + ". القيم تقديرية هنا وتُحسب بدقة في المعاينة."
            : "إشعار مدين إلكتروني 383 مرتبط بالفاتورة " + _status?.Number + " — " + tax0;
        // Only lines with a value whose product is stocked count. For example, stock lines of 2
        // and 3 plus a service line of 4 give 5, so the text names 5 units from the invoice's
        // warehouse.
        var stockQty = DebitLines.Where(l => l.Value is not null && l.Data.IsStock).Sum(l => l.Value!.Value);
        // Value modes never move stock. In quantity mode with no stock quantity entered yet, a
        // generic warehouse sentence is shown instead of a zero count.
        SummaryStock = !IsQuantityMode ? "لا حركة مخزون (تصحيح مالي)"
            : stockQty > 0 ? $"يُصرف {Display.Qty(stockQty)} من مستودع {_status?.WarehouseName} وتُقيَّد تكلفته"
            : "تُصرف الكمية الإضافية من مستودع الفاتورة";
        foreach (var p in new[] { nameof(SummaryNet), nameof(SummaryTax), nameof(SummaryTotal), nameof(SummaryDocument), nameof(SummaryStock) })
            OnPropertyChanged(p);
    }

    public string SummaryNet { get; private set; } = "0.00";
    public string SummaryTax { get; private set; } = "0.00";
    public string SummaryTotal { get; private set; } = "0.00";
    public string SummaryDocument { get; private set; } = "";
    public string SummaryStock { get; private set; } = "";
    public ObservableCollection<CorrectionLineRow> Lines { get; } = [];
    public ObservableCollection<RelatedRow> Related { get; } = [];
    public ObservableCollection<DebitLineRow> DebitLines { get; } = [];
    public RelayCommand CreditCommand { get; }
    public AsyncCommand DebitCommand { get; }
    public RelayCommand FullCommand { get; }
    public AsyncCommand CancelCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand PrintRelatedCommand { get; }
    public RelatedRow? SelectedRelated { get; set; }

    /// <summary>
    /// A missing status fails the pattern, so nothing can be done before loading or when loading
    /// failed.
    /// </summary>
    public bool CanAct => _status is { IsCancelled: false, FullyCredited: false };

    public string Header => _status is not { } s ? ""
        : $"{s.Number} · {Display.Date(s.Date)} · {s.Party}" + (s.EInvoiceStatus is null ? "" : " · الفوترة الإلكترونية: " + s.EInvoiceStatus);

    /// <summary>
    /// CurrentTotal is shown as original − credits + debits, e.g. 1000 − 200 + 50 = 850, all taken
    /// from the service rather than computed here.
    /// </summary>
    public string Totals => _status is not { } s ? ""
        : $"الأصل {Display.Money(s.OriginalTotal)} − إشعارات دائنة {Display.Money(s.CreditedTotal)} + إشعارات مدينة {Display.Money(s.DebitedTotal)} = القيمة الحالية {Display.Money(s.CurrentTotal)}";

    public string Method => _status?.Method ?? "";

    /// <summary>
    /// Cancelled is tested before fully credited, so a cancelled invoice shows only the
    /// cancellation message.
    /// </summary>
    public string StateText => _status switch
    {
        null => "",
        { IsCancelled: true } => "الفاتورة ملغاة — لا تصحيح عليها.",
        { FullyCredited: true } => "الفاتورة مرتجعة/مصحّحة بالكامل — لا يمكن إرجاع أو إلغاء أو تصحيح المزيد منها.",
        _ => ""
    };

    public bool HasState => StateText.Length > 0;

    public string Reason { get => _reason; set => Set(ref _reason, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }
    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    public SettlementOption Settlement { get => _settlement; set => Set(ref _settlement, value); }

    /// <summary>
    /// Reloads the status and rebuilds all three row collections from scratch. Each DebitLineRow
    /// receives a live check of the current mode and Recalc as its change callback, so typing in a
    /// row updates the summary.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        _status = await AppHost.Run<InvoiceCorrectionService, CorrectionStatus>(s => s.GetStatusAsync(_id));
        Lines.Clear();
        foreach (var l in _status.Lines) Lines.Add(new CorrectionLineRow(l));
        Related.Clear();
        foreach (var d in _status.Related) Related.Add(new RelatedRow(d));
        DebitLines.Clear();
        foreach (var l in _status.Lines) DebitLines.Add(new DebitLineRow(l, () => IsQuantityMode, Recalc));
        // Only fills Settlement when it is still unset; the first load therefore defaults to
        // customer credit.
        Settlement ??= Settlements[0];
        Recalc();
        foreach (var n in new[] { nameof(Title), nameof(Header), nameof(Totals), nameof(Method), nameof(StateText), nameof(HasState), nameof(CanAct) })
            OnPropertyChanged(n);
        RaiseTitleChanged();
        // Command availability depends on _status, which has no change notification of its own, so
        // WPF is told to re-query every CanExecute.
        CommandManager.InvalidateRequerySuggested();
    });

    /// <summary>
    /// Every activation refetches, so returning from the return or full-correction editor shows
    /// their effect.
    /// </summary>
    public override Task OnActivatedAsync() => LoadAsync();

    /// <summary>
    /// Renders a service preview as plain text for the warning and confirmation dialogs. Lines with
    /// a positive quantity show quantity × unit price; others show only net and tax. Available
    /// stock is appended when the preview supplies it, followed by totals, the stock effect and any
    /// warnings.
    /// </summary>
    private static string PreviewText(DocumentPreview p)
    {
        var m = new System.Text.StringBuilder();
        m.AppendLine(p.DocumentKind);
        m.AppendLine(p.EInvoiceType);
        m.AppendLine();
        foreach (var l in p.Lines)
            m.AppendLine(l.Quantity > 0
                ? $"• {l.Description}: {Display.Qty(l.Quantity)} × {Display.Money(l.UnitPrice)} = {Display.Money(l.Net)} + ضريبة {Display.Money(l.Tax)}" + (l.Available is { } a ? $" (المتوفر {Display.Qty(a)})" : "")
                : $"• {l.Description}: {Display.Money(l.Net)} + ضريبة {Display.Money(l.Tax)}");
        m.AppendLine();
        m.AppendLine($"القيمة قبل الضريبة: {Display.Money(p.TotalNet)}");
        m.AppendLine($"ضريبة القيمة المضافة: {Display.Money(p.TotalTax)}");
        m.AppendLine($"الإجمالي: {Display.Money(p.GrandTotal)} ريال");
        m.AppendLine(p.MovesStock ? "المخزون: تُصرف الكميات أعلاه وتُقيَّد تكلفتها." : "المخزون: لا حركة.");
        foreach (var w in p.Warnings) m.AppendLine("⚠ " + w);
        return m.ToString();
    }

    private async Task DebitAsync()
    {
        // Silently does nothing until the status is loaded and a settlement and debit type are
        // chosen.
        if (_status is null || Settlement is null || DebitType is null) return;
        // Invalid rows are reported before empty ones, so a malformed entry is never silently
        // dropped by the positive-value filter below.
        var bad = DebitLines.FirstOrDefault(l => l.Invalid);
        if (bad is not null)
        {
            ErrorPresenter.Warn($"السطر {bad.LineNo}: القيمة غير صالحة.", "تنبيه");
            return;
        }
        // Rows with null, zero or negative values are left out of the request.
        var lines = DebitLines.Where(l => l.Value is > 0).ToList();
        if (lines.Count == 0)
        {
            ErrorPresenter.Warn(IsQuantityMode
                ? "أدخل الكمية الإضافية في سطر واحد على الأقل."
                : "أدخل مبلغ الزيادة (قبل الضريبة) في سطر واحد على الأقل.", "تنبيه");
            return;
        }
        var date = Display.ToDateOnly(Date);
        // Blank notes are sent as null instead of an empty string.
        var notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();

        // فاتورة مبيعات مستقلة بتسلسلها: كميات إضافية فقط.
        if (IsQuantityMode && _independentSale)
        {
            var sale = new AdditionalSaleRequest(_id, date, Settlement.Type,
                lines.Select(l => new AdditionalSaleLine(l.LineNo, l.Value!.Value)).ToList(),
                "extra:" + _id + ":" + _debitKey, notes);
            DocumentPreview? sp = null;
            if (!await RunAsync(async () => sp = await AppHost.Run<InvoiceCorrectionService, DocumentPreview>(s => s.PreviewAdditionalSaleAsync(sale))))
                return;
            // When the service refuses, the preview text, including its warnings, is shown instead
            // of a confirmation.
            if (!sp!.CanIssue)
            {
                ErrorPresenter.Warn(PreviewText(sp), "لا يمكن الإصدار");
                return;
            }
            if (!ErrorPresenter.Confirm(PreviewText(sp) + "\nإصدار الفاتورة الجديدة؟", "ملخص قبل الإصدار")) return;
            DocumentPostResult? sr = null;
            if (!await RunAsync(async () => sr = await AppHost.Run<InvoiceCorrectionService, DocumentPostResult>(s => s.CreateAdditionalSaleAsync(sale))))
                return;
            await EInvoicingBackground.AfterPostAsync();
            // A new key is taken only after creation succeeded; a failed attempt keeps the old key
            // for the retry.
            _debitKey = Guid.NewGuid().ToString("N");
            Notes = "";
            await LoadAsync();
            if (ErrorPresenter.Confirm($"صدرت الفاتورة الجديدة {sr!.Number} بإجمالي {Display.Money(sr.GrandTotal)} ريال.\n\nطباعتها الآن؟", "تم"))
                InvoicePrinter.Preview(InvoiceMode.Sales, sr.Id);
            return;
        }

        // The reason is required only for debit notes and is checked after the independent-sale
        // branch has returned.
        if (string.IsNullOrWhiteSpace(Reason))
        {
            ErrorPresenter.Warn("اكتب سبب الإشعار المدين (يُرسل للهيئة مع نوعه).", "تنبيه");
            return;
        }
        // In quantity mode the row value goes into the quantity slot with amount 0; in value modes
        // it is the pre-tax amount with quantity 0.
        var inputs = lines.Select(l => IsQuantityMode
            ? new DebitNoteLineInput(l.LineNo, 0, null, l.Value!.Value)
            : new DebitNoteLineInput(l.LineNo, l.Value!.Value, null, 0)).ToList();
        var req = new DebitNoteRequest(_id, date, Settlement.Type, inputs, Reason.Trim(),
            "debit:" + _id + ":" + _debitKey, notes, DebitType.Type);
        DocumentPreview? p = null;
        if (!await RunAsync(async () => p = await AppHost.Run<InvoiceCorrectionService, DocumentPreview>(s => s.PreviewDebitNoteAsync(req))))
            return;
        if (!p!.CanIssue)
        {
            ErrorPresenter.Warn(PreviewText(p), "لا يمكن الإصدار");
            return;
        }
        if (!ErrorPresenter.Confirm(PreviewText(p) + "\nإصدار الإشعار المدين؟", "ملخص قبل الإصدار")) return;
        DocumentPostResult? r = null;
        if (!await RunAsync(async () => r = await AppHost.Run<InvoiceCorrectionService, DocumentPostResult>(s => s.CreateDebitNoteAsync(req))))
            return;
        await EInvoicingBackground.AfterPostAsync();
        _debitKey = Guid.NewGuid().ToString("N");
        // Clears both Reason and Notes, so the next debit note starts blank.
        Reason = Notes = "";
        await LoadAsync();
        if (ErrorPresenter.Confirm($"صدر الإشعار المدين {r!.Number} بإجمالي {Display.Money(r.GrandTotal)} ريال.\n\nطباعته الآن؟", "تم"))
            InvoicePrinter.Preview(InvoiceMode.SalesDebitNote, r.Id);
    }

    private async Task CancelAsync()
    {
        // The shown amount is CurrentTotal − DebitedTotal, which equals original minus credited;
        // e.g. a current total of 1150 with 150 debited shows 1000.
        var p = PromptWindow.Ask("إلغاء الفاتورة",
            $"يصدر إشعار دائن مرتبط بالفاتورة {_status!.Number} بكل ما تبقى منها ({Display.Money(_status.CurrentTotal - _status.DebitedTotal)} ريال تقريباً).",
            "سبب الإلغاء *", multiline: true, date: DateTime.Today, dateLabel: "تاريخ الإشعار");
        // A null result means the prompt was dismissed, so nothing is sent.
        if (p is null) return;
        var reason = p.Text;
        var date = Display.ToDateOnly(p.Date);
        // Unlike the debit key, this key has no random part and is the same for every cancel
        // attempt on this invoice.
        var key = "cancel:" + _id;
        CorrectionResult? r = null;
        if (!await RunAsync(async () => r = await AppHost.Run<InvoiceCorrectionService, CorrectionResult>(s => s.CancelAsync(_id, reason, date, key)))) return;
        await EInvoicingBackground.AfterPostAsync();
        await LoadAsync();
        // The result says whether the invoice was reversed in the books or closed by a new credit
        // note, and the message names whichever happened.
        ErrorPresenter.Info(r!.ByReversal ? "أُلغيت الفاتورة محاسبياً." : "صدر الإشعار الدائن " + r.CreditNoteNumber + ".", "ميجال المحاسبي");
    }

    private void PrintRelated()
    {
        if (SelectedRelated is null) return;
        // Related documents are matched by their Kind label; any unrecognised kind is printed as a
        // sales invoice.
        var mode = SelectedRelated.Data.Kind switch
        {
            "إشعار دائن" => InvoiceMode.SalesReturn,
            "إشعار مدين" => InvoiceMode.SalesDebitNote,
            _ => InvoiceMode.Sales
        };
        InvoicePrinter.Preview(mode, SelectedRelated.Data.Id);
    }

    /// <summary>
    /// Debit notes need an actionable invoice, the return permission and no related replacement
    /// invoice. The independent-sale path checks only that the invoice is loaded and not cancelled,
    /// plus create and post permissions, so a fully credited invoice can still get an additional
    /// sale.
    /// </summary>
    private bool CanDebitNote() => !(_independentSale && IsQuantityMode)
        ? CanAct && Session.Can("sales.return") && _status?.Related.All(r => r.Kind != "فاتورة بديلة") == true
        : _status is { IsCancelled: false } && Session.Can("sales.create") && Session.Can("sales.post");
}
