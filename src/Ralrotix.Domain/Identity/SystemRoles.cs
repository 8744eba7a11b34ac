/*
 * Defines the built-in role codes and the permission set each role receives. It also keeps a
 * versioned record of permissions added later, so tenants created under an older definitions
 * version can be brought up to date. DefinitionsVersion is the current version, and AddedAfter
 * takes a tenant's stored version and returns every permission added in any later one. Definitions
 * builds each role from the Permissions constants. Owner, Manager and Auditor are derived from
 * Permissions.All or Permissions.ReadOnly() instead of being listed.
 */
namespace Ralrotix.Domain.Identity;

/// <summary>أدوار النظام القياسية وصلاحياتها.</summary>
public static class SystemRoles
{
    /// <summary>
    /// Role codes are lower-case string identifiers; the Arabic and English display names are given
    /// separately in Definitions.
    /// </summary>
    public const string Owner = "owner";
    public const string Manager = "manager";
    public const string Accountant = "accountant";
    public const string Cashier = "cashier";
    public const string Storekeeper = "storekeeper";
    public const string Purchasing = "purchasing";
    public const string Auditor = "auditor";
    public const string ServiceAdvisor = "service_advisor";
    public const string Waiter = "waiter";
    public const string KitchenStaff = "kitchen";

    /// <summary>نسخة تعريف الأدوار المضمّنة. أي صلاحية مضمّنة جديدة = رفع هذا الرقم + إضافتها إلى
    /// <see cref="AddedAfter"/>.</summary>
    public const int DefinitionsVersion = 10;

    /// <summary>صلاحيات أضيفت بعد نسخة تعريف معيّنة — لتحديث الشركات الموجودة مسبقاً.</summary>
    public static IReadOnlyList<string> AddedAfter(int version) =>
        (version >= 2 ? [] : AddedInVersion2)
        .Concat(version >= 3 ? [] : AddedInVersion3)
        .Concat(version >= 4 ? [] : AddedInVersion4)
        .Concat(version >= 5 ? [] : AddedInVersion5)
        .Concat(version >= 6 ? [] : AddedInVersion6)
        .Concat(version >= 7 ? [] : AddedInVersion7)
        .Concat(version >= 8 ? [] : AddedInVersion8)
        .Concat(version >= 9 ? [] : AddedInVersion9)
        .Concat(version >= DefinitionsVersion ? [] : AddedInVersion10)
        .Distinct()
        .ToList();

    /// <summary>
    /// Each AddedInVersionN list holds permissions first granted in version N, and AddedAfter
    /// includes a list only when the stored version is below N. Version 8 yields pos.price_override
    /// plus the six fs.* entries. Version 10 yields nothing, and version 1 yields every list,
    /// deduplicated.
    /// </summary>
    public static IReadOnlyList<string> AddedInVersion2 { get; } =
    [
        "parties.view", "parties.manage", "treasury.view", "treasury.receipt", "treasury.payment",
        "sales.create", "sales.post", "purchases.post",
    ];

    public static IReadOnlyList<string> AddedInVersion3 { get; } = ["purchases.void"];

    public static IReadOnlyList<string> AddedInVersion4 { get; } = ["sales.return", "purchases.return"];

    public static IReadOnlyList<string> AddedInVersion5 { get; } = ["assets.view", "assets.manage", "assets.depreciate"];
    public static IReadOnlyList<string> AddedInVersion6 { get; } = ["payroll.view", "payroll.manage", "payroll.approve"];
    public static IReadOnlyList<string> AddedInVersion7 { get; } = ["einvoicing.view", "einvoicing.manage"];
    public static IReadOnlyList<string> AddedInVersion8 { get; } = ["workshop.view", "workshop.manage"];
    public static IReadOnlyList<string> AddedInVersion9 { get; } = ["pos.price_override"];
    /// <summary>
    /// AddedAfter selects this version-10 list by comparing against DefinitionsVersion rather than
    /// a literal 10.
    /// </summary>
    public static IReadOnlyList<string> AddedInVersion10 { get; } =
        ["fs.orders", "fs.kitchen", "fs.void", "fs.menu", "fs.production", "fs.preorders"];

    /// <summary>
    /// Each entry gives the role code, an Arabic and an English display name, and the role's
    /// permissions. Owner receives everything, and Manager everything except managing roles,
    /// managing settings and reopening periods. Auditor gets the read-only set plus report view and
    /// export, with duplicates removed. Waiter gets FsOrders and SalesView; kitchen staff get
    /// FsKitchen, FsProduction and InventoryView.
    /// </summary>
    public static IReadOnlyList<SystemRoleDefinition> Definitions { get; } =
    [
        new(Owner, "المالك", "Owner", Permissions.All),
        new(Manager, "المدير", "Manager",
            Permissions.All.Except([Permissions.RolesManage, Permissions.SettingsManage, Permissions.PeriodsReopen]).ToList()),
        new(Accountant, "المحاسب", "Accountant",
        [
            Permissions.AccountsView, Permissions.AccountsManage,
            Permissions.JournalView, Permissions.JournalCreate, Permissions.JournalPost, Permissions.JournalReverse,
            Permissions.PeriodsClose, Permissions.OpeningBalancesImport, Permissions.TaxManage,
            Permissions.ReportsView, Permissions.ReportsExport,
            Permissions.SalesView, Permissions.SalesReturn, Permissions.PurchasesView, Permissions.PurchasesCreate,
            Permissions.PurchasesPost, Permissions.PurchasesReturn, Permissions.InventoryView, Permissions.AuditView,
            Permissions.PartiesView, Permissions.PartiesManage,
            Permissions.TreasuryView, Permissions.TreasuryReceipt, Permissions.TreasuryPayment,
            Permissions.AssetsView, Permissions.AssetsManage, Permissions.AssetsDepreciate,
            Permissions.PayrollView, Permissions.PayrollManage, Permissions.PayrollApprove,
            Permissions.EInvoicingView
        ]),
        new(Cashier, "الكاشير", "Cashier",
        [
            Permissions.PosSell, Permissions.SalesView, Permissions.SalesCreate, Permissions.SalesPost,
            Permissions.InventoryView, Permissions.PartiesView, Permissions.TreasuryReceipt,
            Permissions.FsOrders, Permissions.FsPreOrders,
        ]),
        new(Waiter, "النادل", "Waiter",
        [
            Permissions.FsOrders, Permissions.SalesView,
        ]),
        new(KitchenStaff, "طاقم المطبخ", "Kitchen staff",
        [
            Permissions.FsKitchen, Permissions.FsProduction, Permissions.InventoryView,
        ]),
        new(Storekeeper, "أمين المستودع", "Storekeeper",
        [
            Permissions.InventoryView, Permissions.InventoryAdjust, Permissions.InventoryTransfer,
            Permissions.ProductsManage, Permissions.PurchasesView,
        ]),
        new(Purchasing, "المشتريات", "Purchasing",
        [
            Permissions.PurchasesView, Permissions.PurchasesCreate, Permissions.PurchasesPost,
            Permissions.PurchasesReturn, Permissions.InventoryView, Permissions.ProductsManage,
            Permissions.PartiesView, Permissions.PartiesManage,
        ]),
        new(ServiceAdvisor, "مستقبل الورشة", "Service advisor",
        [
            Permissions.WorkshopView, Permissions.WorkshopManage, Permissions.SalesView,
            Permissions.SalesCreate, Permissions.SalesPost, Permissions.InventoryView,
            Permissions.InventoryTransfer, Permissions.PartiesView, Permissions.PartiesManage,
            Permissions.TreasuryReceipt,
        ]),
        new(Auditor, "مدقق (قراءة فقط)", "Auditor (read-only)",
            Permissions.ReadOnly()
                .Concat([Permissions.ReportsView, Permissions.ReportsExport])
                .Distinct()
                .ToList()),
    ];
}
