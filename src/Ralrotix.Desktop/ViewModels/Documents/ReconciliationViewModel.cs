/*
 * Backs a bank reconciliation page. It loads a reconciliation snapshot from BankService, splits
 * that snapshot into statement-line and book-line row collections for the view to bind to, and
 * exposes commands that each send one change to the service. Every change goes through Mutate,
 * which runs the service call and, when it succeeds, hands the returned snapshot to Apply, so
 * local state is rebuilt rather than patched. Each command is enabled only while the snapshot is a
 * draft, plus its own selection conditions. LoadAsync must succeed before the commands run, since
 * several of them dereference the snapshot.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Input;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Views;

namespace Ralrotix.Desktop.ViewModels;

public sealed class ReconciliationViewModel : PageViewModel
{
    /// <summary>
    /// Reconciliation key passed as the first argument to every service call.
    /// </summary>
    private readonly Guid _id;
    /// <summary>
    /// Latest snapshot from the service; while it is null, IsDraft is false and every command's
    /// can-execute is false.
    /// </summary>
    private ReconciliationView? _view;
    public ObservableCollection<StatementLineRow> Statement { get; } = new();
    public ObservableCollection<BookLineRow> Book { get; } = new();
    public ObservableCollection<AccountOption> Accounts { get; } = new();

    public ReconciliationViewModel(INavigator navigator, Guid id) : base(navigator)
    {
        _id = id;
        // The can-execute lambdas read the current snapshot and selection whenever WPF requeries,
        // which is why Apply and SetSelectedBooks call InvalidateRequerySuggested.
        ImportCommand = new AsyncCommand(ImportAsync, () => IsDraft);
        AddLineCommand = new AsyncCommand(AddLineAsync, () => IsDraft);
        RemoveLineCommand = new AsyncCommand(RemoveLineAsync,
            () => IsDraft && SelectedStatement is { IsMatched: false });
        AutoMatchCommand = new AsyncCommand(() => Mutate(s => s.AutoMatchAsync(_id)), () => IsDraft);
        MatchCommand = new AsyncCommand(MatchAsync,
            () => IsDraft && SelectedStatement is { IsMatched: false } && SelectedBook is { IsCleared: false });
        // Enabled when either the selected book line is cleared or the selected statement line is
        // matched; UnmatchAsync picks which one to use.
        UnmatchCommand = new AsyncCommand(UnmatchAsync,
            () => IsDraft && (SelectedBook?.IsCleared == true || SelectedStatement?.IsMatched == true));
        // Based on the multi-selection from SetSelectedBooks, not SelectedBook; OffsetAsync later
        // drops any cleared rows from it.
        OffsetCommand = new AsyncCommand(OffsetAsync, () => IsDraft && _selectedBooks.Count >= 2);
        OpeningCommand = new AsyncCommand(OpeningAsync, () => IsDraft);
        AdjustCommand = new AsyncCommand(AdjustAsync,
            () => IsDraft && SelectedStatement is { IsMatched: false } && Counter is not null);
        SaveStatementCommand = new AsyncCommand(SaveStatementAsync, () => IsDraft);
        // Completion is gated by the service-computed summary, not by any rule in this class.
        CompleteCommand = new AsyncCommand(CompleteAsync, () => IsDraft && _view?.Summary.CanComplete == true);
    }

    public override string Title => _view is null ? "مطابقة" : $"مطابقة {_view.Number}";

    public AsyncCommand ImportCommand { get; }
    public AsyncCommand AddLineCommand { get; }
    public AsyncCommand RemoveLineCommand { get; }
    public AsyncCommand AutoMatchCommand { get; }
    public AsyncCommand MatchCommand { get; }
    public AsyncCommand UnmatchCommand { get; }
    public AsyncCommand OffsetCommand { get; }
    public AsyncCommand OpeningCommand { get; }
    public AsyncCommand AdjustCommand { get; }
    public AsyncCommand SaveStatementCommand { get; }
    public AsyncCommand CompleteCommand { get; }

    public bool IsDraft => _view?.IsDraft ?? false;
    public string Header => _view is {} v ? $"{v.BankName} · الكشف حتى {Display.Date(v.StatementDate)} · {(v.IsDraft ? "مفتوحة" : $"مكتملة {v.CompletedAt?.ToLocalTime():yyyy/MM/dd}")}" : "";
    public ReconciliationSummary? Summary => _view?.Summary;
    public string BookBalance => Display.Money(Summary?.BookBalance ?? 0);
    public string StatementBalanceText => Display.Money(Summary?.StatementBalance ?? 0);
    public string OutstandingDeposits => Display.Money(Summary?.OutstandingDeposits ?? 0);
    public string OutstandingWithdrawals => Display.Money(Summary?.OutstandingWithdrawals ?? 0);
    public string Adjusted => Display.Money(Summary?.AdjustedStatementBalance ?? 0);
    public string Difference => Display.Money(Summary?.Difference ?? 0);
    /// <summary>
    /// False when no snapshot is loaded, so no difference is flagged before loading.
    /// </summary>
    public bool HasDifference => Summary is not null && Summary.Difference != 0;
    public string UnmatchedText => Summary is { UnmatchedStatementLines: > 0 } x ? $"أسطر كشف غير مطابقة: {x.UnmatchedStatementLines}" : "كل أسطر الكشف مطابقة";

    /// <summary>
    /// Starts true, so matched statement lines and cleared book lines are hidden at first; toggling
    /// it rebuilds the rows from the cached snapshot without calling the service.
    /// </summary>
    private bool _onlyOpen = true;
    public bool OnlyOpen
    {
        get => _onlyOpen;
        set { if (Set(ref _onlyOpen, value)) Fill(); }
    }

    private StatementLineRow? _selectedStatement;
    public StatementLineRow? SelectedStatement { get => _selectedStatement; set => Set(ref _selectedStatement, value); }

    private BookLineRow? _selectedBook;
    public BookLineRow? SelectedBook { get => _selectedBook; set => Set(ref _selectedBook, value); }

    private IReadOnlyList<BookLineRow> _selectedBooks = Array.Empty<BookLineRow>();
    /// <summary>
    /// The view pushes its multi-selection of book rows here; the list reference is kept as given,
    /// and requery is forced because no property change is raised.
    /// </summary>
    public void SetSelectedBooks(IReadOnlyList<BookLineRow> rows)
    {
        _selectedBooks = rows;
        CommandManager.InvalidateRequerySuggested();
    }

    private AccountOption? _counter;
    public AccountOption? Counter { get => _counter; set => Set(ref _counter, value); }

    /// <summary>
    /// Inputs for a manually added statement line; LineAmount is parsed as signed text in
    /// AddLineAsync.
    /// </summary>
    private DateTime? _lineDate = DateTime.Today;
    public DateTime? LineDate { get => _lineDate; set => Set(ref _lineDate, value); }
    private string _lineDesc = "";
    public string LineDescription { get => _lineDesc; set => Set(ref _lineDesc, value); }
    private string _lineAmount = "";
    public string LineAmount { get => _lineAmount; set => Set(ref _lineAmount, value); }
    private string _adjustNote = "";
    public string AdjustNote { get => _adjustNote; set => Set(ref _adjustNote, value); }

    /// <summary>
    /// Editable copy of the statement date and balance, overwritten by every Apply, so unsaved
    /// edits are replaced after any successful change.
    /// </summary>
    private DateTime? _editDate;
    public DateTime? EditDate { get => _editDate; set => Set(ref _editDate, value); }
    private string _editBalance = "";
    public string EditBalance { get => _editBalance; set => Set(ref _editBalance, value); }

    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            // Accounts are fetched only on the first load; later reloads reuse the list.
            if (Accounts.Count == 0)
                foreach (var a in await Lookups.PostableAccountsAsync()) Accounts.Add(a);
            Apply(await AppHost.Run<BankService, ReconciliationView>(s => s.GetAsync(_id)));
        });
    }

    /// <summary>
    /// Replaces the snapshot and refreshes everything bound to it. The selected ids are saved first
    /// because Fill creates new row objects. They are then reselected by id only if still unmatched
    /// or uncleared, so after matching a pair both selections become null.
    /// </summary>
    private void Apply(ReconciliationView v)
    {
        var keepS = SelectedStatement?.Data.Id;
        var keepB = SelectedBook?.Data.LineId;
        _view = v;
        // Backing fields are written directly, so change notifications for them are raised by hand
        // below.
        _editDate = Display.ToDateTime(v.StatementDate);
        // Invariant "0.00" formatting, so a balance of 1234.5 shows as "1234.50" regardless of the
        // user's culture.
        _editBalance = v.StatementBalance.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        OnPropertyChanged(nameof(EditDate));
        OnPropertyChanged(nameof(EditBalance));
        Fill();
        SelectedStatement = Statement.FirstOrDefault(s => s.Data.Id == keepS && !s.IsMatched);
        SelectedBook = Book.FirstOrDefault(b => b.Data.LineId == keepB && !b.IsCleared);
        // These computed properties have no setters, so each is notified explicitly after the
        // snapshot changes.
        foreach (var p in new[] { nameof(Title), nameof(IsDraft), nameof(Header), nameof(Summary), nameof(BookBalance), nameof(StatementBalanceText),
                                  nameof(OutstandingDeposits), nameof(OutstandingWithdrawals), nameof(Adjusted), nameof(Difference), nameof(HasDifference), nameof(UnmatchedText) })
            OnPropertyChanged(p);
        CommandManager.InvalidateRequerySuggested();
    }

    /// <summary>
    /// Clears and refills both collections. With OnlyOpen set, a statement line is kept only when
    /// MatchedJournalLineId is null and a book line only when it is not cleared.
    /// </summary>
    private void Fill()
    {
        if (_view is null) return;
        Statement.Clear();
        foreach (var s in _view.Lines.Where(s => !OnlyOpen || s.MatchedJournalLineId is null))
            Statement.Add(new StatementLineRow(s));
        Book.Clear();
        foreach (var b in _view.BookLines.Where(b => !OnlyOpen || !b.IsCleared))
            Book.Add(new BookLineRow(b));
    }

    /// <summary>
    /// v is assigned inside the lambda; Apply runs only when RunAsync returns true, so a failed
    /// call leaves the previous snapshot in place.
    /// </summary>
    private async Task Mutate(Func<BankService, Task<ReconciliationView>> action)
    {
        ReconciliationView? v = null;
        if (await RunAsync(async () => v = await AppHost.Run(action))) Apply(v!);
    }

    private async Task ImportAsync()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "كشف البنك (*.xlsx;*.csv)|*.xlsx;*.xlsm;*.csv;*.txt|كل الملفات (*.*)|*.*" };
        if (dialog.ShowDialog() != true) return;
        StatementParseResult parsed;
        try
        {
            // FileShare.ReadWrite allows opening a file that another program still has open for
            // writing.
            using var stream = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            parsed = BankService.ParseStatement(Ralrotix.Application.Common.Spreadsheet.Read(stream, dialog.FileName));
        }
        catch (Exception ex)
        {
            ErrorPresenter.Show(ex);
            return;
        }
        if (parsed.Rows.Count == 0)
        {
            ErrorPresenter.Warn("لم يُقرأ أي سطر صالح من الملف.", "تنبيه");
            return;
        }
        // Rows dated after the statement date are dropped. With a cutoff on the 31st, a row on the
        // 31st is kept and one on the following day is counted as ignored.
        var cutoff = _view!.StatementDate;
        var later = parsed.Rows.Where(r => r.Date > cutoff).ToList();
        var rows = parsed.Rows.Where(r => r.Date <= cutoff).ToList();
        // Withdrawals are negative amounts; their sum is negated for display, so rows of -15 and
        // -5 show as 20.
        var msg = $"سُيضاف {rows.Count} سطر: إيداعات {Display.Money(rows.Where(r => r.Amount > 0).Sum(r => r.Amount))} · "
                + $"مسحوبات {Display.Money(-rows.Where(r => r.Amount < 0).Sum(r => r.Amount))}";
        if (later.Count > 0) msg += $"\nسيُتجاهل {later.Count} سطر بعد تاريخ الكشف.";
        if (parsed.Skipped.Count > 0) msg += $"\nأسطر بلا تاريخ أو مبلغ تم تجاهلها: {parsed.Skipped.Count} (مثل الرصيد الافتتاحي والمجاميع).";
        // When every row was after the cutoff, the summary is shown only as a warning and nothing
        // is added.
        if (rows.Count == 0)
        {
            ErrorPresenter.Warn(msg, "تنبيه");
            return;
        }
        if (!ErrorPresenter.Confirm(msg + "\n\nإضافة الأسطر ثم المطابقة الآلية؟", "استيراد الكشف")) return;
        // Adding and auto-matching are two separate service calls, and each one applies its own
        // returned snapshot.
        await Mutate(s => s.AddLinesAsync(_id, rows));
        await Mutate(s => s.AutoMatchAsync(_id));
    }

    private async Task AddLineAsync()
    {
        if (LineDate is not { } date) { ErrorPresenter.Warn("أدخل التاريخ.", "تنبيه"); return; }
        // Zero is rejected; the sign alone decides between deposit and withdrawal.
        if (!SignedAmount.TrySigned(LineAmount, out var amount) || amount == 0)
        {
            ErrorPresenter.Warn("أدخل المبلغ: موجب للإيداع، سالب للسحب (مثل \u200E-15).", "تنبيه");
            return;
        }
        // A blank description is replaced by a dash.
        var row = new BankStatementRow(0, Display.ToDateOnly(date),
            string.IsNullOrWhiteSpace(LineDescription) ? "—" : LineDescription.Trim(), null, amount);
        await Mutate(s => s.AddLinesAsync(_id, new[] { row }));
        // Inputs are cleared once Mutate has returned.
        LineDescription = LineAmount = "";
    }

    private Task RemoveLineAsync()
    {
        // The id is captured before the confirmation so the lambda does not depend on the
        // selection afterwards.
        var id = SelectedStatement!.Data.Id;
        if (!ErrorPresenter.Confirm($"حذف سطر الكشف {SelectedStatement!.No}؟", "تأكيد")) return Task.CompletedTask;
        return Mutate(s => s.RemoveLineAsync(_id, id));
    }

    private Task MatchAsync()
    {
        var s = SelectedStatement!.Data.Id;
        var l = SelectedBook!.Data.LineId;
        return Mutate(x => x.MatchAsync(_id, s, l));
    }

    private Task UnmatchAsync()
    {
        // Unmatching is keyed by journal line id. A cleared selected book line takes priority;
        // otherwise the journal line matched to the selected statement line is used, and if
        // neither exists nothing happens.
        var line = SelectedBook?.IsCleared == true ? SelectedBook.Data.LineId : SelectedStatement?.Data.MatchedJournalLineId;
        return line is { } l ? Mutate(x => x.UnmatchAsync(_id, l)) : Task.CompletedTask;
    }

    private Task OffsetAsync()
    {
        var ids = _selectedBooks.Where(b => !b.IsCleared).Select(b => b.Data.LineId).ToList();
        return Mutate(x => x.ClearOffsettingAsync(_id, ids));
    }

    private async Task OpeningAsync()
    {
        // The default date is the day before the earliest statement line, so a first line on the
        // 10th suggests the 9th. With no lines, today is suggested.
        var dialog = PromptWindow.Ask("حركات سابقة لبداية الكشف",
            "أول مطابقة لهذا الحساب: حركات الدفاتر حتى التاريخ المحدد تُعتبر مسوّاة لأن رصيد الكشف يشملها.\nاكتب «نعم» للتأكيد.",
            "التأكيد *", true,
            _view!.Lines.Count > 0 ? Display.ToDateTime(_view.Lines.Min(l => l.Date)).AddDays(-1) : DateTime.Today,
            "حتى تاريخ *");
        if (dialog is null) return;
        // Only the exact confirmation word proceeds; any other text cancels with a warning.
        if (dialog.Text != "نعم")
        {
            ErrorPresenter.Warn("لم يتم التأكيد.", "تنبيه");
            return;
        }
        var upTo = Display.ToDateOnly(dialog.Date);
        await Mutate(x => x.ClearOpeningAsync(_id, upTo));
    }

    private Task AdjustAsync()
    {
        // The amount's sign picks which direction of the entry is described in the confirmation;
        // the service call receives only the line id.
        var s = SelectedStatement!.Data;
        if (!ErrorPresenter.Confirm(
            $"إنشاء قيد بمبلغ {Display.Money(Math.Abs(s.Amount))} بين حساب البنك و«{Counter!.Display}»؟\n"
            + (s.Amount < 0 ? "(سحب: مدين الحساب المقابل / دائن البنك)" : "(إيداع: مدين البنك / دائن الحساب المقابل)"),
            "تأكيد")) return Task.CompletedTask;
        var counter = Counter!.Id;
        var note = string.IsNullOrWhiteSpace(AdjustNote) ? null : AdjustNote.Trim();
        var id = s.Id;
        // The note is cleared before the call, after its trimmed value has been captured.
        AdjustNote = "";
        return Mutate(x => x.PostAdjustmentAsync(_id, id, counter, note));
    }

    private Task SaveStatementAsync()
    {
        // The balance may be negative or zero here, unlike a manual line amount.
        if (EditDate is null || !SignedAmount.TrySigned(EditBalance, out var balance))
        {
            ErrorPresenter.Warn("أدخل تاريخ ورصيد الكشف.", "تنبيه");
            return Task.CompletedTask;
        }
        var date = Display.ToDateOnly(EditDate);
        // The existing notes are passed back unchanged so that saving the statement header keeps
        // them.
        return Mutate(x => x.UpdateStatementAsync(_id, date, balance, _view?.Notes));
    }

    private Task CompleteAsync()
    {
        if (!ErrorPresenter.Confirm("إكمال المطابقة؟ لن يمكن تعديلها بعد ذلك.", "إكمال المطابقة")) return Task.CompletedTask;
        return Mutate(x => x.CompleteAsync(_id));
    }
}
