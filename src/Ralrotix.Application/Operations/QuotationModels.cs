
/*
 * Quotation data records: a summary with totals, cancellation state and any converted invoice
 * link, and a request carrying dates, customer, lines and an idempotency key.
 */
namespace Ralrotix.Application.Operations;

/// <summary>
/// عرض سعر.
/// </summary>
public sealed record QuotationSummary(
    Guid Id,
    string? Number,
    DateOnly Date,
    DateOnly? ValidUntil,
    string CustomerName,
    decimal TotalNet,
    decimal TotalTax,
    decimal GrandTotal,
    bool IsCancelled,
    Guid? ConvertedInvoiceId,
    string? ConvertedNumber);

/// <summary>
/// CustomerId and WalkInCustomerName are both nullable; DocumentDiscount defaults to zero and Notes
/// to null when omitted.
/// </summary>
public sealed record QuotationRequest(
    DateOnly IssueDate,
    DateOnly? ValidUntil,
    Guid? CustomerId,
    string? WalkInCustomerName,
    IReadOnlyList<DocumentLineRequest> Lines,
    string IdempotencyKey,
    decimal DocumentDiscount = 0,
    string? Notes = null);
