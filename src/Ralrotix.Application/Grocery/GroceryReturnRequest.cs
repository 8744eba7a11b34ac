using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Grocery;

/// <summary>
/// One refunded line. Quantity is in sale units.
/// DamagedQuantity is the portion of <see cref="Quantity"/> that came back
/// damaged (not sellable).
/// </summary>
public sealed record GroceryReturnLine(
    int OriginalLineNo,
    decimal Quantity,
    decimal DamagedQuantity = 0m);

/// <summary>
/// RefundMethod and Date are nullable and default to null when the caller omits them, so every line
/// must cope with their absence.
/// </summary>
public sealed record GroceryReturnRequest(
    Guid InvoiceId,
    IReadOnlyList<GroceryReturnLine> Lines,
    string Reason,
    string IdempotencyKey,
    SettlementType? RefundMethod = null,
    DateOnly? Date = null);
