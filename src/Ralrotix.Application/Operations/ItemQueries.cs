using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.Operations;

/// <summary>ملخّص المخزون: موقع الصنف + التكلفة (§2.5 — الرصيد والتكلفة حساب مشتق).</summary>
public sealed record StockBalanceView(
    Guid ProductId,
    string Code,
    string Name,
    Guid WarehouseId,
    string Warehouse,
    decimal Quantity,
    decimal AverageCost,
    decimal TotalValue,
    decimal? ReorderLevel)
{
    /// <summary>تحت حد إعادة الطلب (§8.8).</summary>
    public bool IsLow => ReorderLevel is { } r && Quantity <= r;
}

/// <summary>سطر بطاقة الصنف التسلسلية (NFR-017, §8.4).</summary>
public sealed record ItemCardLine(
    DateOnly Date,
    StockMovementType Type,
    string Reference,
    decimal QuantityIn,
    decimal QuantityOut,
    decimal UnitCost,
    decimal CostAmount,
    decimal Balance);
