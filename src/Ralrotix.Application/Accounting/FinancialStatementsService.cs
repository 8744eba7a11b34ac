/*
 * Builds the income statement, balance sheet and cash flow statement for the current tenant from
 * posted journal lines, each optionally beside a comparison period or date. Every public method
 * first demands "reports.view" and loads the chart (accounts by id plus role mappings) through
 * ChartAsync. It then computes one model per period and flattens it into FsLine rows inside a
 * FinancialStatement. Each statement carries a check flag and message: net profit against a raw
 * ledger sum, assets against liabilities plus equity, or computed closing cash against the cash
 * accounts' own movements. Grouping relies on account levels: level-2 ancestors decide classes
 * such as cost of sales, other items and current assets, and level-3 ancestors decide the summary
 * rows.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;

namespace Ralrotix.Application.Accounting;

/// <summary>
/// قوائم النتائج والمركز المالي والتدفقات النقدية.
/// يبنى كل تقرير حصرًا من دفتر الأستاذ عند الطلب ومتحقق من توازنه قبل عرضه.
/// </summary>
public sealed class FinancialStatementsService
{
    /// <summary>
    /// Every repository read below is scoped by current.TenantId, and current also performs the
    /// permission check at the start of each public method.
    /// </summary>
    private readonly IJournalRepository journals;
    private readonly IAccountRepository accounts;
    private readonly IFiscalRepository fiscal;
    private readonly IDocumentRepository documents;
    private readonly ICurrentUser current;

    public FinancialStatementsService(IJournalRepository journals, IAccountRepository accounts, IFiscalRepository fiscal, IDocumentRepository documents, ICurrentUser current)
    {
        this.journals = journals; this.accounts = accounts; this.fiscal = fiscal; this.documents = documents; this.current = current;
    }

    /// <summary>خريطة الحسابات مع أدوارها المعيّنة.</summary>
    private sealed class Chart
    {
        /// <summary>
        /// Holds every account of the tenant. Lookups through the indexer, as in chart.ById[id],
        /// throw KeyNotFoundException when a line refers to an account missing from this map.
        /// </summary>
        public required Dictionary<Guid, Account> ById { get; init; }
        /// <summary>
        /// A role may be unmapped, so all reads go through RoleAccount.
        /// </summary>
        public required IReadOnlyDictionary<AccountRole, Guid> Roles { get; init; }

        /// <summary>
        /// Climbs parents while the account is deeper than the requested level. For example, a
        /// level-4 account under a level-3 and a level-2 account yields the level-2 one for level
        /// 2. An account already at or above the level is returned itself. A broken parent chain
        /// stops at the deepest account reached.
        /// </summary>
        public Account Ancestor(Account a, int level)
        {
            var cur = a;
            while (cur.Level > level && cur.ParentId is { } p && ById.TryGetValue(p, out var parent)) cur = parent;
            return cur;
        }

        /// <summary>
        /// Returns null when the role has no mapping or when the mapped id is not among the loaded
        /// accounts.
        /// </summary>
        public Account? RoleAccount(AccountRole role)
            => Roles.TryGetValue(role, out var id) && ById.TryGetValue(id, out var a) ? a : null;

        /// <summary>بنود قائمة الدخل (إيرادات/مصروفات).</summary>
        public static bool IsPl(Account a) => a.Type is AccountType.Revenue or AccountType.Expense;
        /// <summary>اسم الحساب المعروض في القائمة.</summary>
        public string Label(Account a) => a.NameAr;
    }

    /// <summary>
    /// ToDictionary throws if the account list holds a duplicate id.
    /// </summary>
    private async Task<Chart> ChartAsync(CancellationToken ct)
        => new()
        {
            ById = (await accounts.ListAsync(current.TenantId, ct)).ToDictionary(a => a.Id),
            Roles = await accounts.GetMappingsAsync(current.TenantId, ct),
        };

    /// <summary>
    /// Only Draft entries are dropped, so every other status counts as posted here.
    /// </summary>
    private async Task<IReadOnlyList<JournalEntry>> PostedEntriesAsync(DateOnly from, DateOnly to, CancellationToken ct)
        => (await journals.ListEntriesAsync(current.TenantId, from, to, ct))
            .Where(e => e.Status != JournalStatus.Draft).ToList();

    /// <summary>
    /// Equal dates are allowed and give a one-day period.
    /// </summary>
    private static void Range(DateOnly from, DateOnly to)
    { if (from > to) throw new ValidationException("report.range", "تاريخ البداية بعد تاريخ النهاية."); }

    private static string P(DateOnly from, DateOnly to) => $"من {from:yyyy/MM/dd} إلى {to:yyyy/MM/dd}";

    // ---------------- قائمة الدخل ----------------

    public async Task<FinancialStatement> IncomeStatementAsync(
        DateOnly from, DateOnly to, DateOnly? compareFrom = null, DateOnly? compareTo = null,
        bool detailed = false, CancellationToken ct = default)
    {
        // The permission check runs before any data is read.
        current.Demand("reports.view");
        Range(from, to);
        // A comparison is used only when both bounds are given. With just one bound, the
        // comparison is silently ignored. The name ct2 avoids clashing with the ct parameter.
        var compare = compareFrom is { } cf && compareTo is { } ct2 ? (cf, ct2) : ((DateOnly, DateOnly)?)null;
        if (compare is { } c0) Range(c0.Item1, c0.Item2);

        var chart = await ChartAsync(ct);
        // Maps each display key, either an account or its level-2 group, to its class and signed
        // balance.
        var cur = await PlAsync(chart, from, to, detailed, ct);
        var cmp = compare is { } c ? await PlAsync(chart, c.Item1, c.Item2, detailed, ct) : null;
        var lines = new List<FsLine>();
        var hasCmp = cmp != null;

        // قسم واحد لكل تصنيف مع مجموعه الفرعي.
        void Section(PlClass cls, string header, string subtotal)
        {
            // A row appears when the key has a balance in either period, and the period without it
            // shows 0. A section with no rows is left out entirely, but the running total lines
            // after it are still added.
            var accountsWithMovement = cur.Where(x => x.Value.Cls == cls).Select(x => x.Key);
            var accountsInCompare = cmp?.Where(x => x.Value.Cls == cls).Select(x => x.Key) ?? [];
            var ids = accountsWithMovement.Union(accountsInCompare).Distinct();
            // Codes sort ordinally, so "10" comes before "9".
            var accountsInSection = ids.Select(id => chart.ById[id]).OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
            if (accountsInSection.Count == 0) return;
            lines.Add(new FsLine(header, null, null, null, FsLineKind.Header));
            foreach (var a in accountsInSection)
                lines.Add(new FsLine(chart.Label(a), a.Code,
                    cur.TryGetValue(a.Id, out var v) ? v.Balance : 0m,
                    hasCmp ? (cmp!.TryGetValue(a.Id, out var cv) ? cv.Balance : 0m) : null, FsLineKind.Detail, Indent: 1));
            // Summing as decimal? lets the comparison column become null when there is no
            // comparison. The sum over an empty set is 0.
            lines.Add(new FsLine(subtotal, null,
                cur.Where(x => x.Value.Cls == cls).Sum(x => (decimal?)x.Value.Balance),
                cmp?.Where(x => x.Value.Cls == cls).Sum(x => (decimal?)x.Value.Balance), FsLineKind.Subtotal));
        }

        Section(PlClass.Revenue, "الإيرادات", "صافي الإيرادات");
        Section(PlClass.Cogs, "تكلفة الإيرادات", "إجمالي تكلفة الإيرادات");
        // The totals follow the chain GrossProfit, OperatingProfit, ProfitBeforeZakat, NetProfit.
        // For example, revenue 1000, cost 600 and operating expenses 100 give gross 400 and
        // operating 300.
        lines.Add(new FsLine("مجمل الربح", null, GrossProfit(cur),
            cmp == null ? null : GrossProfit(cmp), FsLineKind.Total));
        Section(PlClass.Opex, "المصروفات التشغيلية", "إجمالي المصروفات التشغيلية");
        lines.Add(new FsLine("الربح (الخسارة) التشغيلي", null,
            OperatingProfit(cur),
            cmp == null ? null : OperatingProfit(cmp), FsLineKind.Total));
        Section(PlClass.Other, "الإيرادات والمصروفات الأخرى", "صافي الإيرادات الأخرى");
        lines.Add(new FsLine("صافي الربح (الخسارة) قبل الزكاة", null,
            ProfitBeforeZakat(cur),
            cmp == null ? null : ProfitBeforeZakat(cmp), FsLineKind.Total));
        Section(PlClass.Zakat, "الزكاة وضريبة الدخل", "إجمالي الزكاة");
        lines.Add(new FsLine("صافي الربح (الخسارة)", null,
            NetProfit(cur),
            cmp == null ? null : NetProfit(cmp), FsLineKind.Total));

        // The statement's bottom line is compared for exact decimal equality with the raw
        // credit-minus-debit sum of the same entries. Because PlAsync subtracts the expense-side
        // classes after negating them, both paths add up the same per-account amounts. In the
        // example above, both give 300.
        var bottom = NetProfit(cur);
        var rawBottom = await RawPlAsync(from, to, ct);
        var balanced = rawBottom == bottom;
        return new FinancialStatement("قائمة الدخل", P(from, to), compare is { } cc ? P(cc.Item1, cc.Item2) : null,
            lines, balanced ? "صافي الربح مطابق لميزان المراجعة ✓" : $"تحذير: فرق {rawBottom - bottom:N2} عن ميزان المراجعة", balanced);
    }

    /// <summary>صافي الربح من سطور القيود مباشرة — يجب أن يطابق قائمة الدخل.</summary>
    private async Task<decimal> RawPlAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Builds its own account map rather than using the chart, and indexes it directly, so an
        // unknown account id throws.
        var all = (await accounts.ListAsync(current.TenantId, ct)).ToDictionary(a => a.Id);
        var entries = await PostedEntriesAsync(from, to, ct);
        // Uses the same source exclusions as PlAsync, so the two totals stay comparable.
        return entries.Where(e => e.Source is not (JournalSource.ZakatTax or JournalSource.YearEndClosing))
            .SelectMany(e => e.Lines).Where(l => Chart.IsPl(all[l.AccountId])).Sum(l => l.CreditBase - l.DebitBase);
    }

    /// <summary>
    /// Groups the period's lines by account, skips non-P&amp;L accounts and accounts netting to
    /// zero, then classifies each remaining account. Each amount is signed for display and summed
    /// under its level-2 group, or under the account itself when detailed is set.
    /// </summary>
    private async Task<Dictionary<Guid, (PlClass Cls, decimal Balance)>> PlAsync(Chart chart, DateOnly from, DateOnly to, bool detailed, CancellationToken ct)
    {
        var entries = await PostedEntriesAsync(from, to, ct);
        // Uses the level-2 group of the OtherIncome role account, falling back to OtherExpense.
        // When neither role is mapped this is null, and nothing is classed as Other.
        var otherGroup = (chart.RoleAccount(AccountRole.OtherIncome) ?? chart.RoleAccount(AccountRole.OtherExpense)) is { } e0
            ? chart.Ancestor(e0, 2).Id : (Guid?)null;
        // Holds the level-2 groups of the mapped cost-of-goods account. When that role is unmapped
        // the set is empty, and no line is classed as cost of sales.
        var cogsGroups = new[] { AccountRole.CostOfGoodsSold, AccountRole.CostOfGoodsSold }
            .Select(chart.RoleAccount).Where(a => a != null).Select(a => chart.Ancestor(a!, 2).Id).ToHashSet();
        var result = new Dictionary<Guid, (PlClass Cls, decimal Balance)>();
        // ZakatTax and YearEndClosing entries are excluded from the profit figures.
        foreach (var g in entries.Where(e => e.Source is not (JournalSource.ZakatTax or JournalSource.YearEndClosing)).SelectMany(e => e.Lines).GroupBy(l => l.AccountId))
        {
            var a = chart.ById[g.Key];
            if (!Chart.IsPl(a)) continue;
            var amt = g.Sum(l => l.CreditBase - l.DebitBase);   // موجب لبند دائن (إيراد) وسالب لبند مدين (مصروف)
            // The zero test is per account, so a group whose accounts offset each other can still
            // end with a zero balance.
            if (amt == 0) continue;
            var ancestor = chart.Ancestor(a, 2);
            // Revenue accounts become Other under the other group and Revenue otherwise. Expense
            // accounts are tested in this order: Zakat by the name of the account or its group,
            // then Cost of sales, then Other, then Opex. A revenue account is never classed as
            // Zakat.
            var cls = a.Type == AccountType.Revenue ? (ancestor.Id == otherGroup ? PlClass.Other : PlClass.Revenue)
                : IsZakat(a) || IsZakat(ancestor) ? PlClass.Zakat
                : cogsGroups.Contains(ancestor.Id) ? PlClass.Cogs
                : ancestor.Id == otherGroup ? PlClass.Other : PlClass.Opex;
            // المصروف يُعرض موجبًا في القائمة ويُطرح من الربح.
            var signed = cls is PlClass.Revenue or PlClass.Other ? amt : -amt;
            // A zakat account whose level-2 group is not itself zakat-named keeps its own row
            // instead of merging into that group.
            var key = detailed || (cls == PlClass.Zakat && !IsZakat(ancestor)) ? a.Id : ancestor.Id;
            // Signed amounts for the same key accumulate, and the class stored is that of the last
            // account added.
            result[key] = result.TryGetValue(key, out var cur) ? (cls, cur.Balance + signed) : (cls, signed);
        }
        return result;
    }

    /// <summary>
    /// Matches on name text. The Arabic checks are ordinal and exact, the English check ignores
    /// case, and a null English name counts as no match.
    /// </summary>
    private static bool IsZakat(Account a)
        => a.NameAr.Contains("زكاة", StringComparison.Ordinal)
            || a.NameAr.Contains("الزكاة", StringComparison.Ordinal)
            || a.NameAr.Contains("ضريبة الدخل", StringComparison.Ordinal)
            || (a.NameEn?.Contains("Zakat", StringComparison.OrdinalIgnoreCase) ?? false);

    /// <summary>
    /// Returns 0 when no entry has the class.
    /// </summary>
    private static decimal Sum(Dictionary<Guid, (PlClass Cls, decimal Balance)> m, PlClass cls)
        => m.Values.Where(v => v.Cls == cls).Sum(v => v.Balance);
    private static decimal GrossProfit(Dictionary<Guid, (PlClass Cls, decimal Balance)> m)
        => Sum(m, PlClass.Revenue) - Sum(m, PlClass.Cogs);
    private static decimal OperatingProfit(Dictionary<Guid, (PlClass Cls, decimal Balance)> m)
        => GrossProfit(m) - Sum(m, PlClass.Opex);
    private static decimal ProfitBeforeZakat(Dictionary<Guid, (PlClass Cls, decimal Balance)> m)
        => OperatingProfit(m) + Sum(m, PlClass.Other);
    /// <summary>
    /// Net profit is Revenue - Cogs - Opex + Other - Zakat, using the displayed signs.
    /// </summary>
    private static decimal NetProfit(Dictionary<Guid, (PlClass Cls, decimal Balance)> m)
        => ProfitBeforeZakat(m) - Sum(m, PlClass.Zakat);
    private enum PlClass { Revenue, Cogs, Opex, Other, Zakat }

    // ---------------- المركز المالي ----------------

    public async Task<FinancialStatement> BalanceSheetAsync(DateOnly asOf, DateOnly? compareAsOf = null, bool detailed = false, CancellationToken ct = default)
    {
        current.Demand("reports.view");
        var chart = await ChartAsync(ct);
        // Balances are cumulative through asOf, so there is no start date.
        var cur = await BsAsync(chart, asOf, detailed, ct);
        var cmp = compareAsOf is { } d ? await BsAsync(chart, d, detailed, ct) : null;
        var lines = new List<FsLine>();

        // Equity also includes current-year profit and earlier unclosed profit, because P&L
        // accounts are never placed in Balances.
        decimal Total(BsModel m, AccountType t)
            => m.Balances.Where(x => chart.ById[x.Key].Type == t).Sum(x => x.Value)
               + (t == AccountType.Equity ? m.CurrentProfit + m.PriorUnclosed : 0m);

        // Unlike the income statement, each section always gets its header and total, even when it
        // has no rows.
        void Section(AccountType type, string header, string total, bool groupHeaders)
        {
            // The keys are display keys (level-3 ancestors or accounts) present at either date.
            var accountsInSection = cur.Balances.Keys.Union(cmp?.Balances.Keys ?? Enumerable.Empty<Guid>())
                .Select(id => chart.ById[id]).Where(a => a.Type == type)
                .OrderBy(a => a.Code, StringComparer.Ordinal).ToList();
            lines.Add(new FsLine(header, null, null, null, FsLineKind.Header));
            // Groups appear in the order of their first account in the code-sorted list.
            foreach (var g in accountsInSection.GroupBy(a => chart.Ancestor(a, 2).Id))
            {
                var parent = chart.ById[g.Key];
                // A group header and subtotal are added only when groupHeaders is set and the
                // level-2 parent is non-postable. Equity passes false, so its rows are never
                // grouped.
                var break1 = groupHeaders && !parent.IsPostable && parent.Level == 2;
                if (break1) lines.Add(new FsLine(parent.NameAr, parent.Code, null, null, FsLineKind.Header, Indent: 1));
                foreach (var a in g)
                    lines.Add(new FsLine(a.NameAr, a.Code, cur.Balances.GetValueOrDefault(a.Id), cmp?.Balances.GetValueOrDefault(a.Id), FsLineKind.Detail, Indent: break1 ? 2 : 1));
                if (break1) lines.Add(new FsLine("إجمالي " + parent.NameAr, null, g.Sum(a => cur.Balances.GetValueOrDefault(a.Id)),
                    cmp == null ? null : g.Sum(a => cmp.Balances.GetValueOrDefault(a.Id)), FsLineKind.Subtotal, Indent: 1));
            }
            if (type == AccountType.Equity)
            {
                // The prior unclosed row appears only when it is nonzero at either date. The
                // current-year profit row is always shown.
                if (cur.PriorUnclosed != 0 || (cmp?.PriorUnclosed ?? 0) != 0)
                    lines.Add(new FsLine("أرباح (خسائر) سنوات سابقة غير مقفلة", null, cur.PriorUnclosed, cmp?.PriorUnclosed, FsLineKind.Detail, Indent: 1));
                lines.Add(new FsLine("صافي ربح (خسارة) السنة الحالية", null, cur.CurrentProfit, cmp?.CurrentProfit, FsLineKind.Detail, Indent: 1));
            }
            lines.Add(new FsLine(total, null, Total(cur, type), cmp == null ? null : Total(cmp, type), FsLineKind.Total));
        }

        Section(AccountType.Asset, "الأصول", "إجمالي الأصول", true);
        Section(AccountType.Liability, "الخصوم", "إجمالي الخصوم", true);
        Section(AccountType.Equity, "حقوق الملكية", "إجمالي حقوق الملكية", false);
        lines.Add(new FsLine("إجمالي الخصوم وحقوق الملكية", null, Total(cur, AccountType.Liability) + Total(cur, AccountType.Equity),
            cmp == null ? null : Total(cmp, AccountType.Liability) + Total(cmp, AccountType.Equity), FsLineKind.Total));

        // The statement is balanced only when both dates give a zero difference, but the message
        // shows only the current difference.
        var dCur = Total(cur, AccountType.Asset) - Total(cur, AccountType.Liability) - Total(cur, AccountType.Equity);
        var dCmp = cmp == null ? 0 : Total(cmp, AccountType.Asset) - Total(cmp, AccountType.Liability) - Total(cmp, AccountType.Equity);
        var balanced = dCur == 0 && dCmp == 0;
        return new FinancialStatement("قائمة المركز المالي", $"كما في {asOf:yyyy/MM/dd}", compareAsOf is { } d2 ? $"كما في {d2:yyyy/MM/dd}" : null,
            lines, balanced ? "الأصول = الخصوم + حقوق الملكية ✓" : $"تحذير: القائمة غير متوازنة بفرق {dCur:N2}", balanced);
    }

    private async Task<BsModel> BsAsync(Chart chart, DateOnly asOf, bool detailed, CancellationToken ct)
    {
        // Passes asOf as the upper date and leaves the other filters null.
        var lines = await journals.GetPostedLinesAsync(current.TenantId, null, asOf, null, ct);
        var years = await fiscal.ListYearsAsync(current.TenantId, ct);
        // Uses the start of the fiscal year that contains asOf. If no year matches, it falls back
        // to 1 January of asOf's calendar year.
        var yearStart = years.FirstOrDefault(y => y.Contains(asOf))?.StartDate ?? new DateOnly(asOf.Year, 1, 1);
        var balances = new Dictionary<Guid, decimal>();
        decimal totalProfit = 0, currentProfit = 0;
        foreach (var g in lines.GroupBy(l => l.AccountId))
        {
            var a = chart.ById[g.Key];
            // Balances here are debit-positive.
            var bal = g.Sum(l => l.DebitBase - l.CreditBase);
            if (Chart.IsPl(a))
            {
                // P&L balances feed profit as credit minus debit. For example, a net credit of 500
                // before yearStart and 200 from yearStart onward gives current profit 200, and
                // PriorUnclosed becomes 500 + 200 - 200 = 300.
                totalProfit += -bal;
                currentProfit += -g.Where(l => l.PostingDate >= yearStart).Sum(l => l.DebitBase - l.CreditBase);
                continue;
            }
            if (bal == 0) continue;
            // Assets are shown debit-positive, while liabilities and equity are shown
            // credit-positive.
            var val = a.Type == AccountType.Asset ? bal : -bal;
            // Without detailed, a level-5 account rolls into its level-3 ancestor, and a level-2
            // account stays as it is.
            var showAncestor = Math.Min(3, a.Level);
            var key = detailed ? a.Id : chart.Ancestor(a, showAncestor).Id;
            balances[key] = balances.GetValueOrDefault(key) + val;
        }
        // Removes keys whose rolled-up total nets to zero. ToList is needed so the dictionary is
        // not changed while it is being enumerated.
        foreach (var k in balances.Where(x => x.Value == 0).Select(x => x.Key).ToList()) balances.Remove(k);
        return new BsModel(balances, currentProfit, totalProfit - currentProfit);
    }

    private sealed record BsModel(Dictionary<Guid, decimal> Balances, decimal CurrentProfit, decimal PriorUnclosed);

    // ---------------- التدفقات النقدية ----------------

    private sealed record CfItem(string Key, string Activity, string Label, string? Code, int Order, string? Subgroup)
    { public decimal Amount { get; set; } }

    /// <summary>
    /// Opening and Closing are cash totals taken straight from the cash accounts, while NetChange
    /// adds up every row across all activities.
    /// </summary>
    private sealed class CfModel
    {
        public decimal Opening { get; set; }
        public decimal Closing { get; set; }
        public decimal NetChange => Items.Sum(i => i.Amount);
        public decimal Total(string activity) => Items.Where(i => i.Activity == activity).Sum(i => i.Amount);
        public List<CfItem> Items { get; } = [];
        /// <summary>
        /// Zero amounts are ignored. Rows merge by key, and the label, order and subgroup from the
        /// first call are kept.
        /// </summary>
        public void Add(string key, string activity, string label, string? code, int order, decimal amount, string? subgroup = null)
        {
            if (amount == 0) return;
            var i = Items.FirstOrDefault(x => x.Key == key);
            if (i == null) Items.Add(i = new CfItem(key, activity, label, code, order, subgroup));
            i.Amount += amount;
        }
    }

    public async Task<FinancialStatement> CashFlowAsync(DateOnly from, DateOnly to, DateOnly? compareFrom = null, DateOnly? compareTo = null, CancellationToken ct = default)
    {
        current.Demand("reports.view");
        Range(from, to);
        var compare = compareFrom is { } cf && compareTo is { } ct2 ? (cf, ct2) : ((DateOnly, DateOnly)?)null;
        if (compare is { } c0) Range(c0.Item1, c0.Item2);

        var chart = await ChartAsync(ct);
        // Loads through the later of the two period ends, so one query serves both periods.
        var through = compare is { } c1 && c1.Item2 > to ? c1.Item2 : to;
        // Starts from the earliest date so that opening cash includes the full history.
        var entries = await PostedEntriesAsync(DateOnly.MinValue, through, ct);
        var assets = await documents.ListAssetsAsync(current.TenantId, ct);
        var cash = await CashAccountsAsync(chart, ct);

        var cur = CashFlowModel(chart, entries, assets, cash, from, to);
        var cmp = compare is { } c2 ? CashFlowModel(chart, entries, assets, cash, c2.Item1, c2.Item2) : null;
        var hasCmp = cmp != null;

        // Prefers the current period's item and falls back to the comparison's. Every key comes
        // from the union of the two, so one of them has it.
        CfItem Find(string key) => cur.Items.FirstOrDefault(i => i.Key == key) ?? cmp!.Items.First(i => i.Key == key);
        IReadOnlyList<FsLine> Section(string activity, string header, string total)
        {
            var keys = cur.Items.Where(i => i.Activity == activity).Select(i => i.Key)
                .Union(cmp?.Items.Where(i => i.Activity == activity).Select(i => i.Key) ?? []);
            var ls = new List<FsLine>();
            ls.Add(new FsLine(header, null, null, null, FsLineKind.Header));
            string? lastSub = null;
            // Sorts by Order and then by Code. A subgroup header is added whenever the subgroup
            // differs from the previous row, so non-adjacent rows of one subgroup repeat the
            // header.
            var items = keys.Select(Find)
                .OrderBy(i => i.Order).ThenBy(i => i.Code, StringComparer.Ordinal).ToList();
            foreach (var i in items)
            {
                if (i.Subgroup is { } sg && sg != lastSub) ls.Add(new FsLine(sg, null, null, null, FsLineKind.Header, 1));
                lastSub = i.Subgroup;
                ls.Add(new FsLine(i.Label, i.Code, cur.Items.FirstOrDefault(x => x.Key == i.Key)?.Amount ?? 0,
                    hasCmp ? (cmp!.Items.FirstOrDefault(x => x.Key == i.Key)?.Amount ?? 0) : null, FsLineKind.Detail, i.Subgroup == null ? 1 : 2));
            }
            ls.Add(new FsLine(total, null, cur.Total(activity), cmp?.Total(activity), FsLineKind.Total));
            return ls;
        }

        var lines = new List<FsLine>();
        lines.AddRange(Section("op", "التدفقات النقدية من الأنشطة التشغيلية", "صافي النقد من الأنشطة التشغيلية"));
        lines.AddRange(Section("inv", "التدفقات النقدية من الأنشطة الاستثمارية", "صافي النقد من الأنشطة الاستثمارية"));
        lines.AddRange(Section("fin", "التدفقات النقدية من الأنشطة التمويلية", "صافي النقد من الأنشطة التمويلية"));
        lines.Add(new FsLine("صافي الزيادة (النقص) في النقد وما في حكمه", null, cur.NetChange, cmp?.NetChange, FsLineKind.Total));
        lines.Add(new FsLine("النقد وما في حكمه أول الفترة", null, cur.Opening, cmp?.Opening, FsLineKind.Detail));
        // Computed ending cash is compared below with Closing, which is the direct sum of
        // cash-account movements through the period end.
        lines.Add(new FsLine("النقد وما في حكمه آخر الفترة", null, cur.Opening + cur.NetChange, cmp is { } ? cmp.Opening + cmp.NetChange : null, FsLineKind.Total));

        // In a balanced entry, the credit-minus-debit of the non-cash lines equals the cash debit.
        // So each entry whose lines all reach the rows adds exactly its cashDelta to NetChange,
        // and any entry whose cash moves without reaching the rows shows up as a difference here.
        var balanced = cur.Opening + cur.NetChange == cur.Closing && (cmp == null || cmp.Opening + cmp.NetChange == cmp.Closing);
        return new FinancialStatement("قائمة التدفقات النقدية", P(from, to), compare is { } cc3 ? P(cc3.Item1, cc3.Item2) : null,
            lines, balanced ? $"رصيد النقد آخر الفترة مطابق لأرصدة حسابات النقدية والبنوك ({cur.Closing:N2}) ✓" : $"تحذير: الرصيد المحسوب يختلف عن الفعلي ({cur.Closing:N2})", balanced);
    }

    /// <summary>
    /// Includes the Cash and Bank role accounts and, when their parent is at level 3 or deeper,
    /// every account under that parent. It also adds the ledger accounts linked to bank accounts.
    /// </summary>
    private async Task<HashSet<Guid>> CashAccountsAsync(Chart chart, CancellationToken ct)
    {
        var set = new HashSet<Guid>();
        foreach (var role in new[] { AccountRole.Cash, AccountRole.Bank })
            if (chart.RoleAccount(role) is { } a)
            {
                set.Add(a.Id);
                // مجموعة النقدية والبنوك تحت مجموعة فرعية كاملة — يُجمع نسلها.16.
                if (a.ParentId is { } parent && chart.ById.TryGetValue(parent, out var p) && p.Level >= 3)
                    foreach (var d in chart.ById.Values.Where(x => IsUnder(chart, x, p.Id))) set.Add(d.Id);
            }
        foreach (var b in await documents.ListBankAccountsAsync(current.TenantId, ct)) set.Add(b.AccountId);
        return set;
    }

    /// <summary>
    /// Walks up the parents and returns true on reaching ancestorId. It returns false at the root
    /// or on a broken chain, and the account itself never counts as its own ancestor.
    /// </summary>
    private static bool IsUnder(Chart chart, Account a, Guid ancestorId)
    {
        var cur = a;
        while (cur.ParentId is { } p)
        {
            if (p == ancestorId) return true;
            if (!chart.ById.TryGetValue(p, out var parent)) return false;
            cur = parent;
        }
        return false;
    }

    /// <summary>
    /// For each entry up to the period end, computes the change in cash. Entries before from build
    /// Opening, and entries inside the period are split into activity rows from their non-cash
    /// lines.
    /// </summary>
    private static CfModel CashFlowModel(Chart chart, IReadOnlyList<JournalEntry> all, IReadOnlyList<Ralrotix.Domain.Assets.FixedAsset> assets,
        HashSet<Guid> cash, DateOnly from, DateOnly to)
    {
        // Lets reversals look up their original entry. ToDictionary throws on duplicate entry ids.
        var byEntry = all.ToDictionary(e => e.Id);
        // Fixed-asset ids, matched against the SourceId of purchase invoice entries.
        var assetDocs = assets.Select(a => a.Id).ToHashSet();
        // Holds the acquisition entry id of every asset that has one.
        var inPeriod = assets.Where(a => a.AcquisitionEntryId != null).Select(a => a.AcquisitionEntryId!.Value).ToHashSet();
        // أصل RoleAccount: null إذا لم يُضبط (لا رمي أبدًا).
        var caGroup = (chart.RoleAccount(AccountRole.Cash) ?? chart.RoleAccount(AccountRole.CurrentAsset)) is { } ca ? chart.Ancestor(ca, 2).Id : (Guid?)null;
        // Uses the level-2 group of CurrentLiability, falling back to AccountsPayable. caGroup
        // likewise uses Cash, falling back to CurrentAsset. When a group is null, no liability (or
        // asset) counts as operating.
        var clGroup = (chart.RoleAccount(AccountRole.CurrentLiability) ?? chart.RoleAccount(AccountRole.AccountsPayable)) is { } cl ? chart.Ancestor(cl, 2).Id : (Guid?)null;
        var model = new CfModel();
        foreach (var e in all)
        {
            // Cash change is debit-positive, so a debit of 100 to a cash account gives +100.
            var cashDelta = e.Lines.Where(l => cash.Contains(l.AccountId)).Sum(l => l.DebitBase - l.CreditBase);
            if (e.PostingDate <= to) model.Closing += cashDelta;
            if (e.PostingDate < from) model.Opening += cashDelta;
            else if (e.PostingDate <= to)
            {
                // Opening-balance entries dated inside the period count toward opening cash rather
                // than toward any flow.
                if (e.Source == JournalSource.OpeningBalance) { model.Opening += cashDelta; continue; }
                // These entries get no rows, although their cash movement is still counted in
                // Closing.
                if (e.Source is JournalSource.ZakatTax or JournalSource.YearEndClosing) continue;
                // A reversal is classified like its original entry, so it offsets the same rows.
                var src = e.Source == JournalSource.Reversal && e.ReversalOfId is { } r && byEntry.TryGetValue(r, out var orig) ? orig : e;
                var isDepreciation = src.Source == JournalSource.Depreciation;
                // Marks a purchase invoice entry whose SourceId is a fixed asset. When the entry
                // is also that asset's acquisition entry, it is treated as an asset purchase.
                var disposal = src.Source == JournalSource.PurchaseInvoice && src.SourceId is { } sid && assetDocs.Contains(sid);
                var isAssetPurchase = disposal && inPeriod.Contains(src.Id);
                var eLines = e.Lines.Where(l => !cash.Contains(l.AccountId)).ToList();
                // Skips entries with no cash movement when every non-cash line is investing or
                // financing, such as an asset bought on a loan. Depreciation entries are never
                // skipped here.
                if (cashDelta == 0 && !isDepreciation && eLines.All(l => Classify(chart, chart.ById[l.AccountId], caGroup, clGroup) is "inv" or "fin")) continue;
                foreach (var l in eLines)
                {
                    var a = chart.ById[l.AccountId];
                    // Credit minus debit on a non-cash line is the matching cash effect. For
                    // example, a 100 sale credits revenue 100 and adds +100.
                    var credit = l.CreditBase - l.DebitBase;
                    // P&L lines feed net profit. For an asset-linked purchase entry, the P&L
                    // amount is also backed out of operating activities and shown as investing
                    // proceeds. For example, a gain credit of 50 gives net profit +50, an
                    // adjustment of -50 and investing +50.
                    if (Chart.IsPl(a)) { model.Add("np", "op", "صافي الربح (الخسارة)", null, 0, credit); if (disposal) { model.Add("adj:disposal", "op", "(أرباح) خسائر استبعاد أصول ثابتة", null, 2, -credit, "تعديلات البنود غير النقدية"); model.Add("inv:disposal", "inv", "متحصلات استبعاد أصول ثابتة", null, 1, credit); } }
                    else if (isDepreciation) model.Add("adj:dep", "op", "الإهلاك", null, 1, credit, "تعديلات البنود غير النقدية");
                    else if (disposal) { if (isAssetPurchase) model.Add("inv:buy", "inv", "شراء أصول ثابتة", null, 0, credit); else model.Add("inv:disposal", "inv", "متحصلات استبعاد أصول ثابتة", null, 1, credit); }
                    else
                    {
                        // Other lines are grouped under their level-3 ancestor, or under the
                        // account itself when it is shallower. Operating rows use order 3,
                        // investing rows order 2 and financing rows order 0.
                        var anc = chart.Ancestor(a, Math.Min(3, a.Level));
                        var kind = Classify(chart, a, caGroup, clGroup);
                        switch (kind)
                        {
                            case "op": model.Add($"wc:{anc.Id}", "op", anc.NameAr, anc.Code, 3, credit, "التغير في رأس المال العامل"); break;
                            case "inv": model.Add($"inv:{anc.Id}", "inv", anc.NameAr, anc.Code, 2, credit); break;
                            default: model.Add($"fin:{anc.Id}", "fin", anc.NameAr, anc.Code, 0, credit); break;
                        }
                    }
                }
            }
        }
        return model;
    }

    /// <summary>
    /// P&amp;L accounts are operating. Assets under caGroup are operating and other assets are
    /// investing. Liabilities under clGroup are operating and other liabilities are financing.
    /// Every other type is financing.
    /// </summary>
    private static string Classify(Chart chart, Account a, Guid? caGroup, Guid? clGroup)
    {
        if (Chart.IsPl(a)) return "op";
        var grp = chart.Ancestor(a, 2).Id;
        return a.Type switch
        {
            AccountType.Asset => grp == caGroup ? "op" : "inv",
            AccountType.Liability => grp == clGroup ? "op" : "fin",
            _ => "fin",
        };
    }
}
