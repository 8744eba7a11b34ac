/*
 * Immutable, data-only records for depreciation runs, monthly schedule rows and asset disposal
 * requests; they compare by value.
 */
namespace Ralrotix.Application.Operations;

public sealed record DepreciationRunView(Guid Id, string Number, DateOnly PeriodEnd, decimal Total,
    int Assets, bool IsCancelled, DateTimeOffset CreatedAt, bool CanCancel);

/// <summary>One month of an asset's depreciation schedule (posted or planned).</summary>
public sealed record ScheduleRow(DateOnly MonthEnd, decimal Amount, decimal Accumulated, decimal BookValue, bool Posted);

/// <summary>
/// A disposal may leave out TreasuryAccountId and Reason, because both are nullable.
/// </summary>
public sealed record AssetDisposalRequest(Guid AssetId, DateOnly Date, decimal Proceeds, decimal VatAmount,
    Guid? TreasuryAccountId, string? Reason);
