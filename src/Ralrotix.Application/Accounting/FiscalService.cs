/*
 * Manages a tenant's fiscal calendar: it creates monthly fiscal years, lists them with their
 * periods, and closes or reopens single periods. Each public method first demands a permission
 * from the current user and scopes every lookup to that user's tenant. Changes go to the
 * repositories and are recorded with an audit entry before one final SaveChangesAsync call.
 * Reopening runs inside a transaction so that the year check, the approval consumption and the
 * period change all share it.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Fiscal;

namespace Ralrotix.Application.Accounting;

// ── View models ──────────────────────────────────────────────────
public sealed record FiscalPeriodView(Guid Id, int Number, DateOnly StartDate, DateOnly EndDate, FiscalStatus Status);
public sealed record FiscalYearView(Guid Id, string Name, DateOnly StartDate, DateOnly EndDate, FiscalStatus Status,
    IReadOnlyList<FiscalPeriodView> Periods);

// ── Fiscal service ───────────────────────────────────────────────
public sealed class FiscalService
{
    private readonly IFiscalRepository _fiscal;
    private readonly IJournalRepository _journals;
    private readonly ITenantRepository _tenants;
    private readonly ApprovalService _approvals;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public FiscalService(IFiscalRepository fiscal, IJournalRepository journals, ITenantRepository tenants,
        ApprovalService approvals, IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
    {
        _fiscal = fiscal; _journals = journals; _tenants = tenants; _approvals = approvals;
        _uow = uow; _audit = audit; _current = current; _clock = clock;
    }

    /// <summary>
    /// The year is built before validation so that its computed EndDate and Name can be checked
    /// against the existing years, and it is added only after all three checks pass.
    /// </summary>
    public async Task<Guid> CreateYearAsync(DateOnly startDate, CancellationToken ct = default)
    {
        _current.Demand("settings.manage");
        var existing = await _fiscal.ListYearsAsync(_current.TenantId, ct);

        var year = FiscalYear.CreateMonthly(_current.TenantId, startDate);

        // لا تداخل بين سنوات.
        if (existing.Any(y => y.Overlaps(year.StartDate, year.EndDate)))
            throw new ConflictException("fiscal_year.overlap", "السنة المالية تتداخل مع سنة موجودة.");

        // المتصل اللازم: السنة الجديدة تبدأ يوم بعد آخر سنة أو تنتهي يوم
        // قبل أول سنة. فجوة بين السنوات تُنتج تواريخ دون فترة ترحيل — لا
        // يُسمح بها.
        if (existing.Count > 0)
        {
            // The new year is adjacent if it starts the day after the latest end or ends the day
            // before the earliest start; for example, if the latest year ends 2024-12-31, a start
            // of 2025-01-01 is accepted and 2025-02-01 is rejected.
            var adjacent = existing.Max(y => y.EndDate).AddDays(1) == startDate
                || existing.Min(y => y.StartDate).AddDays(-1) == year.EndDate;
            if (!adjacent)
                throw new ValidationException("fiscal_year.gap",
                    "السنة المالية الجديدة يجب أن تكون متصلة بالسنوات الحالية دون فجوة.");
        }

        // The name check comes after the date checks, so a year with a taken name fails here only
        // if it neither overlaps nor leaves a gap.
        if (existing.Any(y => y.Name == year.Name))
            throw new ConflictException("fiscal_year.name", "اسم السنة المالية مستخدم.");

        _fiscal.Add(year);
        // The audit entry is written before SaveChangesAsync, which is the last step, so a failure
        // in any earlier step persists nothing.
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "fiscal_year.create", "fiscal_year", year.Id,
            new { year.Name, year.StartDate, year.EndDate }, ct);
        await _uow.SaveChangesAsync(ct);
        return year.Id;
    }

    public async Task<IReadOnlyList<FiscalYearView>> ListAsync(CancellationToken ct = default)
    {
        _current.Demand("accounts.view");
        var years = await _fiscal.ListYearsAsync(_current.TenantId, ct);
        // Years are sorted by start date, while each year's periods keep the order of its Periods
        // collection.
        return years.OrderBy(y => y.StartDate).Select(y =>
            new FiscalYearView(y.Id, y.Name, y.StartDate, y.EndDate, y.Status,
                y.Periods.Select(p => new FiscalPeriodView(p.Id, p.Number, p.StartDate, p.EndDate, p.Status)).ToList()))
            .ToList();
    }

    /// <summary>
    /// الإقفال: لا يُسمح بإقفال فترة فيها مسودات — قرار تصميم. الترحيل
    /// يمنع الترحيل داخل فترة مقفلة، لكن المسودات (غير المرحَّلة) ليست كذلك
    /// فتبقى عالقة إلى إعادة الفتح أو الحذف، بلا إنذار.
    /// </summary>
    public async Task ClosePeriodAsync(Guid periodId, CancellationToken ct = default)
    {
        _current.Demand("periods.close");
        var period = await _fiscal.GetPeriodAsync(_current.TenantId, periodId, ct)
                     ?? throw new NotFoundException("period.not_found", "الفترة غير موجودة.");

        // Drafts are counted by the period's date range, not by period id, so any draft dated from
        // StartDate through EndDate blocks the close.
        var drafts = await _journals.CountDraftsAsync(_current.TenantId, period.StartDate, period.EndDate, ct);
        if (drafts > 0)
            throw new ValidationException("period.has_drafts",
                $"توجد {drafts} مسودة قيد داخل الفترة. رحّلها أو احذفها قبل الإقفال.");

        // The close is stamped with the acting user and the injected clock's UTC time.
        period.Close(_current.UserId, _clock.UtcNow);
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "period.close", "fiscal_period", period.Id,
            new { period.Number, period.StartDate, period.EndDate }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// إعادة الفتح حساسة: تتطلب سبباً، وتُمنع داخل سنة مالية مقفلة، وتستهلك
    /// موافقة عند تفعيل الموافقة المزدوجة للعمليات الحساسة.
    /// </summary>
    public Task ReopenPeriodAsync(Guid periodId, string reason, Guid? approvalId = null, CancellationToken ct = default)
    {
        // The permission and the reason are checked before the transaction opens, so a blank or
        // whitespace reason never touches the database.
        _current.Demand("periods.reopen");
        if (string.IsNullOrWhiteSpace(reason))
            throw new ValidationException("period.reopen_reason", "سبب إعادة فتح الفترة مطلوب.");

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var period = await _fiscal.GetPeriodAsync(_current.TenantId, periodId, t)
                         ?? throw new NotFoundException("period.not_found", "الفترة غير موجودة.");

            var year = await _fiscal.GetYearAsync(_current.TenantId, period.FiscalYearId, t);
            // If the year is not found, the result is null, which does not equal Closed, so the
            // reopen continues.
            if (year?.Status == FiscalStatus.Closed)
                throw new ValidationException("fiscal_year.closed", "لا يمكن إعادة فتح فترة في سنة مالية مقفلة.");

            var tenant = await _tenants.GetAsync(_current.TenantId, t)
                         ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            // An approval is consumed only when the tenant enables dual approval, and a null
            // approvalId is still passed to ConsumeAsync in that case.
            if (tenant.DualApprovalForSensitiveOperations)
            {
                await _approvals.ConsumeAsync(approvalId, "period.reopen", "fiscal_period", period.Id, t);
            }

            // The period is reopened only after the approval step has finished, so an exception
            // from ConsumeAsync leaves the period closed.
            period.Reopen();
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "period.reopen", "fiscal_period", period.Id,
                new { period.Number, Reason = reason }, t);
            await _uow.SaveChangesAsync(t);
            // The true value is not read, because the method returns only the Task from the
            // transaction call.
            return true;
        }, ct);
    }
}
