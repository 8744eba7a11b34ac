/*
 * Lists bank accounts, edits one account at a time, and moves money between treasury and bank
 * accounts. LoadAsync rebuilds Rows and Treasury from BankService, fills in default transfer
 * endpoints, and reselects the edited account by id. Selecting a row copies its fields into the
 * editor properties and records its id in _editingId, which SaveAsync passes on, so a null id
 * creates an account and a non-null id updates one. Save, toggle and transfer each reload the page
 * only after their service call succeeds. Transfers carry _key, which is replaced only after a
 * successful transfer.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>الحسابات البنكية — تعريف + تحويل بين الخزينة والبنوك.</summary>
public sealed class BanksViewModel : PageViewModel
{
    public override string Title => "البنوك";

    /// <summary>
    /// Each load clears this collection and refills it with new BankRow wrappers.
    /// </summary>
    public ObservableCollection<BankRow> Rows { get; } = new();

    /// <summary>الخزينة والبنوك — طرفا التحويل.</summary>
    public ObservableCollection<BankService.TreasuryAccount> Treasury { get; } = new();

    private BankRow? _selected;
    /// <summary>
    /// Id of the account in the editor; null means Save creates a new account. It is set together
    /// with _selected in the Selected setter and cleared with it in Clear.
    /// </summary>
    private Guid? _editingId;

    public bool CanManage => Session.Can("accounts.manage");
    /// <summary>
    /// Transfers need both the receipt and the payment permission.
    /// </summary>
    public bool CanTransfer => Session.Can("treasury.receipt")
                               && Session.Can("treasury.payment");

    public RelayCommand NewCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand ToggleCommand { get; }
    public AsyncCommand TransferCommand { get; }
    public RelayCommand ReconcileCommand { get; }

    public BanksViewModel(INavigator navigator) : base(navigator)
    {
        NewCommand = new RelayCommand(Clear, () => CanManage);
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage);
        // When nothing is selected, `IsDefault == false` is false, so the command is disabled;
        // default accounts can never be toggled.
        ToggleCommand = new AsyncCommand(ToggleAsync, () =>
            CanManage && Selected?.Data.IsDefault == false);
        TransferCommand = new AsyncCommand(TransferAsync, () => CanTransfer);
        ReconcileCommand = new RelayCommand(
            () => Navigator.NavigateTo("reconciliations"));
    }

    /// <summary>
    /// This is raised only from the Selected setter and Clear, so typing in Name does not refresh
    /// the title until one of those runs.
    /// </summary>
    public string EditorTitle => _editingId is null
        ? "حساب بنكي جديد"
        : "تعديل: " + Name;

    /// <summary>نص زر التفعيل/الإيقاف حسب حال المحدد.</summary>
    public string ToggleText => Selected?.Data.IsActive == false ? "تفعيل" : "إيقاف";

    public BankRow? Selected
    {
        get => _selected;
        set
        {
            // Set returns false for an unchanged value; choosing null leaves the editor fields and
            // _editingId as they were.
            if (!Set(ref _selected, value) || value is null) return;
            _editingId = value.Data.Id;
            Name = value.Data.Name;
            BankName = value.Data.BankName ?? "";
            AccountNumber = value.Data.AccountNumber ?? "";
            Iban = value.Data.Iban ?? "";
            OnPropertyChanged(nameof(EditorTitle));
            OnPropertyChanged(nameof(ToggleText));
        }
    }

    public string Name { get => _name; set => Set(ref _name, value); }
    private string _name = "";

    public string BankName { get => _bankName; set => Set(ref _bankName, value); }
    private string _bankName = "";

    public string AccountNumber { get => _accountNumber; set => Set(ref _accountNumber, value); }
    private string _accountNumber = "";

    public string Iban { get => _iban; set => Set(ref _iban, value); }
    private string _iban = "";

    /// <summary>من (حساب التحويل).</summary>
    public BankService.TreasuryAccount? From
    {
        get => _from;
        set => Set(ref _from, value);
    }
    private BankService.TreasuryAccount? _from;

    /// <summary>إلى (حساب التحويل).</summary>
    public BankService.TreasuryAccount? To
    {
        get => _to;
        set => Set(ref _to, value);
    }
    private BankService.TreasuryAccount? _to;

    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    private DateTime? _date = DateTime.Today;

    public string AmountText { get => _amount; set => Set(ref _amount, value); }
    private string _amount = "";

    public string TransferNote { get => _transferNote; set => Set(ref _transferNote, value); }
    private string _transferNote = "";

    /// <summary>مفتاح تحويل واحد — إعادة الإرسال تُرجع المحوَّل نفسه.</summary>
    private string _key = NewKey();

    public override Task LoadAsync()
    {
        return RunAsync(async () =>
        {
            // The id is captured first so the same account can be found again among the new row
            // objects.
            var keep = _editingId;
            Rows.Clear();
            foreach (var account in await AppHost.Run((BankService service) => service.ListAsync()))
            {
                Rows.Add(new BankRow(account));
            }
            Treasury.Clear();
            foreach (var account in await AppHost.Run(
                         (BankService service) => service.ListTreasuryAccountsAsync()))
            {
                Treasury.Add(account);
            }
            // `??=` keeps the user's choices across reloads; the defaults are the first non-bank
            // account as source and the first bank as destination.
            From ??= Treasury.FirstOrDefault(t => !t.IsBank);
            To ??= Treasury.FirstOrDefault(t => t.IsBank);
            if (keep is not null)
            {
                // Resetting the field makes Set see a change even if the new row compares equal to
                // the old one, so the editor fields are copied again.
                _selected = null;
                // If the account is no longer listed, this yields null and the setter returns
                // early, keeping the editor contents.
                Selected = Rows.FirstOrDefault(r => r.Data.Id == keep.Value);
            }
        });
    }

    public override Task OnActivatedAsync() => LoadAsync();

    /// <summary>
    /// Writes the field directly and raises the notification so the list's selection clears, then
    /// blanks the editor so the next Save creates an account.
    /// </summary>
    private void Clear()
    {
        _editingId = null;
        _selected = null;
        OnPropertyChanged(nameof(Selected));
        Name = BankName = AccountNumber = Iban = "";
        OnPropertyChanged(nameof(EditorTitle));
    }

    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            ErrorPresenter.Warn("أدخل اسم الحساب البنكي (مثال: الراجحي — جاري).");
            return;
        }
        // The id is captured before saving so the confirmation message can tell a create from an
        // edit.
        var id = _editingId;
        var input = new BankAccountInput(Name.Trim(),
            Empty(BankName), Empty(AccountNumber), Empty(Iban));
        Guid saved = default;
        if (!await RunAsync(async () =>
                saved = await AppHost.Run((BankService s) => s.SaveAsync(id, input))))
        {
            return;
        }
        // Storing the returned id keeps a newly created account selected after the reload.
        _editingId = saved;
        await LoadAsync();
        ErrorPresenter.Info(id is null
            ? "تم إنشاء الحساب البنكي وحسابه في دليل الحسابات."
            : "تم حفظ التعديل.");
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null; anything else is trimmed, so " 1234 " becomes
    /// "1234".
    /// </summary>
    private static string? Empty(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private async Task ToggleAsync()
    {
        if (Selected is null) return;
        var id = Selected.Data.Id;
        // Sends the opposite of the row's current state: an active account is deactivated and an
        // inactive one reactivated.
        var active = !Selected.Data.IsActive;
        if (await RunAsync(() => AppHost.Run((BankService s) => s.SetActiveAsync(id, active))))
        {
            await LoadAsync();
        }
    }

    private async Task TransferAsync()
    {
        if (From is null || To is null)
        {
            ErrorPresenter.Warn("اختر الحسابين.");
            return;
        }
        // A value that fails to parse, or a parsed value of zero or less, is rejected before
        // confirmation.
        if (!Amount.TryParse(AmountText, out var amount) || amount <= 0)
        {
            ErrorPresenter.Warn("أدخل المبلغ.");
            return;
        }
        if (!ErrorPresenter.Confirm(
                $"تحويل {Display.Money(amount)} ريال\nمن: {From.Name}\nإلى: {To.Name}؟"))
        {
            return;
        }

        var request = new BankTransferRequest(From.Id, To.Id, Display.ToDateOnly(Date),
            amount, Empty(TransferNote), _key);
        DocumentPostResult? result = null;
        if (!await RunAsync(async () =>
                result = await AppHost.Run((BankService s) => s.TransferAsync(request))))
        {
            return;
        }
        // The key is renewed only here, so retrying after a failed attempt resends the same key,
        // while the next new transfer gets a fresh one.
        _key = NewKey();
        // Only the amount and note are cleared; the accounts and date stay for the next transfer.
        AmountText = TransferNote = "";
        await LoadAsync();
        ErrorPresenter.Info($"تم التحويل — القيد {result!.Number}.");
    }

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens.
    /// </summary>
    private static string NewKey() => Guid.NewGuid().ToString("N");
}
