/*
 * Lists the reconciliations of one active bank account and starts new ones. LoadAsync refills
 * Banks with active accounts only, restores the previous bank by id or falls back to the first
 * one, and then loads that bank's reconciliations. Changing Bank through its setter reloads the
 * list. StartAsync checks the statement date and the signed closing balance, creates the
 * reconciliation through BankService, refreshes the list and navigates to a
 * ReconciliationViewModel for the new id; OpenCommand does the same for the selected row.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>صف قائمة المطابقات.</summary>
public sealed record ReconciliationRow(ReconciliationListItem Data)
{
    public string Number => Data.Number;
    public string Bank => Data.BankName;
    public string Date => Display.Date(Data.StatementDate);
    public string Balance => Display.Money(Data.StatementBalance);
    public string Status => Data.IsDraft ? "مفتوحة" : "مكتملة";
    public string Progress => $"{Data.Matched} / {Data.Lines}";
}

/// <summary>المطابقات المصرفية — القائمة + بدء مطابقة جديدة.</summary>
public sealed class ReconciliationsViewModel : PageViewModel
{
    private BankAccountView? _bank;
    private ReconciliationRow? _selected;
    private DateTime? _date;
    private string _balance;

    public override string Title => "مطابقة كشف البنك";

    public ObservableCollection<BankAccountView> Banks { get; } = new();
    public ObservableCollection<ReconciliationRow> Rows { get; } = new();

    public AsyncCommand StartCommand { get; }
    public RelayCommand OpenCommand { get; }

    public BankAccountView? Bank
    {
        get => _bank;
        set
        {
            // The reload runs only when the bank actually changes, and its task is discarded
            // rather than awaited.
            if (Set(ref _bank, value)) _ = LoadListAsync();
        }
    }

    public ReconciliationRow? Selected
    {
        get => _selected;
        set => Set(ref _selected, value);
    }

    public DateTime? StatementDate { get => _date; set => Set(ref _date, value); }
    public string StatementBalance { get => _balance; set => Set(ref _balance, value); }

    public ReconciliationsViewModel(INavigator navigator) : base(navigator)
    {
        var today = DateTime.Today;
        // The first of the current month minus one day gives the last day of the previous month,
        // rolling back into the previous year in January.
        _date = new DateTime(today.Year, today.Month, 1).AddDays(-1); // آخر الشهر الماضي
        _balance = "";
        // Starting needs a chosen bank and the treasury.receipt permission.
        StartCommand = new AsyncCommand(StartAsync,
            () => Bank is not null && Session.Can("treasury.receipt"));
        OpenCommand = new RelayCommand(
            () =>
            {
                if (Selected is not null)
                {
                    Navigator.Navigate(new ReconciliationViewModel(Navigator,
                        Selected.Data.Id));
                }
            },
            () => Selected is not null);
    }

    public override Task LoadAsync()
    {
        return RunAsync(async () =>
        {
            var keep = Bank?.Id;
            Banks.Clear();
            foreach (var b in (await AppHost.Run((BankService s) => s.ListAsync())).Where(b => b.IsActive))
            {
                Banks.Add(b);
            }
            // Assigning the field directly skips the setter's reload, so the list is loaded once
            // below; a missing or vanished bank falls back to the first one, or null when none are
            // active.
            _bank = Banks.FirstOrDefault(b => b.Id == keep) ?? Banks.FirstOrDefault();
            OnPropertyChanged(nameof(Bank));
            await LoadListCoreAsync();
        });
    }

    public override Task OnActivatedAsync() => LoadAsync();

    private Task LoadListAsync() => RunAsync(LoadListCoreAsync);

    /// <summary>
    /// Each list load takes the next number, so a response can tell whether a newer load has
    /// started since.
    /// </summary>
    private int _listLoad;

    private async Task LoadListCoreAsync()
    {
        var load = ++_listLoad;
        // Rows are cleared before the await so the previous bank's rows are not shown while
        // fetching; with no bank the list stays empty.
        Rows.Clear();
        if (Bank is null) return;
        var bankId = Bank.Id;
        var list = await AppHost.Run((BankService service) => service.ListReconciliationsAsync(bankId));
        // A slower, older response is dropped so it cannot overwrite the rows of a bank chosen
        // later.
        if (load != _listLoad) return;
        foreach (var m in list)
        {
            Rows.Add(new ReconciliationRow(m));
        }
    }

    private async Task StartAsync()
    {
        if (StatementDate is null)
        {
            ErrorPresenter.Warn("أدخل تاريخ نهاية الكشف.");
            return;
        }
        // The closing balance may be negative, unlike the transfer amount.
        if (!SignedAmount.TrySigned(StatementBalance, out decimal balance))
        {
            ErrorPresenter.Warn("أدخل الرصيد الختامي في كشف البنك (يمكن أن يكون سالباً).");
            return;
        }

        // The command is enabled only when Bank is set.
        var bank = Bank!.Id;
        var date = Display.ToDateOnly(StatementDate);
        Guid id = default;
        if (!await RunAsync(async () =>
                id = await AppHost.Run((BankService s) => s.StartAsync(bank, date, balance))))
        {
            return;
        }

        // Only the balance is cleared; the statement date is kept.
        StatementBalance = "";
        await LoadListAsync();
        Navigator.Navigate(new ReconciliationViewModel(Navigator, id));
    }
}
