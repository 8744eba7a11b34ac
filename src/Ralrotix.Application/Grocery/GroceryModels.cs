/*
 * Read-only records that carry expiring stock batches and low-stock products, grouped into one
 * alert summary.
 */
namespace Ralrotix.Application.Grocery;

public sealed record BatchView(Guid Id, Guid ProductId, string ProductCode, string ProductName, Guid WarehouseId, string Warehouse, string BatchNo, DateOnly ExpiryDate, decimal Received, decimal Remaining, int DaysLeft)
{
    public bool Expired => DaysLeft < 0;
    /// <summary>
    /// Negative DaysLeft, zero and positive each get their own text; only the positive case embeds
    /// the day count.
    /// </summary>
    public string StatusText => DaysLeft switch { < 0 => "منتهي", 0 => "ينتهي اليوم", var value => $"بعد {value} يوم" };
}

public sealed record LowStockView(Guid ProductId, string Code, string Name, decimal OnHand, decimal ReorderLevel);

public sealed record GroceryAlerts(IReadOnlyList<BatchView> Expiring, IReadOnlyList<LowStockView> LowStock)
{
    /// <summary>
    /// Sums both lists, so one product may count twice.
    /// </summary>
    public int Count => Expiring.Count + LowStock.Count;
}
