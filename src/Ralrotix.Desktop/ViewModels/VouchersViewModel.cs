/*
 * Drives a treasury screen that builds one receipt or payment voucher, posts it through
 * VoucherService and lists vouchers for a date range. LoadAsync fills accounts, bank accounts and
 * parties, then loads the list. Changing Target reloads the party list, and changing Method resets
 * the bank choice. PostAsync validates the input, asks for confirmation and sends a VoucherRequest
 * carrying _key. After a successful post it issues a new key, clears the text fields and reloads
 * parties and the list.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;
using TreasuryAccount = Ralrotix.Application.Operations.BankService.TreasuryAccount;

namespace Ralrotix.Desktop.ViewModels;

/// The treasury screen — الصندوق والبنوك: distinct cash-receipt
/// and cash-payment vouchers, posted through the general ledger. Used for both
/// directions; the toggle moves the fields.
public sealed class VouchersViewModel : PageViewModel
{
    private DirectionOption _direction;
    private SettlementOption _method;
    private TargetOption _target;
    private PartyOption? _party;
    private AccountOption? _account;
    private DateTime? _date = DateTime.Today;
    private TreasuryAccount? _bankChoice;
    private string _amount = "", _vat = "", _description = "", _reference = "";
    /// <summary>
    /// The list range defaults to the first day of the current month through today.
    /// </summary>
    private DateTime? _from = new(DateTime.Today.Year, DateTime.Today.Month, 1), _to = DateTime.Today;
    private string _summary = "";
    /// <summary>
    /// Replaced only after a successful post, so retrying after a failed post sends the same key;
    /// the result can then report that the voucher already existed.
    /// </summary>
    private string _key = $"desktop:{Guid.NewGuid():N}";

    public ObservableCollection<PartyOption> Parties { get; } = [];
    public ObservableCollection<AccountOption> Accounts { get; } = [];
    public ObservableCollection<VoucherRow> Rows { get; } = [];
    /// The bank accounts an electronic settlement may move.
    public ObservableCollection<TreasuryAccount> BankChoices { get; } = [];

    public IReadOnlyList<DirectionOption> Directions { get; }
    public IReadOnlyList<SettlementOption> Methods { get; }
    public IReadOnlyList<TargetOption> Targets { get; }

    public VouchersViewModel(INavigator navigator, VoucherDirection direction = VoucherDirection.Receipt) : base(navigator)
    {
        Directions =
        [
            new DirectionOption(VoucherDirection.Receipt, "سند قبض"),
            new DirectionOption(VoucherDirection.Payment, "سند صرف"),
        ];
        Methods =
        [
            new SettlementOption(SettlementType.Cash, "نقداً من الصندوق"),
            new SettlementOption(SettlementType.Card, "شبكة (مدى / بطاقة)"),
            new SettlementOption(SettlementType.Bank, "تحويل بنكي"),
        ];
        Targets =
        [
            new TargetOption(VoucherTarget.Customer, "عميل"),
            new TargetOption(VoucherTarget.Supplier, "مورد"),
            new TargetOption(VoucherTarget.Account, "حساب آخر (مصروف / إيراد)"),
        ];
        // First throws if the requested direction matches neither option.
        _direction = Directions.First(d => d.Direction == direction);
        _method = Methods[0];
        // Receipts start aimed at a customer, payments at a supplier.
        _target = direction == VoucherDirection.Receipt ? Targets[0] : Targets[1];
        PostCommand = new AsyncCommand(PostAsync, () => CanPost);
        RefreshCommand = new AsyncCommand(LoadListAsync);
    }

    public override string Title => "سندات القبض والصرف";
    public AsyncCommand PostCommand { get; }
    public AsyncCommand RefreshCommand { get; }
    public bool CanPost => Session.Can(Direction.Direction == VoucherDirection.Receipt
        ? "treasury.receipt" : "treasury.payment");

    public DirectionOption Direction
    {
        get => _direction;
        // Set returns true only when the value changed, so the dependent VAT visibility and button
        // text are refreshed only then.
        set { if (Set(ref _direction, value)) { OnPropertyChanged(nameof(ShowVat)); OnPropertyChanged(nameof(PostText)); } }
    }
    public SettlementOption Method
    {
        get => _method;
        set
        {
            if (!Set(ref _method, value))
            {
                return;
            }
            // Electronic settlements need a bank; cash needs no choice at all.
            OnPropertyChanged(nameof(ShowBankChoice));
            // Any method change resets to the first bank, or null when none was loaded.
            BankChoice = BankChoices.FirstOrDefault();
        }
    }
    /// The bank the electronic settlement moves; sent only when a choice is shown.
    public TreasuryAccount? BankChoice { get => _bankChoice; set => Set(ref _bankChoice, value); }
    /// A choice is needed only for a non-cash settlement, and only when
    /// more than one bank exists.
    public bool ShowBankChoice => Method.Type != SettlementType.Cash && BankChoices.Count > 1;
    public TargetOption Target
    {
        get => _target;
        set
        {
            if (!Set(ref _target, value))
            {
                return;
            }
            OnPropertyChanged(nameof(IsPartyTarget));
            OnPropertyChanged(nameof(IsAccountTarget));
            OnPropertyChanged(nameof(ShowVat));
            OnPropertyChanged(nameof(PartyLabel));
            // Runs without awaiting and with busy off; LoadPartiesAsync discards results that
            // arrive after a newer load has started.
            _ = RunAsync(LoadPartiesAsync, busy: false);
        }
    }
    public bool IsPartyTarget => Target.Target != VoucherTarget.Account;
    public bool IsAccountTarget => !IsPartyTarget;
    /// <summary>
    /// VAT applies only to a payment made against another account, not against a party.
    /// </summary>
    public bool ShowVat => Direction.Direction == VoucherDirection.Payment && IsAccountTarget;
    public string PartyLabel => Target.Target == VoucherTarget.Customer ? "العميل *" : "المورد *";
    public string PostText => Direction.Direction == VoucherDirection.Receipt
        ? "ترحيل سند القبض" : "ترحيل سند الصرف";
    public PartyOption? Party { get => _party; set => Set(ref _party, value); }
    public AccountOption? Account { get => _account; set => Set(ref _account, value); }

    public DateTime? Date { get => _date; set => Set(ref _date, value); }
    public string AmountText { get => _amount; set => Set(ref _amount, value); }
    public string VatText { get => _vat; set => Set(ref _vat, value); }
    public string Description { get => _description; set => Set(ref _description, value); }
    public string Reference { get => _reference; set => Set(ref _reference, value); }
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }
    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Accounts are appended without clearing the collection first.
        foreach (var account in await Lookups.PostableAccountsAsync())
        {
            Accounts.Add(account);
        }
        // Only bank accounts are offered for an electronic settlement.
        BankChoices.Clear();
        // Cash boxes are dropped; only entries with IsBank become choices.
        var treasury = await AppHost.Run((BankService s) => s.ListTreasuryAccountsAsync());
        foreach (var box in treasury.Where(b => b.IsBank))
        {
            BankChoices.Add(box);
        }
        BankChoice = BankChoices.FirstOrDefault();
        // ShowBankChoice depends on BankChoices.Count, which raises no notification for this
        // property, so it is raised by hand once the list is filled.
        OnPropertyChanged(nameof(ShowBankChoice));
        await LoadPartiesAsync();
        await LoadListCoreAsync();
    });

    private int _partiesLoad;

    private async Task LoadPartiesAsync()
    {
        // A generation counter: each call takes a new number, and after the await only the latest
        // call fills the list. Switching to supplier (load 2) then customer (load 3) makes load 2
        // stop, because 2 != 3.
        var load = ++_partiesLoad;
        Parties.Clear();
        // Cleared before the early return, so switching to an account target leaves no stale party
        // selected.
        Party = null;
        if (!IsPartyTarget)
        {
            return;
        }
        var kind = Target.Target == VoucherTarget.Customer ? PartyKind.Customer : PartyKind.Supplier;
        var parties = await AppHost.Run((PartyService s) => s.ListAsync(kind));
        if (load != _partiesLoad) return;
        foreach (var p in parties)
        {
            // Each label carries the party's current balance, which is why parties are reloaded
            // after a post.
            Parties.Add(new PartyOption(p.Id, $"{p.Code} — {p.NameAr} (الرصيد {Display.Money(p.Balance)})"));
        }
    }

    private Task LoadListAsync() => RunAsync(LoadListCoreAsync);

    private async Task LoadListCoreAsync()
    {
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        var list = await AppHost.Run((VoucherService s) => s.ListAsync(from, to));
        Rows.Clear();
        foreach (var v in list)
        {
            Rows.Add(new VoucherRow(v));
        }
        // Totals each direction separately over the loaded list; receipts of 100 and 50 with one
        // payment of 30 show 150 and 30.
        Summary = $"القبض: {Display.Money(list.Where(v => v.Direction == VoucherDirection.Receipt).Sum(v => v.Amount))} · " +
            $"الصرف: {Display.Money(list.Where(v => v.Direction == VoucherDirection.Payment).Sum(v => v.Amount))}";
    }

    private async Task PostAsync()
    {
        // Checks run in order: amount, VAT, party or account, description, then confirmation; the
        // first failure warns and stops. An amount of 0 or below is rejected even if it parses.
        if (!Amount.TryParse(AmountText, out var amount) || amount <= 0m)
        {
            ErrorPresenter.Warn("أدخل المبلغ (أكبر من صفر وبمنزلتين عشريتين كحد أقصى).");
            return;
        }
        // When VAT is hidden, the text left in VatText is ignored and an empty string is parsed
        // instead.
        if (!Amount.TryParse(ShowVat ? VatText : "", out var vat))
        {
            ErrorPresenter.Warn("مبلغ الضريبة غير صالح.");
            return;
        }
        if (IsPartyTarget && Party is null)
        {
            ErrorPresenter.Warn("اختر " + (Target.Target == VoucherTarget.Customer ? "العميل." : "المورد."));
            return;
        }
        if (IsAccountTarget && Account is null)
        {
            ErrorPresenter.Warn("اختر الحساب المقابل.");
            return;
        }
        if (string.IsNullOrWhiteSpace(Description))
        {
            ErrorPresenter.Warn("أدخل البيان.");
            return;
        }
        // Nothing has been sent yet, so declining leaves the form and key unchanged.
        if (!ErrorPresenter.Confirm(
            $"{Direction.Name} بمبلغ {Display.Money(amount)} ريال؟", "تأكيد"))
        {
            return;
        }
        // Exactly one of party id or account id is sent, depending on the target. A bank id is
        // sent only when the choice is shown, so with a single bank or a cash settlement it is
        // null.
        var req = new VoucherRequest(
            Direction.Direction,
            Display.ToDateOnly(Date),
            Method.Type,
            Target.Target,
            IsPartyTarget ? Party!.Id : null,
            IsAccountTarget ? Account!.Id : null,
            amount,
            Description.Trim(),
            _key,
            vat,
            string.IsNullOrWhiteSpace(Reference) ? null : Reference.Trim(),
            ShowBankChoice ? BankChoice?.Id : null);
        DocumentPostResult? result = null;
        // RunAsync returning false means the call failed; returning here keeps the input and the
        // key for a retry.
        if (!await RunAsync(async () => result = await AppHost.Run((VoucherService s) => s.CreateAndPostAsync(req))))
        {
            return;
        }
        // A post the service recognises by its key is reported with the existing number instead of
        // as new.
        ErrorPresenter.Info(result!.AlreadyExisted
            ? $"السند مرحّل مسبقاً برقم {result.Number}."
            : $"تم ترحيل السند رقم {result.Number}.", "برنامج الحسابات");
        _key = $"desktop:{Guid.NewGuid():N}";
        // Date and the selections stay as they were; only the free-text fields are emptied.
        AmountText = VatText = Description = Reference = "";
        // Parties are reloaded so their labels show balances after this voucher.
        await RunAsync(async () =>
        {
            await LoadPartiesAsync();
            await LoadListCoreAsync();
        });
    }
}
