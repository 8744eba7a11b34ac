/*
 * Immutable records carrying a correction's per-line quantities and amounts and its linked
 * documents; they compute nothing themselves.
 */
namespace Ralrotix.Application.Operations;

/// <summary>
/// Parameters from DebitedQuantity on default to zero, false or null, so callers may omit them.
/// </summary>
public sealed record CorrectionLine(
    int LineNo,
    string Description,
    decimal Quantity,
    decimal ReturnedQuantity,
    decimal RemainingQuantity,
    decimal OriginalNet,
    decimal OriginalTax,
    decimal CreditedNet,
    decimal CreditedTax,
    decimal DebitedNet,
    decimal DebitedTax,
    decimal RemainingNet,
    decimal RemainingTax,
    decimal TaxRate,
    decimal DebitedQuantity = 0m,
    decimal UnitNetPrice = 0m,
    decimal UnitPrice = 0m,
    bool IsStock = false,
    decimal? Available = null,
    decimal Discount = 0m,
    decimal DiscountCorrected = 0m);

/// <summary>
/// Number, Reason and CreatedBy are nullable; EInvoiceStatus is not.
/// </summary>
public sealed record RelatedDocument(
    string Kind,
    Guid Id,
    string? Number,
    DateOnly Date,
    decimal Total,
    string? Reason,
    string? CreatedBy,
    DateTimeOffset CreatedAt,
    string EInvoiceStatus);
