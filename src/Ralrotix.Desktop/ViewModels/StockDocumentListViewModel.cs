/*
 * Lists either transfer or count documents within a date range. The kind is fixed at construction
 * and picks the title, column headers, new-document route and which service list call runs.
 * Choosing a Period fills From and To and reloads, while editing From or To directly waits for
 * RefreshCommand or the next activation. LoadAsync treats an empty date as the open
 * DatePeriods.Min or Max bound.
 */
using System.Collections.ObjectModel;

using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

// Goods movement between warehouses (تحويل) and physical counts (جرد). One page per kind.
public sealed class StockDocumentListViewModel : PageViewModel
{
    private readonly StockDocKind _kind;
    /// <summary>
    /// The default range runs from the first of the current month to today, matching the ThisMonth
    /// period chosen below.
    /// </summary>
    private DateTime? _from = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private DateTime? _to = DateTime.Today;
    private PeriodOption _period = DatePeriods.Options.First(o => o.Kind == PeriodKind.ThisMonth);

    public StockDocumentListViewModel(INavigator navigator, StockDocKind kind) : base(navigator)
    {
        _kind = kind;
        RefreshCommand = new AsyncCommand(LoadAsync);
        NewCommand = new RelayCommand(() => navigator.NavigateTo(kind == StockDocKind.Transfers ? "transfer-new" : "count-new"));
    }

    public override string Title => _kind == StockDocKind.Transfers ? "سجل التحويلات" : "سجل الجرد";
    public bool IsCounts => _kind == StockDocKind.Counts;
    public string NewText => _kind == StockDocKind.Transfers ? "تحويل جديد" : "جرد جديد";
    public string DescriptionHeader => _kind == StockDocKind.Transfers ? "من ← إلى" : "المستودع";
    public string ValueHeader => _kind == StockDocKind.Transfers ? "القيمة المحوّلة" : "صافي الفرق";

    public ObservableCollection<StockDocRow> Rows { get; } = [];
    public IReadOnlyList<PeriodOption> Periods => DatePeriods.Options;

    public DateTime? From { get => _from; set => Set(ref _from, value); }
    public DateTime? To { get => _to; set => Set(ref _to, value); }

    public PeriodOption Period
    {
        get => _period;
        set
        {
            // Set returns false for an unchanged value, so picking the same period again does not
            // reload.
            if (!Set(ref _period, value)) return;
            if (DatePeriods.Range(value.Kind, DateOnly.FromDateTime(DateTime.Today)) is var (a, b))
            {
                // A bound equal to DatePeriods.Min or Max becomes null so the picker shows empty,
                // and LoadAsync maps null back to that same bound.
                From = a == DatePeriods.Min ? null : Display.ToDateTime(a);
                To = b == DatePeriods.Max ? null : Display.ToDateTime(b);
                // From and To setters do not reload on their own, so one load runs here after both
                // are updated.
                _ = LoadAsync();
            }
        }
    }

    public AsyncCommand RefreshCommand { get; }
    public RelayCommand NewCommand { get; }

    /// <summary>
    /// The list reloads every time the page is activated, so documents saved elsewhere show up on
    /// return.
    /// </summary>
    public override Task OnActivatedAsync() => LoadAsync();

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var kind = _kind;
        // An unset end widens the query, e.g. From empty and To set lists everything from
        // DatePeriods.Min up to To.
        var (from, to) = (From is { } f ? DateOnly.FromDateTime(f) : DatePeriods.Min, To is { } t ? DateOnly.FromDateTime(t) : DatePeriods.Max);
        var rows = kind == StockDocKind.Transfers
            ? await AppHost.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListTransfersAsync(from, to))
            : await AppHost.Run<StockDocumentsService, IReadOnlyList<StockDocumentSummary>>(s => s.ListCountsAsync(from, to));

        // Rows is replaced only after the fetch completes.
        Rows.Clear();
        foreach (var d in rows) Rows.Add(new StockDocRow(d));
    });
}
