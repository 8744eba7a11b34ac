/*
 * Stores a tenant's cost center. Code passes only through Guard.Required, without Account's
 * digits-only or parent-prefix rules.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Accounting;

public sealed class CostCenter : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public bool IsActive { get; private set; } = true;

    private CostCenter() { }

    public CostCenter(Guid tenantId, string code, string nameAr, string? nameEn) : base(tenantId)
    {
        Code = Guard.Required(code, "رمز مركز التكلفة", 20);
        NameAr = Guard.Required(nameAr, "اسم مركز التكلفة", 150);
        NameEn = Guard.Optional(nameEn, "اسم مركز التكلفة بالإنجليزية", 150);
    }

    /// <summary>
    /// Applies no guard, unlike Account.Deactivate, so repeated calls leave the same state.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        Touch();
    }
}
