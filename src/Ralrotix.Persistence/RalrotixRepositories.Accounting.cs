/*
 * Tenant-scoped data access over the EF Core context for ledger lines, journal entries, tax codes,
 * audit logs and per-key number sequences. Read methods filter by tenant and mostly use
 * no-tracking queries, while Add methods only stage entities on the context, so nothing is written
 * until the context is saved by the caller. NextAsync and EnsureAfterAsync look up a sequence
 * among tracked entities first, then in the database, create the row when none exists, and leave
 * the counting to NumberSequence.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Auditing;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
{
    /// <summary>
    /// Forwards to GetLedgerLinesAsync, which takes the end date before the optional start date and
    /// the party before the token, so the arguments are reordered here.
    /// </summary>
    public Task<IReadOnlyList<LedgerLine>> GetPostedLinesAsync(
        Guid tenantId, DateOnly? from, DateOnly to, Guid? accountId, CancellationToken ct = default,
        Guid? partyId = null) => GetLedgerLinesAsync(tenantId, to, from, accountId, partyId, ct);

    /// <summary>
    /// Both bounds are inclusive, so passing the same date as from and to returns that one day's
    /// entries, each with its lines loaded.
    /// </summary>
    public async Task<IReadOnlyList<JournalEntry>> ListEntriesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await _db.JournalEntries.AsNoTracking().Include(e => e.Lines)
            .Where(e => e.TenantId == tenantId && e.PostingDate >= from && e.PostingDate <= to).ToListAsync(ct);

    public void Add(JournalEntry entry) => _db.JournalEntries.Add(entry);
    async Task<IReadOnlyList<Ralrotix.Domain.Tax.TaxCode>> ITaxCodeRepository.ListAsync(Guid tenantId, CancellationToken ct)
        => await _db.TaxCodes.AsNoTracking().Where(t => t.TenantId == tenantId).ToListAsync(ct);
    public void Add(Ralrotix.Domain.Tax.TaxCode taxCode) => _db.TaxCodes.Add(taxCode);
    /// <summary>
    /// Ignores global query filters so the row with the highest Sequence is found even if a filter
    /// would hide it; returns null when the tenant has no audit rows.
    /// </summary>
    public Task<Ralrotix.Domain.Auditing.AuditLog?> GetLastAsync(Guid tenantId, CancellationToken ct = default)
        => _db.AuditLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(a => a.TenantId == tenantId)
            .OrderByDescending(a => a.Sequence)
            .FirstOrDefaultAsync(ct);

    /// <summary>
    /// Unlike GetLastAsync this keeps the global query filters, so it can omit rows that
    /// GetLastAsync sees; the result is in ascending Sequence order.
    /// </summary>
    async Task<IReadOnlyList<Ralrotix.Domain.Auditing.AuditLog>> IAuditLogRepository.ListAsync(Guid tenantId, CancellationToken ct)
        => await _db.AuditLogs.AsNoTracking()
            .Where(a => a.TenantId == tenantId)
            .OrderBy(a => a.Sequence)
            .ToListAsync(ct);
    public void Add(Ralrotix.Domain.Auditing.AuditLog log) => _db.AuditLogs.Add(log);

    public async Task<long> NextAsync(Guid tenantId, string key, CancellationToken ct = default)
    {
        // Checking tracked entities first means a second call in the same unit of work reuses the
        // instance already advanced by Take, instead of reloading the unsaved, older value from
        // the database.
        var seq = _db.NumberSequences.Local.FirstOrDefault(s => s.TenantId == tenantId && s.Key == key);
        if (seq is null)
        {
            // On PostgreSQL the row is read with FOR UPDATE, which locks it until the surrounding
            // transaction ends; other providers read it without a lock.
            if (_db.Database.IsNpgsql())
                seq = (await _db.NumberSequences
                    .FromSqlInterpolated(
                        $"SELECT * FROM number_sequences WHERE tenant_id = {tenantId} AND seq_key = {key} FOR UPDATE")
                    .IgnoreQueryFilters()
                    .ToListAsync(ct)).FirstOrDefault();
            else
                seq = await _db.NumberSequences.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Key == key, ct);
        }
        if (seq is null)
        {
            seq = new NumberSequence(tenantId, key);
            _db.NumberSequences.Add(seq);
        }
        // Take changes the tracked entity, so the new counter is stored only when the context is
        // saved.
        return seq.Take();
    }

    /// <summary>
    /// Reads only saved rows, so numbers taken but not yet saved are not reflected.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, long>> LastUsedAsync(Guid tenantId, IReadOnlyCollection<string> prefixes, CancellationToken ct = default)
    {
        var rows = await _db.NumberSequences.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.TenantId == tenantId).ToListAsync(ct);
        // Keys match when they start with a prefix plus a hyphen: prefix INV matches INV-A but not
        // INVX-A; a NextValue of 8 reports 7 as last used.
        return rows.Where(r => prefixes.Any(p => r.Key.StartsWith(p + "-", StringComparison.Ordinal)))
            .ToDictionary(r => r.Key, r => r.NextValue - 1);
    }

    /// <summary>
    /// Same tracked-then-database lookup as NextAsync but without the PostgreSQL row lock; the
    /// adjusted sequence is stored when the context is saved.
    /// </summary>
    public async Task<bool> EnsureAfterAsync(Guid tenantId, string key, long lastUsed, CancellationToken ct = default)
    {
        var seq = _db.NumberSequences.Local.FirstOrDefault(s => s.TenantId == tenantId && s.Key == key)
                  ?? await _db.NumberSequences.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Key == key, ct);
        if (seq is null)
        {
            seq = new NumberSequence(tenantId, key);
            _db.NumberSequences.Add(seq);
        }
        return seq.EnsureAfter(lastUsed);
    }
}
