/*
 * Backs the fiscal-period, approval-request and user-list pages of the desktop app by wrapping
 * application-service calls in bindable rows and commands. Each action follows the same path: it
 * asks the user to confirm or give a reason, calls a service through AppHost.Run inside RunAsync,
 * and reloads through LoadAsync only when that call succeeds. Reopening a period can instead fail
 * with ApprovalRequiredException. In that case the page files an approval request, which then
 * shows up in ApprovalsViewModel for another user to approve or reject.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Common;
using Ralrotix.Application.Identity;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

// ────────────────────────────────────────────────── Fiscal periods

public sealed class FiscalViewModel : PageViewModel
{
    /// <summary>
    /// Periods are flattened into one list, with the newest year first and each year's periods in
    /// ascending number order.
    /// </summary>
    public ObservableCollection<PeriodRow> Rows { get; } = [];

    private PeriodRow? _selected;
    public PeriodRow? Selected
    {
        get => _selected;
        // The Close, Reopen and CloseYear command predicates all read this selection.
        set { Set(ref _selected, value); }
    }

    /// <summary>
    /// Stays null until a load finds at least one year. While it is null, NextYearText is empty and
    /// CreateYearCommand cannot execute.
    /// </summary>
    private DateOnly? _nextYearStart;
    public string NextYearText => _nextYearStart is { } d ? "إنشاء السنة المالية التالية (تبدأ " + Display.Date(d) + ")" : "";

    public FiscalViewModel(INavigator navigator) : base(navigator)
    {
        // Each predicate pairs the selection state with a permission code checked through
        // Session.Can.
        CloseCommand = new AsyncCommand(CloseAsync, () => Selected is { IsOpen: true } && Session.Can("periods.close"));
        ReopenCommand = new AsyncCommand(ReopenAsync, () => Selected is { IsOpen: false } && Session.Can("periods.reopen"));
        CreateYearCommand = new AsyncCommand(CreateYearAsync, () => _nextYearStart != null && Session.Can("settings.manage"));
        // Any selected period will do, whether open or closed, because the command acts on that
        // period's whole year.
        CloseYearCommand = new AsyncCommand(CloseYearAsync, () => Selected != null && Session.Can("periods.close"));
    }

    public override string Title => "الفترات المالية";
    public AsyncCommand CloseCommand { get; }
    public AsyncCommand ReopenCommand { get; }
    public AsyncCommand CreateYearCommand { get; }
    public AsyncCommand CloseYearCommand { get; }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Reassigns _nextYearStart each time, from the largest EndDate across all years, so a
        // period that ends on the last day of a month gives a next year starting on the first of
        // the following month.
        var years = await AppHost.Run<FiscalService, IReadOnlyList<FiscalYearView>>(s => s.ListAsync());
        Rows.Clear();
        foreach (var y in years.OrderByDescending(y => y.StartDate))
        {
            foreach (var p in y.Periods.OrderBy(p => p.Number))
            {
                Rows.Add(new PeriodRow(p.Id, y.Id, y.Name, p.Number, p.StartDate, p.EndDate, p.Status));
            }
        }
        // Next year starts the day after the latest year ends.
        _nextYearStart = years.Count == 0 ? null : years.Max(y => y.EndDate).AddDays(1);
        // NextYearText is computed, so the view only refreshes it when this change notice is
        // raised by hand.
        OnPropertyChanged(nameof(NextYearText));
    });

    private async Task CloseAsync()
    {
        if (Selected is not { } p) return;
        if (!ErrorPresenter.Confirm($"إقفال الفترة {p.Number} ({p.Range})؟ لن يُسمح بالترحيل عليها بعد الإقفال.", "تأكيد")) return;
        // The id is copied into a local so the lambda captures a fixed value rather than a
        // Selected that might change later.
        var id = p.Id;
        // RunAsync reports success as a bool, so the list is only reloaded after the period has
        // actually closed.
        if (await RunAsync(() => AppHost.Run<FiscalService>(s => s.ClosePeriodAsync(id)))) await LoadAsync();
    }

    private async Task ReopenAsync()
    {
        if (Selected is not { } p) return;
        // The reason is required. A null result means the dialog was cancelled and nothing is
        // sent.
        var prompt = PromptWindow.Ask("إعادة فتح فترة",
            $"إعادة فتح الفترة {p.Number} ({p.Range}). يُسجَّل السبب في سجل التدقيق.", "السبب *", required: true);
        if (prompt is null) return;
        var id = p.Id;
        var reason = prompt.Text;
        // The call is made without RunAsync so that ApprovalRequiredException, checked after
        // ErrorPresenter.Unwrap, reaches this handler. Any other exception leaves the method.
        try
        {
            await AppHost.Run<FiscalService>(s => s.ReopenPeriodAsync(id, reason));
            await LoadAsync();
        }
        catch (Exception ex) when (ErrorPresenter.Unwrap(ex) is ApprovalRequiredException)
        {
            if (!ErrorPresenter.Confirm("إعادة فتح الفترات تتطلب اعتماداً مزدوجاً. إرسال طلب اعتماد؟", "تأكيد")) return;
            // The request carries the same period id and reason. Once it is approved, the user has
            // to run reopen again.
            await RunAsync(() => AppHost.Run<ApprovalService, Guid>(s => s.RequestAsync("period.reopen", "fiscal_period", id, reason)));
            ErrorPresenter.Info("تم إرسال طلب الاعتماد. بعد اعتماده أعد تنفيذ إعادة الفتح.");
        }
    }

    private async Task CreateYearAsync()
    {
        if (_nextYearStart is not { } start) return;
        if (!ErrorPresenter.Confirm("إنشاء سنة مالية تبدأ " + Display.Date(start) + " بـ 12 فترة شهرية؟", "تأكيد")) return;
        // The new year's Guid is discarded. Only success matters here, because it triggers the
        // reload.
        if (await RunAsync(() => AppHost.Run<FiscalService, Guid>(s => s.CreateYearAsync(start)))) await LoadAsync();
    }

    // Closing a whole fiscal year with the preview confirmation: the user sees exactly what
    // will happen (the P&L roll-forward and the earnings total) before acknowledging.
    private async Task CloseYearAsync()
    {
        if (Selected is null) return;
        // Closing works on the fiscal year of the selected period, not on the period itself.
        var yearId = Selected.YearId;
        YearClosePreview? p = null;
        // p is only assigned inside the lambda. When RunAsync returns false the method exits, so p
        // is set past this line.
        if (!await RunAsync(async () => { p = await AppHost.Run<YearEndClosingService, YearClosePreview>(s => s.PreviewAsync(yearId)); })) return;
        // Any blocker stops the close. Every blocker is listed, one per bullet line.
        if (p!.Blockers.Count > 0) { ErrorPresenter.Warn("لا يمكن إقفال السنة " + p.YearName + " الآن:\n• " + string.Join("\n• ", p.Blockers), "تنبيه"); return; }
        // The label follows the sign while Math.Abs prints the size, so a NetProfit of -500 shows
        // the loss label with 500.
        var sign = p.NetProfit >= 0 ? "الربح" : "الخسارة";
        if (!ErrorPresenter.ConfirmDanger(
                $"إقفال السنة المالية {p.YearName}:\n\n" +
                $"الإيرادات {Display.Money(p.TotalRevenue)}\nالمصروفات {Display.Money(p.TotalExpenses)}\n" +
                $"صافي {sign} {Display.Money(Math.Abs(p.NetProfit))} ← يُحمَّل على {p.RetainedEarnings}\n\n" +
                $"سيُرحَّل قيد إقفال بتاريخ {Display.Date(p.EndDate)} لتصفير {p.Accounts} حساب إيرادات/مصروفات، وتُقفل جميع فترات السنة.\n" +
                "هذه العملية نهائية ولا يمكن التراجع عنها. هل تريد المتابعة؟",
                "الإقفال السنوي")) return;
        YearCloseResult? r = null;
        if (!await RunAsync(async () => { r = await AppHost.Run<YearEndClosingService, YearCloseResult>(s => s.CloseAsync(yearId)); })) return;
        await LoadAsync();
        // An empty EntryNumber means no closing entry was posted because there were no revenue or
        // expense balances.
        ErrorPresenter.Info(string.IsNullOrEmpty(r!.EntryNumber)
            ? "تم إقفال السنة " + p.YearName + " (لا توجد أرصدة إيرادات/مصروفات)."
            : $"تم إقفال السنة {p.YearName} بالقيد {r.EntryNumber}.",
            "النظام المحاسبي");
    }
}

public sealed record ApprovalRow(ApprovalRequestView Data)
{
    public string Operation => Display.Operation(Data.Operation);
    public string Reason => Data.Reason;
    public string RequestedAt => Display.Stamp(Data.RequestedAt);
    public string ExpiresAt => Display.Stamp(Data.ExpiresAt);
    public string Note => Data.IsMine ? "طلبك — بانتظار مستخدم آخر" : "";
    /// <summary>
    /// The user's own pending requests cannot be decided here, which disables both Approve and
    /// Reject for that row.
    /// </summary>
    public bool CanDecide => !Data.IsMine;
}

public sealed class ApprovalsViewModel : PageViewModel
{
    public ObservableCollection<ApprovalRow> Rows { get; } = [];

    public ApprovalsViewModel(INavigator navigator) : base(navigator)
    {
        // The command parameter is the row bound in the view, so the predicates check it per row.
        ApproveCommand = new AsyncCommand(p => DecideAsync(p, true), p => p is ApprovalRow r && r.CanDecide);
        RejectCommand = new AsyncCommand(p => DecideAsync(p, false), p => p is ApprovalRow r && r.CanDecide);
        RefreshCommand = new AsyncCommand(LoadAsync);
    }

    public override string Title => "طلبات الاعتماد";
    public AsyncCommand ApproveCommand { get; }
    public AsyncCommand RejectCommand { get; }
    public AsyncCommand RefreshCommand { get; }

    public bool IsEmpty => Rows.Count == 0;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var pending = await AppHost.Run<ApprovalService, IReadOnlyList<ApprovalRequestView>>(s => s.ListPendingAsync());
        Rows.Clear();
        foreach (var r in pending) Rows.Add(new ApprovalRow(r));
        // IsEmpty is computed from Rows, so it is raised by hand after each reload.
        OnPropertyChanged(nameof(IsEmpty));
    });

    private async Task DecideAsync(object? p, bool approve)
    {
        if (p is not ApprovalRow row) return;
        string? note = null;
        // Rejecting needs a reason, sent as the note. Approving only asks for confirmation and
        // sends a null note.
        if (!approve)
        {
            var ask = PromptWindow.Ask("رفض الطلب", $"رفض طلب: {row.Operation}", "سبب الرفض *", required: true);
            if (ask is null) return;
            note = ask.Text;
        }
        else if (!ErrorPresenter.Confirm($"اعتماد طلب «{row.Operation}»؟\nالسبب المقدم: {row.Reason}", "تأكيد")) return;

        var id = row.Data.Id;
        if (await RunAsync(() => AppHost.Run<ApprovalService>(s => s.DecideAsync(id, approve, note))))
            await LoadAsync();
    }
}

// ────────────────────────────────────────────────── Users

public sealed record RoleOption(string Code, string Name);

public sealed record UserRow(UserSummary Data)
{
    public string UserName => Data.UserName;
    public string DisplayName => Data.DisplayName;
    public string Roles => string.Join("، ", Data.Roles.Select(Display.Role));
    /// <summary>
    /// Being inactive takes priority over a lockout, so a suspended user who is also locked out
    /// shows the suspended label.
    /// </summary>
    public string Status => !Data.IsActive ? "موقوف" : Data.IsLockedOut ? "مقفل مؤقتاً" : "نشط";
    /// <summary>
    /// Shows a dash when there is no recorded login.
    /// </summary>
    public string LastLogin => Data.LastLoginUtc is { } d ? Display.Stamp(d) : "—";
}
