using Ralrotix.Application.Accounting;
using Ralrotix.Domain;

namespace Ralrotix.Application.Operations;

/// <summary>Input for acquiring (capitalizing) a fixed asset.</summary>
public sealed record AssetInput(
    string Name,
    string? Category,
    string? SerialNumber,
    string? Location,
    Guid AssetAccountId,
    Guid AccumulatedAccountId,
    Guid ExpenseAccountId,
    DateOnly AcquisitionDate,
    DateOnly? DepreciationStart,
    decimal Cost,
    decimal SalvageValue,
    int UsefulLifeMonths,
    AssetFunding Funding,
    Guid? TreasuryAccountId = null,
    Guid? SupplierId = null,
    decimal VatAmount = 0m,
    decimal OpeningAccumulated = 0m,
    DateOnly? OpeningThrough = null,
    string? Notes = null,
    string? IdempotencyKey = null);
