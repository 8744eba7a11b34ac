using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Access to the tenancy structure: the tenant roster and its branches and
/// warehouses.
/// </summary>
/// <remarks>
/// Lookups by tenant code span tenants, because the tenant roster is itself
/// the tenancy structure, not tenant-owned data.
/// </remarks>
public interface ITenantRepository
{
    /// <summary>
    /// Takes no tenant id: the check spans the whole roster, so a code already used by any tenant
    /// counts.
    /// </summary>
    Task<bool> CodeExistsAsync(string code, CancellationToken ct = default);
    Task<Tenant?> GetByCodeAsync(string code, CancellationToken ct = default);
    Task<Tenant?> GetAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>
    /// Branches and warehouses, unlike tenants, are always read under a tenant id.
    /// </summary>
    Task<IReadOnlyList<Branch>> ListBranchesAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<Warehouse>> ListWarehousesAsync(Guid tenantId, CancellationToken ct = default);

    void Add(Tenant tenant);
    void Add(Branch branch);
    void Add(Warehouse warehouse);

    /// <summary>
    /// Fetches a warehouse by id within the caller's tenant.
    /// </summary>
    Task<Warehouse?> GetWarehouseAsync(Guid tenantId, Guid id, CancellationToken ct = default);
}
