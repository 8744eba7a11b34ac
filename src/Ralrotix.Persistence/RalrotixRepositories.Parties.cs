/*
 * Tenant-scoped reads and staging for customers and suppliers, both following one pattern. Lists
 * are read without tracking, single getters return tracked entities for editing, and code checks
 * accept an id to skip so an entity being edited is not reported as clashing with its own code.
 * Add only stages the entity until the context is saved.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Parties;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
{
    public async Task<IReadOnlyList<Customer>> ListCustomersAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.Customers.AsNoTracking().Where(c => c.TenantId == tenantId).ToListAsync(ct);
    public Task<Customer?> GetCustomerAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.Customers.FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == id, ct);
    /// <summary>
    /// A null exceptId checks all customers; passing an id ignores that customer, e.g. when
    /// re-saving it unchanged.
    /// </summary>
    public Task<bool> CustomerCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default)
        => _db.Customers.AnyAsync(c => c.TenantId == tenantId && c.Code == code && c.Id != exceptId, ct);

    public async Task<IReadOnlyList<Supplier>> ListSuppliersAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.Suppliers.AsNoTracking().Where(c => c.TenantId == tenantId).ToListAsync(ct);
    public Task<Supplier?> GetSupplierAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.Suppliers.FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == id, ct);
    public Task<bool> SupplierCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default)
        => _db.Suppliers.AnyAsync(c => c.TenantId == tenantId && c.Code == code && c.Id != exceptId, ct);

    public void Add(Customer customer) => _db.Customers.Add(customer);
    public void Add(Supplier supplier) => _db.Suppliers.Add(supplier);
}
