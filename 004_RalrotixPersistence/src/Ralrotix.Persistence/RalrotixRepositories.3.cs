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
    public Task<WorkOrder?> GetWorkOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.WorkOrders.Include(w => w.PartMoves)
            .FirstOrDefaultAsync(w => w.TenantId == tenantId && w.Id == id, ct);

    public Task<WorkOrder?> FindWorkOrderByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => mv.WorkOrders.Include(w => w.PartMoves)
            .FirstOrDefaultAsync(w => w.TenantId == tenantId && w.IdempotencyKey == key, ct);

    public async Task<IReadOnlyList<WorkOrder>> ListWorkOrdersAsync(Guid tenantId, Guid? vehicleId, CancellationToken ct = default)
        => await mv.WorkOrders.AsNoTracking().Include(w => w.PartMoves)
            .Where(w => w.TenantId == tenantId && (vehicleId == null || w.VehicleId == vehicleId))
            .ToListAsync(ct);

    public void Add(WorkOrder order) => mv.WorkOrders.Add(order);

    public async Task<IReadOnlyList<GroceryProductSettings>> ListProductSettingsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.GroceryProductSettings.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);

    public Task<GroceryProductSettings?> GetProductSettingsAsync(Guid tenantId, Guid productId, CancellationToken ct = default)
        => mv.GroceryProductSettings.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.ProductId == productId, ct);

    public void Add(GroceryProductSettings settings) => mv.GroceryProductSettings.Add(settings);

    public async Task<IReadOnlyList<ExpiryBatch>> ListBatchesAsync(Guid tenantId, Guid? productId, CancellationToken ct = default)
        => await mv.ExpiryBatches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && (productId == null || b.ProductId == productId))
            .ToListAsync(ct);

    public async Task<IReadOnlyList<ExpiryBatch>> ListBatchesBySourceAsync(Guid tenantId, string sourceType, Guid sourceId, CancellationToken ct = default)
        => await mv.ExpiryBatches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.SourceType == sourceType && b.SourceId == sourceId)
            .ToListAsync(ct);

    public void Add(ExpiryBatch batch) => mv.ExpiryBatches.Add(batch);

    public async Task<IReadOnlyList<HeldCart>> ListHeldCartsAsync(Guid tenantId, Guid userId, CancellationToken ct = default)
        => await mv.HeldCarts.AsNoTracking().Where(c => c.TenantId == tenantId && c.UserId == userId).ToListAsync(ct);

    public Task<HeldCart?> GetHeldCartAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.HeldCarts.FirstOrDefaultAsync(c => c.TenantId == tenantId && c.Id == id, ct);

    public void Add(HeldCart cart) => mv.HeldCarts.Add(cart);

    public void Remove(HeldCart cart) => mv.HeldCarts.Remove(cart);

    public async Task<IReadOnlyList<StockMovement>> ListMovementsByTypeAsync(Guid tenantId, StockMovementType type, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await mv.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.Type == type && m.Date >= from && m.Date <= to)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<StockMovement>> ListMovementsBySourceAsync(Guid tenantId, string sourceType, Guid sourceId, CancellationToken ct = default)
        => await mv.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.SourceType == sourceType && m.SourceId == sourceId)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsBranchSettings>> ListBranchSettingsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsBranchSettings.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsBranchSettings?> GetBranchSettingsAsync(Guid tenantId, Guid branchId, CancellationToken ct = default)
        => mv.FsBranchSettings.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.BranchId == branchId, ct);
    public void Add(Ralrotix.Domain.FoodService.FsBranchSettings settings) => mv.FsBranchSettings.Add(settings);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsStation>> ListStationsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsStations.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsStation?> GetStationAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.FsStations.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public void Add(Ralrotix.Domain.FoodService.FsStation station) => mv.FsStations.Add(station);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsTable>> ListTablesAsync(Guid tenantId, Guid? branchId, CancellationToken ct = default)
        => await mv.FsTables.AsNoTracking().Where(x => x.TenantId == tenantId && (branchId == null || x.BranchId == branchId)).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsTable?> GetTableAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.FsTables.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public void Add(Ralrotix.Domain.FoodService.FsTable table) => mv.FsTables.Add(table);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsMenuItem>> ListMenuItemsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsMenuItems.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsMenuItem?> GetMenuItemAsync(Guid tenantId, Guid productId, CancellationToken ct = default)
        => mv.FsMenuItems.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.ProductId == productId, ct);
    public void Add(Ralrotix.Domain.FoodService.FsMenuItem item) => mv.FsMenuItems.Add(item);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsRecipeLine>> ListRecipeLinesAsync(Guid tenantId, IReadOnlyCollection<Guid>? productIds, CancellationToken ct = default)
        => await mv.FsRecipeLines.Where(x => x.TenantId == tenantId && (productIds == null || productIds.Contains(x.ProductId))).ToListAsync(ct);
    public void Add(Ralrotix.Domain.FoodService.FsRecipeLine line) => mv.FsRecipeLines.Add(line);
    public void Remove(Ralrotix.Domain.FoodService.FsRecipeLine line) => mv.FsRecipeLines.Remove(line);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsModifierGroup>> ListModifierGroupsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsModifierGroups.AsNoTracking().Where(x => x.TenantId == tenantId && !x.IsArchived).ToListAsync(ct);
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsModifierOption>> ListModifierOptionsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsModifierOptions.AsNoTracking().Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsOptionIngredient>> ListOptionIngredientsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsOptionIngredients.Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsItemModifierGroup>> ListItemModifierGroupsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsItemModifierGroups.Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public Task<Ralrotix.Domain.FoodService.FsModifierGroup?> GetModifierGroupAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.FsModifierGroups.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public Task<Ralrotix.Domain.FoodService.FsModifierOption?> GetModifierOptionAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.FsModifierOptions.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public void Add(Ralrotix.Domain.FoodService.FsModifierGroup group) => mv.FsModifierGroups.Add(group);
    public void Add(Ralrotix.Domain.FoodService.FsModifierOption option) => mv.FsModifierOptions.Add(option);
    public void Add(Ralrotix.Domain.FoodService.FsOptionIngredient ingredient) => mv.FsOptionIngredients.Add(ingredient);
    public void Remove(Ralrotix.Domain.FoodService.FsOptionIngredient ingredient) => mv.FsOptionIngredients.Remove(ingredient);
    public void Add(Ralrotix.Domain.FoodService.FsItemModifierGroup link) => mv.FsItemModifierGroups.Add(link);
    public void Remove(Ralrotix.Domain.FoodService.FsItemModifierGroup link) => mv.FsItemModifierGroups.Remove(link);

    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsCategoryModifierGroup>> ListCategoryModifierGroupsAsync(Guid tenantId, CancellationToken ct = default)
        => await mv.FsCategoryModifierGroups.Where(x => x.TenantId == tenantId).ToListAsync(ct);
    public void Add(Ralrotix.Domain.FoodService.FsCategoryModifierGroup link) => mv.FsCategoryModifierGroups.Add(link);
    public void Remove(Ralrotix.Domain.FoodService.FsCategoryModifierGroup link) => mv.FsCategoryModifierGroups.Remove(link);

    public Task<Ralrotix.Domain.FoodService.FsOrder?> GetOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.FsOrders.Include(o => o.Lines).FirstOrDefaultAsync(o => o.TenantId == tenantId && o.Id == id, ct);
    public Task<Ralrotix.Domain.FoodService.FsOrder?> FindOrderByKeyAsync(Guid tenantId, string idempotencyKey, CancellationToken ct = default)
        => mv.FsOrders.Include(o => o.Lines).FirstOrDefaultAsync(o => o.TenantId == tenantId && o.IdempotencyKey == idempotencyKey, ct);
    public async Task<IReadOnlyList<Ralrotix.Domain.FoodService.FsOrder>> ListActiveOrdersAsync(Guid tenantId, Guid? branchId, CancellationToken ct = default)
        => await mv.FsOrders.AsNoTracking().Include(o => o.Lines)
            .Where(o => o.TenantId == tenantId && (branchId == null || o.BranchId == branchId)
                        && (o.Status == Ralrotix.Domain.FoodService.FsOrderStatus.Open
                            || (o.Status == Ralrotix.Domain.FoodService.FsOrderStatus.Sent && o.Lines.Any(l =>
                                l.Status == Ralrotix.Domain.FoodService.FsOrderLineStatus.Sent
                                || l.Status == Ralrotix.Domain.FoodService.FsOrderLineStatus.Preparing
                                || l.Status == Ralrotix.Domain.FoodService.FsOrderLineStatus.Ready))))
            .ToListAsync(ct);
}
