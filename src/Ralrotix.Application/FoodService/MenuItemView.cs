using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

/// <summary>A sellable product as it appears in the POS grid — everything the Visual<br/>
/// Index needs, already resolved (prep station, category), so the frontend reads a<br/>
/// flat list instead of stitching six lookups together. The image itself is not<br/>
/// here: <see cref="HasImage"/> tells the client whether to ask for it.</summary>
public sealed record MenuItemView(
    Guid ProductId,
    string Code,
    string Name,
    decimal Price,
    Guid? CategoryId,
    string? Category,
    bool IsAvailable,
    bool OnMenu,
    Guid? StationId,
    string? StationName,
    PrepMode PrepMode,
    int SortOrder,
    bool HasRecipe,
    bool HasImage,
    IReadOnlyList<Guid> ModifierGroupIds,
    // Stock on hand at the selling location (raw units), so the Visual Index can mark a
    // product out of stock before the cashier hits Checkout.
    decimal? OnHand)
{
    /// <summary>Whether ringing this product up should hand over an options sheet.</summary>
    public bool HasOptions => ModifierGroupIds.Count > 0;
}
