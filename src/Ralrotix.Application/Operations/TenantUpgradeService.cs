using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Identity;

namespace Ralrotix.Application.Operations;

/// <summary>
/// ترقية هادئة لكل منشأة: تُكمل البيانات الافتراضية الناقصة فقط (الوحدات والفئات والأدوار).
/// الأدوار النظامية الموجودة تأخذ الصلاحيات المستحدثة بعد إصدار المنشأة فقط، ودور المالك
/// يحصل على كل الصلاحيات.
/// </summary>
public sealed class TenantUpgradeService(ITenantRepository tenants, IUserRepository users,
    ICatalogRepository catalog, IUnitOfWork uow)
{
    public async Task EnsureAsync(Guid tenantId, CancellationToken ct = default)
    {
        var tenant = await tenants.GetAsync(tenantId, ct);
        // Must match the level passed to MarkDefaultsApplied, so reruns on an upgraded tenant do
        // nothing.
        if (tenant is null || tenant.DefaultsVersion >= 10) return;

        // Units and categories are seeded only when the tenant has none, leaving any existing list
        // untouched.
        if ((await catalog.ListUnitsAsync(tenantId, ct)).Count == 0)
            foreach (var (code, ar, en) in Unit.Defaults)
                catalog.Add(new Unit(tenantId, code, ar, en));
        if ((await catalog.ListCategoriesAsync(tenantId, ct)).Count == 0)
            catalog.Add(new ProductCategory(tenantId, "GEN", "عام", "General"));

        // Computed from the tenant's old version; must run before MarkDefaultsApplied.
        var added = SystemRoles.AddedAfter(tenant.DefaultsVersion);
        foreach (var def in SystemRoles.Definitions)
        {
            var existing = await users.GetRoleByCodeAsync(tenantId, def.Code, ct);
            if (existing is null)
                users.Add(new Role(tenantId, def.Code, def.NameAr, def.NameEn, isSystem: true, def.Permissions));
            else if (existing.IsSystem)
            {
                // تُضاف للدور الموجود الصلاحيات المستحدثة بعد إصدار المنشأة فقط، وتبقى بقية صلاحياته كما هي.
                var current = existing.Permissions.Select(p => p.Permission).ToHashSet();
                // Owner is reset to the full set. Other roles only gain. Example: current {A,B},
                // definition {A,C,D}, added {D} gives {A,B,D}.
                var target = def.Code == "owner"
                    ? Permissions.All.ToHashSet()
                    : current.Union(def.Permissions.Intersect(added)).ToHashSet();
                // Skips the write when nothing changes.
                if (!target.SetEquals(current)) existing.SetPermissions(target);
            }
        }
        tenant.MarkDefaultsApplied(10);
        await uow.SaveChangesAsync(ct);
    }
}
