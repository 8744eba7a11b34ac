using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.Operations;

/// <summary>ملخّص المخزون: موقع الصنف + التكلفة (الرصيد والتكلفة حساب مشتق).</summary>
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
    /// <summary>تحت حد إعادة الطلب.</summary>
    public bool IsLow => ReorderLevel is { } r && Quantity <= r;
}

/// <summary>سطر بطاقة الصنف التسلسلية.</summary>
public sealed record ItemCardLine(
    DateOnly Date,
    StockMovementType Type,
    string Reference,
    decimal QuantityIn,
    decimal QuantityOut,
    decimal UnitCost,
    decimal CostAmount,
    decimal Balance);
