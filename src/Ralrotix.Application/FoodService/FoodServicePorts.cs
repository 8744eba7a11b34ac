/*
 * Holds immutable input records for saving modifier options and groups, and a view that turns a
 * ModifierGroupView plus its product and category links into Arabic display text. GroupDetailView
 * builds ModeText from the group's min/max selection and LinkText from the product count. Summary
 * joins the two, using category names instead of LinkText whenever any exist.
 */
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

public sealed record OptionInput(
    Guid? Id,
    string Name,
    decimal PriceDelta,
    decimal SizeFactor,
    bool IsActive,
    IReadOnlyList<IngredientQty> Ingredients);

public sealed record GroupInput(
    Guid? Id,
    string Name,
    int MinSelect,
    int MaxSelect,
    IReadOnlyList<OptionInput> Options,
    IReadOnlyList<Guid> ProductIds,
    IReadOnlyList<Guid>? CategoryIds = null);

public sealed record GroupDetailView(
    ModifierGroupView Group,
    IReadOnlyList<Guid> ProductIds,
    IReadOnlyList<Guid> CategoryIds,
    IReadOnlyList<string> CategoryNames)
{
    /// <summary>
    /// Used for groups linked only to products: the category lists are empty, so Summary falls back
    /// to LinkText.
    /// </summary>
    public GroupDetailView(ModifierGroupView group, IReadOnlyList<Guid> productIds)
        : this(group, productIds, Array.Empty<Guid>(), Array.Empty<string>()) { }

    /// <summary>
    /// Checks run in order, so 1/1 matches before the min-0 cases; 0/3 shows only the upper bound
    /// (3).
    /// </summary>
    public string ModeText => Group.MinSelect == 1 && Group.MaxSelect == 1
        ? "اختيار واحد إلزامي"
        : Group.MinSelect == 0 && Group.MaxSelect == 1
            ? "اختيار واحد اختياري"
            : Group.MinSelect == 0
                ? $"عدة خيارات (حتى {Group.MaxSelect})"
                : $"عدة خيارات ({Group.MinSelect}–{Group.MaxSelect})";

    /// <summary>
    /// Counts 3–10 share one plural wording and 11 and above use another; 12 products hits the last
    /// arm.
    /// </summary>
    public string LinkText => ProductIds.Count switch
    {
        0 => "غير مرتبط بأصناف",
        1 => "مرتبط بصنف واحد",
        2 => "مرتبط بصنفين",
        <= 10 => $"مرتبط بـ {ProductIds.Count} أصناف",
        _ => $"مرتبط بـ {ProductIds.Count} صنفاً"
    };

    public string Summary =>
        CategoryNames.Count > 0
            ? ModeText + " · " + (CategoryNames.Count == 1 ? "قسم" : "أقسام") + " " + string.Join("، ", CategoryNames)
              + (ProductIds.Count == 0 ? "" : $" + {ProductIds.Count} صنف")
            : ModeText + " · " + LinkText;
}

public sealed record RecipeLineView(
    Guid IngredientId,
    string Code,
    string Name,
    string Unit,
    decimal Quantity,
    decimal UnitCost,
    decimal Cost);
