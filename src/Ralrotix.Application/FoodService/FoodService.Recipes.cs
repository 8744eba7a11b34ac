using Ralrotix.Domain.Catalog;

namespace Ralrotix.Application.FoodService;

/// <summary>Recipe (BOM) view — cost and cost percentage.</summary>
public sealed record RecipeView(
    Guid ProductId,
    string Name,
    decimal Price,
    IReadOnlyList<RecipeLineView> Lines)
{
    /// <summary>The recipe's total cost — the sum of the line costs, rounded.</summary>
    public decimal Cost => Ralrotix.Domain.Common.MoneyMath.Round(Lines.Sum(l => l.Cost));

    /// <summary>Cost % = Cost / netPrice × 100, one decimal; 0 when netPrice is zero.</summary>
    public decimal CostPercent(decimal netPrice) => netPrice == 0 ? 0 : Math.Round(Cost / netPrice * 100, 1);
}
