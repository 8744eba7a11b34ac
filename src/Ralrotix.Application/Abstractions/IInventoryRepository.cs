/*
 * Declares data access for stock: balances per product and warehouse, the movements behind them,
 * and stock transfers and counts. Transfers and counts each have key, id and date-range lookups.
 * Every read is tenant-scoped, and every write is a void Add that takes only the entity.
 */
using Ralrotix.Domain.Inventory;

namespace Ralrotix.Application.Abstractions;

/// <summary>Inventory repository: stock balances and movements, transfers
/// and counts.</summary>
public interface IInventoryRepository
{
    /// <summary>
    /// A balance is identified by product and warehouse together, not by an id of its own.
    /// </summary>
    Task<StockBalance> GetBalanceAsync(Guid tenantId, Guid productId, Guid warehouseId, CancellationToken ct = default);

    Task<IReadOnlyList<StockBalance>> ListBalancesAsync(Guid tenantId, Guid? warehouseId, CancellationToken ct = default);

    /// <summary>
    /// Has only an upper date bound and an optional warehouse. There is no lower bound parameter,
    /// so the range is open at the start.
    /// </summary>
    Task<IReadOnlyList<StockMovement>> ListMovementsAsync(Guid tenantId, Guid productId, Guid? warehouseId, DateOnly to, CancellationToken ct = default);

    void Add(StockBalance balance);

    void Add(StockMovement movement);

    Task<StockTransfer> FindTransferByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);

    Task<StockTransfer> GetTransferAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<StockTransfer>> ListTransfersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    Task<StockCount> FindCountByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);

    Task<StockCount> GetCountAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    Task<IReadOnlyList<StockCount>> ListCountsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    void Add(StockTransfer transfer);

    void Add(StockCount count);
}
