/*
 * Represents a tenant's product and the barcodes it owns. The constructor fixes only the code,
 * type and creation time. Names, unit, tax code and prices stay unset until Update runs, which
 * checks sign, decimal scale and required ids. SetBarcodes reconciles the owned ProductBarcode
 * rows against a new list and keeps rows whose value survives. Each mutating method calls Touch,
 * so Version counts changes.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Catalog;

/// <summary>صنف المنشأة.</summary>
public sealed class Product : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public ProductType Type { get; private set; }
    public Guid? CategoryId { get; private set; }
    public Guid UnitId { get; private set; }
    public decimal SalePrice { get; private set; }
    public decimal? WholesalePrice { get; private set; }
    public bool PriceIncludesTax { get; private set; }
    public Guid TaxCodeId { get; private set; }
    public decimal? ReorderLevel { get; private set; }
    public bool IsActive { get; private set; } = true;
    public string? Description { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>
    /// Owned barcode rows. They are exposed read-only and change only through SetBarcodes.
    /// </summary>
    private readonly List<ProductBarcode> _barcodes = [];
    public IReadOnlyCollection<ProductBarcode> Barcodes => _barcodes;

    public bool IsStock => Type == ProductType.Stock;

    private Product() { }

    public Product(Guid tenantId, string code, ProductType type, DateTimeOffset now) : base(tenantId)
    {
        Code = Guard.Required(code, "رمز الصنف (SKU)", 40);
        // Enum.IsDefined rejects an integer cast to ProductType that has no named member.
        if (!Enum.IsDefined(type)) throw new DomainException("product.type", "نوع الصنف غير صالح.");
        Type = type;
        CreatedAt = now;
    }

    public void Update(string nameAr, string? nameEn, Guid? categoryId, Guid unitId,
        decimal salePrice, decimal? wholesalePrice, bool priceIncludesTax, Guid taxCodeId,
        decimal? reorderLevel, string? description)
    {
        // A null wholesale price compares as false here, so it passes, and a null reorder level
        // passes the check below the same way. The scale check that follows rejects 1.23456,
        // because rounding it to 4 places gives 1.2346.
        if (salePrice < 0 || wholesalePrice < 0) throw new DomainException("product.price", "الأسعار لا تكون سالبة.");
        // السعر يقبل 4 منازل عشرية كحد أقصى.
        if (!MoneyMath.HasAtMostScale(salePrice, 4) || (wholesalePrice.HasValue && !MoneyMath.HasAtMostScale(wholesalePrice.Value, 4)))
            throw new DomainException("product.price_scale", "السعر يقبل 4 منازل عشرية كحد أقصى.");
        if (reorderLevel < 0) throw new DomainException("product.reorder", "حد إعادة الطلب لا يكون سالباً.");
        // Guid.Empty stands for no selection, so both a unit and a tax code must be chosen.
        if (unitId == Guid.Empty || taxCodeId == Guid.Empty)
            throw new DomainException("product.required", "الوحدة ورمز الضريبة مطلوبان.");
        NameAr = Guard.Required(nameAr, "اسم الصنف", 200);
        NameEn = Guard.Optional(nameEn, "اسم الصنف بالإنجليزية", 200);
        CategoryId = categoryId;
        UnitId = unitId;
        SalePrice = salePrice;
        WholesalePrice = wholesalePrice;
        PriceIncludesTax = priceIncludesTax;
        TaxCodeId = taxCodeId;
        // Only stock products keep a reorder level. Every other type stores null, whatever was
        // passed.
        ReorderLevel = IsStock ? reorderLevel : null;
        Description = Guard.Optional(description, "الوصف", 1000);
        Touch();
    }

    /// <summary>يستبدل قائمة الباركودات بعد إزالة التكرار والتحقق من الطول والمسافات.</summary>
    public void SetBarcodes(IEnumerable<string> barcodes)
    {
        // Trims each value and drops empty strings and ordinal duplicates. For example, [" B ",
        // "C", "C", ""] becomes {B, C}.
        var set = barcodes.Select(b => b.Trim()).Where(b => b.Length > 0).Distinct(StringComparer.Ordinal).ToList();
        if (set.Any(b => b.Length > 64 || b.Any(char.IsWhiteSpace)))
            throw new DomainException("product.barcode", "الباركود حتى 64 خانة وبلا مسافات.");
        // Rows whose value is not in the new set are removed, and only missing values are added.
        // With existing {A, B} and the set {B, C}, A is dropped, B keeps its row and C is added.
        _barcodes.RemoveAll(b => !set.Contains(b.Barcode, StringComparer.Ordinal));
        foreach (var b in set.Where(b => _barcodes.All(x => x.Barcode != b)))
            _barcodes.Add(new ProductBarcode(TenantId, Id, b));
        Touch();
    }

    public void SetActive(bool active) { IsActive = active; Touch(); }
}

public sealed class ProductBarcode
{
    public Guid TenantId { get; private set; }
    public Guid ProductId { get; private set; }
    public string Barcode { get; private set; } = null!;

    private ProductBarcode() { }

    public ProductBarcode(Guid tenantId, Guid productId, string barcode)
    {
        TenantId = tenantId;
        ProductId = productId;
        Barcode = barcode;
    }
}
