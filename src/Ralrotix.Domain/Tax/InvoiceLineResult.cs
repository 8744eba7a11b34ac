namespace Ralrotix.Domain.Tax;

/// <summary>
/// The computed breakdown of one line: gross amount, line discount,
/// the line's share of the document discount, the taxable net amount,
/// the tax amount and the line total.
/// </summary>
public sealed record InvoiceLineResult(
    string LineRef,
    decimal Quantity,
    decimal UnitPrice,
    decimal GrossAmount,
    decimal LineDiscount,
    decimal DocumentDiscountShare,
    decimal NetAmount,
    TaxCategory Category,
    decimal TaxRatePercent,
    decimal TaxAmount,
    decimal TotalAmount);
