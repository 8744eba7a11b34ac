/*
 * Per-product grocery settings that switch expiry tracking on or off and set how many days before
 * expiry an alert is due. A new record does not track expiry and uses the 30-day default.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Grocery;

/// <summary>قسم البقالة/السوبرماركت — مجموعة قواعد فوق سلوك المخزون/POS الأساسي: تتبع الصلاحية بدفعات.</summary>
public sealed class GroceryProductSettings : TenantEntity
{
    private GroceryProductSettings()
    {
    }

    public const int DefaultAlertDays = 30;

    public GroceryProductSettings(Guid tenantId, Guid productId) : base(tenantId)
    {
        ProductId = productId;
    }

    public Guid ProductId { get; private set; }
    public bool TracksExpiry { get; private set; }
    public int ExpiryAlertDays { get; private set; } = DefaultAlertDays;

    public void Update(bool tracksExpiry, int expiryAlertDays)
    {
        // Alert days may be 0 through 3650 inclusive; an out-of-range value throws before either
        // field changes.
        if (expiryAlertDays is < 0 or > 3650)
            throw new DomainException("grocery.alert_days", "مهلة التنبيه قبل الانتهاء من 0 إلى 3650 يوماً.");
        TracksExpiry = tracksExpiry;
        ExpiryAlertDays = expiryAlertDays;
        Touch();
    }
}
