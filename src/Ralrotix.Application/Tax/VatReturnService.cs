/*
 * Builds a periodic VAT return for the current tenant from posted sales invoices, sales returns,
 * sales debit notes, purchase invoices, purchase returns and posted manual journal lines, and
 * places each amount into numbered boxes 1–16. Documents are mapped to boxes through SalesBox and
 * PurchaseBox, using the tax category and, for sales, the exemption reason on the tax code. Manual
 * journal lines are mapped through account roles, expanded to all descendant accounts by
 * VatAccounts. Boxes 8, 9, 14 and 15 come from the optional manual input. BuildAsync also
 * reconciles against the balances of the output and input VAT ledger accounts, lists journal
 * entries that touch those accounts but do not come from the documents read, and attaches
 * warnings.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Application.Tax;

/// <summary>
/// التقرير الضريبي الدوري — ضريبة القيمة المضافة.
///
/// صناديق المبيعات والمشتريات محسوبة من المستندات المرحّلة والقيود اليدوية.
/// الصندوقان 14 (التصحيحات من الفترة السابقة) و 15 (الرصيد المرحّل) مدخلان يدوياً،
/// والصندوق 16 = الصندوق 13 + الصندوق 14 − الصندوق 15.
/// </summary>
public sealed class VatReturnService
{
    private readonly IDocumentRepository documents;
    private readonly ITaxCodeRepository taxCodes;
    private readonly IJournalRepository journals;
    private readonly IAccountRepository accounts;
    private readonly ITenantRepository tenants;
    private readonly ICurrentUser current;

    public VatReturnService(
        IDocumentRepository documents,
        ITaxCodeRepository taxCodes,
        IJournalRepository journals,
        IAccountRepository accounts,
        ITenantRepository tenants,
        ICurrentUser current)
    {
        this.documents = documents;
        this.taxCodes = taxCodes;
        this.journals = journals;
        this.accounts = accounts;
        this.tenants = tenants;
        this.current = current;
    }

    /// <summary>أسماء الصناديق — مطابقة لترتيب النموذج الرسمي.</summary>
    public static readonly IReadOnlyDictionary<int, string> BoxNames = new Dictionary<int, string>
    {
        [1] = "المبيعات الخاضعة للنسبة الأساسية",
        [2] = "المبيعات للمواطنين (الخدمات الصحية الخاصة / التعليم الأهلي)",
        [3] = "المبيعات المحلية الخاضعة للنسبة الصفرية",
        [4] = "الصادرات",
        [5] = "المبيعات المعفاة",
        [6] = "إجمالي المبيعات",
        [7] = "المشتريات الخاضعة للنسبة الأساسية",
        [8] = "الاستيرادات الخاضعة لضريبة القيمة المضافة التي تدفع في الجمارك",
        [9] = "الاستيرادات الخاضعة للضريبة المطبق عليها آلية الاحتساب العكسي",
        [10] = "المشتريات الخاضعة للنسبة الصفرية",
        [11] = "المشتريات المعفاة",
        [12] = "إجمالي المشتريات",
        [13] = "إجمالي ضريبة القيمة المضافة المستحقة عن الفترة الحالية",
        [14] = "تصحيحات من الفترة السابقة (بين ±5000 ريال)",
        [15] = "ضريبة القيمة المضافة المرحّلة من الفترة/الفترات السابقة",
        [16] = "صافي الضريبة المستحقة (أو المستردة)",
    };

    /// <summary>
    /// الصندوق للبند البيعي بحسب الفئة والسبب.
    ///
    /// الترتيب مقصود: الفئات المحصورة أولاً، ثم السبب هو الذي يفرق بين
    /// الصادرات (4) والصفرية المحلية (3) والمبيعات للمواطنين (2).
    /// </summary>
    public static int? SalesBox(TaxCategory category, string? reason) =>
        category switch
        {
            TaxCategory.Standard => 1,
            TaxCategory.ZeroRated =>
                reason is "VATEX-SA-HEA" or "VATEX-SA-EDU" ? 2 : // خدمات صحية خاصة / تعليم
                reason is "VATEX-SA-32" or "VATEX-SA-33" or "VATEX-SA-34-1"
                    or "VATEX-SA-34-2" or "VATEX-SA-34-3" or "VATEX-SA-34-4"
                    or "VATEX-SA-34-5" ? 4 : // تصدير
                3, // صفرية أخرى
            TaxCategory.Exempt => 5,
            _ => null,
        };

    /// <summary>
    /// Unlike SalesBox, ignores the exemption reason: every zero-rated purchase goes to 10 and
    /// every exempt purchase to 11. No document ever lands in boxes 8 or 9, which are filled only
    /// from manual input. Any other category returns null and is counted as out of scope.
    /// </summary>
    public static int? PurchaseBox(TaxCategory category) =>
        category switch
        {
            TaxCategory.Standard => 7,
            TaxCategory.ZeroRated => 10,
            TaxCategory.Exempt => 11,
            _ => null,
        };

    /// <summary>يبني البيان، ومعه حصر بتفاصيل كل صندوق للمراجعة.</summary>
    public async Task<VatReturnReport> BuildAsync(
        DateOnly from, DateOnly to, VatManualInput? manual = null,
        CancellationToken ct = default)
    {
        // الحصر للتقديم، لا للعرض — لا يُصنع بياناً مضللاً.
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        // A return cannot be built without the tenant record; this throws instead of producing an
        // empty report.
        if (tenant is null)
            throw new Ralrotix.Application.Common.BusinessRuleException(
                "vat_return.no_tenant", "لا يمكن إعداد بيان الضريبة بدون بيانات المنشأة.");
        // Besides refusing unregistered tenants, this guarantees that tenant.VatNumber is
        // non-blank, which the null-forgiving use when the report is created relies on.
        if (!tenant.VatRegistered || string.IsNullOrWhiteSpace(tenant.VatNumber))
            throw new Ralrotix.Application.Common.BusinessRuleException(
                "vat_return.not_registered",
                "المنشأة غير مسجلة في ضريبة القيمة المضافة — لا بيان في هذه الحالة.");

        // With no manual input, boxes 14 and 15 are zero, so box 16 equals box 13.
        var priorCorrections = manual?.PriorCorrections ?? 0m;
        var carriedForward = manual?.CarriedForwardCredit ?? 0m;

        var allCodes = await taxCodes.ListAsync(current.TenantId, ct);
        // Tax codes are keyed by Id for the lookups below; duplicate Ids would make ToDictionary
        // throw.
        var codes = allCodes.ToDictionary(t => t.Id);
        // The arrays are indexed directly by box number (1–16), with index 0 unused. The adjust
        // array keeps manual-journal amounts apart from document amounts, while the vat array
        // combines both.
        var adjust = new decimal[17];
        var amount = new decimal[17];
        var vat = new decimal[17];
        var details = new List<VatDetail>();
        decimal outOfScopeSales = 0m, outOfScopePurchases = 0m;

        // An unknown tax code id gives the code "?" and a null reason; for a zero-rated line a
        // null reason falls through SalesBox to box 3.
        string CodeOf(Guid id) => codes.TryGetValue(id, out var c) ? c.Code : "?";
        string? ReasonOf(Guid id) => codes.TryGetValue(id, out var c) ? c.ExemptionReasonCode : null;

        // Every in-scope amount goes through AddBox, so each box total always has matching
        // VatDetail rows for drill-down.
        void AddBox(int box, decimal net, decimal tax, bool isAdjustment, VatDetail detail)
        {
            if (isAdjustment)
                adjust[box] += net;
            else
                amount[box] += net;
            vat[box] += tax;
            details.Add(detail);
        }

        // --- المبيعات: الفواتير ---
        var docs = await documents.ListSalesWithLinesAsync(current.TenantId, from, to, ct);
        // Invoices in the period are kept by Id so that returns against them need no second
        // repository read.
        var salesInvoicesById = new Dictionary<Guid, SalesInvoice>();
        foreach (var invoice in docs)
        {
            // Cancelled invoices are excluded entirely, including from the out-of-scope total.
            if (invoice.IsCancelled) continue; // الملغي لا يدخل

            // Lines sharing a category and a tax code are summed first, so each invoice
            // contributes one detail row per pair; e.g. three standard lines on one code give one
            // box-1 row.
            foreach (var g in invoice.Lines.GroupBy(l => (l.TaxCategory, l.TaxCodeId)))
            {
                var net = g.Sum(l => l.NetAmount);
                var tax = g.Sum(l => l.TaxAmount);
                var reason = ReasonOf(g.Key.TaxCodeId);
                var box = SalesBox(g.Key.TaxCategory, reason);
                // A null box means the category is outside the return, and its net goes only to
                // the out-of-scope sales total.
                if (box is null) { outOfScopeSales += net; continue; }
                AddBox(box.Value, net, tax, false,
                    new VatDetail(box.Value, "فاتورة مبيعات", invoice.Number, invoice.IssueDate,
                        invoice.CustomerName ?? "", invoice.CustomerVatNumber ?? "", net, tax,
                        CodeOf(g.Key.TaxCodeId)));
            }

            // نحفظ الفواتير حسب المعرّف لإيجاد الفاتورة الأصلية للمردودات.
            salesInvoicesById[invoice.Id] = invoice;
        }

        // --- المردودات (تؤثّر في الفترة التي حدثت فيها، خلافاً للفواتير) ---
        var sreturns = await documents.ListSalesReturnsWithLinesAsync(current.TenantId, from, to, ct);
        // Cache for original invoices outside the period, so several returns against the same old
        // invoice cause only one repository call.
        var fetchedInvoices = new Dictionary<Guid, SalesInvoice>();
        foreach (var ret in sreturns)
        {
            // Only posted returns count; drafts and other statuses are ignored.
            if (ret.Status != DocumentStatus.Posted) continue;

            var invoiceId = ret.OriginalInvoiceId;
            // Looks in the period's invoices first, then the cache, and only then loads from the
            // repository.
            if (!salesInvoicesById.TryGetValue(invoiceId, out var originalInvoice)
                && !fetchedInvoices.TryGetValue(invoiceId, out originalInvoice))
            {
                originalInvoice = await documents.GetSalesAsync(current.TenantId, invoiceId, ct);
                // If the original invoice cannot be found, the whole return is skipped, with no
                // box entry and no out-of-scope amount.
                if (originalInvoice is null) continue;
                fetchedInvoices[invoiceId] = originalInvoice;
            }

            foreach (var l in ret.Lines)
            {
                // رمز الضريبة وفئتها من سطر الفاتورة الأصلية.
                var originalLine = originalInvoice.Lines.FirstOrDefault(o => o.LineNo == l.OriginalLineNo);
                // A return line is matched to the original by line number; a line with no match is
                // silently left out.
                if (originalLine is null) continue;
                var category = originalLine.TaxCategory;
                var reason = ReasonOf(originalLine.TaxCodeId);
                var box = SalesBox(category, reason);
                // Out-of-scope returns reduce the out-of-scope total, mirroring how invoices add
                // to it.
                if (box is null) { outOfScopeSales -= l.NetAmount; continue; }
                // Return amounts are negated, so a return of net 200 and tax 30 in box 1 lowers
                // box 1 by 200 and its VAT by 30. The box and tax code come from the original
                // invoice line, not from the return line.
                AddBox(box.Value, -l.NetAmount, -l.TaxAmount, false,
                    new VatDetail(box.Value, "مردود — فاتورة #" + ret.OriginalNumber, ret.Number, ret.IssueDate,
                        ret.PartyName, ret.PartyVatNumber ?? "", -l.NetAmount,
                        -l.TaxAmount, CodeOf(originalLine.TaxCodeId)));
            }
        }

        // Debit notes are classified by their own lines' tax codes and add positively, like
        // invoices.
        var dnotes = await documents.ListSalesDebitNotesAsync(current.TenantId, from, to, ct);
        foreach (var note in dnotes)
        {
            if (note.Status != DocumentStatus.Posted) continue;
            foreach (var l in note.Lines)
            {
                var reason = ReasonOf(l.TaxCodeId);
                var box = SalesBox(l.TaxCategory, reason);
                if (box is null) { outOfScopeSales += l.NetAmount; continue; }
                AddBox(box.Value, l.NetAmount, l.TaxAmount, false,
                    new VatDetail(box.Value, "إشعار مدين", note.Number, note.IssueDate,
                        note.PartyName ?? "", note.PartyVatNumber ?? "", l.NetAmount, l.TaxAmount,
                        CodeOf(l.TaxCodeId)));
            }
        }

        // --- المشتريات: الفواتير ---
        var pdocs = await documents.ListPurchasesWithLinesAsync(current.TenantId, from, to, ct);
        foreach (var invoice in pdocs)
        {
            // As with sales, cancelled purchase invoices are dropped.
            if (invoice.IsCancelled) continue;
            foreach (var g in invoice.Lines.GroupBy(l => (l.TaxCategory, l.TaxCodeId)))
            {
                var net = g.Sum(l => l.NetAmount);
                var tax = g.Sum(l => l.TaxAmount);
                var box = PurchaseBox(g.Key.TaxCategory);
                if (box is null) { outOfScopePurchases += net; continue; }
                AddBox(box.Value, net, tax, false,
                    new VatDetail(box.Value, "فاتورة مشتريات", invoice.Number, invoice.IssueDate,
                        invoice.SupplierName, "", net, tax,
                        CodeOf(g.Key.TaxCodeId)));
            }
        }

        // Purchase returns, unlike sales returns, take the category from their own lines. Their
        // detail shows the category name instead of a tax-code code.
        var preturns = await documents.ListPurchaseReturnsWithLinesAsync(current.TenantId, from, to, ct);
        foreach (var ret in preturns)
        {
            if (ret.Status != DocumentStatus.Posted) continue;
            foreach (var l in ret.Lines)
            {
                var box = PurchaseBox(l.TaxCategory);
                if (box is null) { outOfScopePurchases -= l.NetAmount; continue; }
                AddBox(box.Value, -l.NetAmount, -l.TaxAmount, false,
                    new VatDetail(box.Value, "مردود شراء — #" + ret.OriginalNumber, ret.Number, ret.IssueDate,
                        ret.PartyName, ret.PartyVatNumber ?? "", -l.NetAmount,
                        -l.TaxAmount, l.TaxCategory.ToString()));
            }
        }

        // --- التسويات من اليومية اليدوية ---
        // صنف التسوية بحسب الحساب المقابل لا بجنس اليومية.
        var mappings = await accounts.GetMappingsAsync(current.TenantId, ct);
        var allAccounts = await accounts.ListAsync(current.TenantId, ct);
        var accById = allAccounts.ToDictionary(a => a.Id);
        string AccountCode(Guid id) => accById.TryGetValue(id, out var a) ? a.Code : "?";
        // Each role's set contains the mapped root account and all of its descendants; a role with
        // no mapping yields an empty set, so no lines match it.
        var taxableSalesIds = VatAccounts(accById, mappings, AccountRole.SalesRevenue);
        var taxableCostIds = VatAccounts(accById, mappings, AccountRole.PurchaseCost);
        var zeroSalesIds = VatAccounts(accById, mappings, AccountRole.ZeroRatedSales);
        var zeroCostIds = VatAccounts(accById, mappings, AccountRole.ZeroRatedPurchase);
        var exemptSalesIds = VatAccounts(accById, mappings, AccountRole.ExemptSales);
        var exemptCostIds = VatAccounts(accById, mappings, AccountRole.ExemptPurchase);

        // Entries are loaded once and reused later for the ledger reconciliation, which uses a
        // wider status filter.
        var adjustmentEntries = await journals.ListEntriesAsync(current.TenantId, from, to, ct);
        foreach (var entry in adjustmentEntries.Where(e =>
            e.Status == JournalStatus.Posted
            && e.Source == JournalSource.Manual))
        {
            foreach (var l in entry.Lines)
            {
                // The else-if chain means an account present in several role sets is counted only
                // in the first matching box, in the order 1, 3, 5, 7, 10, 11.
                if (taxableSalesIds.Contains(l.AccountId))
                {
                    // Sales accounts use credit minus debit, with VAT derived at a fixed 15%. For
                    // example, credit 1000 and debit 0 give 1000 in box 1 with 150 VAT, while a
                    // net debit of 400 gives −400 and −60.
                    var s = l.CreditBase - l.DebitBase;
                    AddBox(1, s, s * 0.15m, true, new VatDetail(1, "قيد يدوي — " + AccountCode(l.AccountId), entry.Number,
                        entry.PostingDate, entry.Description, "", s, s * 0.15m, "تسوية"));
                }
                else if (zeroSalesIds.Contains(l.AccountId))
                {
                    var s = l.CreditBase - l.DebitBase;
                    AddBox(3, s, 0m, true, new VatDetail(3, "قيد يدوي — " + AccountCode(l.AccountId), entry.Number,
                        entry.PostingDate, entry.Description, "", s, 0m, "تسوية"));
                }
                else if (exemptSalesIds.Contains(l.AccountId))
                {
                    var s = l.CreditBase - l.DebitBase;
                    AddBox(5, s, 0m, true, new VatDetail(5, "قيد يدوي — " + AccountCode(l.AccountId), entry.Number,
                        entry.PostingDate, entry.Description, "", s, 0m, "تسوية"));
                }
                else if (taxableCostIds.Contains(l.AccountId))
                {
                    // Cost accounts use debit minus credit, so a debit of 500 adds 500 to box 7
                    // and 75 to its VAT.
                    var s = l.DebitBase - l.CreditBase;
                    AddBox(7, s, s * 0.15m, true, new VatDetail(7, "قيد يدوي — " + AccountCode(l.AccountId), entry.Number,
                        entry.PostingDate, entry.Description, "", s, s * 0.15m, "تسوية"));
                }
                else if (zeroCostIds.Contains(l.AccountId))
                {
                    var s = l.DebitBase - l.CreditBase;
                    AddBox(10, s, 0m, true, new VatDetail(10, "قيد يدوي — " + AccountCode(l.AccountId), entry.Number,
                        entry.PostingDate, entry.Description, "", s, 0m, "تسوية"));
                }
                else if (exemptCostIds.Contains(l.AccountId))
                {
                    var s = l.DebitBase - l.CreditBase;
                    AddBox(11, s, 0m, true, new VatDetail(11, "قيد يدوي — " + AccountCode(l.AccountId), entry.Number,
                        entry.PostingDate, entry.Description, "", s, 0m, "تسوية"));
                }
            }
        }

        // الصندوقان 8 و 9 (الاستيراد والاحتساب العكسي) يدويان.
        amount[8] = manual?.ImportsCustomsAmount ?? 0m;
        // Boxes 8 and 9 are assigned rather than added; no earlier step writes to them, so they
        // hold only the manual values, or zero.
        vat[8] = manual?.ImportsCustomsVat ?? 0m;
        amount[9] = manual?.ReverseChargeAmount ?? 0m;
        vat[9] = manual?.ReverseChargeVat ?? 0m;

        // --- الإجماليات ---
        for (var n = 1; n <= 5; n++)
        {
            // Box 6 totals boxes 1–5 and box 12 totals boxes 7–11, separately for document
            // amounts, adjustments and VAT.
            amount[6] += amount[n];
            adjust[6] += adjust[n];
            vat[6] += vat[n];
        }
        for (var n = 7; n <= 11; n++)
        {
            amount[12] += amount[n];
            adjust[12] += adjust[n];
            vat[12] += vat[n];
        }
        // Box 13 is output VAT minus input VAT; e.g. 1500 on sales and 900 on purchases give 600.
        vat[13] = vat[6] - vat[12];
        // الصندوقان 14 و 15 يدويان.
        vat[14] = priorCorrections;
        vat[15] = carriedForward;
        // Continuing the example: box 13 of 600, corrections of 100 and carried-forward credit of
        // 250 give box 16 = 600 + 100 − 250 = 450. A negative result means a refund.
        vat[16] = vat[13] + vat[14] - vat[15];

        // --- الأسطر قابلة للنقر (قابلة للاستقصاء) ---
        var boxes = Enumerable.Range(1, 16).Select(n =>
        {
            var naked = BoxNames[n];
            // Boxes 13–16 are VAT-only, so their net and adjustment columns are always reported as
            // zero.
            var net = n >= 13 ? 0m : amount[n];
            var adj = n >= 13 ? 0m : adjust[n];
            var tax = vat[n];
            var isTotal = n is 6 or 12 or 13 or 16;
            // Flags the boxes that are set by hand (8, 9, 14, 15); the manual-journal adjustments
            // in other boxes do not set this flag.
            var isAdjust = n is 8 or 9 or 14 or 15;
            return new VatBox(n, naked, net, adj, tax, isTotal, isAdjust);
        }).ToList();

        // Details are ordered by box, then date, then document number, so each box's rows appear
        // together in chronological order.
        var orderedDetails = details
            .OrderBy(d => d.Box)
            .ThenBy(d => d.Date)
            .ThenBy(d => d.Number)
            .ToList();

        // --- المطابقة مع أرصدة حسابات الضريبة في الأستاذ ---
        var outputVatIds = VatAccounts(accById, mappings, AccountRole.OutputVat);
        // Ledger totals use credit minus debit for output VAT and debit minus credit for input
        // VAT, so both are normally positive. They can be compared with the vat[6] and vat[12]
        // values passed beside them.
        var inputVatIds = VatAccounts(accById, mappings, AccountRole.InputVat);
        decimal ledgerOutput = 0m, ledgerInput = 0m;
        var others = new List<VatOtherEntry>();
        // Ids of every document fetched above, including cancelled or unposted ones, used to tell
        // document-generated entries from others.
        var read = new IEnumerable<Ralrotix.Domain.Common.Entity>[] { docs, sreturns, dnotes, pdocs, preturns }.SelectMany(d => d).Select(d => d.Id).ToHashSet();
        // Unlike the adjustment loop, this counts every non-draft entry from any source, so it
        // covers the whole ledger movement for the period.
        foreach (var entry in adjustmentEntries.Where(e => e.Status != JournalStatus.Draft))
        {
            var o = entry.Lines.Where(l => outputVatIds.Contains(l.AccountId)).Sum(l => l.CreditBase - l.DebitBase);
            var i = entry.Lines.Where(l => inputVatIds.Contains(l.AccountId)).Sum(l => l.DebitBase - l.CreditBase);
            ledgerOutput += o;
            ledgerInput += i;
            // قيود على حسابات الضريبة من غير المستندات التي يقرؤها البيان.
            var origin = entry.ReversalOfId is { } rid ? adjustmentEntries.FirstOrDefault(e => e.Id == rid) ?? await journals.GetAsync(current.TenantId, rid, ct) : entry;
            // An entry is listed as "other" when it moves a VAT account and neither it nor, for a
            // reversal, the entry it reverses comes from a read document. The reversed entry is
            // looked up in the period list first and then loaded from the repository.
            if ((o != 0m || i != 0m) && !(origin.SourceId is { } sid && read.Contains(sid)))
                others.Add(new VatOtherEntry(entry.Number, entry.PostingDate, entry.Description, o, i));
        }

        var warnings = new List<string>();
        // The threshold is strict: exactly ±5000 gives no warning, while 5000.01 does.
        if (Math.Abs(priorCorrections) > 5000m)
            warnings.Add("تصحيحات الفترة السابقة تتجاوز ±5000 ريال — يلزم تقديم إقرار معدّل للفترة السابقة.");
        // Draft entries are never included in the figures, so this count only tells the user what
        // was left out.
        var drafts = await journals.CountDraftsAsync(current.TenantId, from, to, ct);
        if (drafts > 0)
            warnings.Add($"يوجد {drafts} قيد مسودة في الفترة غير مرحّل ولا يدخل البيان.");

        return new VatReturnReport(from, to, tenant.VatNumber!, boxes, orderedDetails,
            ledgerOutput, ledgerInput, vat[6], vat[12], others, outOfScopeSales, outOfScopePurchases, warnings);
    }

    // يقبل الجذر وجميع أحفاده — الدليل مرنّ بلا سقف.
    private static HashSet<Guid> VatAccounts(
        Dictionary<Guid, Account> all,
        IReadOnlyDictionary<AccountRole, Guid> mappings,
        AccountRole role)
    {
        // Finds the mapped root and all its descendants at any depth; an unmapped role yields an
        // empty set.
        var result = new HashSet<Guid>();
        if (!mappings.TryGetValue(role, out var root)) return result;
        result.Add(root);
        bool added;
        // Repeats full passes over all accounts until one pass adds nothing. HashSet.Add returning
        // false for known ids ensures termination; e.g. a grandchild listed before its parent is
        // picked up on the second pass, and a third pass confirms nothing new.
        do
        {
            added = false;
            foreach (var a in all.Values)
                if (a.ParentId is { } p && result.Contains(p) && result.Add(a.Id))
                    added = true;
        } while (added);
        return result;
    }
}
