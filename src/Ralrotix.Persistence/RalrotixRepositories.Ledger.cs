/*
 * Runs read-only, tenant-scoped ledger queries: posted journal lines with optional filters, the
 * ids of journal lines already matched in bank reconciliations, and e-invoice document references
 * issued from a given date. Each query turns off change tracking, joins or filters on the tenant,
 * and projects only the needed columns before it loads the rows. Nothing here writes or caches, so
 * the queries can run in any order.
 */
namespace Ralrotix.Persistence;

using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Threading;
using System.Linq.Expressions;
using System.ComponentModel;
using System.Collections.Generic;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Banking;
using Ralrotix.Domain.EInvoicing;
using Microsoft.EntityFrameworkCore;
using Npgsql;

/// <summary>
/// Implements GL/sub-ledger readers over RalrotixDbContext with LINQ projections.
/// </summary>
public sealed partial class RalrotixRepositories : ITenantRepository, IUserRepository,
    IAccountRepository, IFiscalRepository, IJournalRepository, ITaxCodeRepository,
    IAuditLogRepository, INumberSequenceRepository, IApprovalRepository,
    IPartyRepository, ICatalogRepository, IInventoryRepository, IDocumentRepository,
    IWorkstationRepository, IPrintSettingsRepository, IWorkshopRepository,
    IGroceryRepository, IFoodServiceRepository
{
    // Read queries must not pay for change tracking.
    public async Task<IReadOnlyList<LedgerLine>> GetLedgerLinesAsync(Guid tenantId, DateOnly to, DateOnly? from, Guid? accountId, Guid? partyId, CancellationToken ct)
    {
        // Both the line and its entry must belong to the tenant, and draft entries are left out,
        // so only posted or non-draft journals reach a ledger; the upper date bound is inclusive.
        var q = _db.JournalLines.AsNoTracking()
            .Join(_db.JournalEntries.AsNoTracking(), l => l.JournalEntryId, e => e.Id, (l, e) => new { l, e })
            .Where(x => x.l.TenantId == tenantId && x.e.TenantId == tenantId && x.e.Status != JournalStatus.Draft && x.e.PostingDate <= to);
        // With no from date the result runs from the first posting through to, which suits opening
        // balances; when given, both bounds are inclusive.
        if (from is { } f) q = q.Where(x => x.e.PostingDate >= f);
        // Filters combine with AND, and a null argument applies no filter for that dimension.
        if (accountId is { } a) q = q.Where(x => x.l.AccountId == a);
        if (partyId is { } pid) q = q.Where(x => x.l.PartyId == pid);
        // The projection runs in SQL and pairs each line's base debit and credit with its entry's
        // number, dates and description.
        return await q.Select(x => new LedgerLine(x.e.Id, x.e.Number, x.e.PostingDate, x.e.DocumentDate,
            x.e.Description, x.l.AccountId, x.l.DebitBase, x.l.CreditBase, x.l.Description, x.l.CostCenterId, x.l.PartyId, x.l.Id)).ToListAsync(ct);
    }

    /// <summary>
    /// Journal-line ids that already carry a bank match for the account —
    /// the "already matched" exclusion for auto-match. Tenant-scoped; the caller must
    /// already have verified the account belongs to the tenant.
    /// </summary>
    public async Task<IReadOnlyCollection<Guid>> GetMatchedJournalLineIdsAsync(Guid tenantId, Guid accountId, CancellationToken ct) =>
        await _db.BankMatches.AsNoTracking()
            .Join(_db.BankReconciliations.AsNoTracking(),
                m => m.ReconciliationId, r => r.Id, (m, r) => new { m, r })
            .Where(x => x.m.TenantId == tenantId && x.r.AccountId == accountId)
            .Select(x => x.m.JournalLineId)
            .ToListAsync(ct);

    public async Task<IReadOnlyList<(EInvoiceKind Kind, Guid DocumentId)>> GetEInvoiceDocumentsAsync(Guid tenantId, DateOnly from, CancellationToken ct)
    {
        // Projecting to an anonymous type keeps the query translatable, and the tuples are built
        // only after the rows are loaded.
        var rows = await _db.EInvoiceDocuments.AsNoTracking()
            .Where(d => d.TenantId == tenantId && d.IssueDate >= from)
            .Select(d => new { d.Kind, d.DocumentId }).ToListAsync(ct);
        // An empty query result yields an empty list, not null.
        return [.. rows.Select(x => (x.Kind, x.DocumentId))];
    }
}
