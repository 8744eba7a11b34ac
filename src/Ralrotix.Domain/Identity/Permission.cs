using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Identity;

/// <summary>
/// The catalogue of permission strings. A stable dotted name per capability; the module slices
/// that follow add their own rows here rather than minting strings inline, so neither the seed nor any
/// authorization check can drift from what a role is allowed to be granted. Roles store these names, so they
/// are part of the API contract and may not be renamed casually.
/// </summary>
public static class Permissions
{
    // Foundation.
    public const string SettingsManage          = "settings.manage";
    /// <summary>
    /// These values are stored on role rows, so changing a string orphans existing grants. Each new
    /// constant must also be added to All, or IsKnown rejects it.
    /// </summary>
    public const string UsersView               = "users.view";
    public const string UsersManage             = "users.manage"; // add a user, reset a password, switch one on or off
    public const string RolesManage             = "roles.manage";
    public const string AuditView               = "audit.view";
    public const string ApprovalsDecide         = "approvals.decide";

    // Accounting.
    public const string AccountsView            = "accounts.view";
    public const string AccountsManage          = "accounts.manage";
    public const string JournalView             = "journal.view";
    public const string JournalCreate           = "journal.create";
    public const string JournalPost             = "journal.post";
    public const string JournalReverse          = "journal.reverse";
    public const string PeriodsClose            = "periods.close";
    public const string PeriodsReopen           = "periods.reopen";
    public const string OpeningBalancesImport  = "opening_balances.import";
    public const string TaxManage               = "tax.manage";
    public const string ReportsView             = "reports.view";
    public const string ReportsExport           = "reports.export";

    // Sales.
    public const string SalesView              = "sales.view";
    public const string SalesCreate            = "sales.create";
    public const string SalesPost              = "sales.post";
    public const string SalesVoid              = "sales.void";     // cancelling an invoice — needs dual control
    public const string SalesReturn            = "sales.return";   // credit note
    public const string SalesDiscount          = "sales.discount";
    public const string SalesDiscountOverride  = "sales.discount_override";

    // Purchases.
    public const string PurchasesView          = "purchases.view";
    public const string PurchasesCreate        = "purchases.create";
    public const string PurchasesPost          = "purchases.post";
    public const string PurchasesVoid          = "purchases.void";
    public const string PurchasesReturn        = "purchases.return"; // debit note

    // Inventory.
    public const string InventoryView          = "inventory.view";
    public const string InventoryAdjust        = "inventory.adjust";
    public const string InventoryTransfer      = "inventory.transfer";
    public const string ProductsManage         = "products.manage";

    // Customers and suppliers (the party master).
    public const string PartiesView            = "parties.view";
    public const string PartiesManage          = "parties.manage";

    // Treasury.
    public const string TreasuryView           = "treasury.view";
    public const string TreasuryReceipt        = "treasury.receipt"; // money in
    public const string TreasuryPayment        = "treasury.payment"; // money out

    // Retail point of sale.
    public const string PosSell          = "pos.sell";
    public const string PosDiscount      = "pos.discount";
    public const string PosRefund        = "pos.refund";
    public const string PosShiftClose    = "pos.shift_close";
    public const string PosPriceOverride = "pos.price_override";

    // Fixed assets. View alone gives the list and the schedule; running depreciation
    // writes to the ledger, so it is a separate right; managing covers the structural changes.
    public const string AssetsView        = "assets.view";
    public const string AssetsManage      = "assets.manage";
    public const string AssetsDepreciate  = "assets.depreciate";

    // Payroll and HR.
    public const string PayrollView       = "payroll.view";
    public const string PayrollManage     = "payroll.manage";  // refresh, compute, adjust
    public const string PayrollApprove    = "payroll.approve"; // approve and pay

    // E-invoicing.
    public const string EInvoicingView    = "einvoicing.view";
    public const string EInvoicingManage  = "einvoicing.manage"; // submit, retry, review, cancel

    // The workshop junction: tickets and workshop settings.
    public const string WorkshopView      = "workshop.view";
    public const string WorkshopManage    = "workshop.manage";

    // F&B operations (the restaurant suite; off unless the restaurant section is on).
    public const string FsOrders         = "fs.orders";          // take and touch seated orders
    public const string FsKitchen        = "fs.kitchen";         // fire, kitchen display
    public const string FsVoid           = "fs.void";            // void a fired line
    public const string FsMenu           = "fs.menu";            // manage the menu and modifiers
    public const string FsProduction     = "fs.production";      // the finished-goods workshop
    public const string FsPreOrders      = "fs.preorders";       // schedule and fulfil bookings

    /// <summary>Every permission the system knows about, in display order. A role may only reference these.</summary>
    public static readonly IReadOnlyList<string> All =
    [
        SettingsManage, UsersView, UsersManage, RolesManage, AuditView, ApprovalsDecide,
        AccountsView, AccountsManage, JournalView, JournalCreate, JournalPost, JournalReverse,
        PeriodsClose, PeriodsReopen, OpeningBalancesImport, TaxManage, ReportsView, ReportsExport,
        SalesView, SalesCreate, SalesPost, SalesVoid, SalesReturn, SalesDiscount, SalesDiscountOverride,
        PurchasesView, PurchasesCreate, PurchasesPost, PurchasesVoid, PurchasesReturn,
        InventoryView, InventoryAdjust, InventoryTransfer, ProductsManage, PartiesView, PartiesManage,
        TreasuryView, TreasuryReceipt, TreasuryPayment,
        PosSell, PosDiscount, PosRefund, PosShiftClose, PosPriceOverride,
        AssetsView, AssetsManage, AssetsDepreciate,
        PayrollView, PayrollManage, PayrollApprove,
        EInvoicingView, EInvoicingManage,
        WorkshopView, WorkshopManage,
        FsOrders, FsKitchen, FsVoid, FsMenu, FsProduction, FsPreOrders,
    ];

    /// <summary>
    /// List.Contains uses default string equality, which is ordinal and case-sensitive, so
    /// "Sales.View" is unknown.
    /// </summary>
    public static bool IsKnown(string permission) => All.Contains(permission);

    /// <summary>The read-only slice of the permission set — handed to an auditor.</summary>
    /// <remarks>
    /// Every module names its read right with a <c>.view</c> suffix by convention, so this is a suffix test rather
    /// than a hand-kept list. That means a module slice that adds a view permission is read-only by default, which
    /// is the conservative direction to err in: an auditor can always be given more, but a write right that slips
    /// through would be a way to alter the books they are reading.
    /// </remarks>
    public static IEnumerable<string> ReadOnly() => All.Where(p => p.EndsWith(".view", StringComparison.Ordinal));
}

/// <summary>
/// A named bundle of permissions, per tenant. System roles are created with every tenant,
/// so the common cases need no configuration anywhere.
/// </summary>
public sealed class Role : TenantEntity
{
    /// <summary>Stable machine name: <c>owner</c>, <c>admin</c>, <c>accountant</c>, <c>clerk</c>, or a custom one.</summary>
    public string Code { get; private set; } = default!;
    public string NameAr { get; private set; } = default!;
    public string? NameEn { get; private set; }
    /// <summary>True for the built-in roles a tenant is created with.</summary>
    public bool IsSystem { get; private set; }

    /// <summary>
    /// This exposes the live backing list through a read-only type. Changes go through
    /// SetPermissions only.
    /// </summary>
    public IReadOnlyCollection<RolePermission> Permissions => _permissions;

    private readonly List<RolePermission> _permissions = [];

    private Role() { }

    public Role(Guid tenantId, string code, string nameAr, string? nameEn, bool isSystem,
        IEnumerable<string> permissions) : base(tenantId)
    {
        // Codes are lowercased, so "OWNER" is stored as "owner" and still falls under the owner
        // lock in SetPermissions.
        Code = Guard.Required(code, "رمز الدور", 50).ToLowerInvariant();
        NameAr = Guard.Required(nameAr, "اسم الدور", 100);
        NameEn = Guard.Optional(nameEn, "اسم الدور بالإنجليزية", 100);
        IsSystem = isSystem;
        // This runs in the constructor, so an owner role has to be created with the complete
        // permission list.
        SetPermissions(permissions);
    }

    /// <summary>
    /// Exact ordinal match against the granted names.
    /// </summary>
    public bool Has(string permission) => _permissions.Any(p => p.Permission == permission);

    /// <summary>Replaces the permission set, rejecting any string <see cref="Ralrotix.Domain.Identity.Permissions"/> does not list.</summary>
    public void SetPermissions(IEnumerable<string> permissions)
    {
        // Duplicates are collapsed first. Because unknown names are then rejected, an owner set
        // whose count equals All.Count contains exactly every permission.
        var set = permissions.Distinct(StringComparer.Ordinal).ToList();
        // Only the first unknown name is reported.
        var unknown = set.FirstOrDefault(p => !Ralrotix.Domain.Identity.Permissions.IsKnown(p));
        if (unknown is not null)
            throw new DomainException("role.permission_unknown", $"صلاحية غير معروفة: {unknown}");

        // The owner role is the lifeline — it must always keep every permission, or the account can lock
        // itself out. This is enforced here rather than in one caller.
        if (Code == "owner" && set.Count != Ralrotix.Domain.Identity.Permissions.All.Count)
            throw new DomainException("role.owner_locked", "لا يمكن تقليص صلاحيات دور المالك.");

        // The set is updated in place: rows for names that are kept remain the same objects,
        // dropped names are removed, and only new names get rows.
        _permissions.RemoveAll(p => !set.Contains(p.Permission));
        foreach (var p in set.Where(p => _permissions.All(x => x.Permission != p)))
            _permissions.Add(new RolePermission(Id, p));
        // The entity is touched even when the set did not change.
        Touch();
    }
}

/// <summary>
/// A plain grant row with no validation of its own. Valid names come only through
/// Role.SetPermissions.
/// </summary>
public sealed class RolePermission
{
    public Guid RoleId { get; private set; }
    public string Permission { get; private set; } = default!;

    private RolePermission() { }
    public RolePermission(Guid roleId, string permission)
    {
        // The role id is taken as given and not checked against any role.
        RoleId = roleId;
        Permission = permission;
    }
}

/// <summary>A built-in role's definition, used when seeding a new tenant.</summary>
public sealed record SystemRoleDefinition(string Code, string NameAr, string NameEn, IReadOnlyList<string> Permissions);
