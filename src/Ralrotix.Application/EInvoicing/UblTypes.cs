namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// Immutable UBL 2.1 party record: supplier or customer.
/// </summary>
public sealed record UblParty(
    string? Name,
    string? VatNumber,
    string? IdScheme,
    string? IdValue,
    UblAddress? Address
);

/// <summary>
/// Immutable UBL 2.1 postal address; the country defaults to "SA".
/// </summary>
public sealed record UblAddress(
    string? Street,
    string? Building,
    string? Additional,
    string? District,
    string? City,
    string? PostalCode,
    string? Country = "SA"
);

/// <summary>
/// Immutable UBL 2.1 invoice line item.
/// </summary>
public sealed record UblLine(
    int Id,
    string Name,
    decimal Quantity,
    decimal LineExtension,
    decimal Gross,
    decimal Discount,
    string Category,
    decimal Percent,
    decimal TaxAmount,
    string? ExemptionCode,
    string? ExemptionReason,
    string UnitCode = "PCE"
);

/// <summary>
/// Immutable UBL 2.1 per-category tax subtotal.
/// </summary>
public sealed record UblTaxSubtotal(
    string Category,
    decimal Percent,
    decimal Taxable,
    decimal Tax,
    string? ExemptionCode,
    string? ExemptionReason
);
