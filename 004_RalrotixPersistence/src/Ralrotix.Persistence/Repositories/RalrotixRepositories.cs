using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Administration;
using Ralrotix.Domain.Approvals;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Compliance;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Financial;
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
        mv.EInvoiceDocuments
            .Where(d => d.TenantId == tenantId && d.Kind == kind
                && d.DocumentId == documentId)
            .OrderByDescending(d => d.Icv)
            .FirstOrDefaultAsync(ct);

    public Task<EInvoiceDocument?> GetEInvoiceByIdAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.EInvoiceDocuments
            .FirstOrDefaultAsync(d => d.TenantId == tenantId && d.Id == id, ct);

    public async Task<IReadOnlyList<EInvoiceDocument>> ListEInvoicesAsync(
        Guid tenantId, DateOnly from, DateOnly to,
        CancellationToken ct = default) =>
        await mv.EInvoiceDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId
                && d.IssueDate >= from && d.IssueDate <= to)
            .OrderByDescending(d => d.Icv)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<EInvoiceDocument>> ListPendingEInvoicesAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.EInvoiceDocuments
            .Where(d => d.TenantId == tenantId
                && d.Status == EInvoiceStatus.UploadPending)
            .OrderBy(d => d.Icv)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<(EInvoiceKind Kind, Guid DocumentId)>>
        ListEInvoicedDocumentIdsAsync(
            Guid tenantId, DateOnly from, CancellationToken ct = default)
    {
        return await mv.EInvoiceDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && d.IssueDate >= from)
            .Select(d => new { d.Kind, d.DocumentId })
            .ToListAsync(ct)
            .ContinueWith(
                t => (IReadOnlyList<(EInvoiceKind, Guid)>)
                    t.Result.Select(x => (x.Kind, x.DocumentId)).ToArray(), ct);
    }

    public void Add(EInvoiceDocument document) =>
        mv.EInvoiceDocuments.Add(document);

    // ==========================================================
    // Payroll
    // ==========================================================

    public async Task<IReadOnlyList<PayrollRun>> ListPayrollRunsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.PayrollRuns.AsNoTracking().Include(r => r.Lines)
            .Where(r => r.TenantId == tenantId)
            .ToListAsync(ct);

    public Task<PayrollRun?> GetPayrollRunAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.PayrollRuns.Include(r => r.Lines)
            .FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Id == id, ct);

    public void Add(PayrollRun run) => mv.PayrollRuns.Add(run);

    // ==========================================================
    // Fixed assets
    // ==========================================================

    public async Task<IReadOnlyList<FixedAsset>> ListAssetsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.FixedAssets.Where(a => a.TenantId == tenantId).ToListAsync(ct);

    public Task<FixedAsset?> GetAssetAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.FixedAssets.FirstOrDefaultAsync(
            a => a.TenantId == tenantId && a.Id == id, ct);

    public void Add(FixedAsset asset) => mv.FixedAssets.Add(asset);

    public async Task<IReadOnlyList<DepreciationRun>> ListDepreciationRunsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.DepreciationRuns.Include(r => r.Lines)
            .Where(r => r.TenantId == tenantId)
            .ToListAsync(ct);

    public void Add(DepreciationRun run) => mv.DepreciationRuns.Add(run);

    // ==========================================================
    // Banking reconciliation
    // ==========================================================

    public async Task<IReadOnlyList<BankAccount>> ListBankAccountsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.BankAccounts.Where(b => b.TenantId == tenantId).ToListAsync(ct);

    public Task<BankAccount?> GetBankAccountAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.BankAccounts.FirstOrDefaultAsync(
            b => b.TenantId == tenantId && b.Id == id, ct);

    public void Add(BankAccount bank) => mv.BankAccounts.Add(bank);

    public Task<BankReconciliation?> GetReconciliationAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.BankReconciliations
            .Include(r => r.Lines).Include(r => r.Matches)
            .FirstOrDefaultAsync(r => r.TenantId == tenantId && r.Id == id, ct);

    public async Task<IReadOnlyList<BankReconciliation>> ListReconciliationsAsync(
        Guid tenantId, Guid? bankAccountId, CancellationToken ct = default) =>
        await mv.BankReconciliations.AsNoTracking()
            .Include(r => r.Lines).Include(r => r.Matches)
            .Where(r => r.TenantId == tenantId
                && (bankAccountId == null || r.BankAccountId == bankAccountId))
            .ToListAsync(ct);

    public void Add(BankReconciliation reconciliation) =>
        mv.BankReconciliations.Add(reconciliation);

    public async Task<IReadOnlyCollection<Guid>> ListClearedJournalLinesAsync(
        Guid tenantId, Guid accountId, CancellationToken ct = default)
    {
        var ids = await mv.BankMatches
            .Where(m => m.TenantId == tenantId
                && m.JournalEntryLineId != Guid.Empty
                && mv.JournalEntries.Any(e => e.Id == m.JournalEntryLineId
                    && e.AccountId == accountId))
            .Select(m => m.JournalEntryLineId)
            .ToListAsync(ct);
        return ids;
    }

    // ==========================================================
    // POS
    // ==========================================================

    public Task<PosShift?> GetOpenShiftAsync(
        Guid tenantId, Guid userId, CancellationToken ct = default) =>
        mv.PosShifts.FirstOrDefaultAsync(
            s => s.TenantId == tenantId && s.UserId == userId
                && s.Status == ShiftStatus.Open, ct);

    public Task<PosShift?> GetShiftAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.PosShifts.FirstOrDefaultAsync(
            s => s.TenantId == tenantId && s.Id == id, ct);

    public async Task<IReadOnlyList<PosShift>> ListShiftsAsync(
        Guid tenantId, DateTimeOffset from, DateTimeOffset to,
        CancellationToken ct = default) =>
        (await mv.PosShifts.AsNoTracking()
            .Where(s => s.TenantId == tenantId)
            .ToListAsync(ct))
        .Where(s => s.OpenedAt >= from && s.OpenedAt <= to)
        .ToList();

    public void Add(PosShift shift) => mv.PosShifts.Add(shift);

    public async Task<IReadOnlyList<PosCashMovement>> ListCashMovementsAsync(
        Guid tenantId, Guid shiftId, CancellationToken ct = default) =>
        await mv.PosCashMovements.AsNoTracking()
            .Where(m => m.TenantId == tenantId && m.ShiftId == shiftId)
            .ToListAsync(ct);

    public void Add(PosCashMovement movement) => mv.PosCashMovements.Add(movement);

    public async Task<IReadOnlyList<SalesInvoice>> ListSalesByShiftAsync(
        Guid tenantId, Guid shiftId, CancellationToken ct = default) =>
        await mv.SalesInvoices.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.PosShiftId == shiftId)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<SalesReturn>> ListSalesReturnsByShiftAsync(
        Guid tenantId, Guid shiftId, CancellationToken ct = default) =>
        await mv.SalesReturns.AsNoTracking()
            .Where(x => x.TenantId == tenantId && x.PosShiftId == shiftId)
            .ToListAsync(ct);

    public void Add(OrderDocument order)
    {
        if (order is SalesOrder s) mv.SalesOrders.Add(s);
        else mv.PurchaseOrders.Add((PurchaseOrder)order);
    }

    public void Add(Voucher voucher) => mv.Vouchers.Add(voucher);

    // ---- Workstations ----

    public Task<Workstation?> GetByMachineAsync(
        Guid tenantId, string machineHash, CancellationToken ct = default) =>
        mv.Workstations.IgnoreQueryFilters().FirstOrDefaultAsync(
            w => w.TenantId == tenantId && w.MachineHash == machineHash, ct);

    public Task<Workstation?> GetWorkstationAsync(
        Guid tenantId, Guid id, CancellationToken ct = default) =>
        mv.Workstations.FirstOrDefaultAsync(
            w => w.TenantId == tenantId && w.Id == id, ct);

    public async Task<IReadOnlyList<Workstation>> ListWorkstationsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.Workstations.IgnoreQueryFilters()
            .Where(w => w.TenantId == tenantId)
            .ToListAsync(ct);

    public void Add(Workstation workstation) => mv.Workstations.Add(workstation);

    // ---- Print settings ----

    public Task<PrintSettings?> GetPrintSettingsAsync(
        Guid tenantId, CancellationToken ct = default) =>
        mv.PrintSettings.IgnoreQueryFilters()
            .FirstOrDefaultAsync(p => p.TenantId == tenantId, ct);

    public void Add(PrintSettings settings) => mv.PrintSettings.Add(settings);

    // ---- Workshop ----

    public Task<Vehicle?> GetVehicleAsync(Guid tenantId, Guid id, CancellationToken ct = default)
        => mv.Vehicles.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.Id == id, ct);

    public Task<Vehicle?> FindVehicleByPlateAsync(
        Guid tenantId, string plateKey, CancellationToken ct = default) =>
        mv.Vehicles.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.PlateKey == plateKey, ct);

    public Task<Vehicle?> FindVehicleByVinAsync(
        Guid tenantId, string vin, CancellationToken ct = default) =>
        mv.Vehicles.FirstOrDefaultAsync(v => v.TenantId == tenantId && v.Vin == vin, ct);

    public async Task<IReadOnlyList<Vehicle>> ListVehiclesAsync(
        Guid tenantId, CancellationToken ct = default) =>
        await mv.Vehicles.AsNoTracking().Where(v => v.TenantId == tenantId).ToListAsync(ct);

    public void Add(Vehicle vehicle) => mv.Vehicles.Add(vehicle);
}
