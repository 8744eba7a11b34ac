/*
 * Drives the fixed-asset page: lookup lists load once, and asset rows reload on every activation.
 * One form area switches between three modes, new asset, schedule and dispose, through the Mode
 * string. Registering and disposing each check the form text locally and ask for confirmation.
 * Each then makes one AssetService call through RunAsync, and only on success clears its fields
 * and reloads. The schedule view follows the selected row, and disposal acts on whichever row is
 * selected when the command runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using static Ralrotix.Application.Operations.BankService;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>The asset register: acquire (new purchase / on credit / recorded in the books),
/// straight-line depreciation schedule, dispose. One service call each.</summary>
public sealed class AssetsViewModel : PageViewModel
{
    /// <summary>
    /// Managing commands need the assets.manage permission, and disposal also needs a selected row
    /// that is not yet disposed. Viewing a schedule needs only a selection.
    /// </summary>
    public AssetsViewModel(INavigator navigator) : base(navigator)
    {
        Fundings = new[]
        {
            new FundingOption(AssetFunding.Treasury, "مدفوع من الصندوق / البنك"),
            new FundingOption(AssetFunding.Supplier, "آجل على مورد"),
            new FundingOption(AssetFunding.AlreadyRecorded, "مسجل مسبقاً في الدفاتر (رصيد افتتاحي)"),
        };
        // Treasury funding is the starting choice, so _funding is set before any binding reads
        // IsTreasury.
        _funding = Fundings[0];
        NewCommand = new RelayCommand(() => Mode = "new", () => CanManage);
        SaveCommand = new AsyncCommand(SaveAsync, () => CanManage);
        ScheduleCommand = new AsyncCommand(ShowScheduleAsync, () => Selected is not null);
        DisposeModeCommand = new RelayCommand(
            () => Mode = "dispose",
            () => Selected is { IsDisposed: false } && CanManage);
        DisposeCommand = new AsyncCommand(DisposeAsync, () => Selected is { IsDisposed: false } && CanManage);
        // Fills VAT as 15% of the cost text, rounded to two places: a cost of 333.33 gives
        // 49.9995, shown as 50.00. An unparsable cost leaves VatText untouched.
        VatCommand = new RelayCommand(() =>
        {
            if (Amount.TryParse(CostText, out var cost))
                VatText = decimal.Round(cost * 0.15m, 2).ToString("0.00", CultureInfo.InvariantCulture);
        });
        RunsCommand = new RelayCommand(() => Navigator.NavigateTo("depreciation"));
    }

    public override string Title => "الأصول الثابتة";
    public bool CanManage => Session.Can("assets.manage");
    public IReadOnlyList<FundingOption> Fundings { get; }
    public ObservableCollection<AssetRow> Rows { get; } = [];
    public ObservableCollection<AssetCategoryView> Categories { get; } = [];
    public ObservableCollection<AccountOption> Accounts { get; } = [];
    public ObservableCollection<TreasuryAccount> Treasury { get; } = [];
    public ObservableCollection<PartyOption> Suppliers { get; } = [];
    public ObservableCollection<ScheduleLine> Schedule { get; } = [];

    public RelayCommand NewCommand { get; }
    public AsyncCommand SaveCommand { get; }
    public AsyncCommand ScheduleCommand { get; }
    public RelayCommand DisposeModeCommand { get; }
    public AsyncCommand DisposeCommand { get; }
    public RelayCommand VatCommand { get; }
    public RelayCommand RunsCommand { get; }

    /// <summary>
    /// Count, cost, accumulated and book value cover only rows that are not disposed. The text is
    /// empty when there are no rows, and LoadAsync raises it again after the rows change.
    /// </summary>
    public string Summary => Rows.Count == 0 ? "" :
        $"{Rows.Count(r => !r.IsDisposed)} أصل · التكلفة {Display.Money(Rows.Where(r => !r.IsDisposed).Sum(r => r.Data.Cost))} · " +
        $"المجمع {Display.Money(Rows.Where(r => !r.IsDisposed).Sum(r => r.Data.Accumulated))} · " +
        $"القيمة الدفترية {Display.Money(Rows.Where(r => !r.IsDisposed).Sum(r => r.Data.BookValue))}";

    // ---- form --------------------------------------------------------------
    private string _mode = "new";
    /// <summary>
    /// Holds one of new, schedule or dispose. The three Is…Mode flags are raised only when the
    /// value actually changes.
    /// </summary>
    public string Mode
    {
        get => _mode;
        set
        {
            if (!Set(ref _mode, value)) return;
            OnPropertyChanged(nameof(IsNewMode));
            OnPropertyChanged(nameof(IsScheduleMode));
            OnPropertyChanged(nameof(IsDisposeMode));
        }
    }
    public bool IsNewMode => Mode == "new";
    public bool IsScheduleMode => Mode == "schedule";
    public bool IsDisposeMode => Mode == "dispose";

    private AssetRow? _selected;
    public AssetRow? Selected
    {
        get => _selected;
        set
        {
            if (!Set(ref _selected, value)) return;
            OnPropertyChanged(nameof(SelectedTitle));
            // While the schedule is showing, picking another row loads that row's schedule without
            // awaiting it. In dispose mode, picking an already disposed row drops back to the new
            // form, because DisposeCommand is disabled for such a row.
            if (Mode == "schedule" && value is not null) _ = ShowScheduleAsync();
            if (Mode == "dispose" && value is { IsDisposed: true }) Mode = "new";
        }
    }
    public string SelectedTitle => Selected is null ? "" :
        $"{Selected.Number} — {Selected.Name} · القيمة الدفترية {Selected.BookValue}";

    private AssetCategoryView? _category;
    public AssetCategoryView? Category
    {
        get => _category;
        set
        {
            // A chosen category copies its three default accounts when they are found in Accounts,
            // and keeps the current pick otherwise. Life is filled from DefaultLifeMonths only
            // when LifeText is empty: 60 months gives 5, 30 gives 2.5 and 40 gives 3.33.
            if (!Set(ref _category, value) || value is null) return;
            AssetAccount = Accounts.FirstOrDefault(a => a.Id == value.AssetAccountId) ?? AssetAccount;
            AccumAccount = Accounts.FirstOrDefault(a => a.Id == value.AccumulatedAccountId) ?? AccumAccount;
            ExpenseAccount = Accounts.FirstOrDefault(a => a.Id == value.ExpenseAccountId) ?? ExpenseAccount;
            if (LifeText.Length == 0) LifeText = (value.DefaultLifeMonths / 12m).ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    private AccountOption? _assetAcc;
    public AccountOption? AssetAccount { get => _assetAcc; set => Set(ref _assetAcc, value); }
    private AccountOption? _accumAcc;
    public AccountOption? AccumAccount { get => _accumAcc; set => Set(ref _accumAcc, value); }
    private AccountOption? _expenseAcc;
    public AccountOption? ExpenseAccount { get => _expenseAcc; set => Set(ref _expenseAcc, value); }

    /// <summary>
    /// The constructor replaces null! with the first funding option.
    /// </summary>
    private FundingOption _funding = null!;
    public FundingOption Funding
    {
        get => _funding;
        set
        {
            if (!Set(ref _funding, value)) return;
            OnPropertyChanged(nameof(IsTreasury));
            OnPropertyChanged(nameof(IsSupplier));
            OnPropertyChanged(nameof(IsRecorded));
        }
    }
    public bool IsTreasury => Funding.Funding == AssetFunding.Treasury;
    public bool IsSupplier => Funding.Funding == AssetFunding.Supplier;
    public bool IsRecorded => Funding.Funding == AssetFunding.AlreadyRecorded;

    private TreasuryAccount? _treasury;
    public TreasuryAccount? TreasuryAccount { get => _treasury; set => Set(ref _treasury, value); }
    private PartyOption? _supplier;
    public PartyOption? Supplier { get => _supplier; set => Set(ref _supplier, value); }

    private string _name = "", _serial = "", _location = "", _cost = "", _salvage = "", _life = "",
        _vat = "", _opening = "", _notes = "";
    private DateTime? _acquired = DateTime.Today;
    private DateTime? _start = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime? _openingThrough;
    /// <summary>
    /// Sent with each registration and replaced only after a successful save. A retry after a
    /// failure therefore sends the same key, while each new asset gets a fresh one.
    /// </summary>
    private string _key = Guid.NewGuid().ToString("N");

    public string NameText { get => _name; set => Set(ref _name, value); }
    public string Serial { get => _serial; set => Set(ref _serial, value); }
    public string Location { get => _location; set => Set(ref _location, value); }
    public DateTime? Acquired
    {
        get => _acquired;
        set
        {
            // A new acquisition date moves Start to the first day of that month, so the 17th
            // becomes the 1st. Clearing the date leaves Start as it was.
            if (Set(ref _acquired, value) && value is { } d)
                Start = new DateTime(d.Year, d.Month, 1);
        }
    }
    public DateTime? Start { get => _start; set => Set(ref _start, value); }
    public string CostText { get => _cost; set => Set(ref _cost, value); }
    public string SalvageText { get => _salvage; set => Set(ref _salvage, value); }
    public string LifeText { get => _life; set => Set(ref _life, value); }
    public string VatText { get => _vat; set => Set(ref _vat, value); }
    public string OpeningText { get => _opening; set => Set(ref _opening, value); }
    public DateTime? OpeningThrough { get => _openingThrough; set => Set(ref _openingThrough, value); }
    public string Notes { get => _notes; set => Set(ref _notes, value); }

    // ---- dispose ----------------------------------------------------------
    private DateTime? _disposeDate = DateTime.Today;
    private string _proceeds = "", _disposeVat = "", _reason = "";
    private TreasuryAccount? _disposeTreasury;

    public DateTime? DisposeDate { get => _disposeDate; set => Set(ref _disposeDate, value); }
    public string ProceedsText { get => _proceeds; set => Set(ref _proceeds, value); }
    public string DisposeVatText { get => _disposeVat; set => Set(ref _disposeVat, value); }
    public string Reason { get => _reason; set => Set(ref _reason, value); }
    public TreasuryAccount? DisposeTreasury { get => _disposeTreasury; set => Set(ref _disposeTreasury, value); }

    // ---- load / save ------------------------------------------------------
    public override Task LoadAsync() => RunAsync(async () =>
    {
        // Lookup lists load only while Accounts is empty, so once per view model unless no
        // accounts come back. Treasury accounts and suppliers are fetched only with their view
        // permissions and stay empty otherwise. Category is set last because its setter searches
        // Accounts for the default accounts.
        if (Accounts.Count == 0)
        {
            foreach (var account in await Lookups.PostableAccountsAsync())
                Accounts.Add(account);
            foreach (var c in await AppHost.Run((AssetService s) => s.ListCategoriesAsync()))
                Categories.Add(c);
            if (Session.Can("treasury.view"))
                foreach (var t in await AppHost.Run((BankService s) => s.ListTreasuryAccountsAsync()))
                    Treasury.Add(t);
            if (Session.Can("parties.view"))
                foreach (var p in await AppHost.Run((PartyService s) => s.ListAsync(PartyKind.Supplier)))
                    Suppliers.Add(new PartyOption(p.Id, $"{p.Code} — {p.NameAr}"));
            TreasuryAccount = Treasury.FirstOrDefault();
            DisposeTreasury = Treasury.FirstOrDefault();
            Category = Categories.FirstOrDefault();
        }

        // The selection is restored by Id against the fresh rows. Writing _selected directly skips
        // the setter, so a reload neither refetches a schedule nor changes Mode, and the
        // notifications are raised by hand.
        var keep = Selected?.Data.Id;
        Rows.Clear();
        foreach (var a in await AppHost.Run((AssetService s) => s.ListAsync()))
            Rows.Add(new AssetRow(a));
        _selected = Rows.FirstOrDefault(r => r.Data.Id == keep);
        OnPropertyChanged(nameof(Selected));
        OnPropertyChanged(nameof(SelectedTitle));
        OnPropertyChanged(nameof(Summary));
    });

    public override Task OnActivatedAsync() => LoadAsync();

    /// <summary>
    /// Checks the form in order and stops at the first problem with a warning. Nothing is sent
    /// until every check passes and the user confirms.
    /// </summary>
    private async Task SaveAsync()
    {
        if (string.IsNullOrWhiteSpace(NameText))
        {
            ErrorPresenter.Warn("أدخل اسم الأصل.");
            return;
        }

        if (AssetAccount is null || AccumAccount is null || ExpenseAccount is null)
        {
            ErrorPresenter.Warn("اختر الحسابات الثلاثة.");
            return;
        }

        if (!Amount.TryParse(CostText, out var cost) || cost <= 0)
        {
            ErrorPresenter.Warn("أدخل تكلفة الأصل (قبل الضريبة).");
            return;
        }

        if (!Amount.TryParse(SalvageText, out var salvage))
        {
            ErrorPresenter.Warn("القيمة المتبقية غير صالحة.");
            return;
        }

        // years with decimals — a 2.5-year asset is real
        if (!Amount.TryParseAny(LifeText, out var lifeYears, 2) || lifeYears <= 0)
        {
            ErrorPresenter.Warn("أدخل العمر الإنتاجي بالسنوات (مثل 4 أو 2.5).");
            return;
        }
        // Years become whole months rounded away from zero: 2.5 gives 30, and 3.33 gives 39.96, so
        // 40.
        var life = (int)decimal.Round(lifeYears * 12, MidpointRounding.AwayFromZero);

        // With AlreadyRecorded funding the VAT box is not read, and an empty string is parsed in
        // its place. Conversely, the opening accumulated amount just below is read only in that
        // case.
        if (!Amount.TryParse(IsRecorded ? "" : VatText, out var vat))
        {
            ErrorPresenter.Warn("الضريبة غير صالحة.");
            return;
        }

        if (!Amount.TryParse(IsRecorded ? OpeningText : "", out var opening))
        {
            ErrorPresenter.Warn("الإهلاك المتراكم غير صالح.");
            return;
        }

        if (IsTreasury && TreasuryAccount is null)
        {
            ErrorPresenter.Warn("اختر الصندوق أو البنك.");
            return;
        }

        if (IsSupplier && Supplier is null)
        {
            ErrorPresenter.Warn("اختر المورد.");
            return;
        }

        // Only the id that matches the chosen funding is sent. The opening-through date goes along
        // only when an opening amount above zero was entered.
        var input = new AssetInput(
            NameText.Trim(),
            Category?.Name,
            Trim(Serial),
            Trim(Location),
            AssetAccount.Id,
            AccumAccount.Id,
            ExpenseAccount.Id,
            Display.ToDateOnly(Acquired),
            Start is { } st ? DateOnly.FromDateTime(st) : null,
            cost,
            salvage,
            life,
            Funding.Funding,
            IsTreasury ? TreasuryAccount!.Id : null,
            IsSupplier ? Supplier!.Id : null,
            vat,
            opening,
            opening > 0 && OpeningThrough is { } thru ? DateOnly.FromDateTime(thru) : null,
            Trim(Notes),
            _key);

        // Shows the approximate monthly charge as (cost − salvage) / months: cost 12000, salvage 0
        // and 48 months give 250.00. For a purchase it also shows the posted total, cost + VAT,
        // e.g. 12000 + 1800 = 13800.
        if (!ErrorPresenter.Confirm(
                $"تسجيل «{input.Name}» بتكلفة {Display.Money(cost)} وعمر {life} شهراً (قسط شهري ≈ {Display.Money(decimal.Round((cost - salvage) / life, 2))})؟" +
                (IsRecorded ? "\nبدون قيد شراء (مسجل مسبقاً)." : $"\nسيُرحَّل قيد الشراء بإجمالي {Display.Money(cost + vat)}."),
                "تأكيد"))
            return;

        DocumentPostResult? result = null;
        // result is assigned inside the lambda, so it is read only after RunAsync reports success.
        if (!await RunAsync(async () => result = await AppHost.Run((AssetService s) => s.RegisterAsync(input))))
            return;
        _key = Guid.NewGuid().ToString("N");
        NameText = Serial = Location = CostText = SalvageText = VatText = OpeningText = Notes = "";
        LifeText = "";
        // LifeText was cleared first, so a re-selected category that differs from the current one
        // fills the default life again. Keeping the same category leaves the box empty.
        Category = Categories.FirstOrDefault(c => c.Name == input.Category) ?? Category;
        await LoadAsync();
        ErrorPresenter.Info($"تم تسجيل الأصل {result!.Number}.");
    }

    /// <summary>
    /// Blank input becomes null; anything else is trimmed.
    /// </summary>
    private static string? Trim(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private async Task ShowScheduleAsync()
    {
        // The row is captured before awaiting, so a selection change during the call does not swap
        // the asset. Mode switches to schedule only after the rows have loaded.
        var row = Selected;
        if (row is null) return;

        IReadOnlyList<ScheduleRow> rows = [];
        if (!await RunAsync(async () => rows = await AppHost.Run((AssetService s) => s.ScheduleAsync(row.Data.Id))))
            return;

        Schedule.Clear();
        foreach (var r in rows)
            Schedule.Add(new ScheduleLine(r));
        Mode = "schedule";
    }

    private async Task DisposeAsync()
    {
        var row = Selected;
        if (row is null) return;

        // Zero proceeds means scrapping: no receiving treasury account is required, and none is
        // sent.
        if (!Amount.TryParse(ProceedsText, out var proceeds))
        {
            ErrorPresenter.Warn("قيمة البيع غير صالحة (صفر للإتلاف).");
            return;
        }

        if (!Amount.TryParse(DisposeVatText, out var vat))
        {
            ErrorPresenter.Warn("الضريبة غير صالحة.");
            return;
        }

        if (proceeds > 0 && DisposeTreasury is null)
        {
            ErrorPresenter.Warn("اختر الصندوق أو البنك المستلم.");
            return;
        }
        // Gain is proceeds minus book value. Selling a row with book value 3200 for 5000 shows a
        // gain of 1800; scrapping it shows a loss of 3200.
        var gain = proceeds - row.Data.BookValue;

        if (!ErrorPresenter.ConfirmDanger(
                $"{(proceeds > 0 ? "بيع" : "إتلاف")} الأصل {row.Number}؟\n" +
                $"القيمة الدفترية {row.BookValue} · " +
                (gain >= 0 ? $"ربح {Display.Money(gain)}" : $"خسارة {Display.Money(-gain)}") +
                "\nملاحظة: يجب ترحيل الإهلاك حتى الشهر السابق للاستبعاد.",
                "استبعاد أصل"))
            return;

        var request = new AssetDisposalRequest(row.Data.Id, Display.ToDateOnly(DisposeDate),
            proceeds, vat, proceeds > 0 ? DisposeTreasury!.Id : null, Trim(Reason));

        if (!await RunAsync(() => AppHost.Run((AssetService s) => s.DisposeAsync(request))))
            return;
        // The disposal fields clear and the form returns to new mode before the reload.
        DisposeVatText = ProceedsText = Reason = "";
        Mode = "new";
        await LoadAsync();
        ErrorPresenter.Info("تم الاستبعاد وترحيل القيد.");
    }
}
