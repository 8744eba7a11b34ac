/*
 * Describes an extra selling unit for a product: a conversion factor to the base unit, an optional
 * barcode and its own price. The constructor delegates to Update, so creation and edits share one
 * validation path. Because Update calls Touch, a new packaging starts at Version 2.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Catalog;

/// <summary>وحدة تعبئة للصنف: معامل تحويل أكبر من 1 يربط الوحدة بالوحدة الأساسية (مثل كرتون = 24 حبة).</summary>
public sealed class ProductPackaging : TenantEntity
{
    public Guid ProductId { get; private set; }
    public Guid UnitId { get; private set; }
    public decimal Factor { get; private set; }
    public string? Barcode { get; private set; }
    /// <summary>سعر هذه الوحدة.</summary>
    public decimal SalePrice { get; private set; }
    public bool IsActive { get; private set; } = true;

    private ProductPackaging() { }

    public ProductPackaging(Guid tenantId, Guid productId, Guid unitId, decimal factor, string? barcode,
        decimal salePrice) : base(tenantId)
    {
        ProductId = productId;
        Update(unitId, factor, barcode, salePrice);
    }

    public void Update(Guid unitId, decimal factor, string? barcode, decimal salePrice)
    {
        if (unitId == Guid.Empty) throw new DomainException("packaging.unit", "اختر وحدة التعبئة.");
        // A factor of 24 passes. A factor of 1 is refused as no larger than the base unit, and
        // 24.00005 is refused for having five decimal places.
        if (factor <= 1 || !MoneyMath.HasAtMostScale(factor, 4))
            throw new DomainException("packaging.factor", "معامل التحويل يجب أن يكون أكبر من 1 (مثل كرتون = 24 حبة).");
        if (salePrice < 0 || !MoneyMath.HasAtMostScale(salePrice, 4))
            throw new DomainException("packaging.price", "سعر الوحدة لا يكون سالباً ويقبل 4 منازل عشرية كحد أقصى.");
        // A blank barcode becomes null. Otherwise the trimmed value must follow the same rule as
        // product barcodes: at most 64 characters and no whitespace.
        var bc = string.IsNullOrWhiteSpace(barcode) ? null : barcode.Trim();
        if (bc is not null && (bc.Length > 64 || bc.Any(char.IsWhiteSpace)))
            throw new DomainException("product.barcode", "الباركود حتى 64 خانة وبلا مسافات.");
        UnitId = unitId;
        Factor = factor;
        Barcode = bc;
        SalePrice = salePrice;
        Touch();
    }

    public void SetActive(bool active) { IsActive = active; Touch(); }
}
