/*
 * Builds one of three financial statements (income, balance sheet or cash flow) for a date range,
 * optionally against a comparison period, and shows its lines as formatted rows with print and
 * Excel export. Changing the statement kind, comparison mode or detail flag reloads at once, while
 * edits to From and To wait for Refresh or one of the quick-range commands. Each load stores the
 * service result in _result, rebuilds Rows, raises change notices for the header properties and
 * asks WPF to requery commands, so Print and Export only become available once a result exists.
 */
using System.Collections.ObjectModel;
using System.IO;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Common;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;
using Microsoft.Win32;

namespace Ralrotix.Desktop.ViewModels;
public sealed record CompareOption(CompareMode Mode, string Name);

/// <summary>
/// Wraps one statement line for binding; amounts are formatted through StatementPrinter.Amount, and
/// IndentWidth gives 18 units per indent level, so level 2 becomes 36.
/// </summary>
public sealed record FsRow(Ralrotix.Application.Accounting.FsLine Data)
{
    public string Code => Data.Code ?? "";
    public string Label => Data.Label;
    public string Amount => Ralrotix.Desktop.Printing.StatementPrinter.Amount(Data.Amount);
    public string Comparative => Ralrotix.Desktop.Printing.StatementPrinter.Amount(Data.Comparative);
    public bool IsHeader => Data.Kind == Ralrotix.Application.Accounting.FsLineKind.Header;
    public bool IsTotal => Data.Kind == Ralrotix.Application.Accounting.FsLineKind.Total;
    public bool IsSubtotal => Data.Kind == Ralrotix.Application.Accounting.FsLineKind.Subtotal;
    public double IndentWidth => Data.Indent * 18;
}

public sealed class FinancialStatementsViewModel : PageViewModel
{
    private StatementKindOption _kind;
    private CompareOption _compare;
    private DateTime? _from;
    private bool _detailed;
    private FinancialStatement? _result;
    /// <summary>
    /// To starts at today, but From stays null until the first load fills it with the fiscal year
    /// start.
    /// </summary>
    private DateTime? _to = DateTime.Today;

    public FinancialStatementsViewModel(INavigator navigator, StatementKind kind = StatementKind.Income)
        : base(navigator)
    {
        Kinds =
        [
            new(StatementKind.Income, "قائمة الدخل"),
            new(StatementKind.Balance, "قائمة المركز المالي"),
            new(StatementKind.CashFlow, "قائمة التدفقات النقدية"),
        ];
        CompareOptions =
        [
            new(CompareMode.None, "بدون مقارنة"),
            new(CompareMode.PreviousPeriod, "الفترة السابقة"),
            new(CompareMode.PreviousYear, "نفس الفترة من العام السابق"),
        ];
        // The kind passed in must be one of the three listed options, otherwise First throws.
        _kind = Kinds.First(k => k.Kind == kind);
        _compare = CompareOptions[0];
        RefreshCommand = new AsyncCommand(LoadAsync);
        PrintCommand = new RelayCommand(
            () =>
            {
                if (_result is not null)
                    StatementPrinter.Preview(_result, Session.TenantName);
            },
            () => _result is not null);
        // Export needs both a loaded statement and the "reports.export" permission from the
        // session.
        ExportCommand = new RelayCommand(Export, () => _result is not null && Session.Can("reports.export"));
        ThisYearCommand = new AsyncCommand(() => QuickAsync(0));
        LastYearCommand = new AsyncCommand(() => QuickAsync(-1));
        // Covers the current month up to today, so on the 17th of a month the range runs from the
        // 1st to the 17th.
        ThisMonthCommand = new AsyncCommand(() =>
        {
            From = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            To = DateTime.Today;
            return LoadAsync();
        });
    }

    public override string Title => Kind.Name;

    public IReadOnlyList<StatementKindOption> Kinds { get; }
    public IReadOnlyList<CompareOption> CompareOptions { get; }
    public ObservableCollection<FsRow> Rows { get; } = new();

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand PrintCommand { get; }
    public RelayCommand ExportCommand { get; }
    public AsyncCommand ThisYearCommand { get; }
    public AsyncCommand LastYearCommand { get; }
    public AsyncCommand ThisMonthCommand { get; }

    public StatementKindOption Kind
    {
        get => _kind;
        set
        {
            // Dependent properties are notified and a reload starts only when Set reports a real
            // change; the reload is not awaited.
            if (Set(ref _kind, value))
            {
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(IsBalance));
                OnPropertyChanged(nameof(CanDetail));
                _ = LoadAsync();
            }
        }
    }

    public CompareOption Compare
    {
        get => _compare;
        set { if (Set(ref _compare, value)) _ = LoadAsync(); }
    }

    public bool Detailed
    {
        get => _detailed;
        set { if (Set(ref _detailed, value)) _ = LoadAsync(); }
    }

    public bool IsBalance => Kind.Kind == StatementKind.Balance;
    public bool CanDetail => Kind.Kind != StatementKind.CashFlow;

    /// <summary>
    /// Setting From or To only stores the value and never triggers a load.
    /// </summary>
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    public string Heading => _result is null ? "" : $"{_result.Title} — {_result.Period}";
    public string ComparativeHeader => _result?.ComparativePeriod ?? "";
    public bool HasComparative => _result?.ComparativePeriod is not null;
    public string CurrentHeader => _result?.Period ?? "";
    public string CheckText => _result?.Check ?? "";
    public bool IsValid => _result?.IsValid ?? true;

    /// <summary>
    /// Offset 0 gives fiscal year start to today; offset -1 gives the whole previous fiscal year,
    /// so with a 1 July start that is 1 July of last year through 30 June of this year.
    /// </summary>
    private async Task QuickAsync(int offset)
    {
        var start = Display.ToDateTime(await Lookups.FiscalYearStartAsync());
        if (offset != 0) start = start.AddYears(offset);
        From = start;
        To = offset == 0 ? DateTime.Today : start.AddYears(1).AddDays(-1);
        await LoadAsync();
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // A missing From is written back to the property, so the date picker also shows the fiscal
        // year start.
        From ??= Display.ToDateTime(await Lookups.FiscalYearStartAsync());
        var from = Display.ToDateOnly(From);
        var to = Display.ToDateOnly(To);
        if (from > to) throw new ValidationException("report.range", "تاريخ البداية بعد تاريخ النهاية.");

        (DateOnly From, DateOnly To)? cmp = Compare.Mode switch
        {
            CompareMode.PreviousPeriod => PreviousPeriod(from, to),
            CompareMode.PreviousYear => (from.AddYears(-1), to.AddYears(-1)),
            _ => null,
        };
        // Detailed is read once before the awaits, so a toggle during loading does not mix
        // settings; the cash flow statement ignores it.
        var detailed = Detailed;

        var result = Kind.Kind switch
        {
            StatementKind.Balance => await AppHost.Run<FinancialStatementsService, FinancialStatement>(s =>
                s.BalanceSheetAsync(to, cmp?.To, detailed)),
            StatementKind.CashFlow => await AppHost.Run<FinancialStatementsService, FinancialStatement>(s =>
                s.CashFlowAsync(from, to, cmp?.From, cmp?.To)),
            _ => await AppHost.Run<FinancialStatementsService, FinancialStatement>(s =>
                s.IncomeStatementAsync(from, to, cmp?.From, cmp?.To, detailed)),
        };
        // Rows is cleared and refilled rather than replaced because the property is get-only and
        // bound as a single collection.
        _result = result;
        Rows.Clear();
        foreach (var l in _result.Lines) Rows.Add(new FsRow(l));
        foreach (var p in new[]
        {
            nameof(Heading), nameof(ComparativeHeader), nameof(HasComparative),
            nameof(CurrentHeader), nameof(CheckText), nameof(IsValid),
        }) OnPropertyChanged(p);
        // Forces CanExecute to be re-evaluated so Print and Export reflect the new _result.
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
    });

    /// <summary>
    /// Returns a period of equal length that ends the day before from.
    /// </summary>
    private static (DateOnly From, DateOnly To) PreviousPeriod(DateOnly from, DateOnly to)
    {
        // Whole calendar months are detected when from is a 1st and to is a month end; 1 April to
        // 30 June gives months = 3 and returns 1 January to 31 March.
        if (from.Day == 1 && to.AddDays(1).Day == 1)
        {
            // Calendar months — shift by the same number of months.
            int months = (to.Year - from.Year) * 12 + to.Month - from.Month + 1;
            var start = from.AddMonths(-months);
            return (start, from.AddDays(-1));
        }
        // Other ranges shift by day count, so the 10th to the 19th (10 days) maps to the ten days
        // ending the day before the 10th.
        int days = to.DayNumber - from.DayNumber + 1;
        return (from.AddDays(-days), from.AddDays(-1));
    }

    private void Export()
    {
        if (_result is not { } r) return;
        var dialog = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = r.Title + ".xlsx",
        };
        if (dialog.ShowDialog() != true) return;
        // A fourth column is added only when the statement carries a comparative period, and the
        // row shape and column widths follow the same test.
        var headers = r.ComparativePeriod is { } cmp
            ? new[] { "الرمز", "البيان", r.Period, cmp }
            : new[] { "الرمز", "البيان", r.Period };
        // Indentation is rendered as three spaces per level in the label cell.
        var rows = r.Lines.Select(l => (object[])(r.ComparativePeriod is null
            ? [l.Code, new string(' ', l.Indent * 3) + l.Label, l.Amount]
            : [l.Code, new string(' ', l.Indent * 3) + l.Label, l.Amount, l.Comparative!]
        )).ToList();
        // A final row puts the balance check text under the label column.
        rows.Add([null!, r.Check, null!]);
        try
        {
            using var stream = File.Create(dialog.FileName);
            Spreadsheet.WriteXlsx(stream, r.Title, headers, rows,
                r.ComparativePeriod is null ? [10, 50, 18] : [10, 50, 18, 18]);
            ErrorPresenter.Info("تم حفظ الملف.", "نظام الدفاتر");
        }
        catch (IOException ex)
        {
            // IOException covers a file that cannot be created, such as one held open by another
            // program, and shows a warning instead of failing.
            ErrorPresenter.Warn("تعذر حفظ الملف — قد يكون مفتوحاً في Excel.\n" + ex.Message, "تنبيه");
        }
    }
}

// ── Warehouses ─────────────────────────────────────────────
public sealed record WarehouseRow(Ralrotix.Application.Operations.WarehouseAdminView Data)
{
    /// <summary>
    /// Display row for a warehouse: Name takes the Arabic name, Status is active or suspended text,
    /// and the stock value and item count are formatted through Display.
    /// </summary>
    public string Code => Data.Code;
    public string Name => Data.NameAr;
    public string Status => Data.IsActive ? "نشط" : "موقوف";
    public string Value => Display.Money(Data.StockValue);
    public string Items => Display.Qty(Data.ItemsWithStock);
}
