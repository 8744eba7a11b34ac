/*
 * Declares two immutable records: one carries a fixed asset's details, accounts and disposal
 * results, the other a single asset's line in a depreciation preview.
 */
using Ralrotix.Domain.Assets;

namespace Ralrotix.Application.Operations;

/// <summary>
/// As a positional record, equality compares every field by value; the nullable date and amount
/// fields may hold no value.
/// </summary>
public sealed record AssetView(
    System.Guid Id,
    string Number,
    string Name,
    string Category,
    string SerialNumber,
    string Location,
    System.DateOnly AcquisitionDate,
    System.DateOnly DepreciationStart,
    decimal Cost,
    decimal SalvageValue,
    int UsefulLifeMonths,
    decimal MonthlyAmount,
    decimal Accumulated,
    decimal BookValue,
    System.DateOnly? DepreciatedThrough,
    AssetStatus Status,
    System.DateOnly? DisposedOn,
    decimal? DisposalProceeds,
    decimal? GainLoss,
    string AssetAccount,
    string AccumulatedAccount,
    string ExpenseAccount);

/// <summary>
/// AssetId, Number and Name repeat the matching AssetView fields.
/// </summary>
public sealed record DepreciationPreviewLine(System.Guid AssetId, string Number, string Name, decimal Amount, decimal AccumulatedAfter, decimal BookValueAfter);
