using Ralrotix.Domain.Parties;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Tenant-scoped access to the customer and supplier masters. Customers and
/// suppliers are kept as two distinct sets.
/// </summary>
public interface IPartyRepository
{
    Task<IReadOnlyList<Customer>> ListCustomersAsync(Guid tenantId, CancellationToken ct = default);
    Task<Customer?> GetCustomerAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// exceptId names one record to leave out of the check, so an edit can keep its own code; pass
    /// null when creating.
    /// </summary>
    Task<bool> CustomerCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default);

    Task<IReadOnlyList<Supplier>> ListSuppliersAsync(Guid tenantId, CancellationToken ct = default);
    Task<Supplier?> GetSupplierAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<bool> SupplierCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default);

    void Add(Customer customer);
    void Add(Supplier supplier);
}
