/*
 * Entity Framework Core data access for product packagings, stock balances and movements, and for
 * sales and purchase invoices, vouchers, stock transfers, stock counts and sales debit notes.
 * Every query filters on the tenant id. Lookups for display or reporting use AsNoTracking, while
 * lookups whose results callers change are tracked so a later SaveChanges writes the edits. The
 * Add methods only attach entities to the context and nothing here calls SaveChanges, so callers
 * must save. Idempotency-key finders let a caller detect a repeated request before adding a second
 * document.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Parties;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories : ITenantRepository, IUserRepository, IAccountRepository, IFiscalRepository, IJournalRepository, ITaxCodeRepository, IAuditLogRepository, INumberSequenceRepository, IApprovalRepository, IPartyRepository, ICatalogRepository, IInventoryRepository, IDocumentRepository, IWorkstationRepository, IPrintSettingsRepository, IWorkshopRepository, IGroceryRepository, IFoodServiceRepository
{
    /// <summary>
    /// Tracked, so changes to the returned packaging are picked up when the context is saved.
    /// </summary>
    public Task<ProductPackaging?> GetPackagingAsync(Guid tenantId, Guid id, CancellationToken ct = default) => _db.ProductPackagings.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);
    /// <summary>
    /// No ordering is applied, so if several packagings share a barcode, which one is returned is
    /// not fixed.
    /// </summary>
    public Task<ProductPackaging?> FindPackagingByBarcodeAsync(Guid tenantId, string barcode, CancellationToken ct = default) => _db.ProductPackagings.AsNoTracking().FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Barcode == barcode, ct);
    public void Add(ProductPackaging packaging) => _db.ProductPackagings.Add(packaging);

    /// <summary>
    /// The returned balance is tracked on every path, so callers can change it in place. Null means
    /// no row exists for the key. Local also holds entities added but not yet saved, so a balance
    /// added earlier in the same unit of work is found here rather than missed.
    /// </summary>
    public async Task<StockBalance?> GetBalanceAsync(Guid tenantId, Guid productId, Guid warehouseId, CancellationToken ct = default)
    {
        // Always returns the ChangeTracker's tracked instance if there is one: a SELECT FOR UPDATE
        // on a row already loaded would confuse the change tracker at SaveChanges (zero rows affected).
        var tracked = _db.StockBalances.Local.FirstOrDefault(b => b.TenantId == tenantId && b.ProductId == productId && b.WarehouseId == warehouseId);
        if (tracked is not null) { return tracked; }
        // On PostgreSQL the row is locked with SELECT … FOR UPDATE (no two balances for one key).
        if (_db.Database.IsNpgsql())
        {
            // FromSqlInterpolated sends the interpolated values as parameters. IgnoreQueryFilters
            // drops any global filters, so the WHERE clause alone scopes by tenant. The row lock
            // lasts only until the surrounding transaction ends, so concurrent updates are
            // serialised only when the caller has opened one.
            var locked = await _db.StockBalances.FromSqlInterpolated(
                    $"SELECT * FROM stock_balances WHERE tenant_id = {tenantId} AND product_id = {productId} AND warehouse_id = {warehouseId} FOR UPDATE")
                .IgnoreQueryFilters()
                .ToListAsync(ct);
            // The key is meant to identify at most one balance, so only the first row is used.
            return locked.FirstOrDefault();
        }
        // Other providers take no row lock; this is a plain tracked query.
        return await _db.StockBalances.FirstOrDefaultAsync(b => b.TenantId == tenantId && b.ProductId == productId && b.WarehouseId == warehouseId, ct);
    }

    /// <summary>
    /// A null warehouseId returns balances for all warehouses of the tenant.
    /// </summary>
    public async Task<IReadOnlyList<StockBalance>> ListBalancesAsync(Guid tenantId, Guid? warehouseId, CancellationToken ct = default) =>
        await _db.StockBalances.AsNoTracking().Where(b => b.TenantId == tenantId && (warehouseId == null || b.WarehouseId == warehouseId)).ToListAsync(ct);

    /// <summary>
    /// There is no lower date bound: all movements up to and including `to` are returned, in no
    /// guaranteed order.
    /// </summary>
    public async Task<IReadOnlyList<StockMovement>> ListMovementsAsync(Guid tenantId, Guid productId, Guid? warehouseId, DateOnly to, CancellationToken ct = default) =>
        await _db.StockMovements.AsNoTracking().Where(m => m.TenantId == tenantId && m.ProductId == productId && (warehouseId == null || m.WarehouseId == warehouseId) && m.Date <= to).ToListAsync(ct);

    public void Add(StockBalance balance) => _db.StockBalances.Add(balance);
    public void Add(StockMovement movement) => _db.StockMovements.Add(movement);

    /// <summary>
    /// Tracked, unlike the sales debit-note key lookup, so a caller can update the found invoice.
    /// </summary>
    public Task<SalesInvoice?> FindSalesByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.SalesInvoices.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    /// <summary>
    /// Read-only copy with its lines. Use GetSalesForUpdateAsync to change an invoice.
    /// </summary>
    public Task<SalesInvoice?> GetSalesAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.SalesInvoices.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    /// <summary>
    /// Both dates are inclusive. Lines are not loaded.
    /// </summary>
    public async Task<IReadOnlyList<SalesInvoice>> ListSalesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await _db.SalesInvoices.AsNoTracking().Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    public Task<PurchaseInvoice?> FindPurchaseByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.PurchaseInvoices.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    /// <summary>
    /// Read-only copy with its lines. Use GetPurchaseForUpdateAsync to change an invoice.
    /// </summary>
    public Task<PurchaseInvoice?> GetPurchaseAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.PurchaseInvoices.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    public async Task<IReadOnlyList<PurchaseInvoice>> ListPurchasesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await _db.PurchaseInvoices.AsNoTracking().Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    /// <summary>
    /// Checks whether this supplier's invoice number was already recorded for the tenant. String
    /// equality follows the database's comparison rules.
    /// </summary>
    public Task<bool> SupplierInvoiceExistsAsync(Guid tenantId, Guid supplierId, string number, CancellationToken ct = default) =>
        _db.PurchaseInvoices.AnyAsync(p => p.TenantId == tenantId && p.SupplierId == supplierId && p.SupplierInvoiceNumber == number, ct);

    public Task<Voucher?> FindVoucherByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.Vouchers.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.IdempotencyKey == key, ct);

    /// <summary>
    /// Both dates are inclusive.
    /// </summary>
    public async Task<IReadOnlyList<Voucher>> ListVouchersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await _db.Vouchers.AsNoTracking().Where(v => v.TenantId == tenantId && v.Date >= from && v.Date <= to).ToListAsync(ct);

    public Task<StockTransfer?> FindTransferByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.StockTransfers.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    public Task<StockTransfer?> GetTransferAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.StockTransfers.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    /// <summary>
    /// Unlike the sales and purchase lists, transfers come with their lines.
    /// </summary>
    public async Task<IReadOnlyList<StockTransfer>> ListTransfersAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await _db.StockTransfers.AsNoTracking().Include(x => x.Lines).Where(x => x.TenantId == tenantId && x.Date >= from && x.Date <= to).ToListAsync(ct);

    public Task<StockCount?> FindCountByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.StockCounts.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    public Task<StockCount?> GetCountAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.StockCounts.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    /// <summary>
    /// Both dates are inclusive, and lines are loaded.
    /// </summary>
    public async Task<IReadOnlyList<StockCount>> ListCountsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default) =>
        await _db.StockCounts.AsNoTracking().Include(x => x.Lines).Where(x => x.TenantId == tenantId && x.Date >= from && x.Date <= to).ToListAsync(ct);

    public void Add(StockTransfer transfer) => _db.StockTransfers.Add(transfer);
    public void Add(StockCount count) => _db.StockCounts.Add(count);
    public void Add(SalesInvoice invoice) => _db.SalesInvoices.Add(invoice);
    public void Add(PurchaseInvoice invoice) => _db.PurchaseInvoices.Add(invoice);
    /// <summary>
    /// Tracked together with its lines, so changes to existing lines and to the line collection are
    /// saved with the invoice.
    /// </summary>
    public Task<SalesInvoice?> GetSalesForUpdateAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.SalesInvoices.Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);
    public Task<PurchaseInvoice?> GetPurchaseForUpdateAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.PurchaseInvoices.Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    /// <summary>
    /// Matches the invoice number exactly and returns an untracked copy with lines.
    /// </summary>
    public Task<SalesInvoice?> FindSalesByNumberAsync(Guid tenantId, string number, CancellationToken ct = default) =>
        _db.SalesInvoices.AsNoTracking().Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Number == number, ct);

    public Task<PurchaseInvoice?> FindPurchaseByNumberAsync(Guid tenantId, string number, CancellationToken ct = default) =>
        _db.PurchaseInvoices.AsNoTracking().Include(s => s.Lines)
            .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Number == number, ct);

    /// <summary>
    /// Untracked, unlike the other key lookups, so the result is for checking existence or reading
    /// only.
    /// </summary>
    public Task<SalesDebitNote?> FindSalesDebitNoteByKeyAsync(Guid tenantId, string key, CancellationToken ct = default) =>
        _db.SalesDebitNotes.AsNoTracking().FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    /// <summary>
    /// Read-only copy including lines.
    /// </summary>
    public Task<SalesDebitNote?> GetSalesDebitNoteAsync(Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.SalesDebitNotes.AsNoTracking().Include(s => s.Lines).FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);
}
