/*
 * Records one inventory posting as a row that cannot change after creation. Each row holds either
 * an incoming or an outgoing quantity, its cost amount, the running balance after the posting, and
 * the type and id of the document that produced it. The unit cost is derived from the cost and the
 * quantity rather than passed in.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Inventory;

/// <summary>حركة مخزون واحدة: وارد أو صادر بالكمية والتكلفة.</summary>
public sealed class StockMovement : TenantEntity
{
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public DateOnly Date { get; private set; }
    public StockMovementType Type { get; private set; }
    public decimal QuantityIn { get; private set; }
    public decimal QuantityOut { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal CostAmount { get; private set; }
    public decimal BalanceAfter { get; private set; }
    public string SourceType { get; private set; } = null!;
    public Guid? SourceId { get; private set; }
    public string? Reference { get; private set; }
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private StockMovement() { }
    public StockMovement(Guid tenantId, Guid productId, Guid warehouseId, DateOnly date,
        StockMovementType type, decimal quantityIn, decimal quantityOut,
        decimal costAmount, decimal balanceAfter, string sourceType, Guid? sourceId,
        string? reference, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // Exactly one side must be positive. Equal comparison results reject both-zero and
        // both-positive, and negatives are rejected separately. So in 5 / out 0 passes, while 0 /
        // 0 and 2 / 3 throw.
        if ((quantityIn > 0) == (quantityOut > 0) || quantityIn < 0 || quantityOut < 0)
            throw new DomainException("stock.movement", "الحركة إما وارد أو صادر بكمية موجبة.");
        ProductId = productId; WarehouseId = warehouseId; Date = date; Type = type;
        QuantityIn = quantityIn; QuantityOut = quantityOut;
        CostAmount = costAmount;
        // After the check, exactly one quantity is nonzero, so the divisor is never zero. For
        // example, a cost of 25 with quantityOut 4 gives a unit cost of 6.25.
        UnitCost = MoneyMath.RoundRate(costAmount / (quantityIn + quantityOut));
        BalanceAfter = balanceAfter;
        SourceType = sourceType; SourceId = sourceId; Reference = reference;
        CreatedBy = createdBy; CreatedAt = now;
    }
}
