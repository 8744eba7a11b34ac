/*
 * Food-service data access for the shared repository: queries and inserts for orders, order
 * events, kitchen tickets, payments, production batches and pre-orders, each filtered by tenant
 * id. The Add methods only stage entities in the EF Core context and do not save them. List
 * queries and the production-key lookup use AsNoTracking, so their results are detached snapshots.
 * GetTicketAsync, GetPreOrderAsync and FindPreOrderByKeyAsync return tracked entities, so changes
 * made to them are written on the context's next save.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.FoodService;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
    : ITenantRepository, IUserRepository, IAccountRepository, IFiscalRepository,
      IJournalRepository, ITaxCodeRepository, IAuditLogRepository, INumberSequenceRepository,
      IApprovalRepository,
      IPartyRepository, ICatalogRepository, IInventoryRepository, IDocumentRepository,
      IWorkstationRepository, IPrintSettingsRepository, IWorkshopRepository,
      IGroceryRepository, IFoodServiceRepository
{
    #region Food Service

    /// <summary>
    /// Both date bounds are inclusive, and order lines are loaded with each order.
    /// </summary>
    public async Task<IReadOnlyList<FsOrder>> ListOrdersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.FsOrders.AsNoTracking().Include(o => o.Lines)
            .Where(o => o.TenantId == tenantId && o.BusinessDate >= from && o.BusinessDate <= to).ToListAsync(ct);

    /// <summary>
    /// Casting to int? lets an empty day yield null instead of throwing, and null becomes 0. For
    /// example, pickup numbers 3 and 7 give 7, and a branch with no orders that day gives 0.
    /// </summary>
    public async Task<int> MaxPickupNumberAsync(Guid tenantId, Guid branchId, DateOnly businessDate, CancellationToken ct = default)
        => await _db.FsOrders.Where(o => o.TenantId == tenantId && o.BranchId == branchId && o.BusinessDate == businessDate)
            .MaxAsync(o => (int?)o.PickupNumber, ct) ?? 0;

    public void Add(FsOrder order) => _db.FsOrders.Add(order);
    public void Add(FsOrderEvent e) => _db.FsOrderEvents.Add(e);

    public async Task<IReadOnlyList<FsOrderEvent>> ListOrderEventsAsync(Guid tenantId, Guid orderId, CancellationToken ct = default)
        => await _db.FsOrderEvents.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.OrderId == orderId).ToListAsync(ct);

    public void Add(FsKitchenTicket ticket) => _db.FsKitchenTickets.Add(ticket);

    public async Task<IReadOnlyList<FsKitchenTicket>> ListTicketsAsync(Guid tenantId, Guid orderId, CancellationToken ct = default)
        => await _db.FsKitchenTickets.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.OrderId == orderId).ToListAsync(ct);

    /// <summary>
    /// Returns cancellation tickets with no AcknowledgedAt across every order of the tenant, not
    /// just one order.
    /// </summary>
    public async Task<IReadOnlyList<FsKitchenTicket>> ListPendingCancelTicketsAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.FsKitchenTickets.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.Kind == TicketKind.Cancelled && x.AcknowledgedAt == null)
            .ToListAsync(ct);

    /// <summary>
    /// The ticket is tracked, so setting a field such as AcknowledgedAt on it is persisted by the
    /// next save.
    /// </summary>
    public Task<FsKitchenTicket?> GetTicketAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsKitchenTickets.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    public void Add(FsOrderPayment payment) => _db.FsOrderPayments.Add(payment);

    /// <summary>
    /// A null orderId or invoiceId disables that filter, so passing both as null returns every
    /// payment of the tenant.
    /// </summary>
    public async Task<IReadOnlyList<FsOrderPayment>> ListOrderPaymentsAsync(Guid tenantId, Guid? orderId, Guid? invoiceId, CancellationToken ct = default)
        => await _db.FsOrderPayments.AsNoTracking()
            .Where(x => x.TenantId == tenantId && (orderId == null || x.OrderId == orderId) && (invoiceId == null || x.InvoiceId == invoiceId))
            .ToListAsync(ct);

    /// <summary>
    /// An empty invoiceIds collection matches nothing and returns an empty list.
    /// </summary>
    public async Task<IReadOnlyList<FsOrderPayment>> ListPaymentsByInvoicesAsync(Guid tenantId, IReadOnlyCollection<Guid> invoiceIds, CancellationToken ct = default)
        => await _db.FsOrderPayments.AsNoTracking()
            .Where(x => x.TenantId == tenantId && invoiceIds.Contains(x.InvoiceId)).ToListAsync(ct);

    /// <summary>
    /// Unlike FindPreOrderByKeyAsync, this lookup is untracked, so the returned batch is a
    /// read-only copy.
    /// </summary>
    public Task<FsProductionBatch?> FindProductionByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => _db.FsProductionBatches.AsNoTracking()
            .FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    public async Task<IReadOnlyList<FsProductionBatch>> ListProductionAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.FsProductionBatches.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.Date >= from && x.Date <= to).ToListAsync(ct);

    public void Add(FsProductionBatch batch) => _db.FsProductionBatches.Add(batch);

    public Task<FsPreOrder?> GetPreOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.FsPreOrders.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    public Task<FsPreOrder?> FindPreOrderByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => _db.FsPreOrders.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    public async Task<IReadOnlyList<FsPreOrder>> ListPreOrdersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // All of the tenant's pre-orders are loaded first, and the date range is applied in memory
        // afterwards.
        var all = await _db.FsPreOrders.AsNoTracking()
            .Where(x => x.TenantId == tenantId).ToListAsync(ct);
        // The due date is taken in UTC, with both bounds inclusive. For example, a pre-order due
        // at 23:00 at offset -05:00 counts toward the following UTC day.
        return all.Where(x => DateOnly.FromDateTime(x.DueAt.UtcDateTime) >= from && DateOnly.FromDateTime(x.DueAt.UtcDateTime) <= to).ToList();
    }

    public void Add(FsPreOrder preOrder) => _db.FsPreOrders.Add(preOrder);

    #endregion
}
