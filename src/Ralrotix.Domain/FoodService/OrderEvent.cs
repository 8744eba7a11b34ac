/*
 * Appends one audit entry to an order's history: an action label, optional details, the acting
 * user and the time. All values are fixed at construction, and the class has no methods that
 * change them.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>سجل أحداث الطلب: إنشاء، إرسال، تعديل/إلغاء سطر، نقل، تحضير، خصم، إغلاق، إلغاء.</summary>
public sealed class FsOrderEvent : TenantEntity
{
    public Guid OrderId { get; private set; }
    public string Action { get; private set; } = null!;
    public string? Details { get; private set; }
    public Guid UserId { get; private set; }
    public DateTimeOffset At { get; private set; }

    private FsOrderEvent() { }

    public FsOrderEvent(Guid tenantId, Guid orderId, string action, string? details, Guid userId, DateTimeOffset at)
        : base(tenantId)
    {
        OrderId = orderId;
        Action = Guard.Required(action, "الإجراء", 40);
        // Details longer than 1000 characters are cut to the first 1000 rather than rejected. Null
        // is kept as null.
        Details = details is { Length: > 1000 } ? details[..1000] : details;
        UserId = userId;
        At = at;
    }
}
