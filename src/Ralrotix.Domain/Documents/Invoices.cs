/*
 * Defines the input for one invoice line and an abstract line entity that copies those inputs
 * together with the amounts already computed in an InvoiceLineResult, plus sales and purchase
 * subclasses that add nothing of their own. Construction checks the description and the unit
 * factor. The line converts its quantity to the base unit on read. Cost stays zero until SetCost
 * is called later.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Documents;

/// <summary>
/// Holds only what the caller supplies. Leaving UnitCode and UnitFactor at their defaults means the
/// product's base unit at factor 1.
/// </summary>
public sealed record DocumentLineInput(
    Guid ProductId, string? ProductCode, string Description, bool IsStock,
    decimal Quantity, decimal UnitPrice, decimal LineDiscount,
    Guid TaxCodeId, TaxCategory TaxCategory, decimal TaxRate, bool PriceIncludesTax,
    string? UnitCode = null, decimal UnitFactor = 1m);

public abstract class DocumentLine : TenantEntity
{
    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string? ProductCode { get; private set; }
    public string Description { get; private set; } = null!;
    public bool IsStock { get; private set; }

    /// <summary>
    /// الكمية بوحدة السطر (UnitCode). الكمية بالوحدة الأساسية في BaseQuantity.
    /// </summary>
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public bool PriceIncludesTax { get; private set; }

    /// <summary>
    /// These amounts are copied as-is from the InvoiceLineResult passed to the constructor and are
    /// never recomputed here, so they must already agree with Quantity, UnitPrice and TaxRate.
    /// </summary>
    public decimal GrossAmount { get; private set; }
    public decimal LineDiscount { get; private set; }
    public decimal DocumentDiscountShare { get; private set; }
    public decimal NetAmount { get; private set; }
    public Guid TaxCodeId { get; private set; }
    public TaxCategory TaxCategory { get; private set; }
    public decimal TaxRate { get; private set; }
    public decimal TaxAmount { get; private set; }
    public decimal TotalAmount { get; private set; }

    /// <summary>التكلفة المثبّتة للسطر.</summary>
    public decimal CostAmount { get; private set; }

    /// <summary>وحدة السطر — null = وحدة الصنف الأساسية.</summary>
    public string? UnitCode { get; private set; }

    /// <summary>كم وحدة أساسية في وحدة البند (1 لوحدة بند الفاتورة الأساسية).</summary>
    public decimal UnitFactor { get; private set; } = 1m;

    /// <summary>
    /// This is computed on every read rather than stored. For example, Quantity 3 with UnitFactor
    /// 12 gives 36 base units, passed through RoundQuantity.
    /// </summary>
    public decimal BaseQuantity => MoneyMath.RoundQuantity(Quantity * UnitFactor);

    protected DocumentLine() { }
    protected DocumentLine(Guid tenantId, Guid documentId, int lineNo, DocumentLineInput input, InvoiceLineResult r) : base(tenantId)
    {
        DocumentId = documentId; LineNo = lineNo;
        ProductId = input.ProductId; ProductCode = input.ProductCode;
        // The description is required and limited to 300 characters; a failure here throws before
        // any later field is set.
        Description = Guard.Required(input.Description, "وصف السطر", 300);
        IsStock = input.IsStock; Quantity = input.Quantity; UnitPrice = input.UnitPrice;
        PriceIncludesTax = input.PriceIncludesTax;
        GrossAmount = r.GrossAmount; LineDiscount = r.LineDiscount; DocumentDiscountShare = r.DocumentDiscountShare;
        NetAmount = r.NetAmount; TaxCodeId = input.TaxCodeId; TaxCategory = input.TaxCategory;
        TaxRate = input.TaxRate; TaxAmount = r.TaxAmount; TotalAmount = r.TotalAmount;
        // وحدة السطر (بند الفاتورة) — فاتورة مشتق الكرتونة: العرض بها والأثر بأساسيتها.
        if (input.UnitFactor <= 0 || !MoneyMath.HasAtMostScale(input.UnitFactor, 4))
            throw new DomainException("document.unit_factor", "معامل وحدة السطر غير صالح.");
        // The factor is assigned only after passing the check, which rejects zero, negative values
        // and values with more than 4 decimal places.
        UnitFactor = input.UnitFactor;
        // The unit code is stored as null only when the factor is 1 and no code is given. A factor
        // of 1 with a code, or any other factor, passes the code through Guard.Optional with a
        // 10-character limit.
        UnitCode = input.UnitFactor == 1m && input.UnitCode is null ? null : Guard.Optional(input.UnitCode, "وحدة السطر", 10);
    }
    /// <summary>
    /// Internal, so cost can only be set from inside this assembly after the line has been
    /// constructed.
    /// </summary>
    internal void SetCost(decimal cost) => CostAmount = cost;
}

/// <summary>
/// The constructor is internal, so outside code cannot create lines directly.
/// </summary>
public sealed class SalesInvoiceLine : DocumentLine
{
    private SalesInvoiceLine() { }
    internal SalesInvoiceLine(Guid tenantId, Guid documentId, int lineNo, DocumentLineInput input, InvoiceLineResult r)
        : base(tenantId, documentId, lineNo, input, r) { }
}

public sealed class PurchaseInvoiceLine : DocumentLine
{
    private PurchaseInvoiceLine() { }
    internal PurchaseInvoiceLine(Guid tenantId, Guid documentId, int lineNo, DocumentLineInput input, InvoiceLineResult r)
        : base(tenantId, documentId, lineNo, input, r) { }
}
