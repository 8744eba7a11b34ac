/*
 * Stores a tenant's project. Its code gets only Guard.Required, without the digits-only or
 * parent-prefix rules that Account applies.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Accounting;

public sealed class Project : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public bool IsActive { get; private set; } = true;

    private Project() { }

    public Project(Guid tenantId, string code, string nameAr, string? nameEn) : base(tenantId)
    {
        Code = Guard.Required(code, "رمز المشروع", 20);
        NameAr = Guard.Required(nameAr, "اسم المشروع", 150);
        NameEn = Guard.Optional(nameEn, "اسم المشروع بالإنجليزية", 150);
    }

    /// <summary>
    /// Applies no system-record guard and simply clears IsActive before calling Touch.
    /// </summary>
    public void Deactivate()
    {
        IsActive = false;
        Touch();
    }
}
