/*
 * Row objects back the food-service menu editors: recipe ingredient lines, modifier-group toggles,
 * option rows with a price difference and an ingredient effect, ingredient choices and group
 * summaries. The observable rows raise change notifications through Set. Derived display
 * properties such as Unit and PriceText are re-raised whenever the field they read changes. Prices
 * stay as text and are parsed on demand by TryPrice, so half-typed or invalid input can still sit
 * in the editor.
 */
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>سطر في وصفة صنف: خامة + الكمية المستهلكة لكل وحدة.</summary>
public sealed class FsRecipeRow : ObservableObject
{
    private ProductView? _ingredient;
    /// <summary>
    /// Changing the ingredient also notifies Unit, because Unit reads the ingredient's unit name;
    /// Set returns false on an unchanged value, so nothing extra fires then.
    /// </summary>
    public ProductView? Ingredient { get => _ingredient; set { if (Set(ref _ingredient, value)) OnPropertyChanged(nameof(Unit)); } }

    /// <summary>
    /// Kept as raw text so partial or invalid entries can be edited; no parsing happens here.
    /// </summary>
    public string Quantity { get => _qty; set => Set(ref _qty, value); }

    public string Unit => _ingredient?.UnitName ?? "";

    private string _qty = "";
}

/// <summary>مجموعة في صنف مع تفعيلها (تضيف خياراتها للشاشة لا للوصفة — الجزء 2).</summary>
public sealed class FsGroupCheck(ModifierGroupView group, bool isChecked) : ObservableObject
{
    public ModifierGroupView Group { get; } = group;
    /// <summary>
    /// For example, a group with MinSelect 0 and MaxSelect 2 shows its name followed by "(0–2)".
    /// </summary>
    public string Name => $"{Group.Name} ({Group.MinSelect}–{Group.MaxSelect})";
    public bool IsChecked { get => _checked; set => Set(ref _checked, value); }
    private bool _checked = isChecked;
}

/// <summary>خيار إضافي: تعديل كميات <b>خامة</b> (لا جديد) + فرق سعره.</summary>
public sealed class FsOptionRow : ObservableObject
{
    public Guid? Id { get; init; }
    public string Name { get => _name; set => Set(ref _name, value); }

    /// <summary>الفرق في السعر — م بالنص (قد يكون خصماً بإشارة سالبة).</summary>
    public string Price { get => _price; set { if (Set(ref _price, value)) OnPropertyChanged(nameof(PriceText)); } }
    public bool IsActive { get => _active; set => Set(ref _active, value); }

    /// <summary>عامل الكمية (×N) إن ضُبطت.</summary>
    public decimal Factor { get; private set; } = 1m;
    /// <summary>تعديلات الخامات.</summary>
    public IReadOnlyList<IngredientQty> Changes { get; private set; } = [];
    /// <summary>الأثر كنص: «الكمية ×2 · + 2 خبز»، وإن كان لا يؤثر على الوصفة فـ«بلا تأثير».</summary>
    public string EffectText { get => _effectText; private set => Set(ref _effectText, value); }

    /// <summary>
    /// Built from TryPrice: zero shows the no-difference label, a positive value gets a plus sign
    /// and currency, a negative value shows as a discount of its absolute value, and unparseable
    /// text shows the invalid-number label.
    /// </summary>
    public string PriceText =>
        TryPrice(out var v)
            ? v == 0 ? "بدون فرق" : v > 0 ? "+" + Display.Money(v) + " ر.س" : "خصم " + Display.Money(-v) + " ر.س"
            : "رقم غير صالح";

    public bool TryPrice(out decimal value)
    {
        // Empty or whitespace text counts as zero and succeeds.
        var t = (Price ?? "").Trim();
        if (t.Length == 0) { value = 0; return true; }
        // Both an ASCII hyphen and a Unicode minus are accepted; the sign is stripped before
        // parsing and reapplied after, so "−3.5" yields -3.5.
        var neg = t.StartsWith('-') || t.StartsWith('−');
        if (neg) t = t[1..].Trim();
        if (!Amount.TryParseAny(t, out value, 4)) return false;
        if (neg) value = -value;
        return true;
    }

    /// <summary>
    /// Stores the factor and changes, then rebuilds EffectText, using the name delegate to turn
    /// each ingredient id into a display name. For factor 2 and one change of +2, the text is the
    /// factor part "×2" joined by " · " to "+ 2" and the ingredient name.
    /// </summary>
    public void SetEffect(decimal factor, IReadOnlyList<IngredientQty> changes, Func<Guid, string> name)
    {
        Factor = factor;
        Changes = changes;
        var parts = new List<string>();
        // The factor part appears only when it differs from 1; the 0.## format prints 2 as "2" and
        // 1.5 as "1.5".
        if (factor != 1m) parts.Add($"الكمية ×{factor:0.##}");
        foreach (var c in changes)
            parts.Add($"{(c.Quantity > 0 ? "+ " : "− ")}{Math.Abs(c.Quantity):0.##} {name(c.IngredientId)}");
        // With no factor part and no changes, it falls back to the same no-effect text the field
        // starts with.
        EffectText = parts.Count == 0 ? "بلا تأثير على الوصفة" : string.Join(" · ", parts);
    }

    /// <summary>
    /// Price starts as "0", so a new option parses as no price difference.
    /// </summary>
    private string _name = "", _price = "0", _effectText = "بلا تأثير على الوصفة";
    private bool _active = true;
}

public sealed record FsIngredientChoice(Guid Id, string Name, string Unit);

/// <summary>مجموعة للقائمة العامة بملخصها.</summary>
public sealed class FsGroupListRow(GroupDetailView detail)
{
    public GroupDetailView Detail { get; } = detail;
    public Guid Id => Detail.Group.Id;
    public string Name => Detail.Group.Name;
    public string Summary => Detail.Summary;
}
