namespace Ralrotix.Application.FoodService;

/// <summary>Aggregated profit report. Margin is GrossProfit / NetSales as a percentage, rounded to one decimal place.</summary>
public sealed record FsProfitReport(decimal Sales, decimal Returns, decimal StockCost, decimal RecipeCost, decimal ReturnsCost, decimal Waste)
{
    public decimal NetSales => Sales - Returns;
    public decimal Cost => StockCost + RecipeCost - ReturnsCost;
    public decimal GrossProfit => NetSales - Cost;
    /// <summary>
    /// Zero net sales yields 0 instead of throwing; midpoints round to even, so 12.25 becomes 12.2.
    /// </summary>
    public decimal Margin => NetSales == 0 ? 0 : Math.Round(GrossProfit / NetSales * 100, 1);
}
