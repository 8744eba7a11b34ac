/*
 * Reads and stages changes for workshop work orders, grocery product settings, expiry batches,
 * held carts, stock movements and food-service records (branch settings, stations, tables, menu
 * items, recipes, modifiers, orders) through the EF Core context held in `_db`. Every query
 * filters by tenant id first, so a record from another tenant reads as not found. Add and Remove
 * only mark entities in the context; nothing here calls SaveChanges, so callers must save through
 * the same context afterwards. Single-record lookups return tracked entities that callers can
 * edit, while most list methods use AsNoTracking and return detached snapshots.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Grocery;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Workshop;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories :
    ITenantRepository,
    IUserRepository,
    IAccountRepository,
    IFiscalRepository,
    IJournalRepository,
    ITaxCodeRepository,
    IAuditLogRepository,
    INumberSequenceRepository,
    IApprovalRepository,
    IPartyRepository,
    ICatalogRepository,
    IInventoryRepository,
    IDocumentRepository,
    IWorkstationRepository,
    IPrintSettingsRepository,
    IWorkshopRepository,
    IGroceryRepository,
    Ralrotix.Application.Abstractions.IFoodServiceRepository
{
    /// <summary>
    /// Loads the order with its PartMoves so the aggregate is complete; the result is tracked, and
    /// null comes back when the id is unknown or belongs to another tenant.
    /// </summary>
    public Task<WorkOrder?> GetWorkOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.WorkOrders.Include(w => w.PartMoves)
            .FirstOrDefaultAsync(w => w.TenantId == tenantId && w.Id == id, ct);

    /// <summary>
    /// Finds an order by its idempotency key, so a repeated create request can be matched to the
    /// order already stored. There is no ordering, so if two orders shared a key, which one comes
    /// back is not defined.
    /// </summary>
    public Task<WorkOrder?> FindWorkOrderByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => _db.WorkOrders.Include(w => w.PartMoves)
            .FirstOrDefaultAsync(w => w.TenantId == tenantId && w.IdempotencyKey == key, ct);

    /// <summary>
    /// A null vehicleId lists every order of the tenant; otherwise only that vehicle's. Rows are
    /// untracked and returned in no defined order.
    /// </summary>
    public async Task<IReadOnlyList<WorkOrder>> ListWorkOrdersAsync(Guid tenantId, Guid? vehicleId, CancellationToken ct = default)
        => await _db.WorkOrders.AsNoTracking().Include(w => w.PartMoves)
            .Where(w => w.TenantId == tenantId && (vehicleId == null || w.VehicleId == vehicleId))
            .ToListAsync(ct);

    /// <summary>
    /// Only stages the insert; the row exists after the caller saves the context.
    /// </summary>
    public void Add(WorkOrder order) => _db.WorkOrders.Add(order);

    /// <summary>
    /// Untracked list of all settings rows for the tenant, for display or reading.
    /// </summary>
    public async Task<IReadOnlyList<GroceryProductSettings>> ListProductSettingsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.GroceryProductSettings.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);

    /// <summary>
    /// Settings are keyed by product, not by their own id; the tracked result can be changed and
    /// saved.
    /// </summary>
    public Task<GroceryProductSettings?> GetProductSettingsAsync(Guid tenantId, Guid productId, CancellationToken ct = default)
        => _db.GroceryProductSettings.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.ProductId == productId, ct);

    public void Add(GroceryProductSettings settings) => _db.GroceryProductSettings.Add(settings);

    /// <summary>
    /// A null productId returns every batch of the tenant.
    /// </summary>
    public async Task<IReadOnlyList<ExpiryBatch>> ListBatchesAsync(Guid tenantId, Guid? productId, CancellationToken ct = default)
        => await _db.ExpiryBatches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && (productId == null || b.ProductId == productId))
            .ToListAsync(ct);

    /// <summary>
    /// Finds batches created by one source record; sourceType must match exactly as stored, under
    /// the database's collation.
    /// </summary>
    public async Task<IReadOnlyList<ExpiryBatch>> ListBatchesBySourceAsync(Guid tenantId, string sourceType, Guid sourceId, CancellationToken ct = default)
        => await _db.ExpiryBatches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.SourceType == sourceType && b.SourceId == sourceId)
            .ToListAsync(ct);

    public void Add(ExpiryBatch batch) => _db.ExpiryBatches.Add(batch);

    /// <summary>
    /// Scoped to a single user, so one user does not see carts held by another in the same tenant.
    /// </summary>
    public async Task<IReadOnlyList<HeldCart>> ListHeldCartsAsync(Guid tenantId, Guid userId, CancellationToken ct = default)
        => await _db.HeldCarts.AsNoTracking().Where(c => c.TenantId == tenantId && c.UserId == userId).ToListAsync(ct);

    /// <summary>
    /// Tracked so the returned cart can be passed straight to Remove.
    /// </summary>
    public Task<HeldCart?> GetHeldCartAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.HeldCarts.FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == id, ct);

    public void Add(HeldCart cart) => _db.HeldCarts.Add(cart);

    /// <summary>
    /// Marks the cart deleted; EF Core needs a tracked instance or will attach the one given, and
    /// the delete happens on save.
    /// </summary>
    public void Remove(HeldCart cart) => _db.HeldCarts.Remove(cart);

    /// <summary>
    /// Both ends of the date range are inclusive: from and to set to the same day return that day's
    /// movements of the given type.
    /// </summary>
    public async Task<IReadOnlyList<StockMovement>> ListMovementsByTypeAsync(Guid tenantId, StockMovementType type, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.Type == type && m.Date >= from && m.Date <= to)
            .ToListAsync(ct);

    /// <summary>
    /// Lists every movement whose source fields match the given record, untracked.
    /// </summary>
    public async Task<IReadOnlyList<StockMovement>> ListMovementsBySourceAsync(Guid tenantId, string sourceType, Guid sourceId, CancellationToken ct = default)
        => await _db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.SourceType == sourceType && m.SourceId == sourceId)
            .ToListAsync(ct);

    /// <summary>
    /// Untracked settings for every branch of the tenant.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsBranchSettings>> ListBranchSettingsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsBranchSettings.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// One settings row is expected per branch; the tracked result supports edits.
    /// </summary>
    public Task<Ralrotix.Domain.FoodService.FsBranchSettings?> GetBranchSettingsAsync(Guid tenantId, Guid branchId, CancellationToken ct = default)
        => _db.FsBranchSettings.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.BranchId == branchId, ct);
    public void Add(Ralrotix.Domain.FoodService.FsBranchSettings settings) => _db.FsBranchSettings.Add(settings);

    /// <summary>
    /// Stations are listed untracked and fetched tracked by id, like the other lookups.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsStation>> ListStationsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsStations.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsStation?> GetStationAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsStations.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public void Add(Ralrotix.Domain.FoodService.FsStation station) => _db.FsStations.Add(station);

    /// <summary>
    /// A null branchId returns the tables of all branches.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsTable>> ListTablesAsync(Guid tenantId, Guid? branchId, CancellationToken ct = default)
        => await _db.FsTables.AsNoTracking().Where(x => x.TenantId == tenantId && (branchId == null || x.BranchId == branchId)).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsTable?> GetTableAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsTables.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public void Add(Ralrotix.Domain.FoodService.FsTable table) => _db.FsTables.Add(table);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsMenuItem>> ListMenuItemsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsMenuItems.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// Menu items are looked up by their product id, so each product has at most the first matching
    /// item.
    /// </summary>
    public Task<Ralrotix.Domain.FoodService.FsMenuItem?> GetMenuItemAsync(Guid tenantId, Guid productId, CancellationToken ct = default)
        => _db.FsMenuItems.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.ProductId == productId, ct);
    public void Add(Ralrotix.Domain.FoodService.FsMenuItem item) => _db.FsMenuItems.Add(item);

    /// <summary>
    /// Tracked on purpose, so returned lines can be handed to Remove. A null productIds returns all
    /// lines; an empty collection becomes an IN test that matches nothing and yields an empty list.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsRecipeLine>> ListRecipeLinesAsync(Guid tenantId, IReadOnlyCollection<Guid>? productIds, CancellationToken ct = default)
        => await _db.FsRecipeLines.Where(x => x.TenantId == tenantId && (productIds == null || productIds.Contains(x.ProductId))).ToListAsync(ct);
    public void Add(Ralrotix.Domain.FoodService.FsRecipeLine line) => _db.FsRecipeLines.Add(line);
    public void Remove(Ralrotix.Domain.FoodService.FsRecipeLine line) => _db.FsRecipeLines.Remove(line);

    /// <summary>
    /// Archived groups are left out of this list, but GetModifierGroupAsync below still returns
    /// them by id.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsModifierGroup>> ListModifierGroupsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsModifierGroups.AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsArchived).ToListAsync(ct);
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsModifierOption>> ListModifierOptionsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsModifierOptions.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// Tracked, unlike the option list, so ingredients read here can be removed.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsOptionIngredient>> ListOptionIngredientsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsOptionIngredients.Where(x => x.TenantId == tenantId).ToListAsync(ct);
    /// <summary>
    /// Tracked so item-to-group links read here can be removed.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsItemModifierGroup>> ListItemModifierGroupsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsItemModifierGroups.Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsModifierGroup?> GetModifierGroupAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsModifierGroups.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public Task<Ralrotix.Domain.FoodService.FsModifierOption?> GetModifierOptionAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsModifierOptions.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public void Add(Ralrotix.Domain.FoodService.FsModifierGroup group) => _db.FsModifierGroups.Add(group);
    public void Add(Ralrotix.Domain.FoodService.FsModifierOption option) => _db.FsModifierOptions.Add(option);
    public void Add(Ralrotix.Domain.FoodService.FsOptionIngredient ingredient) => _db.FsOptionIngredients.Add(ingredient);
    public void Remove(Ralrotix.Domain.FoodService.FsOptionIngredient ingredient) => _db.FsOptionIngredients.Remove(ingredient);
    public void Add(Ralrotix.Domain.FoodService.FsItemModifierGroup link) => _db.FsItemModifierGroups.Add(link);
    public void Remove(Ralrotix.Domain.FoodService.FsItemModifierGroup link) => _db.FsItemModifierGroups.Remove(link);

    /// <summary>
    /// Tracked so category-to-group links read here can be removed.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsCategoryModifierGroup>> ListCategoryModifierGroupsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsCategoryModifierGroups.Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public void Add(Ralrotix.Domain.FoodService.FsCategoryModifierGroup link) => _db.FsCategoryModifierGroups.Add(link);
    public void Remove(Ralrotix.Domain.FoodService.FsCategoryModifierGroup link) => _db.FsCategoryModifierGroups.Remove(link);

    /// <summary>
    /// Loads the order with its Lines, tracked, so lines can be edited together with the order.
    /// </summary>
    public Task<Ralrotix.Domain.FoodService.FsOrder?> GetOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsOrders.Include(o => o.Lines).FirstOrDefaultAsync(o => o.TenantId == tenantId && o.Id == id, ct);
    /// <summary>
    /// Lets a repeated order submission find the order already saved under the same key.
    /// </summary>
    public Task<Ralrotix.Domain.FoodService.FsOrder?> FindOrderByKeyAsync(Guid tenantId, string idempotencyKey, CancellationToken ct = default)
        => _db.FsOrders.Include(o => o.Lines).FirstOrDefaultAsync(o => o.TenantId == tenantId && o.IdempotencyKey == idempotencyKey, ct);
    /// <summary>
    /// Active means every Open order, plus Closed orders that still have a line Sent, Preparing or
    /// Ready. A closed order with one Ready line is listed; a closed order whose lines are all in
    /// other statuses is not. Orders in any other status are never returned.
    /// </summary>
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsOrder>> ListActiveOrdersAsync(Guid tenantId, Guid? branchId, CancellationToken ct = default)
        => await _db.FsOrders.AsNoTracking().Include(o => o.Lines)
            .Where(o => o.TenantId == tenantId && (branchId == null || o.BranchId == branchId)
                        && (o.Status == Ralrotix.Domain.FoodService.OrderStatus.Open
                            || (o.Status == Ralrotix.Domain.FoodService.OrderStatus.Closed && o.Lines.Any(l =>
                                l.Status == Ralrotix.Domain.FoodService.LineStatus.Sent
                                || l.Status == Ralrotix.Domain.FoodService.LineStatus.Preparing
                                || l.Status == Ralrotix.Domain.FoodService.LineStatus.Ready))))
            .ToListAsync(ct);
}
