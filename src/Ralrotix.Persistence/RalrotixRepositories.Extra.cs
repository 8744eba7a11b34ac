/*
 * Tenant-scoped EF Core queries over debit notes, sales and purchase returns, invoices,
 * quotations, orders, employees and e-invoice devices, all run through the shared `_db` context.
 * Every query filters on the tenant id, so a matching id from another tenant yields null or is
 * left out. List methods read untracked snapshots, and each date range includes both ends. Key
 * lookups and some Get methods return tracked entities, so changes to them are written by the
 * context's next save. The Add overloads only stage entities in that context, and they persist
 * when the caller saves it.
 */
using Microsoft.EntityFrameworkCore;
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Payroll;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
{
    /// <summary>
    /// Both bounds are inclusive, so passing the same day as from and to returns the notes issued
    /// on that day. Lines are loaded, and the results are not tracked.
    /// </summary>
    public async Task<IReadOnlyList<SalesDebitNote>> ListSalesDebitNotesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.SalesDebitNotes.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    /// <summary>
    /// Only notes in Posted status that point at the given invoice are returned; notes in any other
    /// status are left out.
    /// </summary>
    public async Task<IReadOnlyList<SalesDebitNote>> ListSalesDebitNotesForInvoiceAsync(Guid tenantId, Guid invoiceId, CancellationToken ct = default)
        => await _db.SalesDebitNotes.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.OriginalInvoiceId == invoiceId && s.Status == DocumentStatus.Posted).ToListAsync(ct);

    /// <summary>
    /// Only marks the note as added in the context; no database write happens until the context is
    /// saved.
    /// </summary>
    public void Add(SalesDebitNote note) => _db.SalesDebitNotes.Add(note);

    /// <summary>
    /// Returns null when no return for this tenant carries the key. The result is tracked, and its
    /// Lines are not loaded.
    /// </summary>
    public Task<SalesReturn?> FindSalesReturnByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => _db.SalesReturns.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    /// <summary>
    /// Untracked with lines, so edits to the result are not picked up by a later save on this
    /// context.
    /// </summary>
    public Task<SalesReturn?> GetSalesReturnAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.SalesReturns.AsNoTracking().Include(s => s.Lines)
                .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    /// <summary>
    /// Headers only: Lines is not loaded here, unlike ListSalesReturnsWithLinesAsync, which covers
    /// the same range.
    /// </summary>
    public async Task<IReadOnlyList<SalesReturn>> ListSalesReturnsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.SalesReturns.AsNoTracking().Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    /// <summary>
    /// Restricted to Posted returns against the one invoice, with their lines.
    /// </summary>
    public async Task<IReadOnlyList<SalesReturn>> ListSalesReturnsForInvoiceAsync(Guid tenantId, Guid invoiceId, CancellationToken ct = default)
        => await _db.SalesReturns.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.OriginalInvoiceId == invoiceId && s.Status == DocumentStatus.Posted).ToListAsync(ct);

    /// <summary>
    /// Same key lookup as for sales returns: tracked, without lines, and null when nothing matches.
    /// </summary>
    public Task<PurchaseReturn?> FindPurchaseReturnByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => _db.PurchaseReturns.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.IdempotencyKey == key, ct);

    public Task<PurchaseReturn?> GetPurchaseReturnAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.PurchaseReturns.AsNoTracking().Include(s => s.Lines)
                .FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Id == id, ct);

    /// <summary>
    /// Inclusive date range with lines loaded, read without tracking.
    /// </summary>
    public async Task<IReadOnlyList<SalesInvoice>> ListSalesWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.SalesInvoices.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    public async Task<IReadOnlyList<PurchaseInvoice>> ListPurchasesWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.PurchaseInvoices.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    public async Task<IReadOnlyList<SalesReturn>> ListSalesReturnsWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.SalesReturns.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    public async Task<IReadOnlyList<PurchaseReturn>> ListPurchaseReturnsWithLinesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.PurchaseReturns.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    /// <summary>
    /// Headers only, without lines.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseReturn>> ListPurchaseReturnsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.PurchaseReturns.AsNoTracking().Where(s => s.TenantId == tenantId && s.IssueDate >= from && s.IssueDate <= to).ToListAsync(ct);

    /// <summary>
    /// Only Posted purchase returns that reference the invoice are included.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseReturn>> ListPurchaseReturnsForInvoiceAsync(Guid tenantId, Guid invoiceId, CancellationToken ct = default)
        => await _db.PurchaseReturns.AsNoTracking().Include(s => s.Lines)
                .Where(s => s.TenantId == tenantId && s.OriginalInvoiceId == invoiceId && s.Status == DocumentStatus.Posted).ToListAsync(ct);

    /// <summary>
    /// Overloads are picked by the argument's static type at compile time.
    /// </summary>
    public void Add(SalesReturn document) => _db.SalesReturns.Add(document);
    public void Add(PurchaseReturn document) => _db.PurchaseReturns.Add(document);

    public Task<Quotation?> FindQuotationByKeyAsync(Guid tenantId, string key, CancellationToken ct = default)
        => _db.Quotations.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    /// <summary>
    /// Unlike the return getters, this one is tracked, so changes to the quotation or its loaded
    /// lines are saved with the context.
    /// </summary>
    public Task<Quotation?> GetQuotationAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.Quotations.Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    public async Task<IReadOnlyList<Quotation>> ListQuotationsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.Quotations.AsNoTracking().Where(x => x.TenantId == tenantId && x.IssueDate >= from && x.IssueDate <= to).ToListAsync(ct);

    public void Add(Quotation quotation) => _db.Quotations.Add(quotation);

    /// <summary>
    /// Any kind other than Sales searches PurchaseOrders. Both branches return a tracked order
    /// without lines.
    /// </summary>
    public async Task<OrderDocument?> FindOrderByKeyAsync(Guid tenantId, OrderKind kind, string key, CancellationToken ct = default)
        => kind == OrderKind.Sales
            ? await _db.SalesOrders.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct)
            : await _db.PurchaseOrders.FirstOrDefaultAsync(x => x.TenantId == tenantId && x.IdempotencyKey == key, ct);

    /// <summary>
    /// Tracked and loaded with lines, and chosen by kind in the same way as FindOrderByKeyAsync.
    /// </summary>
    public async Task<OrderDocument?> GetOrderAsync(Guid tenantId, OrderKind kind, Guid id, CancellationToken ct = default)
        => kind == OrderKind.Sales
            ? await _db.SalesOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct)
            : await _db.PurchaseOrders.Include(x => x.Lines).FirstOrDefaultAsync(x => x.TenantId == tenantId && x.Id == id, ct);

    /// <summary>
    /// Cast&lt;OrderDocument&gt; gives both branches the same element type, so the conditional can
    /// return either list.
    /// </summary>
    public async Task<IReadOnlyList<OrderDocument>> ListOrdersAsync(Guid tenantId, OrderKind kind, DateOnly from, DateOnly to, CancellationToken ct = default)
        => kind == OrderKind.Sales
            ? await _db.SalesOrders.AsNoTracking().Where(x => x.TenantId == tenantId && x.IssueDate >= from && x.IssueDate <= to).Cast<OrderDocument>().ToListAsync(ct)
            : await _db.PurchaseOrders.AsNoTracking().Where(x => x.TenantId == tenantId && x.IssueDate >= from && x.IssueDate <= to).Cast<OrderDocument>().ToListAsync(ct);

    /// <summary>
    /// Returns every employee of the tenant with no status filter. The results are tracked.
    /// </summary>
    public async Task<IReadOnlyList<Employee>> ListEmployeesAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.Employees.Where(e => e.TenantId == tenantId).ToListAsync(ct);

    /// <summary>
    /// Tracked; null when the id is missing or belongs to another tenant.
    /// </summary>
    public Task<Employee?> GetEmployeeAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.Employees.FirstOrDefaultAsync(e => e.TenantId == tenantId && e.Id == id, ct);

    public void Add(Employee employee) => _db.Employees.Add(employee);

    /// <summary>
    /// Returns the first device that is not Retired. No ordering is applied, so if several qualify,
    /// the database decides which one comes first.
    /// </summary>
    public Task<EInvoiceDevice?> GetCurrentEInvoiceDeviceAsync(Guid tenantId, CancellationToken ct = default)
        => _db.EInvoiceDevices.FirstOrDefaultAsync(d => d.TenantId == tenantId && d.Status != EInvoiceDeviceStatus.Retired, ct);

    /// <summary>
    /// Staged only; it is persisted on the next save.
    /// </summary>
    public void Add(EInvoiceDevice device) => _db.EInvoiceDevices.Add(device);
}
