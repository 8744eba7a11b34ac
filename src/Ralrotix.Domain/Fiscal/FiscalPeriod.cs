/*
 * Represents one accounting period of a fiscal year. A period is open when created and can be
 * closed and reopened, recording who closed it and when. Periods are built through the internal
 * constructor, as FiscalYear.CreateMonthly does.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Fiscal;

/// <summary>فترة محاسبية داخل سنة مالية.</summary>
public sealed class FiscalPeriod : TenantEntity
{
    public Guid FiscalYearId { get; private set; }
    public int Number { get; private set; }
    public DateOnly StartDate { get; private set; }
    public DateOnly EndDate { get; private set; }
    public FiscalStatus Status { get; private set; }
    public DateTimeOffset? ClosedAt { get; private set; }
    public Guid? ClosedBy { get; private set; }

    private FiscalPeriod() { }

    internal FiscalPeriod(Guid tenantId, Guid fiscalYearId, int number, DateOnly start, DateOnly end) : base(tenantId)
    {
        FiscalYearId = fiscalYearId;
        Number = number;
        StartDate = start;
        EndDate = end;
        Status = FiscalStatus.Open;
    }

    /// <summary>
    /// Both bounds are inclusive, so the start and end days belong to the period.
    /// </summary>
    public bool Contains(DateOnly date) => date >= StartDate && date <= EndDate;

    public void Close(Guid userId, DateTimeOffset now)
    {
        // Closing twice throws instead of overwriting the first close time and user.
        if (Status == FiscalStatus.Closed)
            throw new DomainException("period.already_closed", "الفترة مقفلة مسبقاً.");
        Status = FiscalStatus.Closed;
        ClosedAt = now;
        ClosedBy = userId;
        Touch();
    }

    public void Reopen()
    {
        if (Status == FiscalStatus.Open)
            throw new DomainException("period.already_open", "الفترة مفتوحة مسبقاً.");
        // Reopening also clears who closed the period and when.
        Status = FiscalStatus.Open;
        ClosedAt = null;
        ClosedBy = null;
        Touch();
    }
}
