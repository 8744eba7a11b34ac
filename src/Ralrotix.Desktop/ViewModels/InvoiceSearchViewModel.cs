/*
 * Dialog that finds posted sales or purchase invoices. Choosing a period fills From and To and
 * searches at once, while editing a date by hand switches the period to the custom option without
 * searching. A search fetches every document in the date range from the sales or purchase service.
 * It then filters in memory by posted status, number and party name.
 */
using System.Collections.ObjectModel;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>
/// نافذة «بحث عن فاتورة»: تعرض الفواتير المرحّلة فقط.
/// </summary>
public sealed class InvoiceSearchViewModel : BusyViewModel
{
    /// <summary>
    /// Sales and SalesReturn use the sales service; every other mode uses the purchase service.
    /// </summary>
    private readonly InvoiceMode _mode;
    private PeriodOption _period;
    private DateTime? _from;
    private DateTime? _to;
    private DocumentRow? _selected;
    /// <summary>
    /// Set while ApplyPeriod assigns From and To, so those assignments do not flip the period to
    /// custom.
    /// </summary>
    private bool _applyingPeriod;

    private string _number = "";
    private string _party = "";
    private string _summary = "";

    public InvoiceSearchViewModel(InvoiceMode mode)
    {
        _mode = mode;
        Periods = DatePeriods.Options;
        // The dialog opens on Today; the constructor fills the dates but does not search.
        _period = Periods.First(p => p.Kind == PeriodKind.Today);
        ApplyPeriod();
        SearchCommand = new AsyncCommand(SearchAsync);
    }

    public bool IsSales => _mode is InvoiceMode.Sales or InvoiceMode.SalesReturn;
    public string Heading => IsSales ? "بحث عن فاتورة مبيعات" : "بحث عن فاتورة مشتريات";
    public string PartyLabel => IsSales ? "العميل" : "المورد";

    public ObservableCollection<DocumentRow> Rows { get; } = [];
    public IReadOnlyList<PeriodOption> Periods { get; }
    public AsyncCommand SearchCommand { get; }

    public PeriodOption Period
    {
        get => _period;
        set
        {
            if (Set(ref _period, value))
            {
                ApplyPeriod();
                _ = SearchAsync();
            }
        }
    }

    public DateTime? From { get => _from; set { if (Set(ref _from, value)) ToCustom(); } }
    public DateTime? To { get => _to; set { if (Set(ref _to, value)) ToCustom(); } }

    /// <summary>رقم الفاتورة.</summary>
    public string Number { get => _number; set => Set(ref _number, value); }

    /// <summary>جزء من اسم العميل/المورد.</summary>
    public string Party { get => _party; set => Set(ref _party, value); }

    public string Summary { get => _summary; private set => Set(ref _summary, value); }

    public DocumentRow? Selected { get => _selected; set => Set(ref _selected, value); }

    private void ApplyPeriod()
    {
        // A period with no range leaves the current dates untouched.
        if (DatePeriods.Range(_period.Kind, DateOnly.FromDateTime(DateTime.Today)) is not var (a, b))
            return;
        _applyingPeriod = true;
        // The Min and Max sentinels show as empty pickers, meaning an open-ended bound.
        From = a == DatePeriods.Min ? null : Display.ToDateTime(a);
        To = b == DatePeriods.Max ? null : Display.ToDateTime(b);
        _applyingPeriod = false;
    }

    private void ToCustom()
    {
        if (_applyingPeriod || _period.Kind == PeriodKind.Custom) return;
        // The field is set directly, bypassing the Period setter, which would re-apply a range and
        // start a search.
        _period = Periods[0];
        OnPropertyChanged(nameof(Period));
    }

    public Task SearchAsync() => RunAsync(async () =>
    {
        // An empty picker becomes DatePeriods.Min or Max, so the bound is unlimited.
        var from = From is { } a ? DateOnly.FromDateTime(a) : DatePeriods.Min;
        var to = To is { } b ? DateOnly.FromDateTime(b) : DatePeriods.Max;

        IReadOnlyList<DocumentSummary> all = IsSales
            ? await AppHost.Run<SalesService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(from, to))
            : await AppHost.Run<PurchaseService, IReadOnlyList<DocumentSummary>>(s => s.ListAsync(from, to));

        var number = Number.Trim();
        // Party text is normalized on both sides and compared ordinally; the number is a
        // case-insensitive substring match.
        var party = ProductSearch.Normalize(Party);
        var rows = all
            .Where(d => d.Status == DocumentStatus.Posted)
            .Where(d => number.Length == 0 || d.Number.Contains(number, StringComparison.OrdinalIgnoreCase))
            .Where(d => party.Length == 0 || ProductSearch.Normalize(d.PartyName).Contains(party, StringComparison.Ordinal))
            .Select(d => new DocumentRow(d))
            .ToList();

        Rows.Clear();
        foreach (var r in rows) Rows.Add(r);
        Selected = Rows.FirstOrDefault();
        // The total sums GrandTotal over the filtered rows only, not over everything the service
        // returned.
        Summary = $"{Rows.Count} فاتورة · الإجمالي {Display.Money(rows.Sum(r => r.Data.GrandTotal))}";
    });
}
