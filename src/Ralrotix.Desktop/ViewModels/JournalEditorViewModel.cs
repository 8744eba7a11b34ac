/*
 * Edits one journal entry as rows of debit and credit amounts, and keeps the totals and balance
 * label current as rows or their amounts change. LoadAsync fills the account list, then either
 * loads an existing entry or starts blank rows. An entry whose status is not Draft is read-only.
 * Save and post both go through BuildInput. Saving creates the draft the first time and updates it
 * afterwards. Posting saves an existing draft and then posts it, or creates and posts a new entry
 * in one call.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// محرر قيد يومية: جدول أسطر مدين/دائن، إجماليات حيّة، توازن إلزامي قبل الترحيل.
/// لا يُفتح قيد مرحّل للتعديل: يُعرض للعرض فقط.
/// </summary>
public sealed class JournalEditorViewModel : PageViewModel
{
    /// <summary>
    /// Null until the entry exists on the server. It comes from the constructor or from the first
    /// successful draft save, and save and post check it to choose between creating and updating.
    /// </summary>
    private Guid? _entryId;
    /// <summary>
    /// Generated once per editor instance, so repeated post attempts for a new entry from the same
    /// editor all send the same key.
    /// </summary>
    private readonly string _idempotencyKey = $"desktop:{Guid.NewGuid():N}";

    public override string Title => _entryId is null ? "قيد يومية جديد" : "القيد " + Number;

    public ObservableCollection<AccountOption> Accounts { get; } = [];
    public ObservableCollection<JournalLineRow> Lines { get; } = [];

    private JournalLineRow? _selectedLine;
    public JournalLineRow? SelectedLine
    {
        get => _selectedLine;
        set => Set(ref _selectedLine, value);
    }

    private DateTime? _documentDate = DateTime.Today;
    public DateTime? DocumentDate { get => _documentDate; set => Set(ref _documentDate, value); }
    private DateTime? _postingDate = DateTime.Today;
    public DateTime? PostingDate { get => _postingDate; set => Set(ref _postingDate, value); }

    private string _description = "";
    public string Description { get => _description; set => Set(ref _description, value); }
    private string _reference = "";
    public string Reference { get => _reference; set => Set(ref _reference, value); }

    private string _number = "";
    public string Number { get => _number; private set => Set(ref _number, value); }
    private string _statusText = "مسودة جديدة";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private bool _isReadOnly;
    public bool IsReadOnly { get => _isReadOnly; private set => Set(ref _isReadOnly, value); }

    /// <summary>
    /// Summed over every row in Lines, not only the rows BuildInput sends.
    /// </summary>
    public decimal TotalDebit => Lines.Sum(l => l.Debit);
    public decimal TotalCredit => Lines.Sum(l => l.Credit);
    public string TotalDebitText => Display.Money(TotalDebit);
    public string TotalCreditText => Display.Money(TotalCredit);
    /// <summary>
    /// For example, a debit of 150.00 and a credit of 100.00 show a difference of 50.00. Equal
    /// totals show the balanced label even when both are zero.
    /// </summary>
    public string DifferenceText
        => TotalDebit == TotalCredit ? "متوازن ✓" : "الفرق: " + Display.Money(Math.Abs(TotalDebit - TotalCredit));
    /// <summary>
    /// Unlike DifferenceText, this also needs a positive total, so an entry with no amounts (0 = 0)
    /// is not balanced for posting.
    /// </summary>
    public bool IsBalanced => TotalDebit == TotalCredit && TotalDebit > 0;

    public RelayCommand AddLineCommand { get; }
    public RelayCommand RemoveLineCommand { get; }
    public AsyncCommand SaveDraftCommand { get; }
    public AsyncCommand PostCommand { get; }
    public RelayCommand BackCommand { get; }

    public JournalEditorViewModel(INavigator navigator, Guid? entryId = null) : base(navigator)
    {
        _entryId = entryId;

        // Hooking each added row's PropertyChanged means edits inside a row also refresh the
        // totals, not just adds and removes. Removed rows are unhooked so they stop triggering
        // refreshes.
        Lines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (JournalLineRow l in e.NewItems) l.PropertyChanged += LineChanged;
            if (e.OldItems is not null)
                foreach (JournalLineRow l in e.OldItems) l.PropertyChanged -= LineChanged;
            RaiseTotals();
        };

        // These commands are disabled once IsReadOnly is set. Save and post also need the
        // journal.create or journal.post permission.
        AddLineCommand = new RelayCommand(() => Lines.Add(new JournalLineRow()), () => !IsReadOnly);
        RemoveLineCommand = new RelayCommand(p => { if (p is JournalLineRow l) Lines.Remove(l); }, _ => !IsReadOnly);
        SaveDraftCommand = new AsyncCommand(SaveDraftAsync, () => !IsReadOnly && Session.Can("journal.create"));
        PostCommand = new AsyncCommand(PostAsync, () => !IsReadOnly && Session.Can("journal.post"));
        BackCommand = new RelayCommand(() => Navigator.NavigateTo("journal"));
    }

    private void LineChanged(object? sender, PropertyChangedEventArgs e) => RaiseTotals();

    /// <summary>
    /// The totals and texts are computed on read and store nothing, so raising these names is what
    /// makes bound views read them again.
    /// </summary>
    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(TotalDebitText));
        OnPropertyChanged(nameof(TotalCreditText));
        OnPropertyChanged(nameof(DifferenceText));
        OnPropertyChanged(nameof(IsBalanced));
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var accounts = await Lookups.PostableAccountsAsync();
        Accounts.Clear();
        foreach (var a in accounts) Accounts.Add(a);

        if (_entryId is Guid id)
        {
            var view = await AppHost.Run((JournalService s) => s.GetAsync(id));
            // A missing entry sends the user back to the journal list instead of leaving an empty
            // editor open.
            if (view is null)
            {
                ErrorPresenter.Warn("القيد المطلوب لم يعد متاحاً.");
                Navigator.NavigateTo("journal");
                return;
            }
            Number = view.Number;
            DocumentDate = view.DocumentDate.ToDateTime(TimeOnly.MinValue);
            PostingDate = view.PostingDate.ToDateTime(TimeOnly.MinValue);
            Description = view.Description;
            Reference = view.Reference ?? "";
            // Any status other than Draft locks the editor. Posted gets the posted read-only
            // label, and every other non-draft status gets the reversed one.
            IsReadOnly = view.Status != Domain.Accounting.JournalStatus.Draft;
            StatusText = IsReadOnly
                ? (view.Status == Domain.Accounting.JournalStatus.Posted ? "مرحّل — للعرض فقط" : "معكوس — للعرض فقط")
                : "مسودة";

            Lines.Clear();
            foreach (var l in view.Lines)
                Lines.Add(new JournalLineRow { AccountId = l.AccountId, Description = l.Description, DebitText = Display.MoneyOrEmpty(l.Debit), CreditText = Display.MoneyOrEmpty(l.Credit) });
        }
        else
        {
            Lines.Add(new JournalLineRow());
            Lines.Add(new JournalLineRow());
        }
    });

    /// <summary>
    /// Warns and returns null on the first failed check, in this order: an invalid amount in any
    /// row, a filled row with no account, then a blank description. Empty rows are left out, text
    /// is trimmed, and blank optional descriptions and the reference become null.
    /// </summary>
    private JournalInput? BuildInput()
    {
        if (Lines.Any(l => l.HasError))
        {
            ErrorPresenter.Warn("يوجد مبلغ غير صالح في الأسطر. استخدم أرقاماً بمنزلتين عشريتين كحد أقصى.");
            return null;
        }
        var filled = Lines.Where(l => !l.IsEmpty).ToList();
        if (filled.Any(l => l.AccountId is null))
        {
            ErrorPresenter.Warn("اختر الحساب في كل سطر يحتوي على مبلغ.");
            return null;
        }
        if (string.IsNullOrWhiteSpace(Description))
        {
            ErrorPresenter.Warn("أدخل بيان القيد.");
            return null;
        }
        return new JournalInput(
            Display.ToDateOnly(DocumentDate),
            Display.ToDateOnly(PostingDate),
            Description.Trim(),
            filled.Select(l => new JournalLineInput(l.AccountId!.Value, l.Debit, l.Credit,
                string.IsNullOrWhiteSpace(l.Description) ? null : l.Description.Trim())).ToList(),
            string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim());
    }

    private async Task SaveDraftAsync()
    {
        var input = BuildInput();
        if (input is null) return;
        // The steps after RunAsync run only when it reports success, so a failed save leaves the
        // status text unchanged.
        var ok = await RunAsync(async () =>
        {
            // The first successful save stores the new id, so later saves update the same draft
            // instead of creating another.
            if (_entryId is Guid id)
                await AppHost.Run((JournalService s) => s.UpdateDraftAsync(id, input));
            else
                _entryId = await AppHost.Run((JournalService s) => s.CreateDraftAsync(input));
        });
        if (!ok) return;
        StatusText = "مسودة محفوظة";
        OnPropertyChanged(nameof(Title));
        ErrorPresenter.Info("تم حفظ المسودة. المسودات لا تدخل في التقارير حتى ترحيلها.");
    }

    private async Task PostAsync()
    {
        var input = BuildInput();
        if (input is null) return;
        // Balance is checked only here, not in BuildInput, so a draft can be saved while
        // unbalanced.
        if (!IsBalanced)
        {
            ErrorPresenter.Warn("القيد غير متوازن: إجمالي المدين يجب أن يساوي إجمالي الدائن.");
            return;
        }
        if (!ErrorPresenter.Confirm("ترحيل القيد؟ بعد الترحيل لا يمكن تعديله أو حذفه، والتصحيح يكون بقيد عكسي فقط."))
            return;

        PostResult? result = null;
        var ok = await RunAsync(async () =>
        {
            if (_entryId is Guid id)
            {
                // The draft is saved first so that edits made since the last save are part of what
                // gets posted.
                await AppHost.Run((JournalService s) => s.UpdateDraftAsync(id, input));
                result = await AppHost.Run((JournalService s) => s.PostAsync(id));
            }
            else
            {
                // Only the create-and-post path carries the key; an existing draft is identified
                // by its id.
                var withKey = input with { IdempotencyKey = _idempotencyKey };
                result = await AppHost.Run((JournalService s) => s.CreateAndPostAsync(withKey));
            }
        });
        if (!ok) return;
        ErrorPresenter.Info($"تم ترحيل القيد برقم {result!.Number}.");
        Navigator.NavigateTo("journal");
    }
}
