/*
 * Domain entities for a tenant's food-service setup: per-branch feature switches, preparation
 * stations, dining tables, a menu overlay on an existing product, recipe lines that tie a product
 * to ingredient quantities, and modifier groups with selection bounds. Several constructors call
 * the same method that later edits use (ApplyDefaults, Rename, Update), so creation and edits
 * share one set of checks. Each mutator ends with Touch(). Failed validation throws
 * DomainException with a stable code such as "fs.table_seats" and an Arabic message. Branch
 * settings decide which features are on and, through PayTimingFor, when dine-in orders are paid.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>إعدادات نشاط الخدمات/المطاعم لكل فرع.</summary>
public sealed class FsBranchSettings : TenantEntity
{
    private FsBranchSettings()
    {
    }

    public FsBranchSettings(Guid tenantId, Guid branchId, BusinessType type) : base(tenantId)
    {
        BranchId = branchId;
        // Construction applies the type's defaults, so BusinessType is validated here too, and
        // ReceiptHeader stays null until Update sets it.
        ApplyDefaults(type);
    }

    public Guid BranchId { get; private set; }
    public BusinessType BusinessType { get; private set; }
    public bool TablesEnabled { get; private set; }
    public bool KitchenEnabled { get; private set; }
    public bool PreOrdersEnabled { get; private set; }
    public bool DeliveryEnabled { get; private set; }
    public PayTiming DineInPayTiming { get; private set; }
    public string? ReceiptHeader { get; private set; }

    /// <summary>قيم افتراضية حسب النوع: مطعم (طاولات + محطات + توصيل)، مخبز (محطات + مسبقة)، مقهى.</summary>
    public void ApplyDefaults(BusinessType type)
    {
        if (!Enum.IsDefined(type)) throw new DomainException("fs.business_type", "نوع النشاط غير صالح.");
        BusinessType = type;
        // Restaurant turns on tables, kitchen and delivery, and dine-in pays on close. Bakery
        // turns on kitchen and pre-orders, and pays on order. Any other defined type leaves every
        // switch off and pays on order. Calling this again overwrites switches and timing set by
        // an earlier Update, but leaves ReceiptHeader as it is.
        TablesEnabled = type == BusinessType.Restaurant;
        KitchenEnabled = type == BusinessType.Restaurant || type == BusinessType.Bakery;
        PreOrdersEnabled = type == BusinessType.Bakery;
        DeliveryEnabled = type == BusinessType.Restaurant;
        DineInPayTiming = type == BusinessType.Restaurant ? PayTiming.OnClose : PayTiming.OnOrder;
        Touch();
    }

    /// <summary>
    /// Edits the switches without changing BusinessType. Only the pay-timing enum and the header
    /// length are checked, so any mix of switches is accepted.
    /// </summary>
    public void Update(bool tables, bool kitchen, bool preOrders, bool delivery, PayTiming dineInPay, string? receiptHeader)
    {
        if (!Enum.IsDefined(dineInPay)) throw new DomainException("fs.pay_timing", "توقيت الدفع غير صالح.");
        TablesEnabled = tables;
        KitchenEnabled = kitchen;
        PreOrdersEnabled = preOrders;
        DeliveryEnabled = delivery;
        DineInPayTiming = dineInPay;
        ReceiptHeader = Guard.Optional(receiptHeader, "ترويسة الإيصال", 200);
        Touch();
    }

    /// <summary>
    /// Dine-in uses the configured timing only when tables are enabled; every other case pays on
    /// order. With restaurant defaults, DineIn gives OnClose and any other service gives OnOrder.
    /// After an Update with tables false, DineIn also gives OnOrder.
    /// </summary>
    public PayTiming PayTimingFor(ServiceType service) =>
        service == ServiceType.DineIn && TablesEnabled ? DineInPayTiming : PayTiming.OnOrder;
}

/// <summary>
/// A preparation station identified by an upper-cased code fixed at creation; Rename can change the
/// name, sort order and active flag, but never Code.
/// </summary>
public sealed class FsStation : TenantEntity
{
    private FsStation()
    {
    }

    public FsStation(Guid tenantId, string code, string name, int sortOrder) : base(tenantId)
    {
        // Upper-casing after the length check means "grill" and "GRILL" store the same Code.
        Code = Guard.Required(code, "رمز المحطة", 20).ToUpperInvariant();
        Rename(name, sortOrder, true);
    }

    public string Code { get; private set; } = null!;
    public string Name { get; private set; } = null!;
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; } = true;

    public void Rename(string name, int sortOrder, bool active)
    {
        Name = Guard.Required(name, "اسم المحطة", 60);
        SortOrder = sortOrder;
        IsActive = active;
        Touch();
    }
}

/// <summary>
/// A dining table belonging to one branch; BranchId is set only by the constructor, and new tables
/// start active.
/// </summary>
public sealed class FsTable : TenantEntity
{
    private FsTable()
    {
    }

    public FsTable(Guid tenantId, Guid branchId, string name, string? area, int seats, int sortOrder) : base(tenantId)
    {
        BranchId = branchId;
        Update(name, area, seats, sortOrder, true);
    }

    public Guid BranchId { get; private set; }
    public string Name { get; private set; } = null!;
    public string? Area { get; private set; }
    public int Seats { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsActive { get; private set; } = true;

    public void Update(string name, string? area, int seats, int sortOrder, bool active)
    {
        // Seats may be 0 through 100 inclusive, and this range is checked before any field is
        // assigned.
        if (seats is < 0 or > 100) throw new DomainException("fs.table_seats", "عدد المقاعد من 0 إلى 100.");
        Name = Guard.Required(name, "اسم الطاولة", 30);
        Area = Guard.Optional(area, "المنطقة", 40);
        Seats = seats;
        SortOrder = sortOrder;
        IsActive = active;
        Touch();
    }
}

/// <summary>إعداد FS لصنف المخزون (overlay على Product — لا يطيل صف المنتج): المحطة وطريقة التجهيز والإتاحة في القائمة.</summary>
public sealed class FsMenuItem : TenantEntity
{
    private FsMenuItem()
    {
    }

    /// <summary>
    /// A new overlay has no station and the zero value of PrepMode, and is available and on the
    /// menu until Update changes them.
    /// </summary>
    public FsMenuItem(Guid tenantId, Guid productId) : base(tenantId)
    {
        ProductId = productId;
    }

    public Guid ProductId { get; private set; }
    public Guid? StationId { get; private set; }
    public PrepMode PrepMode { get; private set; }
    public bool IsAvailable { get; private set; } = true;
    public bool OnMenu { get; private set; } = true;
    public int SortOrder { get; private set; }

    /// <summary>
    /// StationId is stored as given, with no check here that the station exists or is active; null
    /// is allowed.
    /// </summary>
    public void Update(Guid? stationId, PrepMode mode, bool available, bool onMenu, int sortOrder)
    {
        if (!Enum.IsDefined(mode)) throw new DomainException("fs.prep_mode", "طريقة التجهيز غير صالحة.");
        StationId = stationId;
        PrepMode = mode;
        IsAvailable = available;
        OnMenu = onMenu;
        SortOrder = sortOrder;
        Touch();
    }

    /// <summary>
    /// Changes only availability, leaving menu placement, station and mode as they are.
    /// </summary>
    public void SetAvailable(bool available)
    {
        IsAvailable = available;
        Touch();
    }
}

/// <summary>وصفة صنف: مكوّن من المخزون وكميته للوحدة الواحدة من الصنف النهائي (ماء ليمون→ليمون+سكر).</summary>
public sealed class FsRecipeLine : TenantEntity
{
    private FsRecipeLine()
    {
    }

    public FsRecipeLine(Guid tenantId, Guid productId, Guid ingredientId, decimal quantity) : base(tenantId)
    {
        // Rejects a product listed as its own ingredient; cycles that pass through other recipes
        // are not checked here.
        if (productId == ingredientId) throw new DomainException("fs.recipe_self", "لا يكون الصنف مكوّناً في وصفته.");
        // Quantity must be positive with at most four decimal places: 0.0125 passes, while 0.00125
        // and 0 fail. The line has no mutators, so a change means replacing it.
        if (quantity <= 0 || !MoneyMath.HasAtMostScale(quantity, 4))
            throw new DomainException("fs.recipe_qty", "كمية المكوّن يجب أن تكون أكبر من صفر (حتى 4 منازل عشرية).");
        ProductId = productId;
        IngredientId = ingredientId;
        Quantity = quantity;
    }

    public Guid ProductId { get; private set; }
    public Guid IngredientId { get; private set; }
    public decimal Quantity { get; private set; }
}

/// <summary>مجموعة إضافات/خيارات (حجم، صلصة، بدون…) — اختيار حر داخل [MinSelect..MaxSelect].</summary>
public sealed class FsModifierGroup : TenantEntity
{
    private FsModifierGroup()
    {
    }

    public FsModifierGroup(Guid tenantId, string name, int min, int max, int sortOrder) : base(tenantId)
    {
        Update(name, min, max, sortOrder);
    }

    public string Name { get; private set; } = null!;
    public int MinSelect { get; private set; }
    public int MaxSelect { get; private set; }
    public int SortOrder { get; private set; }
    public bool IsArchived { get; private set; }

    /// <summary>أرشفة مجموعة كاملة بخياراتها.</summary>
    public void Archive()
    {
        // No method here clears IsArchived, so through this class archiving is one-way.
        IsArchived = true;
        Touch();
    }

    public void Update(string name, int min, int max, int sortOrder)
    {
        // Accepted ranges: MinSelect at least 0, MaxSelect 1 to 20, and MinSelect no greater than
        // MaxSelect. For example, (0,1) and (1,1) pass, while (2,1), (0,0) and (0,21) are
        // rejected.
        if (min < 0 || max < 1 || min > max || max > 20)
            throw new DomainException("fs.modifier_range", "الحد الأدنى للاختيار من 0، والأعلى من 1 إلى 20 ولا يقل عن الأدنى.");
        Name = Guard.Required(name, "اسم المجموعة", 60);
        MinSelect = min;
        MaxSelect = max;
        SortOrder = sortOrder;
        Touch();
    }
}
