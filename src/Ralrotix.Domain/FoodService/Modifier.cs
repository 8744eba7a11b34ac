using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>خيار داخل مجموعة تعديلات (بدون بصل، إضافي، حجم صغير/كبير مثلاً).</summary>
/// <remarks>
/// <para><b>السعر مقابل المقدار</b>: <c>PriceDelta</c> ما يدفعه العميل (إضافة مدفوعة مثل «جبنة إضافية (+1.00)»)؛
/// <c>FsOptionIngredient.QuantityDelta</c> ما يستهلكه الصنف من المخزن.</para>
/// <para><b>عامل الحجم</b> <c>SizeFactor</c>: مضاعف لجزء الوصفة من المكوّنات (صغير 0.5، كبير 1.5).
/// <c>PriceDelta</c> لا يتأثر بالعامل.</para>
/// </remarks>
public sealed class FsModifierOption : TenantEntity
{
    public Guid GroupId { get; private set; }
    public string Name { get; private set; } = null!;
    public decimal PriceDelta { get; private set; }
    /// <summary>مضاعف الحجم؛ 1 افتراضي.</summary>
    public decimal SizeFactor { get; private set; } = 1m;
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; } = true;

    private FsModifierOption() { }

    public FsModifierOption(Guid tenantId, Guid groupId, string name, decimal priceDelta, decimal sizeFactor, int sortOrder)
        : base(tenantId)
    {
        GroupId = groupId;
        // Construction goes through Update, so a new option gets the same checks and always starts
        // active.
        Update(name, priceDelta, sizeFactor, sortOrder, true);
    }

    public void Update(string name, decimal priceDelta, decimal sizeFactor, int sortOrder, bool active)
    {
        // PriceDelta may be negative; its absolute value must be below 100,000 with at most four
        // decimals, and it is stored unrounded.
        if (Math.Abs(priceDelta) >= 100_000m || !MoneyMath.HasAtMostScale(priceDelta, 4))
            throw new DomainException("fs.option_price", "فرق السعر غير صالح.");
        // The factor must lie in (0, 20] with at most four decimals, e.g. 0.5 for small or 1.5 for
        // large.
        if (sizeFactor <= 0m || sizeFactor > 20m || !MoneyMath.HasAtMostScale(sizeFactor, 4))
            throw new DomainException("fs.option_factor", "معامل الحجم أكبر من صفر وحتى 20.");
        // Every check throws before any field is assigned, so a failed Update leaves the option
        // unchanged.
        Name = Guard.Required(name, "اسم الخيار", 60);
        PriceDelta = priceDelta;
        SizeFactor = sizeFactor;
        SortOrder = sortOrder;
        IsActive = active;
        Touch();
    }
}

/// <summary>
/// أثر الخيار على المخزون: زيادة/نقصان كمية مكوّن من الوصفة عند اختياره (بدون بصل: −0.05؛ صوص زيادة: +0.03).
/// الحجم الصغير/الكبير يُمثَّلان بعامل بدل كميات ثابتة.
/// </summary>
public sealed class FsOptionIngredient : TenantEntity
{
    public Guid OptionId { get; private set; }
    public Guid IngredientId { get; private set; }
    public decimal QuantityDelta { get; private set; }

    private FsOptionIngredient() { }

    public FsOptionIngredient(Guid tenantId, Guid optionId, Guid ingredientId, decimal delta)
        : base(tenantId)
    {
        // The delta may be negative (an ingredient removed) or positive (an extra), but never
        // zero.
        if (delta == 0m || !MoneyMath.HasAtMostScale(delta, 4))
            throw new DomainException("fs.option_ingredient", "أثر الخيار على المكوّن كمية غير صفرية.");
        OptionId = optionId;
        IngredientId = ingredientId;
        QuantityDelta = delta;
    }
}

/// <summary>ربط صنف بمجموعة تعديلات بترتيب ظهور في شاشة البيع.</summary>
public sealed class FsItemModifierGroup : TenantEntity
{
    public Guid ProductId { get; private set; }
    public Guid GroupId { get; private set; }
    public int SortOrder { get; private set; }

    private FsItemModifierGroup() { }

    public FsItemModifierGroup(Guid tenantId, Guid productId, Guid groupId, int sortOrder) : base(tenantId)
    {
        ProductId = productId;
        GroupId = groupId;
        SortOrder = sortOrder;
    }
}
