/*
 * Records one production batch of one product into one warehouse: quantity, production date,
 * optional expiry and a cost. The constructor does not take a cost, so Cost stays zero until
 * SetCost is called.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// دفعة إنتاج لصنف مُنتَج محلياً: كمية في مخزن بتاريخ إنتاج وتاريخ انتهاء صلاحية اختياري وتكلفة.
/// </summary>
public sealed class FsProductionBatch : TenantEntity
{
    public string Number { get; private set; } = null!;
    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public DateOnly Date { get; private set; }
    public decimal Quantity { get; private set; }
    /// <summary>تكلفة الدفعة.</summary>
    public decimal Cost { get; private set; }
    /// <summary>تاريخ انتهاء الصلاحية.</summary>
    public DateOnly? ExpiryDate { get; private set; }
    public string? Notes { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private FsProductionBatch() { }

    public FsProductionBatch(Guid tenantId, string number, Guid productId, Guid warehouseId, DateOnly date,
        decimal quantity, DateOnly? expiry, string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId)
    {
        // The quantity must be positive and must pass MoneyMath.HasAtMostScale with 4. It is
        // stored exactly as given, without rounding.
        if (quantity <= 0 || !MoneyMath.HasAtMostScale(quantity, 4))
            throw new DomainException("fs.production_qty", "كمية الإنتاج أكبر من صفر.");
        // Expiry is optional. When it is given, it may equal the production date but not come
        // before it. For example, a batch made on the 10th with expiry on the 9th throws
        // fs.production_expiry.
        if (expiry is { } exp && exp < date)
            throw new DomainException("fs.production_expiry", "تاريخ الصلاحية قبل تاريخ الإنتاج.");
        Number = Guard.Required(number, "رقم الدفعة", 30);
        ProductId = productId;
        WarehouseId = warehouseId;
        Date = date;
        Quantity = quantity;
        ExpiryDate = expiry;
        Notes = Guard.Optional(notes, "ملاحظات", 300);
        IdempotencyKey = Guard.Required(key, "مفتاح العملية", 100);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    public void SetCost(decimal cost)
    {
        // Replaces any earlier cost and can be called any number of times. The value is rounded
        // with MoneyMath.Round before it is stored.
        Cost = MoneyMath.Round(cost);
        Touch();
    }
}
