using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Common;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Shared by transfers and counts. It carries no cost or value, so any pricing of these lines has
/// to come from the stock balance.
/// </summary>
public sealed record StockLineRequest(Guid ProductId, decimal Quantity);

public sealed record StockTransferRequest(
    DateOnly Date,
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    IReadOnlyList<StockLineRequest> Lines,
    string IdempotencyKey,
    string? Notes = null);

/// <summary>
/// For a count there is a single warehouse, while a transfer needs both a source and a destination.
/// </summary>
public sealed record StockCountRequest(
    DateOnly Date,
    Guid WarehouseId,
    IReadOnlyList<StockLineRequest> Lines,
    string IdempotencyKey,
    string? Notes = null);

/// <summary>
/// One product's row on a count sheet: identity, unit, the book balance in the warehouse and the
/// average cost the system prices it at, so the person keying the counts can see both — and the
/// barcodes to match against on a scan. Balance and cost are reference data, not committed figures.
/// </summary>
public sealed record CountSheetLine(
    Guid ProductId,
    string Code,
    string NameAr,
    string UnitName,
    decimal SystemQuantity,
    decimal AverageCost,
    IReadOnlyList<string> Barcodes);

/// <summary>
/// A stock-affecting document — transfer or count — as it appears in the log. The lines behind it
/// are finalised and immutable, so what is listed here cannot change afterwards.
/// </summary>
public sealed record StockDocumentSummary(
    Guid Id,
    string Number,
    DateOnly Date,
    string Description,
    int Lines,
    decimal Value,
    // For a count: the net surplus and the net shortage in cost terms, kept apart and never
    // netted — they land in different income-statement accounts. Zero for a transfer.
    decimal Gain = 0,
    decimal Loss = 0);
