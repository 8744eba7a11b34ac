using System.Collections.ObjectModel;
using System.Globalization;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// Cashier shift history: every POS session with sales, expected vs counted cash and
/// difference. Closed shifts print their Z report and open ones their running X report,
/// printable again from here.
/// </summary>
public sealed class ShiftsViewModel : PageViewModel
{
    public ShiftsViewModel(INavigator navigator) : base(navigator)
    {
        RefreshCommand = new AsyncCommand(LoadAsync);
        PrintCommand = new RelayCommand(() =>
        {
            // Read once into a local so the null check, the X/Z title choice and the printed shift
            // all use the same value.
            var shift = Selected;
            if (shift is not null)
                Ralrotix.Desktop.Printing.ShiftReportPrinter.Preview(
                    shift, shift.IsOpen ? "تقرير الوردية (X)" : "تقرير إغلاق الوردية (Z)");
        }, () => Selected is not null);
    }

    public override string Title => "الورديات";
    public AsyncCommand RefreshCommand { get; }
    public RelayCommand PrintCommand { get; }

    /// <summary>
    /// Defaults to the first of the current month through today.
    /// </summary>
    private DateTime? _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    public DateTime? From { get => _from; set => Set(ref _from, value); }
    private DateTime? _to = DateTime.Today;
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    public ObservableCollection<ShiftRow> Rows { get; } = new();

    private ShiftView? _selected;
    /// <summary>The selected shift; drives the print button.</summary>
    public ShiftView? Selected { get => _selected; set => Set(ref _selected, value); }

    private ShiftRow? _row;
    public ShiftRow? SelectedRow
    {
        get => _row;
        // Selected changes only when the row actually changes; clearing the row clears Selected,
        // which disables printing.
        set { if (Set(ref _row, value)) Selected = value?.Data; }
    }

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // An empty From falls back to one year ago and an empty To to today; the time of day is
        // dropped.
        var from = DateOnly.FromDateTime(From ?? DateTime.Today.AddYears(-1));
        var to = DateOnly.FromDateTime(To ?? DateTime.Today);
        // Rows are cleared before the query, so each load replaces the list instead of appending
        // to it.
        Rows.Clear();
        foreach (var s in await AppHost.Run((PosService x) => x.ListAsync(from, to)))
            Rows.Add(new ShiftRow(s));
    });

    /// <summary>
    /// Reloads every time the page is shown, using the current date filter.
    /// </summary>
    public override Task OnActivatedAsync() => LoadAsync();
}

/// <summary>One cashier session, display-ready.</summary>
public sealed record ShiftRow(ShiftView Data)
{
    public string Number => Data.Number;
    public string User => Data.UserName;
    /// <summary>
    /// The time is converted to local before formatting; invariant culture keeps the fixed pattern
    /// independent of the current culture.
    /// </summary>
    public string Opened => Data.OpenedAt.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture);
    public string Closed => Data.ClosedAt?.ToLocalTime().ToString("dd/MM HH:mm", CultureInfo.InvariantCulture) ?? "مفتوحة";
    public string Sales => Display.Money(Data.Totals.TotalSales);
    public string Cash => Display.Money(Data.Totals.CashSales);
    public string Card => Display.Money(Data.Totals.CardSales);

    /// <summary>Cash the drawer should hold.</summary>
    public string Expected => Display.Money(Data.ExpectedCash);
    /// <summary>
    /// A dash marks a shift with no counted cash.
    /// </summary>
    public string Counted => Data.CountedCash is { } c ? Display.Money(c) : "—";

    /// <summary>Signed difference; negative = a cashier shortage. A dash when there is none.</summary>
    public string Difference => Data.Difference is not { } d ? "—"
        : d == 0m ? "0.00" : d > 0m ? "+" + Display.Money(d) : "−" + Display.Money(-d);

    /// <summary>A shortfall worth flagging in the grid.</summary>
    public bool IsShort => Data.Difference is < 0m;
}
