using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Auditing;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
{
    public async Task<IReadOnlyList<LedgerLine>> GetPostedLinesAsync(
        Guid tenantId, DateOnly? from, DateOnly to, Guid? accountId, CancellationToken ct = default,
        Guid? partyId = null)
    {
        var q = mv.JournalLines.AsNoTracking().Where(l =>
            l.TenantId == tenantId && l.Entry.Status == JournalEntryStatus.Posted && l.Entry.PostingDate <= to);
        if (from is not null) q = q.Where(l => l.Entry.PostingDate >= from);
        if (accountId is not null) q = q.Where(l => l.AccountId == accountId);
        if (partyId is not null) q = q.Where(l => l.PartyId == partyId);

        var rows = await q.Select(l => new
        {
            l.AccountId, l.Account.Code, l.Account.Name, l.Account.Type, l.PartyId,
            l.Entry.PostingDate, l.Entry.DocumentNumber, l.Entry.JournalCode, l.Entry.Narration,
            l.Entry.SourceType, l.Entry.SourceId, l.Line, l.Debit, l.Credit,
        }).ToListAsync(ct);

        return rows.Select(x => new LedgerLine(x.AccountId, x.Code, x.Name, x.Type, x.PartyId,
            x.PostingDate, x.DocumentNumber, x.JournalCode, x.Narration, x.SourceType, x.SourceId, x.Line, x.Debit, x.Credit)).ToList();
    }

    public async Task<IReadOnlyList<JournalEntry>> ListEntriesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default)
        => await mv.JournalEntries.AsNoTracking().Include(e => e.Lines)
            .Where(e => e.TenantId == tenantId && e.PostingDate >= from && e.PostingDate <= to).ToListAsync(ct);

    public void Add(JournalEntry entry) => mv.JournalEntries.Add(entry);
    async Task<IReadOnlyList<Ralrotix.Domain.Tax.TaxCode>> ITaxCodeRepository.ListAsync(Guid tenantId, CancellationToken ct)
        => await mv.TaxCodes.AsNoTracking().Where(t => t.TenantId == tenantId).ToListAsync(ct);
    public void Add(Ralrotix.Domain.Tax.TaxCode taxCode) => mv.TaxCodes.Add(taxCode);
    public Task<Ralrotix.Domain.Auditing.AuditLog?> GetLastAsync(Guid tenantId, CancellationToken ct = default)
        => mv.AuditLogs.IgnoreQueryFilters().AsNoTracking()
            .Where(a => a.TenantId == tenantId)
            .OrderByDescending(a => a.Sequence)
            .FirstOrDefaultAsync(ct);

    async Task<IReadOnlyList<Ralrotix.Domain.Auditing.AuditLog>> IAuditLogRepository.ListAsync(Guid tenantId, CancellationToken ct)
        => await mv.AuditLogs.AsNoTracking()
            .Where(a => a.TenantId == tenantId)
            .OrderBy(a => a.Sequence)
            .ToListAsync(ct);
    public void Add(Ralrotix.Domain.Auditing.AuditLog log) => mv.AuditLogs.Add(log);

    public async Task<long> NextAsync(Guid tenantId, string key, CancellationToken ct = default)
    {
        var seq = mv.NumberSequences.Local.FirstOrDefault(s => s.TenantId == tenantId && s.Key == key);
        if (seq is null)
        {
            if (mv.Database.IsNpgsql())
                seq = (await mv.NumberSequences
                    .FromSqlInterpolated(
                        $"SELECT * FROM number_sequences WHERE tenant_id = {tenantId} AND seq_key = {key} FOR UPDATE")
                    .IgnoreQueryFilters()
                    .ToListAsync(ct)).FirstOrDefault();
            else
                seq = await mv.NumberSequences.FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Key == key, ct);
        }
        if (seq is null)
        {
            seq = new NumberSequence(tenantId, key);
            mv.NumberSequences.Add(seq);
        }
        return seq.Take();
    }

    public async Task<IReadOnlyDictionary<string, long>> LastUsedAsync(Guid tenantId, IReadOnlyCollection<string> prefixes, CancellationToken ct = default)
    {
        var rows = await mv.NumberSequences.IgnoreQueryFilters().AsNoTracking()
            .Where(s => s.TenantId == tenantId).ToListAsync(ct);
        return rows.Where(r => prefixes.Any(p => r.Key.StartsWith(p + "-", StringComparison.Ordinal)))
            .ToDictionary(r => r.Key, r => r.NextValue - 1);
    }

    public async Task<bool> EnsureAfterAsync(Guid tenantId, string key, long lastUsed, CancellationToken ct = default)
    {
        var seq = mv.NumberSequences.Local.FirstOrDefault(s => s.TenantId == tenantId && s.Key == key)
                  ?? await mv.NumberSequences.IgnoreQueryFilters().FirstOrDefaultAsync(s => s.TenantId == tenantId && s.Key == key, ct);
        if (seq is null)
        {
            seq = new NumberSequence(tenantId, key);
            mv.NumberSequences.Add(seq);
        }
        return seq.EnsureAfter(lastUsed);
    }
}
