/*
 * Runs a return against a posted invoice, for either the sales or the purchase side. An invoice is
 * loaded in one of three ways: from the constructor id in LoadAsync, from the search window in
 * BrowseAsync, or from a typed number in FindAsync. Each way ends in Show, which rebuilds the rows
 * and refund options and renews the request key. Editing a row's quantity text raises
 * PropertyChanged, which reruns Recalculate to refresh each row's amount and the totals. PostAsync
 * checks every row, sends one request carrying the current key, offers printing, then empties the
 * editor so another invoice must be loaded.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Input;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// Sales and purchase returns from a posted invoice: find by number, tick quantities,
/// post. One editor (<see cref="InvoiceMode"/> picks the side) — the screen, the rules
/// and the report are identical for both.
/// </summary>
public sealed class ReturnEditorViewModel : PageViewModel
{
    private readonly InvoiceMode _mode;
    private readonly Guid? _initialInvoiceId;
    private InvoiceForReturn? _invoice;

    public ReturnEditorViewModel(INavigator navigator, InvoiceMode mode, Guid? invoiceId = null) : base(navigator)
    {
        // Purchase and PurchaseReturn both map to Purchase. Every other mode, SalesReturn
        // included, becomes Sales, so IsSales is the only side switch the rest of the class reads.
        _mode = mode == InvoiceMode.Purchase || mode == InvoiceMode.PurchaseReturn
            ? InvoiceMode.Purchase : InvoiceMode.Sales;
        _initialInvoiceId = invoiceId;
        // Find is enabled only while the trimmed number is non-empty.
        FindCommand = new AsyncCommand(FindAsync, () => InvoiceNumber.Trim().Length > 0);
        BrowseCommand = new AsyncCommand(BrowseAsync);
        ReturnAllCommand = new RelayCommand(() =>
        {
            // Fills each returnable row with its whole remaining quantity, formatted invariantly
            // with up to four decimals (2.5 becomes "2.5"). Each assignment fires RowChanged and
            // so recalculates the totals.
            foreach (var row in Rows.Where(r => r.CanReturn))
                row.QuantityText = row.Line.Remaining.ToString("0.####", CultureInfo.InvariantCulture);
        }, () => Rows.Count > 0);
        ClearCommand = new RelayCommand(() => { foreach (var row in Rows) row.QuantityText = ""; },
            () => Rows.Count > 0);
        PostCommand = new AsyncCommand(PostAsync,
            () => _invoice is { IsCancelled: false } && Rows.Any(r => Qty(r) > 0));
        ListCommand = new RelayCommand(() => Navigator.NavigateTo(IsSales ? "sales-returns" : "purchase-returns"));
    }

    /// <summary>فتح بحث الفواتير كنص كامل.</summary>
    public AsyncCommand BrowseCommand { get; }

    private async Task BrowseAsync()
    {
        // When the picker returns no id, nothing is loaded and the current state is kept.
        if (InvoiceSearchWindow.Pick(_mode) is not Guid id) return;
        await RunAsync(async () =>
        {
            var invoice = IsSales
                ? await AppHost.Run(s => s.GetSalesInvoiceAsync(id))
                : await AppHost.Run(s => s.GetPurchaseInvoiceAsync(id));
            Show(invoice);
        });
    }

    public override string Title => IsSales ? "مرتجع مبيعات" : "مرتجع مشتريات";
    public bool IsSales => _mode == InvoiceMode.Sales;
    public string SearchLabel => IsSales ? "رقم فاتورة المبيعات" : "رقم فاتورة المشتريات";
    public string SearchHint => IsSales ? "مثال: INV-2026-000003 ثم Enter" : "مثال: PI-2026-000001 ثم Enter";
    public string PostText => IsSales ? "ترحيل مرتجع المبيعات" : "ترحيل مرتجع المشتريات";

    /// <summary>باقي السطور بعد طرح المرتجعات السابقة — ما يُمكن إرجاعه الآن.</summary>
    public ObservableCollection<ReturnRow> Rows { get; } = [];
    /// <summary>خيارات الرد: الخزينة / المنفذ / التحويل / رصيد العميل.</summary>
    public ObservableCollection<RefundOption> Refunds { get; } = [];

    private string _invoiceNumber = "";
    public string InvoiceNumber { get => _invoiceNumber; set => Set(ref _invoiceNumber, value); }

    private DateTime? _date = DateTime.Today;
    public DateTime? Date { get => _date; set => Set(ref _date, value); }

    private RefundOption? _refund;
    public RefundOption? Refund { get => _refund; set => Set(ref _refund, value); }
    public string RefundLabel => IsSales ? "طريقة الرد للعميل" : "طريقة الاسترداد من المورد";

    private string _reason = "";
    public string Reason { get => _reason; set => Set(ref _reason, value); }
    private string _notes = "";
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    private string _total = "0.00";
    public string Total { get => _total; private set => Set(ref _total, value); }
    private string _tax = "0.00";
    public string Tax { get => _tax; private set => Set(ref _tax, value); }

    /// <summary>
    /// Show replaces this key on every load, so repeated posts of the same loaded invoice send the
    /// same key.
    /// </summary>
    private string _key = $"desktop:{Guid.NewGuid():N}";

    public bool HasInvoice => _invoice is not null;
    public bool HasNoInvoice => _invoice is null;
    public string InvoiceTitle => _invoice is null ? "" : $"الفاتورة {_invoice.Number} — {Display.Date(_invoice.Date)}";
    public string InvoiceParty => _invoice?.PartyName ?? "";
    public string InvoiceInfo => _invoice is null ? ""
        : $"الإجمالي {Display.Money(_invoice.GrandTotal)} · {Display.Of(_invoice.Settlement)}"
            + (_invoice.ReturnedTotal > 0 ? $" · أُرجع سابقاً {Display.Money(_invoice.ReturnedTotal)}" : "");

    /// <summary>تنبيه: فاتورة ملغاة أو مُرجعة بالكامل .</summary>
    public string? Warning => _invoice switch
    {
        { IsCancelled: true } => "هذه الفاتورة ملغاة ولا يُرجع منها.",
        _ when _invoice is not null && _invoice.Lines.All(l => l.Remaining <= 0) => "أُرجعت كل كميات هذه الفاتورة سابقاً.",
        _ => null,
    };

    /// <summary>
    /// Only rows that parse to a positive quantity count as unsaved, so text that does not parse is
    /// ignored here.
    /// </summary>
    public override string? UnsavedChangesWarning
        => Rows.Any(r => Qty(r) > 0) ? "المرتجع لم يُرحَّل بعد." : null;

    public RelayCommand ReturnAllCommand { get; }
    public RelayCommand ClearCommand { get; }
    public AsyncCommand PostCommand { get; }
    public RelayCommand ListCommand { get; }
    public AsyncCommand FindCommand { get; }

    public override async Task LoadAsync()
    {
        // Opened without an invoice id, the page starts empty and waits for a search.
        if (_initialInvoiceId is not Guid id) return;
        await RunAsync(async () =>
        {
            var invoice = IsSales
                ? await AppHost.Run(s => s.GetSalesInvoiceAsync(id))
                : await AppHost.Run(s => s.GetPurchaseInvoiceAsync(id));
            Show(invoice);
        });
    }

    public Task FindAsync() => RunAsync(async () =>
    {
        var number = InvoiceNumber.Trim();
        var invoice = IsSales
            ? await AppHost.Run(s => s.FindSalesInvoiceAsync(number))
            : await AppHost.Run(s => s.FindPurchaseInvoiceAsync(number));
        Show(invoice);
    });

    private void Show(InvoiceForReturn inv)
    {
        _invoice = inv;
        _key = $"desktop:{Guid.NewGuid():N}";
        InvoiceNumber = inv.Number;
        // Old rows are unsubscribed before clearing, so discarded rows can no longer trigger
        // Recalculate.
        foreach (var old in Rows) old.PropertyChanged -= RowChanged;
        Rows.Clear();
        foreach (var line in inv.Lines)
        {
            var row = new ReturnRow(line);
            row.PropertyChanged += RowChanged;
            Rows.Add(row);
        }
        Refunds.Clear();
        Refunds.Add(new RefundOption(SettlementType.Cash, IsSales ? "نقداً من الصندوق" : "نقداً للصندوق"));
        Refunds.Add(new RefundOption(SettlementType.Card, "شبكة (مدى / بطاقة)"));
        Refunds.Add(new RefundOption(SettlementType.Bank, "تحويل بنكي"));
        // الرد على حساب الطرف ممكن فقط على من كان حسابه سيقبل ذلك .
        if (inv.HasCustomer)
            Refunds.Add(new RefundOption(SettlementType.Credit,
                IsSales ? "على حساب العميل (تخفيض رصيده)" : "على حساب المورد (تخفيض المستحق له)"));
        // Preselects the refund that matches the original settlement. A Credit invoice without a
        // customer has no Credit option and falls back to Refunds[0], the cash option.
        Refund = Refunds.FirstOrDefault(r => r.Type == inv.Settlement) ?? Refunds[0];
        // Keeps the return date from being earlier than the invoice date. A null Date is left
        // null.
        if (Date is DateTime today && DateOnly.FromDateTime(today) < inv.Date)
            Date = Display.ToDateTime(inv.Date);
        Recalculate();
        OnPropertyChanged(nameof(HasInvoice));
        OnPropertyChanged(nameof(HasNoInvoice));
        OnPropertyChanged(nameof(InvoiceTitle));
        OnPropertyChanged(nameof(InvoiceParty));
        OnPropertyChanged(nameof(InvoiceInfo));
        OnPropertyChanged(nameof(Warning));
        // Rows and _invoice change outside any command property, so CanExecute is re-queried
        // explicitly here.
        CommandManager.InvalidateRequerySuggested();
    }

    private static decimal Qty(ReturnRow r)
        => Amount.TryParseAny(r.QuantityText, out var q, 4) ? q : 0m;

    private void RowChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReturnRow.QuantityText)) Recalculate();
    }

    private void Recalculate()
    {
        decimal total = 0m, tax = 0m;
        foreach (var row in Rows)
        {
            var qty = Qty(row);
            // Rows with no positive quantity, and lines whose original quantity is zero, get a
            // blank amount. Skipping the zero-quantity lines also avoids dividing by zero.
            if (qty <= 0 || row.Line.Quantity <= 0) { row.AmountText = ""; continue; }
            // حصة السطر الأصلي المقابلة للكمية المرتجعة .
            var ratio = Math.Min(qty, row.Line.Remaining) / row.Line.Quantity;
            // Example: Quantity 10, Remaining 4, entered 6 gives min 4 and ratio 0.4. TaxAmount 15
            // then becomes 6.00, NetAmount 100 becomes 40.00, and the line total is 46.00.
            var lineTax = Math.Round(row.Line.TaxAmount * ratio, 2, MidpointRounding.AwayFromZero);
            var lineNet = Math.Round(row.Line.NetAmount * ratio, 2, MidpointRounding.AwayFromZero);
            // Net and tax are each rounded to two places before summing, so Total and Tax are sums
            // of rounded line values.
            var lineTotal = lineNet + lineTax;

            row.AmountText = Display.Money(lineTotal);
            total += lineTotal; tax += lineTax;
        }
        Total = Display.Money(total);
        Tax = Display.Money(tax);
    }

    private async Task PostAsync()
    {
        if (_invoice is null) return;
        var lines = new List<ReturnLineRequest>();
        foreach (var row in Rows)
        {
            // Blank rows are skipped. A malformed or negative quantity shows a warning and aborts
            // the whole post.
            if (string.IsNullOrWhiteSpace(row.QuantityText)) continue;
            if (!Amount.TryParseAny(row.QuantityText, out var qty, 4) || qty < 0)
            {
                ErrorPresenter.Warn($"السطر {row.No}: الكمية غير صالحة.", "تنبيه");
                return;
            }
            // Unlike Recalculate, which caps at Remaining, an over-limit quantity stops posting
            // instead of being clamped.
            if (qty > row.Line.Remaining)
            {
                ErrorPresenter.Warn(
                    $"السطر {row.No} «{row.Description}»: المتبقي القابل للإرجاع {row.Remaining} فقط.", "تنبيه");
                return;
            }
            // Rows that parse to zero are left out of the request.
            if (qty > 0) lines.Add(new ReturnLineRequest(row.No, qty));
        }
        if (lines.Count == 0)
        {
            ErrorPresenter.Warn("حدد كمية مرتجعة لسطر واحد على الأقل.", "تنبيه");
            return;
        }
        if (Refund is null) { ErrorPresenter.Warn("اختر طريقة الرد.", "تنبيه"); return; }
        if (!ErrorPresenter.Confirm($"ترحيل {Title} من الفاتورة {_invoice!.Number} بإجمالي {Total} ريال ({Refund!.Name})؟", "تأكيد"))
            return;

        // Reason and notes that are blank or whitespace are sent as null; otherwise they are
        // trimmed.
        var request = new ReturnRequest(_invoice.Id, Display.ToDateOnly(Date), Refund.Type, lines, _key,
            string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim(),
            string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim());

        DocumentPostResult? result = null;
        // RunAsync reports whether the call completed. A false result or a missing result ends
        // here, leaving the editor as it was.
        var posted = await RunAsync(async () =>
            result = IsSales
                ? await AppHost.Run(s => s.CreateSalesReturnAsync(request))
                : await AppHost.Run(s => s.CreatePurchaseReturnAsync(request)));
        if (!posted || result is null) return;

        // Only sales returns trigger the e-invoicing step after posting.
        if (IsSales) await EInvoicingBackground.AfterPostAsync();
        // When the key had already been posted, the message shows the existing return's number
        // instead of a new total.
        if (ErrorPresenter.Confirm(
                (result.AlreadyExisted ? $"هذا المرتجع رُحّل مسبقاً برقم {result.Number}." : $"تم ترحيل المرتجع رقم {result.Number}\nالإجمالي: {Display.Money(result.GrandTotal)} ريال")
                + "\n\nطباعة المرتجع الآن؟", "تم الترحيل"))
            InvoicePrinter.Preview(IsSales ? InvoiceMode.SalesReturn : InvoiceMode.PurchaseReturn, result.Id);

        // Clears the editor after a successful post. Refunds, Refund, Date and the key are left as
        // they are until the next Show.
        foreach (var old in Rows) old.PropertyChanged -= RowChanged;
        Rows.Clear();
        _invoice = null; InvoiceNumber = Reason = Notes = ""; Total = Tax = "0.00";
        OnPropertyChanged(nameof(HasInvoice));
        OnPropertyChanged(nameof(HasNoInvoice));
        OnPropertyChanged(nameof(Warning));
    }
}
