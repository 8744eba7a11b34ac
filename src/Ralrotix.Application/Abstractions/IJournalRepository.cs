using Ralrotix.Domain.Accounting;

namespace Ralrotix.Application.Abstractions;

/// <summary>Journal entry repository optimised for reporting.</summary>
public interface IJournalRepository
{
    Task<JournalEntry> GetAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    /// <summary>Existing entry for an idempotency key, or null — the engine's
    /// dedup lookup for replayed commands.</summary>
    Task<JournalEntry> FindByIdempotencyKeyAsync(Guid tenantId, string key, CancellationToken ct = default);

    /// <summary>
    /// Drafts do not appear in GetPostedLinesAsync, which returns posted lines only. This count is
    /// how a caller sees that a date range still holds unposted entries.
    /// </summary>
    Task<int> CountDraftsAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Whether an account has any lines at all — gate for deleting it.</summary>
    Task<bool> AccountHasPostingsAsync(Guid tenantId, Guid accountId, CancellationToken ct = default);

    Task<IReadOnlyList<JournalEntry>> ListEntriesAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct = default);

    /// <summary>Posted entry lines joined with their header, for reporting.
    /// <paramref name="from"/> is optional: null means "from the beginning",
    /// used by cumulative reports (balance sheet) spanning all prior years.
    /// <paramref name="partyId"/> is the optional per-customer/supplier slice;
    /// null leaves it unrestricted.</summary>
    Task<IReadOnlyList<LedgerLine>> GetPostedLinesAsync(
        Guid tenantId, DateOnly? from, DateOnly to, Guid? accountId,
        CancellationToken ct = default, Guid? partyId = null);

    /// <summary>
    /// Synchronous, with no token, unlike every lookup in this repository.
    /// </summary>
    void Add(JournalEntry entry);
}
