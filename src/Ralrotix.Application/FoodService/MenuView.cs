namespace Ralrotix.Application.FoodService;

/// <summary>Everything the POS screen needs for one location in one round trip: the<br/>
/// Visual Index's category tabs and item grid, plus the option groups that grid's<br/>
/// items reference.</summary>
public sealed record MenuView(
    IReadOnlyList<MenuCategoryView> Categories,
    IReadOnlyList<MenuItemView> Items,
    IReadOnlyList<ModifierGroupView> Groups);
