/*
 * Immutable rows for food-service reports covering sales, item sales, recipe costs and waste,
 * where the only logic is the derived profit, margin and cost-percentage properties.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Application.FoodService;

public sealed record FsSalesRow(string Key, string Label, int Invoices, decimal Net, decimal Tax, decimal Total);
public sealed record FsItemRow(Guid ProductId, string Code, string Name, decimal Quantity, decimal Net, decimal Total, decimal Cost)
{
    public decimal Profit => Net - Cost;
}
public sealed record RecipeCostRow(Guid ProductId, string Code, string Name, string? Category, decimal Price, decimal NetPrice, decimal Cost, bool HasRecipe)
{
    public decimal Margin => MoneyMath.Round(NetPrice - Cost);
    /// <summary>
    /// Zero net price yields 0 instead of dividing by zero; for example, cost 3 on net price 8
    /// gives 37.5.
    /// </summary>
    public decimal CostPercent => NetPrice == 0 ? 0 : Math.Round(Cost / NetPrice * 100, 1);
}
public sealed record WasteRow(DateOnly Date, string Product, decimal Quantity, decimal Cost, string Reason, string Source);
