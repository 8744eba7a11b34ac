/*
 * Immutable records carry one grocery sale's inputs (shift, cart lines, tender split, idempotency
 * key, optional customer and document discount) and its resulting totals.
 */
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Grocery;

public sealed record GrocerySaleRequest(
    Guid ShiftId,
    IReadOnlyList<CartLine> Lines,
    GroceryPayment Payment,
    string IdempotencyKey,
    Guid? CustomerId = null,
    bool TaxInvoice = false,
    string? WalkInCustomerName = null,
    decimal DocumentDiscount = 0m);

/// <summary>
/// Tender information for mixed cash+card settlement.
/// </summary>
public sealed record GroceryPayment(
    SettlementType Method,
    decimal CardAmount = 0m,
    decimal CashTendered = 0m,
    string? CardReference = null);

/// <summary>
/// Cash and card amounts come back separately, alongside change, mirroring the mixed tender fields
/// of GroceryPayment.
/// </summary>
public sealed record GrocerySaleResult(
    Guid InvoiceId,
    string Number,
    decimal GrandTotal,
    decimal PaidCash,
    decimal PaidCard,
    decimal Change,
    bool AlreadyExisted);
