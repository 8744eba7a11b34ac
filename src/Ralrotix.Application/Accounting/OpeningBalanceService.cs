/*
 * Imports opening balances as one journal entry with source OpeningBalance, dated `asOf` and kept
 * in the tenant's base currency at rate 1. All work runs inside one unit-of-work transaction.
 * First, a lookup by idempotency key returns an existing entry. Otherwise, lines are resolved by
 * trimmed account code, rounded, and added. Any imbalance is booked to the account mapped to
 * OpeningBalanceEquity. The entry is then posted through PostingEngine and saved.
 */
namespace Ralrotix.Application.Accounting;

using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Common;

/// <summary>One imported opening-balance line, identified by account CODE.</summary>
public sealed record OpeningBalanceLine(string AccountCode, decimal Debit, decimal Credit);

/// <summary>
/// AlreadyExisted marks a retry that found an earlier entry. In that case BalancingDifference is
/// reported as 0 instead of the original difference.
/// </summary>
public sealed record OpeningBalanceResult(Guid EntryId, string Number, decimal BalancingDifference, bool AlreadyExisted);

/// <summary>Imports opening balances as one Opening journal entry.</summary>
public sealed class OpeningBalanceService
{
    private readonly IJournalRepository _journals;
    private readonly IAccountRepository _accounts;
    private readonly ITenantRepository _tenants;
    private readonly PostingEngine _engine;
    private readonly IUnitOfWork _uow;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public OpeningBalanceService(IJournalRepository journals, IAccountRepository accounts, ITenantRepository tenants,
        PostingEngine engine, IUnitOfWork uow, ICurrentUser current, IClock clock)
    {
        _journals = journals; _accounts = accounts; _tenants = tenants;
        _engine = engine; _uow = uow; _current = current; _clock = clock;
    }

    /// <summary>
    /// Posts the import as a balanced entry; any difference is booked against the mapped
    /// opening-balances account as its own balancing line.
    /// Idempotent on the key: a retry returns the same entry.
    /// </summary>
    public Task<OpeningBalanceResult> ImportAsync(
        DateOnly asOf, IReadOnlyList<OpeningBalanceLine> lines, string idempotencyKey,
        CancellationToken ct = default)
    {
        // The permission and empty-input checks run before any transaction starts.
        _current.Demand("opening_balances.import");
        if (lines.Count == 0)
            throw new ValidationException("opening.empty", "لا توجد أرصدة للاستيراد.");

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // The key lookup happens inside the transaction, before any other reads or writes.
            var existing = await _journals.FindByIdempotencyKeyAsync(_current.TenantId, idempotencyKey, t);
            if (existing is not null)
                return new OpeningBalanceResult(existing.Id, existing.Number ?? "", 0m, true);

            var tenant = await _tenants.GetAsync(_current.TenantId, t)
                ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            var mappings = await _accounts.GetMappingsAsync(_current.TenantId, t);
            // Without this mapping the entry could not be balanced, so the import stops here.
            if (!mappings.TryGetValue(AccountRole.OpeningBalanceEquity, out var equityAccount))
                throw new ValidationException("mapping.missing", "لم يتم تحديد حساب الأرصدة الافتتاحية.");
            var entry = JournalEntry.CreateDraft(
                _current.TenantId, asOf, asOf, "الأرصدة الافتتاحية", tenant.BaseCurrency,
                tenant.BaseCurrency, 1m, JournalSource.OpeningBalance, _current.UserId, _clock.UtcNow,
                idempotencyKey: idempotencyKey);
            // A 1-based row counter, used only in the error message for an unknown code.
            var row = 0;
            foreach (var l in lines)
            {
                row++;
                // The code is resolved before the zero check, so an unknown code aborts the import
                // even on a zero line.
                var account = await _accounts.GetByCodeAsync(_current.TenantId, l.AccountCode.Trim(), t)
                    ?? throw new ValidationException("opening.account_not_found",
                        $"السطر {row}: الحساب «{l.AccountCode}» غير موجود.");
                if (l.Debit == 0 && l.Credit == 0) continue;
                // Amounts are rounded through MoneyMath before being added, so the totals and the
                // difference use rounded values.
                entry.AddLine(account.Id, MoneyMath.Round(l.Debit), MoneyMath.Round(l.Credit), "رصيد افتتاحي");
            }
            // For example, debits of 1000 and credits of 700 give a difference of 300. The equity
            // account then gets a 300 credit, which brings both totals to 1000.
            var diff = entry.TotalDebit - entry.TotalCredit;
            if (diff > 0) entry.AddLine(equityAccount, 0m, diff, "فرق الأرصدة الافتتاحية");
            else if (diff < 0) entry.AddLine(equityAccount, -diff, 0m, "فرق الأرصدة الافتتاحية");
            _journals.Add(entry);
            // The entry is registered with the repository before posting. The number comes from
            // the posting engine, and changes are saved only after posting.
            var number = await _engine.PostAsync(entry, _current.UserId, t);
            await _uow.SaveChangesAsync(t);
            // The signed difference is returned: positive means a credit was booked to equity,
            // negative means a debit.
            return new OpeningBalanceResult(entry.Id, number, diff, false);
        }, ct);
    }
}
