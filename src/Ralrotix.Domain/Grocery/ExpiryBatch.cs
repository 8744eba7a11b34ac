/*
 * Records one received lot of a product in a warehouse, with its expiry date and quantity.
 * ExpiryAllocation orders these lots by ExpiryDate and then CreatedAt to spread on-hand stock
 * across them. Every property is set once in the constructor, and nothing here changes it
 * afterwards.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Grocery;

/// <summary>دفعة (Lot) بتاريخ انتهاء محدد لصنف/مستودع — SourceType/SourceId يربطانها بمرجع واحد.</summary>
public sealed class ExpiryBatch : TenantEntity
{
    private ExpiryBatch()
    {
    }

    public ExpiryBatch(Guid tenantId, Guid productId, Guid warehouseId, string? batchNo, DateOnly expiryDate,
        decimal quantity, string sourceType, Guid? sourceId, string? reference, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // Quantity must be positive with at most four decimal places, the same scale rule used for
        // recipe quantities. BatchNo and Reference are optional; SourceType is required, up to 40
        // characters.
        if (quantity <= 0 || !MoneyMath.HasAtMostScale(quantity, 4))
            throw new DomainException("batch.qty", "كمية الدفعة يجب أن تكون أكبر من صفر.");
        ProductId = productId;
        WarehouseId = warehouseId;
        BatchNo = Guard.Optional(batchNo, "رقم الدفعة", 50);
        ExpiryDate = expiryDate;
        Quantity = quantity;
        SourceType = Guard.Required(sourceType, "مصدر الدفعة", 40);
        SourceId = sourceId;
        Reference = Guard.Optional(reference, "المرجع", 100);
        CreatedBy = createdBy;
        // CreatedAt comes from the caller's clock; when allocating, it orders lots that share an
        // ExpiryDate.
        CreatedAt = now;
    }

    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public string? BatchNo { get; private set; }
    public DateOnly ExpiryDate { get; private set; }
    public decimal Quantity { get; private set; }
    public string SourceType { get; private set; } = null!;
    public Guid? SourceId { get; private set; }
    public string? Reference { get; private set; }
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
}
