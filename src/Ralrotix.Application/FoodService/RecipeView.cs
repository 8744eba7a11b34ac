namespace Ralrotix.Application.FoodService;

/// <summary>A recipe line as the caller sends it.</summary>
public sealed record IngredientQty(Guid IngredientId, decimal Quantity);
