/*
 * Defines a warehouse that belongs to one branch through BranchId. It has a required code, a
 * required Arabic name and an optional English name. After creation only the names and the active
 * flag change, each followed by Touch. The code and the branch stay fixed.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Tenancy;

public sealed class Warehouse : TenantEntity
{
    public Guid BranchId { get; private set; }
    public string Code { get; private set; } = default!;
    public string NameAr { get; private set; } = default!;
    public string? NameEn { get; private set; }
    public bool IsActive { get; private set; } = true;

    private Warehouse() { }

    public Warehouse(Guid tenantId, Guid branchId, string code, string nameAr, string? nameEn)
        : base(tenantId)
    {
        // The branch id is stored as given. It is not checked here against the tenant or the
        // branch's active state.
        BranchId = branchId;
        Code = Guard.Required(code, "رمز المستودع", 20);
        NameAr = Guard.Required(nameAr, "اسم المستودع", 150);
        NameEn = Guard.Optional(nameEn, "اسم المستودع بالإنجليزية", 150);
    }

    public void Rename(string nameAr, string? nameEn)
    {
        NameAr = Guard.Required(nameAr, "اسم المستودع", 150);
        NameEn = Guard.Optional(nameEn, "اسم المستودع بالإنجليزية", 150);
        Touch();
    }

    public void SetActive(bool active)
    {
        // Unlike Branch.Deactivate, there is no guard here, and a warehouse can be switched back
        // on.
        IsActive = active;
        Touch();
    }
}
