/*
 * Defines the input to OrderService.SaveAsync and the per-order row returned by its listing, for
 * both sales and purchase orders.
 */
using Ralrotix.Domain.Documents;

namespace Ralrotix.Application.Operations;

/// <summary>Request to create an order or quotation draft.</summary>
public sealed record OrderRequest(
    OrderKind Kind,
    DateOnly IssueDate,
    DateOnly? DeliveryDate,
    Guid? PartyId,
    string? WalkInName,
    IReadOnlyList<DocumentLineRequest> Lines,
    string IdempotencyKey,
    decimal DocumentDiscount = 0m,
    string? Notes = null);

/// <summary>
/// ConvertedInvoiceId and ConvertedNumber are copied from the order's invoice link, so a row shows
/// which invoice the order became.
/// </summary>
public sealed record OrderSummary(Guid Id, OrderKind Kind, string? Number, DateOnly Date, DateOnly? DeliveryDate, string? PartyName,
    decimal TotalNet, decimal TotalTax, decimal GrandTotal, bool IsCancelled, Guid? ConvertedInvoiceId, string? ConvertedNumber);
