/*
 * Drives the pre-order page. LoadAsync fetches the branch, the products that are on the menu, and
 * pre-orders from 30 days back to 120 days ahead. CreateAsync checks the entry form and turns it
 * into a PreOrderRequest. The payment, ready, deliver and cancel actions work on Selected, and its
 * status, remaining balance and the user's permissions decide which commands are enabled. Calls
 * that move money carry the open drawer shift when it can be read, and each successful action
 * reloads the lists.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Ralrotix.Desktop.Views;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>The pre-order (sell-ahead) page — record a future due date up front, with its specification,
/// and take money on account (deposit / more / final); the order is then marked ready, delivered or cancelled.</summary>
public sealed class FsPreOrdersViewModel : PageViewModel
{
    /// <summary>
    /// Loaded pre-orders; LoadAsync refills this on every reload.
    /// </summary>
    public ObservableCollection<PreOrderView> Items { get; } = new();
    /// <summary>
    /// Only catalog products that also appear on the menu, sorted by Arabic name.
    /// </summary>
    public ObservableCollection<ProductView> Products { get; } = new();
    /// <summary>
    /// Editable lines of the order being entered; rows with no product chosen are ignored by
    /// CreateAsync.
    /// </summary>
    public ObservableCollection<FsPreLineRow> NewLines { get; } = new();

    private BranchSettingsView? _branch;
    private PreOrderView? _selected;
    private bool _depositCard;
    private string _name = "", _phone = "", _time = "16:00", _specs = "", _deposit = "0";
    private DateTime? _date = DateTime.Today.AddDays(1);

    public FsPreOrdersViewModel(INavigator navigator)
        : base(navigator)
    {
        AddLineCommand = new RelayCommand(() => NewLines.Add(new FsPreLineRow()));
        RemoveLineCommand = new RelayCommand(p =>
        {
            if (p is FsPreLineRow r)
                NewLines.Remove(r);
        });
        CreateCommand = new AsyncCommand(CreateAsync, () => _branch is not null);
        // Payment is offered only while the order is booked or ready and still owes money.
        PayCommand = new AsyncCommand(PayAsync, () => _selected is { Status: PreOrderStatus.Booked or PreOrderStatus.Ready, Remaining: > 0 });
        ReadyCommand = new AsyncCommand(ReadyAsync, () => _selected is { Status: PreOrderStatus.Booked });
        // Delivery and cancellation also depend on the session permissions "pos.sell" and
        // "fs.void".
        DeliverCommand = new AsyncCommand(DeliverAsync, () => _selected is { Status: PreOrderStatus.Booked or PreOrderStatus.Ready } && Session.Can("pos.sell"));
        CancelCommand = new AsyncCommand(CancelAsync, () => _selected is { Status: PreOrderStatus.Booked or PreOrderStatus.Ready } && Session.Can("fs.void"));
        RefreshCommand = new AsyncCommand(LoadAsync);
        NewLines.Add(new FsPreLineRow()); // start with one blank line
    }

    public override string Title => "الطلبات المسبقة";

    public PreOrderView? Selected
    {
        get => _selected;
        set
        {
            // SelectedText is derived from Selected, so it is re-announced only when Set reports a
            // real change.
            if (Set(ref _selected, value))
                OnPropertyChanged(nameof(SelectedText));
        }
    }

    /// <summary>A plain summary of the selected order — number, customer with phone, the due date,
    /// its lines, the specification, and the money side (total, paid, remaining, status, and the invoice once there is one).</summary>
    public string SelectedText =>
        Selected is { } o
            ? $"{o.Number} · {o.CustomerName} {o.Phone} · التسليم {o.DueAt.ToLocalTime():yyyy/MM/dd HH:mm}\n"
              + $"{string.Join("، ", o.Lines.Select(l => Display.Qty(l.Quantity) + " × " + l.Name))}\n"
              + $"المواصفات: {o.Specs}\n"
              + $"الإجمالي {Display.Money(o.Total)} · المدفوع {Display.Money(o.Paid)} · المتبقي {Display.Money(o.Remaining)} · {o.StatusText}"
              + (o.InvoiceNumber is { } inv ? $" · الفاتورة {inv}" : "")
            : "";

    public string CustomerName { get => _name; set => Set(ref _name, value); }
    public string Phone { get => _phone; set => Set(ref _phone, value); }
    public DateTime? DueDate { get => _date; set => Set(ref _date, value); }
    public string DueTime { get => _time; set => Set(ref _time, value); }
    public string Specs { get => _specs; set => Set(ref _specs, value); }
    public string Deposit { get => _deposit; set => Set(ref _deposit, value); }
    public bool DepositByCard { get => _depositCard; set => Set(ref _depositCard, value); }

    public RelayCommand AddLineCommand { get; }
    public RelayCommand RemoveLineCommand { get; }
    public AsyncCommand CreateCommand { get; }
    public AsyncCommand PayCommand { get; }
    public AsyncCommand ReadyCommand { get; }
    public AsyncCommand DeliverCommand { get; }
    public AsyncCommand CancelCommand { get; }
    public AsyncCommand RefreshCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var branches = await AppHost.Run(s => s.ListBranchesAsync());
        // The branch set in the app settings wins; otherwise the first configured branch is used.
        // If neither exists, _branch stays null and CreateCommand's condition is false.
        _branch = branches.FirstOrDefault(b => b.BranchId == App.Settings.FsBranchId) ?? branches.FirstOrDefault(b => b.Configured);
        var menu = await AppHost.Run(s => s.GetMenuAsync());
        // A hash set makes the catalog filter below a quick membership test per product.
        var ids = menu.Items.Select(i => i.ProductId).ToHashSet();
        var catalog = await AppHost.Run(s => s.ListProductsAsync());
        Products.Clear();
        foreach (var p in catalog.Where(p => ids.Contains(p.Id)).OrderBy(p => p.NameAr, StringComparer.CurrentCulture))
            Products.Add(p);

        var today = DateOnly.FromDateTime(DateTime.Today);
        // The selected id is taken before the list is cleared. After reloading, the same order is
        // selected again, or Selected becomes null if it fell outside the window.
        var keep = _selected?.Id;
        // For example, if today is the 10th, orders due from the 30 days before it through the 120
        // days after it are listed.
        var list = await AppHost.Run(s => s.ListPreOrdersAsync(today.AddDays(-30), today.AddDays(120)));
        Items.Clear();
        foreach (var o in list)
            Items.Add(o);
        Selected = Items.FirstOrDefault(x => x.Id == keep);
    });

    /// <summary>The open drawer session, stamped on actions that move cash. Absent when it cannot be read
    /// or no session is open.</summary>
    private async Task<Guid?> ShiftIdAsync()
    {
        // Any failure reading the shift is swallowed, so callers simply send no shift rather than
        // stop.
        try
        {
            return (await AppHost.Run(s => s.CurrentShiftAsync()))?.Id;
        }
        catch
        {
            return null;
        }
    }

    private async Task CreateAsync()
    {
        if (_branch is null)
            return;
        // The time must parse as a time of day, such as "16:30", and a due date must be chosen.
        if (!TimeOnly.TryParse(DueTime, out var time) || DueDate is null)
        {
            Error = "اكتب تاريخ التسليم والوقت (مثل 16:30).";
            return;
        }
        var lines = new List<PreOrderLine>();
        foreach (var r in NewLines.Where(r => r.Product is not null))
        {
            // Each chosen product needs a quantity above zero. The first bad row stops creation
            // and names that product.
            if (!Amount.TryParseAny(r.Quantity, out var qty) || qty <= 0)
            {
                Error = "«" + r.Product!.NameAr + "»: الكمية رقم أكبر من صفر.";
                return;
            }
            lines.Add(new PreOrderLine(r.Product!.Id, qty, null, string.IsNullOrWhiteSpace(r.Notes) ? null : r.Notes));
        }
        if (!Amount.TryParse(Deposit, out var deposit) || deposit < 0)
        {
            Error = "العربون رقم موجب أو صفر.";
            return;
        }
        // The date part is at midnight, so adding "16:30" gives 16:30 on the due day.
        var when = DueDate.Value.Date.Add(time.ToTimeSpan());
        // The UTC offset is taken for the due date itself, so a local offset change between now
        // and that day is honoured.
        var request = new PreOrderRequest(_branch.BranchId, CustomerName, string.IsNullOrWhiteSpace(Phone) ? null : Phone,
            new DateTimeOffset(when, TimeZoneInfo.Local.GetUtcOffset(DueDate.Value)),
            string.IsNullOrWhiteSpace(Specs) ? null : Specs, lines, deposit, DepositByCard, $"pre-{Guid.NewGuid():N}",
            await ShiftIdAsync());
        PreOrderView? created = null;
        // created is assigned inside the delegate and read only when RunAsync reports success.
        if (await RunAsync(async () => created = await AppHost.Run(s => s.CreatePreOrderAsync(request))))
        {
            // The form is cleared, but the due date, time and card choice are kept for the next
            // entry.
            CustomerName = Phone = Specs = "";
            Deposit = "0";
            NewLines.Clear();
            NewLines.Add(new FsPreLineRow());
            await LoadAsync();
            // After the reload, the new order is selected and its totals are shown from the
            // returned view.
            Selected = Items.FirstOrDefault(x => x.Id == created!.Id);
            ErrorPresenter.Info($"سُجّل الطلب المسبق {created!.Number} — الإجمالي {Display.Money(created.Total)}، العربون {Display.Money(created.Paid)}، المتبقي {Display.Money(created.Remaining)}.");
        }
    }

    private async Task PayAsync()
    {
        if (_selected is not { } o)
            return;
        var box = PromptWindow.Ask("دفعة على الطلب المسبق", "المتبقي " + Display.Money(o.Remaining) + " ريال.", "المبلغ", numeric: true);
        // A cancelled prompt, an unparsable amount or an amount of zero or less ends quietly with
        // no message.
        if (box is null || !Amount.TryParse(box.Text, out var amount) || amount <= 0)
            return;
        // Yes means card and no means cash.
        var card = ErrorPresenter.Confirm("الدفع بالشبكة؟ (لا = نقداً)", "تأكيد");
        var shift = await ShiftIdAsync();
        if (await RunAsync(() => AppHost.Run(s => s.AddPaymentAsync(o.Id, amount, card, $"prepay-{Guid.NewGuid():N}", shift))))
            await LoadAsync();
    }

    private async Task ReadyAsync()
    {
        if (_selected is not { } o)
            return;
        if (await RunAsync(() => AppHost.Run(s => s.MarkReadyAsync(o.Id))))
            await LoadAsync();
    }

    private async Task DeliverAsync()
    {
        if (_selected is not { } o)
            return;
        // When nothing is owed, no question is asked and card stays false.
        var card = o.Remaining > 0 && ErrorPresenter.Confirm("تحصيل المتبقي (" + Display.Money(o.Remaining) + ") بالشبكة؟ (لا = نقداً)", "تأكيد");
        var shift = await ShiftIdAsync();
        // With no open shift the user may still go on after the warning; the request then carries
        // a null shift.
        if (shift is null && !ErrorPresenter.Confirm("لا توجد وردية مفتوحة؛ النقد لن يدخل حساب درج الوردية. متابعة؟", "تأكيد"))
            return;
        DeliverPreOrderResult? r = null;
        var request = new DeliverPreOrderRequest(o.Id, card, $"predeliver-{o.Id:N}", shift);
        if (!await RunAsync(async () => r = await AppHost.Run(s => s.DeliverAsync(request))))
            return;
        // The list is reloaded first, so the delivered status shows before the print offer.
        await LoadAsync();
        // Printing stays an offer, never automatic.
        if (ErrorPresenter.Confirm($"سُلّم الطلب — الفاتورة {r!.InvoiceNumber} بمبلغ {Display.Money(r.GrandTotal)}، حُصّل {Display.Money(r.Collected)}.\n\nطباعة الفاتورة؟", "تأكيد"))
            InvoicePrinter.Preview(InvoiceMode.Sales, r.InvoiceId);
    }

    private async Task CancelAsync()
    {
        if (_selected is not { } o)
            return;
        var reason = PromptWindow.Ask("إلغاء الطلب المسبق", "سبب الإلغاء", "السبب", numeric: false);
        if (reason is null)
            return;
        // A refund is offered only when something was paid, and the card-or-cash question follows
        // only if a refund was chosen.
        var refund = o.Paid > 0 && ErrorPresenter.Confirm("رد المدفوع (" + Display.Money(o.Paid) + ") للعميل؟", "تأكيد");
        var card = refund && ErrorPresenter.Confirm("الرد بالشبكة؟ (لا = نقداً)", "تأكيد");
        var shift = await ShiftIdAsync();
        // The typed reason travels with the refund choice, the payment method and the open shift.
        if (await RunAsync(() => AppHost.Run(s => s.CancelPreOrderAsync(o.Id, reason.Text, refund, card, $"precancel-{o.Id:N}", shift))))
            await LoadAsync();
    }
}
