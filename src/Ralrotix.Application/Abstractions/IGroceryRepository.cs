/*
 * Declares data access for the grocery add-on: product settings keyed by product, expiry batches,
 * held carts, and queries over stock movements. Every read is tenant-scoped. Held carts are the
 * only entity here with Remove, and stock movements have no Add in this interface.
 */
using Ralrotix.Domain.Grocery;
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.Abstractions;

/// <summary>Grocery-add-on repository: product config, expiry batches, held
/// carts.</summary>
public interface IGroceryRepository
{
    Task<IReadOnlyList<GroceryProductSettings>> ListProductSettingsAsync(Guid tenantId, CancellationToken ct = default);

    Task<GroceryProductSettings> GetProductSettingsAsync(Guid tenantId, Guid productId, CancellationToken ct = default);

    void Add(GroceryProductSettings settings);

    Task<IReadOnlyList<ExpiryBatch>> ListBatchesAsync(Guid tenantId, Guid? productId, CancellationToken ct = default);

    /// <summary>
    /// Finds batches by a sourceType string plus sourceId, the same pair ListMovementsBySourceAsync
    /// uses. Batches and movements from one source can therefore be matched.
    /// </summary>
    Task<IReadOnlyList<ExpiryBatch>> ListBatchesBySourceAsync(Guid tenantId, string sourceType, Guid sourceId, CancellationToken ct = default);

    void Add(ExpiryBatch batch);

    /// <summary>
    /// Held carts are listed per user, not for the whole tenant.
    /// </summary>
    Task<IReadOnlyList<HeldCart>> ListHeldCartsAsync(Guid tenantId, Guid userId, CancellationToken ct = default);

    Task<HeldCart> GetHeldCartAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    void Add(HeldCart cart);

    void Remove(HeldCart cart);

    Task<IReadOnlyList<StockMovement>> ListMovementsByTypeAsync(Guid tenantId, StockMovementType type, DateOnly from, DateOnly to, CancellationToken ct = default);

    Task<IReadOnlyList<StockMovement>> ListMovementsBySourceAsync(Guid tenantId, string sourceType, Guid sourceId, CancellationToken ct = default);
}
