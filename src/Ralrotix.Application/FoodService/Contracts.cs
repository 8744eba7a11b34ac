/*
 * Immutable records carry table, menu item and modifier data for the food service layer, with each
 * modifier group nesting its option views.
 */
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

public sealed record TableView(Guid Id, Guid BranchId, string Name, string Area, int Seats, int SortOrder, bool IsActive);

/// <summary>
/// When callers omit the trailing arguments, an item is available, on the menu and given sort order
/// zero.
/// </summary>
public sealed record MenuItemInput(
    Guid? StationId,
    PrepMode PrepMode,
    bool IsAvailable = true,
    bool OnMenu = true,
    int SortOrder = 0);

public sealed record ModifierOptionView(
    Guid Id,
    Guid GroupId,
    string Name,
    decimal PriceDelta,
    decimal SizeFactor,
    bool IsActive,
    int SortOrder,
    IReadOnlyList<IngredientQty> Ingredients);

public sealed record ModifierGroupView(
    Guid Id,
    string Name,
    int MinSelect,
    int MaxSelect,
    int SortOrder,
    IReadOnlyList<ModifierOptionView> Options);
