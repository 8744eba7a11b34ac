/*
 * Builds a fiscal year of twelve consecutive monthly periods from a start date. It lets callers
 * find the period that holds a date, test a range for overlap and close the year. CreateMonthly
 * sets the dates, name and periods. Close requires every period to have been closed first through
 * FiscalPeriod.Close.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Fiscal;

/// <summary>
/// السنة المالية للمنشأة مع 12 فترة شهرية.
/// </summary>
public sealed class FiscalYear : TenantEntity
{
    public string Name { get; private set; } = default!;
    public DateOnly StartDate { get; private set; }
    public DateOnly EndDate { get; private set; }
    public FiscalStatus Status { get; private set; }
    public DateTimeOffset? ClosedAt { get; private set; }
    public Guid? ClosedBy { get; private set; }

    private readonly List<FiscalPeriod> _periods = new();
    /// <summary>
    /// Returns a new list sorted by period number on each access, so callers cannot change the
    /// internal list.
    /// </summary>
    public IReadOnlyList<FiscalPeriod> Periods => _periods.OrderBy(p => p.Number).ToList();

    private FiscalYear() { }

    private FiscalYear(Guid tenantId) : base(tenantId) { }

    /// <summary>سنة من 12 فترة شهرية.</summary>
    public static FiscalYear CreateMonthly(Guid tenantId, DateOnly startDate, string? name = null)
    {
        var fy = new FiscalYear(tenantId)
        {
            StartDate = startDate,
            EndDate = startDate.AddMonths(12).AddDays(-1),
            Status = FiscalStatus.Open
        };
        fy.Name = Guard.Required(
            name ?? (startDate.Month == 1 && startDate.Day == 1
                ? startDate.Year.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : $"{startDate:yyyy}-{fy.EndDate:yyyy}"), "اسم السنة المالية", 20);

        for (int i = 0; i < 12; i++)
        {
            var s = startDate.AddMonths(i);
            // Each period runs from start plus i months to the day before start plus i+1 months.
            // The periods therefore meet without gaps, and the twelfth ends on the year's end
            // date.
            var e = startDate.AddMonths(i + 1).AddDays(-1);
            fy._periods.Add(new FiscalPeriod(tenantId, fy.Id, i + 1, s, e));
        }
        return fy;
    }

    public bool Contains(DateOnly date) => date >= StartDate && date <= EndDate;
    /// <summary>
    /// Inclusive overlap test: ranges that share only one boundary day still overlap.
    /// </summary>
    public bool Overlaps(DateOnly start, DateOnly end) => start <= EndDate && end >= StartDate;

    /// <summary>
    /// Returns null when the date lies outside every period.
    /// </summary>
    public FiscalPeriod? PeriodFor(DateOnly date)
        => _periods.FirstOrDefault(p => p.Contains(date));

    /// <summary>إقفال السنة بعد إقفال جميع فتراتها.</summary>
    public void Close(Guid userId, DateTimeOffset now)
    {
        // Any open period blocks closing, and this call leaves the periods themselves unchanged.
        if (_periods.Any(p => p.Status == FiscalStatus.Open))
            throw new DomainException("fiscal_year.open_periods", "يجب إقفال جميع الفترات قبل إقفال السنة المالية.");
        Status = FiscalStatus.Closed;
        ClosedAt = now;
        ClosedBy = userId;
        Touch();
    }
}
