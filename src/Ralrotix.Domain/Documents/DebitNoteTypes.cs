/*
 * Maps debit note reasons to display labels and decides which reason moves stock.
 * SalesDebitNoteLine builds one debit note line from a line of the original document. It copies
 * that line's product and tax settings and derives unit price, tax and total from the given net
 * increase. DebitNoteLineInput carries the per-line request data, and the line's cost is filled in
 * afterwards through SetCost.
 */
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Documents;

public static class DebitNoteTypes
{
    /// <summary>
    /// Any reason not listed, including a value outside the enum, falls back to the generic label.
    /// </summary>
    public static string Label(DebitNoteType t) => t switch
    {
        DebitNoteType.QuantityIncrease => "زيادة الكمية",
        DebitNoteType.PriceDifference => "فرق سعر البيع",
        DebitNoteType.AdditionalCharges => "رسوم إضافية",
        DebitNoteType.DiscountCorrection => "تصحيح الخصم",
        _ => "أسباب أخرى"
    };

    /// <summary>زيادة الكمية وحدها هي ما يبرّر حركة رصيد فعلية.</summary>
    public static bool MovesStock(DebitNoteType t) => t == DebitNoteType.QuantityIncrease;
}

/// <summary>
/// سطر الإدخال لإشعار المدين: رقم السطر الأصلي وصافي الزيادة والوصف وكمية الزيادة إن وُجدت.
/// </summary>
public sealed record DebitNoteLineInput(
    int OriginalLineNo,
    decimal NetIncrease,
    string Description,
    decimal Quantity = 0);

/// <summary>سطر إشعار مدين مرتبط بسطر من المستند الأصلي.</summary>
public sealed class SalesDebitNoteLine : TenantEntity
{
    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public int OriginalLineNo { get; private set; }
    public Guid? ProductId { get; private set; }
    public string Description { get; private set; } = default!;
    public bool IsStock { get; private set; }
    /// <summary>كمية الزيادة على المبيع الأصلي، صفر إن كان التعديل مبلغاً فحسب.</summary>
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public TaxCategory TaxCategory { get; private set; }
    public decimal TaxRate { get; private set; }
    public Guid TaxCodeId { get; private set; }
    public decimal NetAmount { get; private set; }
    public decimal TaxAmount { get; private set; }
    public decimal TotalAmount { get; private set; }
    /// <summary>قيمة تكلفة السطر.</summary>
    public decimal CostAmount { get; private set; }

    private SalesDebitNoteLine() { }

    /// <summary>
    /// Tax category, rate and code come from the original line, so the increase is taxed the same
    /// way the original was; the caller supplies the new line number and the default description
    /// prefix.
    /// </summary>
    internal SalesDebitNoteLine(Guid tenantId, Guid documentId, int lineNo, DocumentLine original,
        decimal quantity, decimal net, string description, string defaultPrefix) : base(tenantId)
    {
        DocumentId = documentId;
        LineNo = lineNo;
        OriginalLineNo = original.LineNo;
        ProductId = original.ProductId;
        // A line is stock only when it adds quantity and the original line was stock; an
        // amount-only line (quantity 0) is never stock, even for a stock product.
        IsStock = quantity > 0 && original.IsStock;
        Quantity = quantity;
        // Unit price is the original net per unit: net 100 over quantity 4 gives 25. It is zero
        // when no quantity is added.
        UnitPrice = quantity > 0 ? MoneyMath.RoundRate(original.NetAmount / original.Quantity) : 0m;
        // A blank description becomes the prefix, a colon and the original description; otherwise
        // the trimmed text is used. Either result must pass the required check with a limit of
        // 300.
        Description = Guard.Required(
            string.IsNullOrWhiteSpace(description) ? defaultPrefix + ": " + original.Description : description.Trim(), "وصف السطر", 300);
        TaxCategory = original.TaxCategory;
        TaxRate = original.TaxRate;
        TaxCodeId = original.TaxCodeId;
        NetAmount = MoneyMath.Round(net);
        // Tax is computed on the already rounded net: net 200 at rate 15 gives tax 30 and total
        // 230.
        TaxAmount = MoneyMath.Round(NetAmount * TaxRate / 100m);
        TotalAmount = NetAmount + TaxAmount;
    }

    /// <summary>
    /// Stores the cost rounded to money precision and marks the entity as changed.
    /// </summary>
    internal void SetCost(decimal cost)
    {
        CostAmount = MoneyMath.Round(cost);
        Touch();
    }
}
