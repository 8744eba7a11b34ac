/*
 * Gives every entity a time-ordered version-7 Guid and a version counter that starts at 1 and
 * rises by one on each Touch. Tenant entities also require a non-empty tenant id.
 */
namespace Ralrotix.Domain.Common;

public abstract class Entity
{
    public Guid Id { get; protected set; } = Guid.CreateVersion7();
    public int Version { get; protected set; } = 1;
    protected void Touch() => Version++;
}

/// <summary>كيان مرتبط بمنشأة.</summary>
public abstract class TenantEntity : Entity
{
    public Guid TenantId { get; protected set; }

    protected TenantEntity() { }

    protected TenantEntity(Guid tenantId)
    {
        if (tenantId == Guid.Empty) throw new DomainException("tenant.required", "معرّف المنشأة مطلوب.");
        TenantId = tenantId;
    }
}
