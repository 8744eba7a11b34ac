/*
 * Manages the current tenant's journal entries. Each public method first checks a permission on
 * the current user. Entries are loaded only through the current tenant's id, so an id from another
 * tenant is reported as not found. Drafts are created and edited with a single save. Posting,
 * create-and-post and reversal run inside `ExecuteInTransactionAsync`, so the loaded entry, the
 * number from `PostingEngine` and the saved rows belong to one transaction. Create-and-post and
 * reversal look up an idempotency key first and return the earlier entry instead of making a
 * second one.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;

namespace Ralrotix.Application.Accounting;

/// <summary>
/// Dependencies come through the primary constructor. `current` supplies the tenant id, the user id
/// and the permission checks used by every public method.
/// </summary>
public sealed class JournalService(
    IJournalRepository journals, ITenantRepository tenants, PostingEngine engine,
    ApprovalService approvals, IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
{
    /// <summary>إنشاء مسودة قيد (لا يحدث أثر على دفتر الأستاذ).</summary>
    public async Task<Guid> CreateDraftAsync(JournalInput input, CancellationToken ct = default)
    {
        // The permission check runs before the tenant lookup or any repository work.
        current.Demand("journal.create");
        var entry = await BuildDraftAsync(input, ct);
        journals.Add(entry);
        // The audit payload holds only the description, the posting date and the line count, not
        // the lines themselves.
        await audit.WriteAsync(current.TenantId, current.UserId, "journal.draft_create", "journal_entry",
            entry.Id, new { entry.Description, entry.PostingDate, Lines = entry.Lines.Count }, ct);
        await uow.SaveChangesAsync(ct);
        return entry.Id;
    }

    /// <summary>تعديل مسودة قيد. القيود المُرحَّلة لا تُعدَّل — يُستخدم العكس.</summary>
    public async Task UpdateDraftAsync(Guid entryId, JournalInput input, CancellationToken ct = default)
    {
        current.Demand("journal.create");
        var entry = await GetOwnedAsync(entryId, ct);
        var tenant = await tenants.GetAsync(current.TenantId, ct)
            ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // If the currency is omitted, the tenant's base currency is used. A base-currency entry
        // always gets rate 1, even if a rate was supplied. A foreign currency with no rate throws
        // `journal.rate_required`.
        var currency = input.CurrencyCode ?? tenant.BaseCurrency;
        var rate = currency == tenant.BaseCurrency ? 1m
            : input.ExchangeRate ?? throw new ValidationException("journal.rate_required", "سعر الصرف مطلوب للعملة الأجنبية.");
        entry.UpdateHeader(input.DocumentDate, input.PostingDate, input.Description, input.Reference,
            currency, rate, input.BranchId);
        // Lines are replaced as a whole, so the input must carry the complete set of lines. An
        // input with zero lines leaves the draft with none.
        entry.ClearLines();
        foreach (var l in input.Lines)
            entry.AddLine(l.AccountId, l.Debit, l.Credit, l.Description, l.CostCenterId, l.ProjectId);
        await audit.WriteAsync(current.TenantId, current.UserId, "journal.draft_update", "journal_entry",
            entry.Id, new { entry.Description, Lines = entry.Lines.Count }, ct);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>ترحيل مسودة قائمة.</summary>
    public Task<PostResult> PostAsync(Guid entryId, CancellationToken ct = default)
    {
        current.Demand("journal.post");
        // The load, the posting and the save share the transaction's token `t`. The result carries
        // the number that `engine.PostAsync` returned.
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var entry = await GetOwnedAsync(entryId, t);
            var number = await engine.PostAsync(entry, current.UserId, t);
            await uow.SaveChangesAsync(t);
            return new PostResult(entry.Id, number, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>إنشاء قيد وترحيله في عملية واحدة.</summary>
    public Task<PostResult> CreateAndPostAsync(JournalInput input, CancellationToken ct = default)
    {
        // Both permissions are needed, because this call both creates and posts an entry.
        current.DemandAll("journal.create", "journal.post");
        // The key is mandatory here because the replay lookup below depends on it.
        if (string.IsNullOrWhiteSpace(input.IdempotencyKey))
            throw new ValidationException("idempotency.required", "مفتاح عدم التكرار مطلوب لهذه العملية.");

        return uow.ExecuteInTransactionAsync(async t =>
        {
            // The lookup runs inside the transaction, before anything is built. A repeated call
            // with the same key returns the earlier entry with `AlreadyExisted` true. A null
            // number becomes an empty string.
            var replay = await journals.FindByIdempotencyKeyAsync(current.TenantId, input.IdempotencyKey, t);
            if (replay is not null)
                return new PostResult(replay.Id, replay.Number ?? "", AlreadyExisted: true);

            var entry = await BuildDraftAsync(input, t);
            journals.Add(entry);
            var number = await engine.PostAsync(entry, current.UserId, t);
            await uow.SaveChangesAsync(t);
            return new PostResult(entry.Id, number, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>
    /// العكس: ينشئ قيداً عكسياً مرحلاً بالتسلسل ويصل الأصلي به. هذه هي طريقة تصحيح قيد
    /// مُرحَّل — لا نحذفه ولا نُعدِّله.
    /// </summary>
    public Task<PostResult> ReverseAsync(Guid entryId, DateOnly reversalDate, string reason,
        Guid? approvalId = null, CancellationToken ct = default)
    {
        current.Demand("journal.reverse");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var original = await GetOwnedAsync(entryId, t);
            // Only `Manual` and `OpeningBalance` entries can be reversed here. Any other source is
            // rejected with `journal.reverse_document_entry`.
            if (original.Source is not (JournalSource.Manual or JournalSource.OpeningBalance))
                throw new ValidationException("journal.reverse_document_entry",
                    "هذا القيد ناتج عن مستند (فاتورة أو سند أو تسوية). عدّل المستند نفسه أو ألغه "
                    + "ليُعكس قيده تلقائياً.");

            // The lookup key is "reversal:" followed by the original id. If an entry with that key
            // exists, it is returned with `AlreadyExisted` true and no second reversal is made.
            var replay = await journals.FindByIdempotencyKeyAsync(current.TenantId,
                $"reversal:{original.Id}", t);
            if (replay is not null)
                return new PostResult(replay.Id, replay.Number ?? "", AlreadyExisted: true);

            var tenant = await tenants.GetAsync(current.TenantId, t)
                ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            // An approval is consumed only when the tenant has dual approval turned on. Otherwise
            // `approvalId` is ignored and may be null.
            if (tenant.DualApprovalForSensitiveOperations)
                await approvals.ConsumeAsync(approvalId, "journal.reverse", "journal_entry",
                    original.Id, t);

            // The reversal draft is added before posting, so the posting engine and the later save
            // both work on an entry that the repository tracks.
            var reversal = original.CreateReversalDraft(reversalDate, reason, current.UserId, clock.UtcNow);
            journals.Add(reversal);

            var number = await engine.PostAsync(reversal, current.UserId, t);
            // The original is linked to the reversal's id only after the reversal has posted
            // successfully.
            original.MarkReversed(reversal.Id);

            await audit.WriteAsync(current.TenantId, current.UserId,
                action: "journal.reverse", entityType: "journal_entry", entityId: original.Id,
                data: new { OriginalNumber = original.Number, ReversalNumber = number, Reason = reason },
                ct: t);

            // A single save at the end covers the new reversal and the link on the original.
            await uow.SaveChangesAsync(t);
            return new PostResult(reversal.Id, number, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>قراءة قيد مع أطرافه، لاستعراضه في الواجهة.</summary>
    public async Task<JournalView> GetAsync(Guid entryId, CancellationToken ct = default)
    {
        current.Demand("journal.view");
        var e = await GetOwnedAsync(entryId, ct);
        return new JournalView(e.Id, e.Number, e.Status, e.Source, e.DocumentDate, e.PostingDate,
            e.Description, e.Reference, e.CurrencyCode, e.ExchangeRate, e.TotalDebit, e.TotalCredit,
            e.ReversalOfId, e.ReversedById,
            e.Lines.Select(l => new JournalLineView(l.LineNo, l.AccountId, l.Debit, l.Credit,
                l.DebitBase, l.CreditBase, l.Description, l.CostCenterId, l.ProjectId, l.IsRounding)).ToList());
    }

    /// <summary>قيود الفترة مع تفاصيلها، للعرض والمراجعة.</summary>
    public async Task<IReadOnlyList<JournalSummary>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        current.Demand("journal.view");
        if (from > to) throw new ValidationException("report.range", "تاريخ البداية بعد تاريخ النهاية.");
        var entries = await journals.ListEntriesAsync(current.TenantId, from, to, ct);
        // Entries are sorted by newest posting date first, then by number in ordinal descending
        // order. An entry with no number is sorted as "~", which ranks above digits and ASCII
        // letters. For example, on one date the order is an unnumbered entry, then "JV-0012", then
        // "JV-0009".
        return entries.OrderByDescending(e => e.PostingDate).ThenByDescending(e => e.Number ?? "~", StringComparer.Ordinal)
            .Select(e => new JournalSummary(e.Id, e.Number, e.Status, e.Source, e.DocumentDate, e.PostingDate,
                e.Description, e.Reference, e.TotalDebitBase, e.ReversalOfId, e.ReversedById)).ToList();
    }

    // ----------------------------------------------------------------- internals

    private async Task<JournalEntry> GetOwnedAsync(Guid entryId, CancellationToken ct) =>
        await journals.GetAsync(current.TenantId, entryId, ct)
        ?? throw new NotFoundException("journal.not_found", "القيد غير موجود.");

    /// <summary>
    /// Shared by `CreateDraftAsync` and `CreateAndPostAsync`. It repeats the currency and rate
    /// rules of `UpdateDraftAsync`, marks every built entry as `Manual`, and stores the optional
    /// idempotency key.
    /// </summary>
    private async Task<JournalEntry> BuildDraftAsync(JournalInput input, CancellationToken ct)
    {
        var tenant = await tenants.GetAsync(current.TenantId, ct)
            ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");

        var currency = input.CurrencyCode ?? tenant.BaseCurrency;
        var rate = currency == tenant.BaseCurrency ? 1m
            : input.ExchangeRate ?? throw new ValidationException("journal.rate_required", "سعر الصرف مطلوب للعملة الأجنبية.");

        var entry = JournalEntry.CreateDraft(current.TenantId, input.DocumentDate, input.PostingDate,
            input.Description, currency, tenant.BaseCurrency, rate, JournalSource.Manual,
            current.UserId, clock.UtcNow, reference: input.Reference, branchId: input.BranchId,
            idempotencyKey: input.IdempotencyKey);

        foreach (var l in input.Lines)
            entry.AddLine(l.AccountId, l.Debit, l.Credit, l.Description, l.CostCenterId, l.ProjectId);
        return entry;
    }
}

/// <summary>
/// Holds one row per account with opening, period and closing amounts, each split into a debit
/// column and a credit column.
/// </summary>
public sealed record TrialBalanceRow(Guid AccountId, string Code, string NameAr, string? NameEn, AccountType Type,
    decimal OpeningDebit, decimal OpeningCredit, decimal PeriodDebit, decimal PeriodCredit,
    decimal ClosingDebit, decimal ClosingCredit);
