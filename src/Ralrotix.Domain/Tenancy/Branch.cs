/*
 * Defines a tenant's branch with a required code, a required Arabic name, an optional English name
 * and a main flag. The only change after creation is deactivation, and the main branch refuses it.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Tenancy;

public sealed class Branch : TenantEntity
{
    public string Code { get; private set; } = default!;
    public string NameAr { get; private set; } = default!;
    public string? NameEn { get; private set; }
    public bool IsMain { get; private set; }
    public bool IsActive { get; private set; } = true;

    private Branch() { }

    public Branch(Guid tenantId, string code, string nameAr, string? nameEn, bool isMain)
        : base(tenantId)
    {
        Code = Guard.Required(code, "رمز الفرع", 20);
        NameAr = Guard.Required(nameAr, "اسم الفرع", 150);
        NameEn = Guard.Optional(nameEn, "اسم الفرع بالإنجليزية", 150);
        IsMain = isMain;
    }

    public void Deactivate()
    {
        // IsMain is set only in the constructor, so a branch created as main can never be
        // deactivated through this method.
        if (IsMain) throw new DomainException("branch.main", "لا يمكن إيقاف الفرع الرئيسي.");
        IsActive = false;
        Touch();
    }
}
