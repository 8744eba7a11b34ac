using Ralrotix.Domain.Identity;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Tenant-scoped access to users and roles. Every single method takes the
/// tenant id explicitly and filters by it — there is no ambient tenant.
/// </summary>
public interface IUserRepository
{
    /// <summary>
    /// Expects the normalized user name, so callers normalize first; passing the raw name may find
    /// no match.
    /// </summary>
    Task<User?> FindByUserNameAsync(Guid tenantId, string normalizedUserName, CancellationToken ct = default);

    Task<User?> GetAsync(Guid tenantId, Guid userId, CancellationToken ct = default);
    Task<IReadOnlyList<User>> ListAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>
    /// Ids belonging to another tenant are filtered out, so the result may be shorter than roleIds.
    /// </summary>
    Task<IReadOnlyList<Role>> GetRolesAsync(Guid tenantId, IReadOnlyCollection<Guid> roleIds, CancellationToken ct = default);
    Task<IReadOnlyList<Role>> ListRolesAsync(Guid tenantId, CancellationToken ct = default);
    Task<Role?> GetRoleByCodeAsync(Guid tenantId, string code, CancellationToken ct = default);

    void Add(User user);
    void Add(Role role);
}
