/*
 * Collects opening-balance lines that the user types against postable accounts, keeps the debit,
 * credit and difference texts current as rows change, and posts the non-empty rows as one entry
 * through OpeningBalanceService. LoadAsync fills the account list, sets the date to the
 * fiscal-year start and adds blank rows. ImportAsync validates, asks for confirmation, maps
 * account ids to codes, posts, reports the entry number and then opens the journal page.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// الأرصدة الافتتاحية — ترحيل ملتزم كقيد واحد متوازن. إن وُجد فرق يُرحَّل تلقائياً في حساب
/// «أرصدة افتتاحية» (حقوق ملكية) لمراجعته. التصحيح بقيد عكسي فقط.
/// </summary>
public sealed class OpeningBalancesViewModel : PageViewModel
{
    private DateTime? _asOf;
    private JournalLineRow? _selectedLine;
    /// <summary>
    /// Created once per view model, so posting twice from the same page sends the same key, and the
    /// service reports AlreadyExisted instead of posting again.
    /// </summary>
    private readonly string _idempotencyKey = $"opening:{Guid.NewGuid():N}";

    public ObservableCollection<AccountOption> Accounts { get; } = [];
    public ObservableCollection<JournalLineRow> Lines { get; } = [];

    public OpeningBalancesViewModel(INavigator navigator) : base(navigator)
    {
        // Each newly added row gets its own change handler, so editing an amount refreshes the
        // totals, not just adding or removing rows.
        Lines.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (JournalLineRow row in e.NewItems)
                    row.PropertyChanged += (_, _) => RaiseTotals();
            RaiseTotals();
        };

        AddLineCommand = new RelayCommand(() => Lines.Add(new JournalLineRow()));
        RemoveLineCommand = new RelayCommand(p =>
        {
            if (p is JournalLineRow row) Lines.Remove(row);
        });
        ImportCommand = new AsyncCommand(ImportAsync);
    }

    public override string Title => "الأرصدة الافتتاحية";

    public JournalLineRow? SelectedLine
    {
        get => _selectedLine;
        set => Set(ref _selectedLine, value);
    }

    public DateTime? AsOf { get => _asOf; set => Set(ref _asOf, value); }

    public string TotalDebitText => Display.Money(Lines.Sum(l => l.Debit));
    public string TotalCreditText => Display.Money(Lines.Sum(l => l.Credit));
    public string DifferenceText
    {
        get
        {
            // The sign is dropped in the text: debit 1000 and credit 800 give a difference of 200,
            // shown as 200.
            decimal diff = Lines.Sum(l => l.Debit) - Lines.Sum(l => l.Credit);
            return diff == 0 ? "متوازن ✓"
                : $"الفرق {Display.Money(Math.Abs(diff))} سيُسجَّل تلقائياً في حساب «أرصدة افتتاحية» (حقوق ملكية) لمراجعته.";
        }
    }

    public RelayCommand AddLineCommand { get; }
    public RelayCommand RemoveLineCommand { get; }
    public AsyncCommand ImportCommand { get; }

    private void RaiseTotals()
    {
        OnPropertyChanged(nameof(TotalDebitText));
        OnPropertyChanged(nameof(TotalCreditText));
        OnPropertyChanged(nameof(DifferenceText));
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        foreach (AccountOption a in await Lookups.PostableAccountsAsync(false))
            Accounts.Add(a);

        DateOnly start = await Lookups.FiscalYearStartAsync();
        AsOf = Display.ToDateTime(start);
        // Starts the page with four blank entry rows.
        for (int i = 0; i < 4; i++)
            Lines.Add(new JournalLineRow());
    });

    private async Task ImportAsync()
    {
        // Runs before blank rows are filtered out, so an invalid amount in any row blocks posting.
        if (Lines.Any(l => l.HasError))
        {
            ErrorPresenter.Warn("يوجد مبلغ غير صالح.", "تنبيه");
            return;
        }

        // Blank rows are skipped; at least one filled row must remain, and each filled row needs
        // an account.
        List<JournalLineRow> rows = [.. Lines.Where(l => !l.IsEmpty)];
        if (rows.Count == 0 || rows.Any(l => l.AccountId is null))
        {
            ErrorPresenter.Warn("اختر الحساب لكل سطر يحتوي على مبلغ.", "تنبيه");
            return;
        }
        if (!ErrorPresenter.Confirm("ترحيل الأرصدة الافتتاحية كقيد واحد؟ التصحيح لاحقاً يكون بقيد عكسي.", "تأكيد"))
            return;

        // The service takes account codes rather than ids, so each row's AccountId is looked up
        // among the loaded accounts.
        var codes = Accounts.ToDictionary(a => a.Id, a => a.Code);
        List<OpeningBalanceLine> input =
            [.. rows.Select(l => new OpeningBalanceLine(codes[l.AccountId!.Value], l.Debit, l.Credit))];
        DateOnly asOf = Display.ToDateOnly(AsOf);

        OpeningBalanceResult? result = null;
        bool ok = await RunAsync(async () =>
        {
            result = await AppHost.Run<OpeningBalanceService, OpeningBalanceResult>(s =>
                s.ImportAsync(asOf, input, _idempotencyKey));
        });
        // RunAsync reports failure as false, and result stays null, so stopping here keeps the
        // message below from reading it.
        if (!ok) return;

        ErrorPresenter.Info(result!.AlreadyExisted
            ? $"هذه الأرصدة رُحّلت مسبقاً بالقيد {result.Number}."
            : $"تم ترحيل الأرصدة الافتتاحية بالقيد {result.Number}." +
              (result.BalancingDifference != 0
                  ? $"\nفرق التوازن المسجل في حساب الأرصدة الافتتاحية: {Display.Money(Math.Abs(result.BalancingDifference))}"
                  : ""),
            "ellalin المحاسبي");
        Navigator.NavigateTo("journal");
    }
}
