/*
 * Links an AccountRole to one account within a tenant.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Accounting;

public sealed class AccountMapping : TenantEntity
{
    public AccountRole Role { get; private set; }
    public Guid AccountId { get; private set; }

    private AccountMapping() { }

    public AccountMapping(Guid tenantId, AccountRole role, Guid accountId) : base(tenantId)
    {
        Role = role;
        AccountId = accountId;
    }

    /// <summary>
    /// Only AccountId can change, because Role is set once in the constructor.
    /// </summary>
    public void Remap(Guid accountId)
    {
        AccountId = accountId;
        Touch();
    }
}
