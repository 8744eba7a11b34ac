namespace Ralrotix.Application.Operations;

/// <summary>
/// طلب رصيد افتتاحي أو ضبط مخزون.
/// </summary>
public sealed record StockAdjustmentRequest(
    Guid ProductId,
    Guid WarehouseId,
    DateOnly Date,
    decimal Quantity,
    bool Increase,
    string Reason,
    string IdempotencyKey,
    decimal? UnitCost = null);
