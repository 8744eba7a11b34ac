/*
 * Declares the application layer's contracts: a flat ledger line record, sources for the current
 * time and the signed-in user, and repositories for accounts, catalog items, audit logs and
 * approval requests. Every query method takes a tenant id as its first argument. The Add and
 * Remove methods take only the entity and return nothing.
 */
using System.Linq.Expressions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Auditing;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Catalog;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// One posting line carried together with its entry's header fields (number, posting and document
/// dates, description), so a single record holds both. When omitted, PartyId is null and LineId is
/// Guid.Empty.
/// </summary>
public sealed record LedgerLine(
    Guid EntryId,
    string Number,
    DateOnly PostingDate,
    DateOnly DocumentDate,
    string Description,
    Guid AccountId,
    decimal DebitBase,
    decimal CreditBase,
    string LineDescription,
    Guid? CostCenterId,
    Guid? PartyId = null,
    Guid LineId = default);

/// <summary>
/// The current instant and date come through this interface. Today is a separate member from
/// UtcNow, so the date a caller sees is whatever the implementation defines, not necessarily the
/// date part of UtcNow.
/// </summary>
public interface IClock
{
    DateTimeOffset UtcNow { get; }
    DateOnly Today { get; }
}

/// <summary>
/// Permissions is a read-only set of strings, so a permission check is a membership test. TenantId
/// and UserId are plain Guids with no null state.
/// </summary>
public interface ICurrentUser
{
    bool IsAuthenticated { get; }
    Guid TenantId { get; }
    Guid UserId { get; }
    IReadOnlySet<string> Permissions { get; }
}

public interface IAccountRepository
{
    Task<IReadOnlyList<Account>> ListAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<Account>> GetManyAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<Account?> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<Account?> GetByCodeAsync(Guid tenantId, string code, CancellationToken ct = default);
    Task<bool> HasChildrenAsync(Guid tenantId, Guid accountId, CancellationToken ct = default);
    /// <summary>
    /// Keyed by AccountRole, so each role maps to at most one account id.
    /// </summary>
    Task<IReadOnlyDictionary<AccountRole, Guid>> GetMappingsAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>
    /// Returns a count rather than the matching rows. With distinct ids, a result equal to
    /// ids.Count means all of them exist; duplicate ids would break that comparison.
    /// </summary>
    Task<int> CountExistingCostCentersAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<int> CountExistingProjectsAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    void Add(Account account);
    void Add(AccountMapping mapping);
    void Add(CostCenter costCenter);
    void Add(Project project);
}

public interface ICatalogRepository
{
    Task<IReadOnlyList<Product>> ListProductsAsync(Guid tenantId, CancellationToken ct = default);
    Task<Product?> GetProductAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Product>> GetProductsAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct = default);
    Task<bool> ProductCodeExistsAsync(Guid tenantId, string code, Guid? exceptId, CancellationToken ct = default);
    /// <summary>
    /// Returns only the id, or null when nothing matches. Packaging barcodes have their own lookup,
    /// FindPackagingByBarcodeAsync, further down.
    /// </summary>
    Task<Guid?> FindProductIdByBarcodeAsync(Guid tenantId, string barcode, CancellationToken ct = default);
    Task<IReadOnlyList<Unit>> ListUnitsAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<ProductCategory>> ListCategoriesAsync(Guid tenantId, CancellationToken ct = default);
    void Add(Product product);

    // The product's main image.
    Task<ProductImage?> GetProductImageAsync(Guid tenantId, Guid productId, CancellationToken ct = default);
    Task<IReadOnlyList<Guid>> ListProductIdsWithImageAsync(Guid tenantId, CancellationToken ct = default);
    void Add(ProductImage image);
    void Remove(ProductImage image);
    void Add(Unit unit);
    void Add(ProductCategory category);

    // Packagings
    Task<IReadOnlyList<ProductPackaging>> ListPackagingsAsync(Guid tenantId, IReadOnlyCollection<Guid> productIds, CancellationToken ct = default);
    Task<ProductPackaging?> GetPackagingAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<ProductPackaging?> FindPackagingByBarcodeAsync(Guid tenantId, string barcode, CancellationToken ct = default);
    void Add(ProductPackaging packaging);
}

public interface IAuditLogRepository
{
    Task<AuditLog?> GetLastAsync(Guid tenantId, CancellationToken ct = default);
    Task<IReadOnlyList<AuditLog>> ListAsync(Guid tenantId, CancellationToken ct = default);
    void Add(AuditLog log);
}

/// <summary>Approval requests (dual control).</summary>
public interface IApprovalRepository
{
    Task<ApprovalRequest?> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>Solicitudes pendientes.</summary>
    Task<IReadOnlyList<ApprovalRequest>> ListPendingAsync(Guid tenantId, CancellationToken ct = default);
    /// <summary>The approved request for that operation/target/requester, or null.</summary>
    Task<ApprovalRequest?> FindApprovedAsync(
        Guid tenantId, string operation, string entityType, Guid entityId, Guid requestedBy, CancellationToken ct = default);
    /// <summary>
    /// Like the other Add methods here, it takes no tenant id and returns nothing.
    /// </summary>
    void Add(ApprovalRequest request);
}
