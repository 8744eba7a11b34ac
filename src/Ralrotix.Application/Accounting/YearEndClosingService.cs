/*
 * Closes a fiscal year by bringing every revenue and expense account balance to zero against the
 * retained-earnings account. PreviewAsync and CloseAsync both demand "periods.close" and share
 * AnalyzeAsync, which loads the year, nets posted lines per revenue and expense account, resolves
 * the retained-earnings account and collects human-readable blockers. Preview only reports totals
 * and blockers. Close reruns the analysis inside a unit-of-work transaction, refuses on any
 * blocker, posts one closing entry dated the year end, closes the open periods and then the year,
 * audits, and saves.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Fiscal;

namespace Ralrotix.Application.Accounting;

/// <summary>
/// NetProfit is positive for a profit and negative for a loss; EntryNumber is empty when there was
/// nothing to post.
/// </summary>
public sealed record YearCloseResult(string EntryNumber, decimal NetProfit);

public sealed class YearEndClosingService
{
    private readonly IFiscalRepository fiscal;
    private readonly IJournalRepository journals;
    private readonly IAccountRepository accounts;
    private readonly AutoPostingService posting;
    private readonly IUnitOfWork uow;
    private readonly AuditService audit;
    private readonly ICurrentUser current;
    private readonly IClock clock;

    public YearEndClosingService(
        IFiscalRepository fiscal, IJournalRepository journals, IAccountRepository accounts,
        AutoPostingService posting, IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
    {
        this.fiscal = fiscal;
        this.journals = journals;
        this.accounts = accounts;
        this.posting = posting;
        this.uow = uow;
        this.audit = audit;
        this.current = current;
        this.clock = clock;
    }

    public async Task<YearClosePreview> PreviewAsync(Guid yearId, CancellationToken ct = default)
    {
        current.Demand("periods.close");
        var (year, balances, re, blockers, drafts) = await AnalyzeAsync(yearId, ct);
        var all = (await accounts.ListAsync(current.TenantId, ct)).ToDictionary(a => a.Id);
        // Balances are debit minus credit, so revenue is negated: a revenue account with net -1000
        // and an expense account with net 300 preview as revenue 1000, expense 300, result 700.
        var revenue = balances.Where(b => all[b.Key].Type == AccountType.Revenue).Sum(b => -b.Value);
        var expense = balances.Where(b => all[b.Key].Type == AccountType.Expense).Sum(b => b.Value);
        return new YearClosePreview(
            year.Id, year.Name, year.EndDate, revenue, expense, revenue - expense,
            balances.Count, re is null ? "—" : re.Code + " " + re.NameAr, drafts, blockers);
    }

    public Task<YearCloseResult> CloseAsync(Guid yearId, CancellationToken ct = default)
    {
        current.Demand("periods.close");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // Analysis is repeated here rather than relying on an earlier preview, so blockers
            // reflect the state at close time.
            var (year, balances, re, blockers, _) = await AnalyzeAsync(yearId, t);
            if (blockers.Count > 0)
                throw new ValidationException("fiscal_year.close_blocked", string.Join("\n", blockers));
            // The year whose Periods and status are changed below is this one from GetYearAsync,
            // not the one returned by AnalyzeAsync.
            var tracked = await fiscal.GetYearAsync(current.TenantId, yearId, t)
                          ?? throw new NotFoundException("fiscal_year.not_found", "السنة المالية غير موجودة.");

            var narration = "قيد إقفال السنة المالية " + year.Name;
            var lines = new List<AccountPostingLine>();
            // Each line reverses its account: net 300 becomes a 300 credit and net -1000 a 1000
            // debit; ordering by id keeps the line order stable.
            foreach (var (id, net) in balances.OrderBy(b => b.Key))
                lines.Add(net > 0
                    ? new AccountPostingLine(id, 0m, net, narration)
                    : new AccountPostingLine(id, -net, 0m, narration));
            // With the example nets the sum is -700, so profit is 700 and is credited to retained
            // earnings, balancing the entry; re is non-null here because its absence adds a
            // blocker, which would already have thrown.
            var profit = -balances.Values.Sum();
            if (profit != 0m)
                lines.Add(profit > 0
                    ? new AccountPostingLine(re!.Id, 0m, profit, narration + " — صافي الربح")
                    : new AccountPostingLine(re!.Id, -profit, 0m, narration + " — صافي الخسارة"));

            // When no account has a nonzero balance, no entry is posted and the empty number is
            // returned and audited.
            var number = "";
            if (lines.Count > 0)
            {
                // The YearEndClosing source keeps this entry out of later balance calculations,
                // and the key is fixed per year; dating it at EndDate is why a closed last period
                // is a blocker.
                var result = await posting.PostAsync(new(
                    JournalSource.YearEndClosing, year.Id, year.Name, year.EndDate, year.EndDate, narration,
                    Array.Empty<PostingLine>(), IdempotencyKey: $"year-close:{year.Id}", AccountLines: lines), t);
                number = result.Number;
            }

            var now = clock.UtcNow;
            // Open periods are closed before the year itself, all stamped with the same time.
            foreach (var p in tracked.Periods.Where(p => p.Status == FiscalStatus.Open))
                p.Close(current.UserId, now);
            tracked.Close(current.UserId, now);
            await audit.WriteAsync(current.TenantId, current.UserId, "fiscal_year.close", "fiscal_year", year.Id,
                new { year.Name, NetProfit = profit, Entry = number }, t);
            await uow.SaveChangesAsync(t);
            return new YearCloseResult(number, profit);
        }, ct);
    }

    private async Task<(FiscalYear Year, Dictionary<Guid, decimal> Balances, Account? RetainedEarnings, List<string> Blockers, int Drafts)>
        AnalyzeAsync(Guid yearId, CancellationToken ct)
    {
        var years = await fiscal.ListYearsAsync(current.TenantId, ct);
        var year = years.FirstOrDefault(y => y.Id == yearId)
                   ?? throw new NotFoundException("fiscal_year.not_found", "السنة المالية غير موجودة.");
        var blockers = new List<string>();
        if (year.Status == FiscalStatus.Closed) blockers.Add("السنة مقفلة مسبقاً.");
        // Any earlier year still open blocks, forcing years to be closed in date order.
        if (years.Any(y => y.EndDate < year.StartDate && y.Status == FiscalStatus.Open))
            blockers.Add("أقفل السنوات السابقة أولاً بالترتيب.");

        var drafts = await journals.CountDraftsAsync(current.TenantId, year.StartDate, year.EndDate, ct);
        if (drafts > 0) blockers.Add($"توجد {drafts} مسودة قيد داخل السنة: رحّلها أو احذفها.");

        // When no period covers EndDate, PeriodFor's null result adds no blocker.
        var lastPeriod = year.PeriodFor(year.EndDate);
        if (lastPeriod?.Status == FiscalStatus.Closed)
            blockers.Add("الفترة الأخيرة من السنة مقفلة: أعد فتحها ليُرحَّل قيد الإقفال بتاريخ آخر يوم.");

        var mappings = await accounts.GetMappingsAsync(current.TenantId, ct);
        var all = (await accounts.ListAsync(current.TenantId, ct)).ToDictionary(a => a.Id);
        // The account must be both mapped to the RetainedEarnings role and present in the tenant's
        // account list; either gap yields null.
        var re = mappings.TryGetValue(AccountRole.RetainedEarnings, out var reId) && all.TryGetValue(reId, out var reAcc) ? reAcc : null;
        if (re is null || !re.IsPostable || !re.IsActive)
            blockers.Add("حدّد حساب «الأرباح المبقاة» في الحسابات المقابلة (حساب حقوق ملكية فرعي نشط).");

        var entries = await journals.ListEntriesAsync(current.TenantId, year.StartDate, year.EndDate, ct);
        // Drafts and earlier closing entries are excluded, and accounts netting to exactly zero
        // are dropped so they produce no closing lines.
        var balances = entries.Where(e => e.Status != JournalStatus.Draft && e.Source != JournalSource.YearEndClosing)
            .SelectMany(e => e.Lines)
            .Where(l => all[l.AccountId].Type is AccountType.Revenue or AccountType.Expense)
            .GroupBy(l => l.AccountId)
            .Select(g => (g.Key, g.Sum(l => l.DebitBase - l.CreditBase)))
            .Where(x => x.Item2 != 0m)
            .ToDictionary(x => x.Key, x => x.Item2);
        return (year, balances, re, blockers, drafts);
    }
}
