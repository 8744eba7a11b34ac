/*
 * Implements a large set of repository interfaces as one partial class over the Entity Framework
 * Core context `_db`. This part covers e-invoices, payroll, fixed assets, bank reconciliation, POS
 * shifts, workstations, print settings and workshop vehicles. Every query is scoped by an explicit
 * tenantId condition, and missing or foreign-tenant rows come back as null or as an empty list.
 * Get methods return tracked entities, so callers can change them. Most list methods use
 * AsNoTracking and return read-only snapshots. Add methods only stage entities in the context, and
 * none of these methods saves, so nothing is written until the caller saves the context.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tenancy;
using Ralrotix.Domain.Assets;
using Ralrotix.Domain.Banking;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Payroll;
using Ralrotix.Domain.Pos;
using Ralrotix.Domain.Printing;
using Ralrotix.Domain.Workshop;
using Ralrotix.Domain.Workstations;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
    : ITenantRepository,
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
      IFoodServiceRepository
{
    // ==========================================================
    // E-invoicing
    // ==========================================================

    public Task<EInvoiceDocument?> GetEInvoiceAsync(
        Guid tenantId, EInvoiceKind kind, Guid documentId,
        CancellationToken ct = default) =>
        _db.EInvoiceDocuments
            .Where(d => d.TenantId == tenantId && d.Kind == kind
                && d.DocumentId == documentId)
            .OrderByDescending(d => d.Icv)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Looks the record up by its own Id, not by the source document. The result is tracked, so
    /// changes the caller makes are written on the next save.
    /// </summary>
    public Task<EInvoiceDocument?> GetEInvoiceByIdAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.EInvoiceDocuments
            .FirstOrDefaultAsync(d => d.TenantId == tenantId && d.Id == id, ct);

    /// <summary>
    /// Both bounds are inclusive. With from and to on the same day, only that day's documents are
    /// returned, highest Icv first.
    /// </summary>
    public async Task<IReadOnlyList<EInvoiceDocument>> ListEInvoicesAsync(
        Guid tenantId, DateOnly from, DateOnly to,
        CancellationToken ct = default) =>
        await _db.EInvoiceDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId
                && d.IssueDate >= from && d.IssueDate <= to)
            .OrderByDescending(d => d.Icv)
            .ToListAsync(ct);

    /// <summary>
    /// Results stay tracked so callers can update each document's status. They are ordered lowest
    /// Icv first, the reverse of the other e-invoice lists.
    /// </summary>
    public async Task<IReadOnlyList<EInvoiceDocument>> ListPendingEInvoicesAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.EInvoiceDocuments
            .Where(d => d.TenantId == tenantId
                && d.Status == EInvoiceStatus.Pending)
            .OrderBy(d => d.Icv)
            .ToListAsync(ct);

    /// <summary>
    /// Has only a lower date bound, so everything issued on or after from is included. No Distinct
    /// is applied, so a document with several e-invoice rows yields its (Kind, DocumentId) pair
    /// once per row.
    /// </summary>
    public async Task<IReadOnlyList<(EInvoiceKind, Guid)>>
        ListEInvoicedDocumentIdsAsync(
            Guid tenantId, DateOnly from, CancellationToken ct = default)
    {
        // The anonymous projection is translated into the query, so only two columns are read. The
        // conversion to tuples happens in the continuation after the list arrives, and the same
        // token is passed to the continuation.
        return await _db.EInvoiceDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && d.IssueDate >= from)
            .Select(d => new { d.Kind, d.DocumentId })
            .ToListAsync(ct)
            .ContinueWith(
                t => (IReadOnlyList<(EInvoiceKind, Guid)>)
                    t.Result.Select(x => (x.Kind, x.DocumentId)).ToArray(), ct);
    }

    /// <summary>
    /// Only stages the document; it is inserted when the context is saved.
    /// </summary>
    public void Add(EInvoiceDocument document) =>
        _db.EInvoiceDocuments.Add(document);

    // ==========================================================
    // Payroll
    // ==========================================================

    public async Task<IReadOnlyList<PayrollRun>> ListPayrollRunsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.PayrollRuns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.TenantId == tenantId)
            .ToListAsync(ct);

    /// <summary>
    /// Lines are loaded with the run and tracked, so edits to either are saved together.
    /// </summary>
    public Task<PayrollRun?> GetPayrollRunAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.PayrollRuns.Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Id == id, ct);

    /// <summary>
    /// Adding the run also tracks any lines already attached to it, as EF Core adds the reachable
    /// graph.
    /// </summary>
    public void Add(PayrollRun run) => _db.PayrollRuns.Add(run);

    // ==========================================================
    // Fixed assets
    // ==========================================================

    public async Task<IReadOnlyList<FixedAsset>> ListAssetsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.FixedAssets.Where(a => a.TenantId == tenantId).ToListAsync(ct);

    /// <summary>
    /// Tracked lookup; returns null for an id belonging to another tenant.
    /// </summary>
    public Task<FixedAsset?> GetAssetAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.FixedAssets.FirstOrDefaultAsync(
            a => a.TenantId == tenantId && a.Id == id, ct);

    /// <summary>
    /// Staged only, like the other Add overloads.
    /// </summary>
    public void Add(FixedAsset asset) => _db.FixedAssets.Add(asset);

    /// <summary>
    /// Unlike the payroll list, this list is tracked and includes Lines, with no ordering applied.
    /// </summary>
    public async Task<IReadOnlyList<DepreciationRun>> ListDepreciationRunsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.DepreciationRuns.Include(r => r.Lines)
            .Where(r => r.TenantId == tenantId)
            .ToListAsync(ct);

    /// <summary>
    /// Staged together with its attached lines.
    /// </summary>
    public void Add(DepreciationRun run) => _db.DepreciationRuns.Add(run);

    // ==========================================================
    // Banking reconciliation
    // ==========================================================

    public async Task<IReadOnlyList<BankAccount>> ListBankAccountsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.BankAccounts.Where(b => b.TenantId == tenantId).ToListAsync(ct);

    /// <summary>
    /// Tracked, so balance or detail changes persist on save.
    /// </summary>
    public Task<BankAccount?> GetBankAccountAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.BankAccounts.FirstOrDefaultAsync(
            b => b.TenantId == tenantId && b.Id == id, ct);

    /// <summary>
    /// Staged only until the context is saved.
    /// </summary>
    public void Add(BankAccount bank) => _db.BankAccounts.Add(bank);

    /// <summary>
    /// Both Lines and Matches are included, so a caller can edit matching without further loads.
    /// </summary>
    public Task<BankReconciliation?> GetReconciliationAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.BankReconciliations
            .Include(r => r.Lines).Include(r => r.Matches)
            .FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Id == id, ct);

    /// <summary>
    /// A null bankAccountId disables the account condition and returns every reconciliation of the
    /// tenant. A value restricts the list to that account.
    /// </summary>
    public async Task<IReadOnlyList<BankReconciliation>> ListReconciliationsAsync(
        Guid tenantId, Guid? bankAccountId, CancellationToken ct = default) =>
        await _db.BankReconciliations.AsNoTracking()
            .Include(r => r.Lines).Include(r => r.Matches)
            .Where(r => r.TenantId == tenantId
                && (bankAccountId == null || r.BankAccountId == bankAccountId))
            .ToListAsync(ct);

    /// <summary>
    /// Staged along with any lines and matches already attached.
    /// </summary>
    public void Add(BankReconciliation reconciliation) =>
        _db.BankReconciliations.Add(reconciliation);

    /// <summary>
    /// Takes its whole result from GetMatchedJournalLineIdsAsync with the same three arguments.
    /// </summary>
    public Task<IReadOnlyCollection<Guid>> ListClearedJournalLinesAsync(
        Guid tenantId, Guid accountId, CancellationToken ct = default) =>
        GetMatchedJournalLineIdsAsync(tenantId, accountId, ct);

    // ==========================================================
    // POS
    // ==========================================================

    public Task<PosShift?> GetOpenShiftAsync(
        Guid tenantId, Guid userId, CancellationToken ct = default) =>
        _db.PosShifts.FirstOrDefaultAsync(
            s => s.TenantId == tenantId && s.UserId == userId
                && s.Status == PosShiftStatus.Open, ct);

    /// <summary>
    /// Returns the shift whatever its status, unlike the open-shift lookup.
    /// </summary>
    public Task<PosShift?> GetShiftAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.PosShifts.FirstOrDefaultAsync(
            s => s.TenantId == tenantId && s.Id == id, ct);

    /// <summary>
    /// Only the tenant condition runs in the database. All of the tenant's shifts are loaded, then
    /// the inclusive OpenedAt range is applied in memory. A shift opened exactly at to is kept.
    /// </summary>
    public async Task<IReadOnlyList<PosShift>> ListShiftsAsync(
        Guid tenantId, DateTimeOffset from, DateTimeOffset to,
        CancellationToken ct = default) =>
        (await _db.PosShifts.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .ToListAsync(ct))
        .Where(s => s.OpenedAt >= from && s.OpenedAt <= to)
        .ToList();

    /// <summary>
    /// Staged only; the shift becomes visible to queries after save.
    /// </summary>
    public void Add(PosShift shift) => _db.PosShifts.Add(shift);

    /// <summary>
    /// Movements are matched through ShiftId and returned untracked, in no set order.
    /// </summary>
    public async Task<IReadOnlyList<PosCashMovement>> ListCashMovementsAsync(
        Guid tenantId, Guid shiftId, CancellationToken ct = default) =>
        await _db.PosCashMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.ShiftId == shiftId)
            .ToListAsync(ct);

    /// <summary>
    /// Staged only until the context is saved.
    /// </summary>
    public void Add(PosCashMovement movement) => _db.PosCashMovements.Add(movement);

    /// <summary>
    /// Returns invoices whose PosShiftId equals the shift, used with returns and cash movements to
    /// total a shift.
    /// </summary>
    public async Task<IReadOnlyList<SalesInvoice>> ListSalesByShiftAsync(
        Guid tenantId, Guid shiftId, CancellationToken ct = default) =>
        await _db.SalesInvoices.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.PosShiftId == shiftId)
            .ToListAsync(ct);

    /// <summary>
    /// Same shift link as sales, read untracked.
    /// </summary>
    public async Task<IReadOnlyList<SalesReturn>> ListSalesReturnsByShiftAsync(
        Guid tenantId, Guid shiftId, CancellationToken ct = default) =>
        await _db.SalesReturns.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.PosShiftId == shiftId)
            .ToListAsync(ct);

    /// <summary>
    /// Chooses the target set by the order's runtime type.
    /// </summary>
    public void Add(OrderDocument order)
    {
        // Anything that is not a SalesOrder is cast to PurchaseOrder, so any other subtype throws
        // InvalidCastException here.
        if (order is SalesOrder s) _db.SalesOrders.Add(s);
        else _db.PurchaseOrders.Add((PurchaseOrder)order);
    }

    /// <summary>
    /// Staged only until the context is saved.
    /// </summary>
    public void Add(Voucher voucher) => _db.Vouchers.Add(voucher);

    // ---- Workstations ----

    public Task<Workstation?> GetByMachineAsync(
        Guid tenantId, string machineHash, CancellationToken ct = default) =>
        _db.Workstations.IgnoreQueryFilters().FirstOrDefaultAsync(
            w => w.TenantId == tenantId && w.MachineHash == machineHash, ct);

    /// <summary>
    /// Unlike the machine lookup and the list, this keeps global query filters, so a workstation
    /// they exclude returns null here.
    /// </summary>
    public Task<Workstation?> GetWorkstationAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        _db.Workstations.FirstOrDefaultAsync(
            w => w.TenantId == tenantId && w.Id == id, ct);

    /// <summary>
    /// IgnoreQueryFilters bypasses global filters, leaving the tenant condition as the only
    /// restriction.
    /// </summary>
    public async Task<IReadOnlyList<Workstation>> ListWorkstationsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.Workstations.IgnoreQueryFilters()
            .Where(w => w.TenantId == tenantId)
            .ToListAsync(ct);

    /// <summary>
    /// Staged only until the context is saved.
    /// </summary>
    public void Add(Workstation workstation) => _db.Workstations.Add(workstation);

    // ---- Print settings ----

    public Task<PrintSettings?> GetPrintSettingsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        _db.PrintSettings.IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.TenantId == tenantId, ct);

    /// <summary>
    /// Staged only. The getter returns the first row for a tenant, so extra rows are never read by
    /// it.
    /// </summary>
    public void Add(PrintSettings settings) => _db.PrintSettings.Add(settings);

    // ---- Workshop ----

    public Task<Vehicle?> GetVehicleAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => _db.Vehicles.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.Id == id, ct);

    /// <summary>
    /// Compares plateKey by exact equality with the stored PlateKey; this method does no
    /// normalization.
    /// </summary>
    public Task<Vehicle?> FindVehicleByPlateAsync(
        Guid tenantId, string plateKey, CancellationToken ct = default) =>
        _db.Vehicles.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.PlateKey == plateKey, ct);

    /// <summary>
    /// Exact VIN equality, tracked result.
    /// </summary>
    public Task<Vehicle?> FindVehicleByVinAsync(
        Guid tenantId, string vin, CancellationToken ct = default) =>
        _db.Vehicles.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.Vin == vin, ct);

    /// <summary>
    /// Untracked, unordered list of every vehicle of the tenant.
    /// </summary>
    public async Task<IReadOnlyList<Vehicle>> ListVehiclesAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await _db.Vehicles.AsNoTracking().Where(v => v.TenantId == tenantId).ToListAsync(ct);

    /// <summary>
    /// Staged only until the context is saved.
    /// </summary>
    public void Add(Vehicle vehicle) => _db.Vehicles.Add(vehicle);
}
