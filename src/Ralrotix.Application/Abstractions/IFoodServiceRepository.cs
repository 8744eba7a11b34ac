/*
 * Declares data access for the restaurant add-on. It covers per-branch settings, stations, tables,
 * and menu items with their recipe lines. It also covers modifier groups and options with their
 * ingredient and item or category links, plus orders, order events, kitchen tickets, payments,
 * production batches and pre-orders. Every read is tenant-scoped, and writes are synchronous Add
 * or Remove calls that take only the entity. Configuration links can be removed, while events,
 * tickets and payments only have Add.
 */
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.Abstractions;

/// <summary>Food-service repository: restaurant catalog config, modifiers,
/// orders, kitchen tickets and payments.</summary>
public interface IFoodServiceRepository
{
    Task<IReadOnlyList<FsBranchSettings>> ListBranchSettingsAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>
    /// Keyed by branch id rather than by a settings id of its own.
    /// </summary>
    Task<FsBranchSettings> GetBranchSettingsAsync(Guid tenantId, Guid branchId, CancellationToken ct = default);

    void Add(FsBranchSettings settings);

    Task<IReadOnlyList<FsStation>> ListStationsAsync(Guid tenantId, CancellationToken ct = default);

    Task<FsStation> GetStationAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    void Add(FsStation station);

    /// <summary>
    /// branchId is nullable, which makes the branch filter optional. ListActiveOrdersAsync takes
    /// the same optional filter.
    /// </summary>
    Task<IReadOnlyList<FsTable>> ListTablesAsync(Guid tenantId, Guid? branchId, CancellationToken ct = default);

    Task<FsTable> GetTableAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    void Add(FsTable table);

    Task<IReadOnlyList<FsMenuItem>> ListMenuItemsAsync(Guid tenantId, CancellationToken ct = default);

    /// <summary>
    /// Keyed by productId, not a menu-item id, so a menu item is reached through its product.
    /// ListRecipeLinesAsync uses product ids too.
    /// </summary>
    Task<FsMenuItem> GetMenuItemAsync(Guid tenantId, Guid productId, CancellationToken ct = default);

    void Add(FsMenuItem item);

    /// <summary>
    /// Takes a collection of product ids, so recipe lines for many products come back in one call
    /// instead of one call per product.
    /// </summary>
    Task<IReadOnlyList<FsRecipeLine>> ListRecipeLinesAsync(Guid tenantId, IReadOnlyCollection<Guid> productIds, CancellationToken ct = default);

    void Add(FsRecipeLine line);

    void Remove(FsRecipeLine line);

    /// <summary>
    /// Groups, options, option ingredients and item links are each listed for the whole tenant,
    /// with no filter argument.
    /// </summary>
    Task<IReadOnlyList<FsModifierGroup>> ListModifierGroupsAsync(Guid tenantId, CancellationToken ct = default);

    Task<IReadOnlyList<FsModifierOption>> ListModifierOptionsAsync(Guid tenantId, CancellationToken ct = default);

    Task<IReadOnlyList<FsOptionIngredient>> ListOptionIngredientsAsync(Guid tenantId, CancellationToken ct = default);

    Task<IReadOnlyList<FsItemModifierGroup>> ListItemModifierGroupsAsync(Guid tenantId, CancellationToken ct = default);

    Task<FsModifierGroup> GetModifierGroupAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    Task<FsModifierOption> GetModifierOptionAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    void Add(FsModifierGroup group);

    void Add(FsModifierOption option);

    void Add(FsOptionIngredient ingredient);

    void Remove(FsOptionIngredient ingredient);

    void Add(FsItemModifierGroup link);

    void Remove(FsItemModifierGroup link);

    /// <summary>
    /// Category-level counterpart of ListItemModifierGroupsAsync, so a modifier group can be tied
    /// to a category as well as to a single item.
    /// </summary>
    Task<IReadOnlyList<FsCategoryModifierGroup>> ListCategoryModifierGroupsAsync(Guid tenantId, CancellationToken ct = default);

    void Add(FsCategoryModifierGroup link);

    void Remove(FsCategoryModifierGroup link);

    Task<FsOrder> GetOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    /// <summary>
    /// Its parameter is named idempotencyKey, unlike the plain key of the other finds here.
    /// </summary>
    Task<FsOrder> FindOrderByKeyAsync(Guid tenantId, string idempotencyKey, CancellationToken ct = default);

    Task<IReadOnlyList<FsOrder>> ListActiveOrdersAsync(Guid tenantId, Guid? branchId, CancellationToken ct = default);

    Task<IReadOnlyList<FsOrder>> ListOrdersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Highest pickup number allocated to a branch on a business date
    /// (0 if none) — feeds the per-branch, per-day numbering sequence.</summary>
    Task<int> MaxPickupNumberAsync(Guid tenantId, Guid branchId, DateOnly businessDate, CancellationToken ct = default);

    void Add(FsOrder order);

    void Add(FsOrderEvent e);

    Task<IReadOnlyList<FsOrderEvent>> ListOrderEventsAsync(Guid tenantId, Guid orderId, CancellationToken ct = default);

    void Add(FsKitchenTicket ticket);

    Task<IReadOnlyList<FsKitchenTicket>> ListTicketsAsync(Guid tenantId, Guid orderId, CancellationToken ct = default);

    /// <summary>
    /// Takes no order id, unlike ListTicketsAsync, so it spans all of the tenant's orders.
    /// </summary>
    Task<IReadOnlyList<FsKitchenTicket>> ListPendingCancelTicketsAsync(Guid tenantId, CancellationToken ct = default);

    Task<FsKitchenTicket> GetTicketAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    void Add(FsOrderPayment payment);

    /// <summary>
    /// orderId and invoiceId are both nullable, so either or both filters can be left out.
    /// ListPaymentsByInvoicesAsync covers many invoices in one call.
    /// </summary>
    Task<IReadOnlyList<FsOrderPayment>> ListOrderPaymentsAsync(Guid tenantId, Guid? orderId, Guid? invoiceId, CancellationToken ct = default);

    /// <summary>Every order payment posted against any of the given invoices
    /// — report slicing.</summary>
    Task<IReadOnlyList<FsOrderPayment>> ListPaymentsByInvoicesAsync(Guid tenantId, IReadOnlyCollection<Guid> invoiceIds, CancellationToken ct = default);

    /// <summary>Production batch by its idempotency key, if one exists — the
    /// dedup lookup.</summary>
    Task<FsProductionBatch> FindProductionByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);

    Task<IReadOnlyList<FsProductionBatch>> ListProductionAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    void Add(FsProductionBatch batch);

    Task<FsPreOrder> GetPreOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    Task<FsPreOrder> FindPreOrderByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);

    Task<IReadOnlyList<FsPreOrder>> ListPreOrdersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    void Add(FsPreOrder preOrder);
}
