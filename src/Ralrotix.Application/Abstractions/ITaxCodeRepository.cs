using Ralrotix.Domain.Tax;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Tenant-scoped access to the tenant's own catalogue of tax codes.
/// Every read is filtered by the caller's tenant — there is no ambient one.
/// </summary>
public interface ITaxCodeRepository
{
    /// <summary>
    /// The list comes back whole for the tenant, with no lookup by id or code here.
    /// </summary>
    Task<IReadOnlyList<TaxCode>> ListAsync(Guid tenantId, CancellationToken ct = default);

    void Add(TaxCode taxCode);
}
