using Ralrotix.Domain.Fiscal;

namespace Ralrotix.Application.Abstractions;

/// <summary>Fiscal years & periods repository.</summary>
public interface IFiscalRepository
{
    Task<IReadOnlyList<FiscalYear>> ListYearsAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>One fiscal year and its periods, or null.</summary>
    Task<FiscalYear> GetYearAsync(Guid tenantId, Guid fiscalYearId, CancellationToken ct = default);

    /// <summary>Fiscal-period lock state lookup (fiscal/posting controls).</summary>
    Task<FiscalPeriod> GetPeriodAsync(Guid tenantId, Guid periodId, CancellationToken ct = default);

    /// <summary>Fiscal-period lock state lookup, by calendar date (fiscal/posting controls).</summary>
    Task<FiscalPeriod> GetPeriodForDateAsync(Guid tenantId, DateOnly date, CancellationToken ct = default);

    /// <summary>
    /// Only years are added here, and there is no Add for a period. Periods are reached through
    /// their year, since GetYearAsync returns the year with its periods.
    /// </summary>
    void Add(FiscalYear year);
}
