/*
 * Lists journal entries in a date range that defaults to the current month, and lets the user
 * create, open, post or reverse the selected entry. The list reloads on every activation and again
 * after a successful post or reversal. Reversing asks for a reason and a posting date, then calls
 * the service. If the service rejects the call with an approval-required error, the user can file
 * an approval request instead and run the reversal again once it is approved.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>قائمة قيود اليومية: الترحيل، والعكس يمر بما يلزم من اعتماد.</summary>
public sealed class JournalListViewModel : PageViewModel
{
    public override string Title => "القيود اليومية";

    public ObservableCollection<JournalRow> Rows { get; } = [];

    private DateTime? _from;
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    private DateTime? _to;
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    private JournalRow? _selected;
    public JournalRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    private string _summary = "";
    public string Summary
    {
        get => _summary;
        private set => Set(ref _summary, value);
    }

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }
    public RelayCommand OpenCommand { get; }
    public AsyncCommand PostCommand { get; }
    public AsyncCommand ReverseCommand { get; }

    public JournalListViewModel(INavigator navigator) : base(navigator)
    {
        var today = DateTime.Today;
        // The range runs from day 1 of the current month through today.
        _from = new DateTime(today.Year, today.Month, 1);
        _to = today;

        RefreshCommand = new AsyncCommand(LoadAsync);
        NewCommand = new RelayCommand(
            () => Navigator.Navigate(new JournalEditorViewModel(Navigator)),
            () => Session.Can("journal.create"));
        OpenCommand = new RelayCommand(
            () => { if (Selected is not null) Navigator.Navigate(new JournalEditorViewModel(Navigator, Selected.Data.Id)); },
            () => Selected is not null);
        // CanExecute reads the selected row's state, so post is offered only for drafts and
        // reverse only for posted entries. Each also needs its own permission.
        PostCommand = new AsyncCommand(PostAsync,
            () => Selected is { IsDraft: true } && Session.Can("journal.post"));
        ReverseCommand = new AsyncCommand(ReverseAsync,
            () => Selected is { IsPosted: true } && Session.Can("journal.reverse"));
    }

    public override Task OnActivatedAsync() => LoadAsync();

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        var rows = await AppHost.Run((JournalService s) => s.ListAsync(from, to));
        Rows.Clear();
        foreach (var r in rows) Rows.Add(new JournalRow(r));
        // Every non-draft status, reversed entries included, is counted with the posted ones.
        Summary = $"{rows.Count} قيداً · المرحّل: {rows.Count(e => e.Status != Domain.Accounting.JournalStatus.Draft)} · المسودات: {rows.Count(e => e.Status == Domain.Accounting.JournalStatus.Draft)}";
    });

    private async Task PostAsync()
    {
        if (Selected is null) return;
        if (!ErrorPresenter.Confirm("ترحيل القيد؟ بعد الترحيل لا يمكن تعديله أو حذفه، والتصحيح يكون بقيد عكسي فقط.")) return;

        // The id is read before the async call, so the lambda does not read Selected later.
        var id = Selected.Data.Id;
        PostResult? result = null;
        if (await RunAsync(async () => result = await AppHost.Run((JournalService s) => s.PostAsync(id))))
        {
            ErrorPresenter.Info($"تم ترحيل القيد برقم {result!.Number}.");
            await LoadAsync();
        }
    }

    private async Task ReverseAsync()
    {
        if (Selected is null) return;
        var row = Selected;
        // A reason is required, and the reversal's posting date defaults to today. A null result
        // ends the command with nothing sent.
        var prompt = PromptWindow.Ask(
            "عكس قيد مرحّل",
            "سيُنشأ قيد عكسي للقيد " + row!.Number
            + " بنفس المبالغ وبأطراف معكوسة، ويبقى القيد الأصلي في السجلات.",
            "سبب العكس *", required: true,
            date: DateTime.Today, dateLabel: "تاريخ ترحيل القيد العكسي");
        if (prompt is null) return;

        var date = Display.ToDateOnly(prompt.Date);
        var reason = prompt.Text!;
        await ReverseWithApprovalAsync(row.Data.Id, date, reason);
    }

    /// <summary>عكس القيد؛ إن كان عكس القيود مرهوناً باعتماد يُعرض إرسال طلب اعتماد.</summary>
    internal async Task ReverseWithApprovalAsync(Guid entryId, DateOnly date, string reason)
    {
        // IsBusy is set by hand instead of through RunAsync so that the approval-required case can
        // be caught by type. Every path clears it before showing a dialog.
        try
        {
            IsBusy = true;
            var result = await AppHost.Run((JournalService s) => s.ReverseAsync(entryId, date, reason));
            IsBusy = false;
            // AlreadyExisted means the service returned an existing reversal instead of creating a
            // new one, and that reversal's number is shown.
            ErrorPresenter.Info(result.AlreadyExisted
                ? $"هذا القيد معكوس مسبقاً بالقيد {result.Number}."
                : $"تم عكس القيد بالقيد العكسي {result.Number}.");
            await LoadAsync();
        }
        catch (Exception ex) when (ErrorPresenter.Unwrap(ex) is Application.Common.ApprovalRequiredException)
        {
            IsBusy = false;
            if (!ErrorPresenter.Confirm(
                    "سياسة المنشأة تتطلب اعتماداً مزدوجاً لعكس القيود.\n"
                    + "هل تريد إرسال طلب اعتماد إلى مستخدم مخوّل؟\n\nبعد اعتماده، أعد تنفيذ العكس من هنا."))
            {
                return;
            }
            // The request names the journal.reverse action, the entry and the entered reason. The
            // reversal itself is not retried here.
            if (await RunAsync(() => AppHost.Run((ApprovalService s) =>
                    s.RequestAsync("journal.reverse", "journal_entry", entryId, reason))))
                ErrorPresenter.Info("تم إرسال طلب الاعتماد.");
        }
        catch (Exception ex)
        {
            IsBusy = false;
            ErrorPresenter.Show(ex);
        }
    }
}
