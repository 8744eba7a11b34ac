/*
 * Builds two read-only ledger reports from posted journal lines for the current tenant, after each
 * method checks the "reports.view" permission. The trial balance fetches every posted line up to
 * the end date and splits them at the start date into opening and period activity. The account
 * statement does the same for one account and carries a running balance line by line. Both use
 * base-currency amounts, and each line in a report comes from the lines fetched for it.
 */
namespace Ralrotix.Application.Accounting;

using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;

/// <summary>Ledger reads for reports: trial balance and per-account statement.</summary>
public sealed class LedgerQueryService
{
    private readonly IJournalRepository _journals;
    private readonly IAccountRepository _accounts;
    private readonly ICurrentUser _current;

    public LedgerQueryService(IJournalRepository journals, IAccountRepository accounts, ICurrentUser current)
    {
        _journals = journals; _accounts = accounts; _current = current;
    }

    /// <summary>Trial balance over [from, to]: opening = activity before `from`.</summary>
    public async Task<TrialBalance> GetTrialBalanceAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        _current.Demand("reports.view");
        if (from > to)
            throw new ValidationException("report.range", "تاريخ البداية بعد تاريخ النهاية.");
        // The null start bound fetches every posted line up to `to`, so lines before `from` can
        // supply the opening balance.
        var lines = await _journals.GetPostedLinesAsync(_current.TenantId, null, to, null, ct);
        var all = (await _accounts.ListAsync(_current.TenantId, ct)).ToDictionary(a => a.Id);
        // Grouping is over lines, so an account with no posted lines up to `to` gets no row.
        var rows = lines.GroupBy(l => l.AccountId).Select(g =>
        {
            var a = all[g.Key];
            var opening = g.Where(l => l.PostingDate < from).Sum(l => l.DebitBase - l.CreditBase);
            var periodDebit = g.Where(l => l.PostingDate >= from).Sum(l => l.DebitBase);
            var periodCredit = g.Where(l => l.PostingDate >= from).Sum(l => l.CreditBase);
            // The signed opening balance goes into one column: for example, 500 becomes (500, 0)
            // and -200 becomes (0, 200).
            var (od, oc) = Net(opening, 0);
            // Closing is opening plus period net: opening 500, period debit 100 and credit 800
            // give -200, which shows as credit 200.
            var (cd, cc) = Net(opening + (periodDebit - periodCredit), 0);
            return new TrialBalanceRow(a.Id, a.Code, a.NameAr, a.NameEn, a.Type,
                od, oc, periodDebit, periodCredit, cd, cc);
        }).OrderBy(r => r.Code, StringComparer.Ordinal).ToList();
        // The totals sum the rows, each of which already has one side of its opening and closing
        // set to zero.
        return new TrialBalance(from, to, rows,
            rows.Sum(r => r.OpeningDebit), rows.Sum(r => r.OpeningCredit),
            rows.Sum(r => r.PeriodDebit), rows.Sum(r => r.PeriodCredit),
            rows.Sum(r => r.ClosingDebit), rows.Sum(r => r.ClosingCredit));
    }

    /// <summary>Account statement: opening + lines + running balance.</summary>
    public async Task<AccountStatement> GetAccountStatementAsync(
        Guid accountId, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        _current.Demand("reports.view");
        var account = await _accounts.GetAsync(_current.TenantId, accountId, ct)
            ?? throw new NotFoundException("account.not_found", "الحساب غير موجود.");
        var lines = await _journals.GetPostedLinesAsync(_current.TenantId, null, to, accountId, ct);
        // The account's SignedBalance turns debit and credit sums before `from` into the opening
        // figure. The running balance and each line use the same rule.
        var opening = account.SignedBalance(
            lines.Where(l => l.PostingDate < from).Sum(l => l.DebitBase),
            lines.Where(l => l.PostingDate < from).Sum(l => l.CreditBase));
        var running = opening;
        var statement = new List<StatementLine>();
        // Posting date, then an ordinal compare of the entry number, sets the order for the
        // running balance.
        foreach (var l in lines.Where(l => l.PostingDate >= from)
                              .OrderBy(l => l.PostingDate).ThenBy(l => l.Number, StringComparer.Ordinal))
        {
            running += account.SignedBalance(l.DebitBase, l.CreditBase);
            statement.Add(new StatementLine(l.EntryId, l.Number, l.PostingDate, l.DocumentDate,
                l.LineDescription ?? l.Description, l.DebitBase, l.CreditBase, running));
        }
        // After the loop, the running balance is the closing balance.
        return new AccountStatement(account.Id, account.Code, account.NameAr, from, to, opening, statement, running);
    }

    /// <summary>
    /// Returns a non-negative pair where at least one side is zero. Every call here passes zero as
    /// credit.
    /// </summary>
    private static (decimal d, decimal c) Net(decimal debit, decimal credit)
        => debit >= credit ? (debit - credit, 0m) : (0m, credit - debit);
}
