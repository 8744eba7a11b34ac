using System.Collections.Generic;

namespace Ralrotix.Domain.Tax;

/// <summary>Tax subtotal of one (category, rate) group.</summary>
public sealed record TaxSubtotal(
    TaxCategory Category,
    decimal RatePercent,
    decimal TaxableAmount,
    decimal TaxAmount);

/// <summary>
/// Document-level totals:
/// TotalGross -> TotalLineDiscount -> DocumentDiscount -> TotalNet -> TotalTax -> GrandTotal.
/// </summary>
public sealed record InvoiceTotals(
    IReadOnlyList<InvoiceLineResult> Lines,
    IReadOnlyList<TaxSubtotal> Subtotals,
    decimal TotalGross,
    decimal TotalLineDiscount,
    decimal DocumentDiscount,
    decimal TotalNet,
    decimal TotalTax,
    decimal GrandTotal)
{
    /// <summary>TotalDiscount = TotalLineDiscount + DocumentDiscount.</summary>
    public decimal TotalDiscount => TotalLineDiscount + DocumentDiscount;
}
