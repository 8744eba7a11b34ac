using Ralrotix.Domain.Catalog;

namespace Ralrotix.Application.FoodService;

/// <summary>Tarif (BOM) görünümü — maliyet + maliyet yüzdesi.</summary>
public sealed record RecipeView(
    Guid ProductId,
    string Name,
    decimal Price,
    IReadOnlyList<RecipeLineView> Lines)
{
    /// <summary>Tarifin toplam maliyeti — satır maliyetlerinin toplamı yuvarlanır.</summary>
    public decimal Cost => Ralrotix.Domain.Common.MoneyMath.Round(Lines.Sum(l => l.Cost));

    /// <summary>Maliyet % = Cost / netPrice × 100, tek ondalık; netPrice sıfırsa 0.</summary>
    public decimal CostPercent(decimal netPrice) => netPrice == 0 ? 0 : Math.Round(Cost / netPrice * 100, 1);
}
