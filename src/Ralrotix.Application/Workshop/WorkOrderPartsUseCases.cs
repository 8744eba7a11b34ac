/*
 * Defines the request shapes for moving parts out of a warehouse: each line pairs a product id
 * with a quantity, and the lines share one date and idempotency key.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Workshop;
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Workshop;

// ─── UC-2: ניפוק חומרים מהמחסן ───────────────────────────────────────────────

public sealed record PartQuantity(Guid ProductId, decimal Quantity);

/// <summary>
/// Groups the source warehouse, the date and the product lines into one request; the record itself
/// checks nothing, so empty or duplicate lines pass through unchanged.
/// </summary>
public sealed record PartsMoveRequest(
    Guid WarehouseId,                   // warehouse to pull parts from
    DateOnly Date,
    IReadOnlyList<PartQuantity> Lines,
    string IdempotencyKey);
