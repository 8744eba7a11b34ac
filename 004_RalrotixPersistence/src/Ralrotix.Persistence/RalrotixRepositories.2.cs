using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Approvals;
using Ralrotix.Domain.Audit;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Ledger;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Sequences;
using Ralrotix.Domain.Tenants;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories : ITenantRepository, IUserRepository, IAccountRepository, IFiscalRepository, IJournalRepository, ITaxCodeRepository, IAuditLogRepository, INumberSequenceRepository, IApprovalRepository, IPartyRepository, ICatalogRepository, IInventoryRepository, IDocumentRepository, IWorkstationRepository, IPrintSettingsRepository, IWorkshopRepository, IGroceryRepository, IFoodServiceRepository
{
    public Task<ProductPackaging?> GetPackagingAsync(Guid tenantId, Guid id, CancellationToken ct = default) => mv.ProductPackagings.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    public Task<ProductPackaging?> FindPackagingByBarcodeAsync(Guid tenantId, string barcode, CancellationToken ct = default) => mv.ProductPackagings.AsNoTracking().FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Barcode == barcode, ct);
    public void Add(ProductPackaging packaging) => mv.ProductPackagings.Add(packaging);

    public async Task<StockBalance?> GetBalanceAsync(Guid tenantId, Guid productId, Guid warehouseId, CancellationToken ct = default)
    {
        // Devuelve siempre la instancia tracked del ChangeTracker si ya existe: un SELECT FOR UPDATE
        // sobre una fila ya cargada confundiría al change tracker en el SaveChanges (cero filas afectadas).
        var tracked = mv.StockBalances.Local.FirstOrDefault(b => b.TenantId == tenantId && b.ProductId == productId && b.WarehouseId == warehouseId);
        if (tracked is not null) { return tracked; }
        // En PostgreSQL se bloquea con SELECT … FOR UPDATE (evita dos saldos de la misma clave).
        if (mv.Database.IsNpgsql())
        {
            var locked = await mv.StockBalances.FromSqlInterpolated(
                    $"SELECT * FROM stock_balances WHERE tenant_id = {tenantId} AND product_id = {productId} AND warehouse_id = {warehouseId} FOR UPDATE")
                .IgnoreQueryFilters()
                .ToListAsync(ct);
            return locked.FirstOrDefault();
        }
        return await mv.StockBalances.FirstOrDefaultAsync(b => b.TenantId == tenantId && b.ProductId == productId && b.WarehouseId == warehouseId, ct);
    }

    public async Task<IReadOnlyList<StockBalance>> ListBalancesAsync(Guid tenantId, Guid? warehouseId, CancellationToken ct = default) =>
        await mv.StockBalances.AsNoTracking().Where(b => b.TenantId == tenantId && (warehouseId == null || b.WarehouseId == warehouseId)).ToListAsync(ct);

    public async Task<IReadOnlyList<StockMovement>> ListMovementsAsync(Guid tenantId, Guid productId, Guid? warehouseId, DateOnly to, CancellationToken ct = default) =>
        await mv.StockMovements.AsNoTracking().Where(m => m.TenantId == tenantId && m.ProductId == productId && (warehouseId == null || m.WarehouseId == warehouseId) && m.Date <= to).ToListAsync(ct);

    public void Add(StockBalance balance) => mv.StockBalances.Add(balance);
    public void Add(StockMovement movement) => mv.StockMovements.Add(movement);

    public Task<SalesInvoice?> FindSalesByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        mv.SalesInvoices.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    public Task<SalesInvoice?> GetSalesAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.SalesInvoices.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    public async Task<IReadOnlyList<SalesInvoice>> ListSalesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await mv.SalesInvoices.AsNoTracking().Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    public Task<PurchaseInvoice?> FindPurchaseByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        mv.PurchaseInvoices.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    public Task<PurchaseInvoice?> GetPurchaseAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.PurchaseInvoices.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    public async Task<IReadOnlyList<PurchaseInvoice>> ListPurchasesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await mv.PurchaseInvoices.AsNoTracking().Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    public Task<bool> SupplierInvoiceExistsAsync(Guid tenantId, Guid supplierId, string number, CancellationToken ct = default) =>
        mv.PurchaseInvoices.AnyAsync(p => p.TenantId == tenantId && p.SupplierId == supplierId && p.SupplierInvoiceNumber == number, ct);

    public Task<Voucher?> FindVoucherByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        mv.Vouchers.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.IdempotencyKey == key, ct);

    public async Task<IReadOnlyList<Voucher>> ListVouchersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await mv.Vouchers.AsNoTracking().Where(v => v.TenantId == tenantId && v.Date >= from && v.Date <= to).ToListAsync(ct);

    public Task<StockTransfer?> FindTransferByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        mv.StockTransfers.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    public Task<StockTransfer?> GetTransferAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.StockTransfers.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    public async Task<IReadOnlyList<StockTransfer>> ListTransfersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await mv.StockTransfers.AsNoTracking().Include(x => x.Lines).Where(x => x.TenantId == tenantId && x.Date >= from && x.Date <= to).ToListAsync(ct);

    public Task<StockCount?> FindCountByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        mv.StockCounts.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    public Task<StockCount?> GetCountAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.StockCounts.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    public async Task<IReadOnlyList<StockCount>> ListCountsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await mv.StockCounts.AsNoTracking().Include(x => x.Lines).Where(x => x.TenantId == tenantId && x.Date >= from && x.Date <= to).ToListAsync(ct);

    public void Add(StockTransfer transfer) => mv.StockTransfers.Add(transfer);
    public void Add(StockCount count) => mv.StockCounts.Add(count);
    public void Add(SalesInvoice invoice) => mv.SalesInvoices.Add(invoice);
    public void Add(PurchaseInvoice invoice) => mv.PurchaseInvoices.Add(invoice);
    public Task<SalesInvoice?> GetSalesForUpdateAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.SalesInvoices.Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);
    public Task<PurchaseInvoice?> GetPurchaseForUpdateAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.PurchaseInvoices.Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    public Task<SalesInvoice?> FindSalesByNumberAsync(Guid tenantId, string number, CancellationToken ct = default) =>
        mv.SalesInvoices.AsNoTracking().Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Number == number, ct);

    public Task<PurchaseInvoice?> FindPurchaseByNumberAsync(Guid tenantId, string number, CancellationToken ct = default) =>
        mv.PurchaseInvoices.AsNoTracking().Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Number == number, ct);

    public Task<SalesDebitNote?> FindSalesDebitNoteByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        mv.SalesDebitNotes.AsNoTracking().FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    public Task<SalesDebitNote?> GetSalesDebitNoteAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.SalesDebitNotes.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);
}
