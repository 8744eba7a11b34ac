/*
 * Keeps one product's quantity and total value in one warehouse and derives a moving-average unit
 * cost from them. Receive converts a unit cost into a rounded value and hands it to ReceiveValue,
 * which adds to both quantity and value and then recomputes the average. Issue values the outgoing
 * quantity at the current average. IssueValue removes a value chosen by the caller. A quantity can
 * go below zero only when the caller passes allowNegative as true.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Inventory;

/// <summary>
/// رصيد الصنف في مستودع.
/// التقييم: المتوسط المتحرك على مستوى الرصيد.
/// الحركات (<see cref="StockMovement"/>) للعرض والتتبع، والرصيد هو المصدر الحي.
/// </summary>
public sealed class StockBalance : TenantEntity
{
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal TotalValue { get; private set; }
    public decimal AverageCost { get; private set; }

    private StockBalance() { }
    public StockBalance(Guid tenantId, Guid productId, Guid warehouseId) : base(tenantId)
    {
        ProductId = productId; WarehouseId = warehouseId;
    }

    /// <summary>وارد: يعيد قيمة الحركة على التكلفة الواحدة.</summary>
    public decimal Receive(decimal quantity, decimal unitCost)
    {
        if (unitCost < 0) throw new DomainException("stock.cost", "التكلفة لا تكون سالبة.");
        // Unit cost becomes a rounded line value before the quantity check in ReceiveValue runs.
        // For example, 3 units at 2.5 pass on a value of 7.5.
        return ReceiveValue(quantity, MoneyMath.Round(quantity * unitCost));
    }

    /// <summary>وارد بقيمة محددة؛ يُستخدم في التحويل بين مستودعين.</summary>
    public decimal ReceiveValue(decimal quantity, decimal value)
    {
        if (quantity <= 0) throw new DomainException("stock.qty", "الكمية يجب أن تكون أكبر من صفر.");
        if (value < 0) throw new DomainException("stock.cost", "التكلفة لا تكون سالبة.");
        value = MoneyMath.Round(value);
        Quantity = MoneyMath.RoundQuantity(Quantity + quantity);
        TotalValue += value;
        // With a positive result the average is total value over quantity: 10 units worth 100 plus
        // 5 worth 65 give 15 units worth 165, average 11. If an earlier negative balance keeps the
        // quantity at or below zero (say -5 plus 3 = -2), the incoming unit value (value /
        // quantity) becomes the average instead.
        AverageCost = Quantity > 0
            ? MoneyMath.RoundRate(TotalValue / Quantity) : MoneyMath.RoundRate(value / quantity);
        Touch();
        return value;
    }

    /// <summary>صادر: يعيد تكلفة القيد بالمتوسط المتحرك الحالي.</summary>
    public decimal Issue(decimal quantity, bool allowNegative, string productLabel)
    {
        if (quantity <= 0) throw new DomainException("stock.qty", "الكمية يجب أن تكون أكبر من صفر.");
        if (!allowNegative && quantity > Quantity)
            throw new DomainException("stock.insufficient",
                $"الكمية المتاحة من «{productLabel}» هي {Quantity:0.####} وهي أقل من المطلوب {quantity:0.####}.");
        // الإخراج الكامل يستهلك القيمة المتبقية لتصفير فروق التقريب.
        var cost = quantity == Quantity ? TotalValue : MoneyMath.Round(quantity * AverageCost);
        Quantity = MoneyMath.RoundQuantity(Quantity - quantity);
        TotalValue -= cost;
        // A zero quantity clears any leftover value. AverageCost is deliberately left untouched,
        // so a later issue into negative stock still has a rate to use.
        if (Quantity == 0) TotalValue = 0;
        else if (Quantity > 0) AverageCost = MoneyMath.RoundRate(TotalValue / Quantity); // بالسالب يبقى المتوسط القديم
        Touch();
        return cost;
    }

    /// <summary>صادر بقيمة محددة؛ يُستخدم في التحويل.</summary>
    public decimal IssueValue(decimal quantity, decimal value, bool allowNegative, string productLabel)
    {
        if (quantity <= 0) throw new DomainException("stock.qty", "الكمية يجب أن تكون أكبر من صفر.");
        if (value < 0) throw new DomainException("stock.cost", "التكلفة لا تكون سالبة.");
        if (!allowNegative && quantity > Quantity)
            throw new DomainException("stock.insufficient",
                $"الكمية المتاحة من «{productLabel}» هي {Quantity:0.####} وهي أقل من المطلوب إخراجه {quantity:0.####}.");
        value = MoneyMath.Round(value);
        Quantity = MoneyMath.RoundQuantity(Quantity - quantity);
        // The caller's value is removed instead of quantity × average. The average is recomputed
        // only while the quantity stays positive. The rounded value is returned so the same figure
        // can be passed to ReceiveValue on the receiving balance.
        TotalValue -= value;
        if (Quantity > 0) AverageCost = MoneyMath.RoundRate(TotalValue / Quantity);
        Touch();
        return value;
    }
}
