namespace Ralrotix.Domain.Tax;

/// <summary>
/// One line of a document as supplied by the caller. Money is <see cref="decimal"/>.
/// <paramref name="LineDiscount"/> is the discount on the line;
/// <paramref name="TaxRatePercent"/> is the tax rate for this line;
/// <paramref name="PriceIncludesTax"/> marks that the unit price already includes tax.
/// </summary>
public sealed record InvoiceLineInput(
    string LineRef,
    decimal Quantity,
    decimal UnitPrice,
    decimal LineDiscount,
    TaxCategory Category,
    decimal TaxRatePercent,
    bool PriceIncludesTax);
