/*
 * Immutable grocery report rows for item sales, payment methods, cashiers, gross profit and stock,
 * each holding stored totals plus figures computed from them on every read.
 */
namespace Ralrotix.Application.Grocery;

public sealed record ItemSalesRow(Guid ProductId, string? Code, string? Name, decimal QuantitySold,
    decimal QuantityReturned, decimal Net, decimal Cost)
{
    public decimal NetQuantity => QuantitySold - QuantityReturned;
    public decimal Profit => Net - Cost;
}

public sealed record PaymentMethodRow(string? Method, decimal Sales, decimal Refunds)
{
    public decimal Net => Sales - Refunds;
}

public sealed record CashierRow(Guid UserId, string? Cashier, int Invoices, decimal Sales, int Returns,
    decimal Refunds)
{
    public decimal Net => Sales - Refunds;
}

public sealed record GrossProfitReport(decimal Sales, decimal Returns, decimal Cost, decimal ReturnsCost, decimal Damaged)
{
    public decimal NetSales => Sales - Returns;
    public decimal NetCost => Cost - ReturnsCost;
    public decimal GrossProfit => NetSales - NetCost;
    /// <summary>
    /// Margin is gross profit as a percentage of net sales, rounded to two places, and is zero when
    /// net sales is zero, which avoids dividing by zero; net sales 200 with gross profit 50 gives
    /// 25.00.
    /// </summary>
    public decimal Margin => NetSales == 0 ? 0m : Math.Round(GrossProfit / NetSales * 100, 2);
}

public sealed record StockRow(Guid ProductId, string? Code, string? Name, string? Warehouse, decimal Quantity,
    decimal AverageCost, decimal Value, decimal? ReorderLevel)
{
    /// <summary>
    /// Without a reorder level a row is never low, and a quantity equal to the level counts as low.
    /// </summary>
    public bool IsLow => ReorderLevel is not null && Quantity <= ReorderLevel;
}
