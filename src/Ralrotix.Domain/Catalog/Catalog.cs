/*
 * Defines two tenant-scoped lookup entities, units of measure and product categories. Each has a
 * code, an Arabic name and an optional English name, all checked through Guard.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Catalog;

/// <summary>وحدة قياس مضبوطة للمنشأة.</summary>
public sealed class Unit : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public bool IsActive { get; private set; } = true;

    private Unit() { }

    public Unit(Guid tenantId, string code, string nameAr, string? nameEn) : base(tenantId)
    {
        // The 10-character limit is checked on the trimmed input before uppercasing, and the
        // stored code is always uppercase, so "pce" is kept as "PCE".
        Code = Guard.Required(code, "رمز الوحدة", 10).ToUpperInvariant();
        NameAr = Guard.Required(nameAr, "اسم الوحدة", 50);
        NameEn = Guard.Optional(nameEn, "اسم الوحدة بالإنجليزية", 50);
    }

    /// <summary>حزمة أولية من الوحدات: رمز، عربي، إنجليزي.</summary>
    public static IReadOnlyList<(string Code, string Ar, string En)> Defaults { get; } =
    [
        ("PCE", "حبة", "Piece"), ("CT", "كرتون", "Carton"), ("KGM", "كيلوجرام", "Kilogram"),
        ("LTR", "لتر", "Litre"), ("MTR", "متر", "Metre"), ("BX", "علبة", "Box"),
        ("SET", "طقم", "Set"), ("E48", "خدمة", "Service unit"),
    ];
}

public sealed class ProductCategory : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public bool IsActive { get; private set; } = true;

    private ProductCategory() { }

    public ProductCategory(Guid tenantId, string code, string nameAr, string? nameEn) : base(tenantId)
    {
        // Unlike a Unit code, the category code keeps its casing. It is set only here, because
        // Rename changes the names alone.
        Code = Guard.Required(code, "رمز التصنيف", 20);
        NameAr = Guard.Required(nameAr, "اسم التصنيف", 100);
        NameEn = Guard.Optional(nameEn, "اسم التصنيف بالإنجليزية", 100);
    }

    public void Rename(string nameAr, string? nameEn)
    {
        NameAr = Guard.Required(nameAr, "اسم التصنيف", 100);
        NameEn = Guard.Optional(nameEn, "اسم التصنيف بالإنجليزية", 100);
        Touch();
    }
}
