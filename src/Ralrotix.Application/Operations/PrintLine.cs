/*
 * Immutable record holding one printable line item with its quantity, unit price, discount, net,
 * tax rate, tax and total values.
 */
namespace Ralrotix.Application.Operations;

public sealed record PrintLine(
    int No,
    string Code,
    string Description,
    string Unit,
    decimal Quantity,
    decimal UnitPrice,
    bool PriceIncludesTax,
    decimal Discount,
    decimal Net,
    decimal TaxRate,
    decimal Tax,
    decimal Total);
