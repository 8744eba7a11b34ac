using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Accounting;

/// <summary>
/// Builds and posts a system journal entry from business documents (purchases, sales, payroll…) using the
/// account-mapping engine — the single gateway every module uses so automatically-generated journals can
/// never bypass the posting rules (idempotency and the posting engine's checks).
/// </summary>
public sealed record AutoPostingRequest(
    JournalSource Source,
    Guid? SourceId,
    string Reference,
    DateOnly DocumentDate,
    DateOnly PostingDate,
    string Description,
    IReadOnlyList<PostingLine> Lines,
    string IdempotencyKey,
    /// <summary>The voucher's branch (الفرع) dimension.</summary>
    Guid? BranchId = null,
    /// <summary>Account-targeted lines that post straight to a specific account rather than through the
    /// role mapping.</summary>
    IReadOnlyList<AccountPostingLine>? AccountLines = null);

public sealed class AutoPostingService(
    IJournalRepository journals,
    IAccountRepository accounts,
    ITenantRepository tenants,
    PostingEngine engine,
    ICurrentUser current,
    IClock clock)
{
    public async Task<PostResult> PostAsync(AutoPostingRequest request, CancellationToken ct)
    {
        if (!current.IsAuthenticated) throw new UnauthenticatedException();

        // Re-delivery of the same source document returns the existing result instead of duplicating.
        var existing = await journals.FindByIdempotencyKeyAsync(current.TenantId, request.IdempotencyKey, ct);
        // The true flag marks a replay; a stored entry without a number yields an empty string.
        if (existing is not null) return new PostResult(existing.Id, existing.Number ?? "", true);

        var tenant = await tenants.GetAsync(current.TenantId, ct)
                     ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        var mappings = await accounts.GetMappingsAsync(current.TenantId, ct);

        // The entry is always in the tenant's base currency, with base and transaction currency
        // equal and rate 1, so callers must supply amounts already in base currency.
        var entry = JournalEntry.CreateDraft(current.TenantId, request.DocumentDate, request.PostingDate,
            request.Description, tenant.BaseCurrency, tenant.BaseCurrency, exchangeRate: 1m,
            request.Source, current.UserId, clock.UtcNow, request.SourceId, request.Reference, request.BranchId,
            request.IdempotencyKey);

        foreach (var line in request.Lines)
        {
            // A single unmapped role fails the whole request before the draft is added to the
            // repository, so no partial entry is registered.
            if (!mappings.TryGetValue(line.Role, out var accountId))
                throw new ValidationException("mapping.missing",
                    $"لم يتم تحديد الحساب المقابل للعملية «{line.Role}». أكمل إعداد الحسابات المقابلة.");
            entry.AddLine(accountId, line.Debit, line.Credit, line.Description, partyId: line.PartyId);
        }
        // Account-targeted lines follow the role-mapped lines; a null list adds nothing.
        foreach (var account in request.AccountLines ?? [])
            entry.AddLine(account.AccountId, account.Debit, account.Credit, account.Description, partyId: account.PartyId);
        journals.Add(entry);

        // The number comes from the posting engine, so it exists only after this call succeeds.
        var number = await engine.PostAsync(entry, current.UserId, ct);
        return new PostResult(entry.Id, number, false) { Entry = entry };
    }

    /// <summary>Reverses a previously posted system journal entry (audit trail preserved), e.g. when a
    /// linked document is voided. The reversal is idempotent on the original entry.</summary>
    public async Task<PostResult> ReverseSystemEntryAsync(
        Guid entryId, DateOnly reversalDate, string reason, CancellationToken ct)
    {
        if (!current.IsAuthenticated) throw new UnauthenticatedException();
        var original = await journals.GetAsync(current.TenantId, entryId, ct)
                       ?? throw new NotFoundException("journal.not_found", "القيد غير موجود.");

        // The key depends only on the original entry, so reversing it again returns the first
        // reversal; for example, id X always maps to "reversal:X".
        var key = $"reversal:{original.Id}";
        var existing = await journals.FindByIdempotencyKeyAsync(current.TenantId, key, ct);
        if (existing is not null) return new PostResult(existing.Id, existing.Number ?? "", true);

        var reversal = original.CreateReversalDraft(reversalDate, reason, current.UserId, clock.UtcNow);
        journals.Add(reversal);
        var number = await engine.PostAsync(reversal, current.UserId, ct);
        // This runs only after the reversal posts without throwing.
        original.MarkReversed(reversal.Id);
        return new PostResult(reversal.Id, number, false);
    }
}
