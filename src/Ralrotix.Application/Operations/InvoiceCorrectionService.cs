/*
 * Handles tax-compliant follow-ups to a posted sales invoice: debit notes, extra sales on a new
 * invoice, and full corrections or cancellations. Each write path has a preview twin that builds
 * the same document without saving it, checks stock and credit limit, and returns warnings with a
 * can-issue flag. The write paths run inside a unit-of-work transaction and look up their
 * idempotency key first, so a repeated request returns the earlier document marked as already
 * existing. Correction and cancellation first ask SalesService whether reversal is blocked. If it
 * is not, they edit or cancel the invoice directly; if it is, they issue a full credit note
 * through ReturnsService.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;
using Ralrotix.Domain.Identity;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.Operations;

public sealed partial class InvoiceCorrectionService(
    IDocumentRepository documents, IUserRepository users,
    SalesService sales, ReturnsService returns, DocumentNumbering numbering,
    StockEngine stock, IInventoryRepository inventory, ITenantRepository tenants,
    IPartyRepository parties, PartyService partyService, ICatalogRepository catalog,
    ITaxCodeRepository taxCodes, AutoPostingService posting,
    IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
{
    private readonly IDocumentRepository _documents = documents;
    private readonly IUserRepository _users = users;
    private readonly SalesService _sales = sales;
    private readonly ReturnsService _returns = returns;
    private readonly DocumentNumbering _numbering = numbering;
    private readonly StockEngine _stock = stock;
    private readonly IInventoryRepository _inventory = inventory;
    private readonly ITenantRepository _tenants = tenants;
    private readonly IPartyRepository _parties = parties;
    private readonly PartyService _partyService = partyService;
    private readonly ICatalogRepository _catalog = catalog;
    private readonly ITaxCodeRepository _taxCodes = taxCodes;
    private readonly AutoPostingService _posting = posting;
    private readonly IUnitOfWork _uow = uow;
    private readonly AuditService _audit = audit;
    private readonly ICurrentUser _current = current;
    private readonly IClock _clock = clock;
    /// <summary>
    /// Document number given to drafts built in the preview methods; those drafts are never added
    /// to the repository.
    /// </summary>
    private const string PreviewNumber = "معاينة";

    /// <summary>وسم حالة إعداد الفاتورة الإلكترونية للفاتورة الأصلية (عربي للشاشة).</summary>
    private static string? EStatus(EInvoiceDocument? e) => e?.Status switch
    {
        null => null,
        EInvoiceStatus.Pending => "معلّقة لدى الهيئة",
        EInvoiceStatus.Reported          => "مُبلّغ عنها",
        EInvoiceStatus.Cleared           => "معتمدة",
        EInvoiceStatus.AcceptedWithWarnings => "مقبولة بتحذيرات",
        _ => "مرفوضة",
    };

    // ─── إشعار مدين إلكتروني 383 + فاتورة بيع جديد مستقلة ───

    private async Task<SalesDebitNote> BuildDebitNoteAsync(SalesInvoice original, DebitNoteRequest r, string number, CancellationToken t)
    {
        // Prior debit notes for the invoice. Each of their lines is paired with its note's
        // DebitType and passed to SalesDebitNote.Create as the earlier history.
        IReadOnlyList<SalesDebitNote> debits = await _documents.ListSalesDebitNotesForInvoiceAsync(_current.TenantId, original.Id, t);
        var previous = debits.SelectMany(d => d.Lines.Select(l => (d.DebitType, l))).ToList();
        // مرتجع الفاتورة الأصلية + كذا كل مردود إشعارات مدينة سابقة ⇒ «غير المردود منه» هو الباقي فعلًا.
        IReadOnlyList<SalesReturn> refunds = await _documents.ListSalesReturnsForInvoiceAsync(_current.TenantId, original.Id, t);
        // Flattens the lines of every return already posted against the original invoice.
        var returned = refunds.SelectMany(x => x.Lines).ToList();
        // Rejects the note when every original line is fully returned, counting debited quantity
        // as part of what was sold. Example: a line sold 5 and debited 2 more is fully returned
        // once returns reach 7. If one line still has quantity left, the note may proceed.
        if (original.Lines.All(l => returned.Where(x => x.OriginalLineNo == l.LineNo).Sum(x => x.Quantity)
                                     >= l.Quantity + previous.Where(p => p.l.OriginalLineNo == l.LineNo).Sum(p => p.l.Quantity)))
            throw new ConflictException("debit.fully_returned",
                $"الفاتورة {original.Number} مرتجعة بالكامل: لا يصدر عليها إشعار مدين. للبيع الجديد أصدر فاتورة جديدة.");
        // The reason is trimmed here; the preview and create paths only check that it is not
        // blank.
        return SalesDebitNote.Create(_current.TenantId, number, r.IssueDate, original, r.Lines, r.Settlement,
            r.Reason.Trim(), r.Notes, r.IdempotencyKey, _current.UserId, _clock.UtcNow, r.Type, previous);
    }

    /// <summary>
    /// Any kind other than Simplified is labelled as a tax invoice.
    /// </summary>
    private static string KindLabel(SalesInvoice inv) => inv.Kind == SalesInvoiceKind.Simplified ? "مبسط" : "ضريبي";

    /// <summary>
    /// Read-only counterpart of CreateDebitNoteAsync. It runs the same checks and build but saves
    /// nothing, reports stock shortfalls and the credit-limit problem as warnings, and clears
    /// canIssue for the blocking ones.
    /// </summary>
    public async Task<DocumentPreview> PreviewDebitNoteAsync(DebitNoteRequest r, CancellationToken ct = default)
    {
        _current.DemandAll("sales.view", "sales.return");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new ValidationException("debit.reason", "اكتب سبب الإشعار المدين.");
        // Plain read, unlike the update-intended read in CreateDebitNoteAsync.
        SalesInvoice original = await _documents.GetSalesAsync(_current.TenantId, r.OriginalInvoiceId, ct)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة الأصلية غير موجودة.");
        await EInvoiceGuard.DemandNotRejectedAsync(_documents, _current.TenantId, original, ct);
        // A replaced invoice cannot take a debit note; the note must target its replacement.
        if (original.ReplacedById is not null)
            throw new ConflictException("debit.corrected", $"الفاتورة {original.Number} صُحّحت ببديلة؛ أصدر الإشعار على الفاتورة البديلة.");
        // Building the note also runs the fully-returned check, so the preview throws in the same
        // cases issuing would.
        SalesDebitNote note = await BuildDebitNoteAsync(original, r, PreviewNumber, ct);
        Tenant? tenant = await _tenants.GetAsync(_current.TenantId, ct);
        IReadOnlyList<StockBalance> balances0 = await _inventory.ListBalancesAsync(_current.TenantId, original.WarehouseId, ct);
        // Assumes one balance row per product in the warehouse, because ToDictionary throws on a
        // duplicate key.
        var balances = balances0.ToDictionary(b => b.ProductId, b => b.Quantity);
        var warnings = new List<string>();
        bool canIssue = true;
        var lines = note.Lines.Select(l =>
        {
            // Null for service lines, so they get no stock check. A stock product with no balance
            // row counts as 0 available.
            decimal? available = l.IsStock && l.ProductId is Guid productId ? balances.GetValueOrDefault(productId) : null;
            string? problem = null;
            if (available is not null)
            {
                // Converts the note quantity to base units with the original line's factor.
                // Example: 3 boxes of factor 12 gives 36. First throws if no original line carries
                // that number.
                decimal baseQty = MoneyMath.RoundQuantity(l.Quantity * original.Lines.First(o => o.LineNo == l.OriginalLineNo).UnitFactor);
                if (baseQty > available)
                {
                    // A missing tenant is treated as not allowing negative stock.
                    bool neg = tenant?.AllowNegativeStock ?? false;
                    problem = $"المتوفر {available:0.####} أقل من {baseQty:0.####}" + (neg ? " (المخزون السالب مسموح)" : "");
                    warnings.Add($"«{l.Description}»: {problem}");
                    // A shortfall blocks issuing only when negative stock is disallowed; otherwise
                    // it stays a warning.
                    if (!neg) canIssue = false;
                }
            }
            return new PreviewLine(l.Description, l.Quantity, l.UnitPrice, l.NetAmount, l.TaxAmount, l.TotalAmount, available, problem);
        }).ToList();
        // Checked against the note's grand total and only matters for credit settlement.
        string? creditLimit = await CreditLimitProblemAsync(note.PartyId, r.Settlement, note.GrandTotal, ct);
        if (creditLimit is not null) { warnings.Add(creditLimit); canIssue = false; }
        // The stock flag follows the debit type, not the lines, matching the create path, which
        // issues stock only for types that move it.
        return new DocumentPreview($"إشعار مدين ({DebitNoteTypes.Label(r.Type)}) مرتبط بالفاتورة " + original.Number,
            "إشعار مدين إلكتروني 383 — " + KindLabel(original), DebitNoteTypes.MovesStock(r.Type), lines,
            note.TotalNet, note.TotalTax, note.GrandTotal, warnings, canIssue);
    }

    /// <summary>
    /// الحد الائتماني للعميل: يفترض المستند تحصيلًا على الحساب فقط، فيتجاوز الحد إذا
    /// كان الرصيد الحالي + مبلغ المستند أعلى منه. بلا حد = لا يُفحص.
    /// </summary>
    private async Task<string?> CreditLimitProblemAsync(Guid? customerId, SettlementType settlement, decimal amount, CancellationToken ct)
    {
        // Cash-type settlements and documents without a customer skip the check.
        if (settlement != SettlementType.Credit || customerId is not Guid cid) return null;
        decimal? limit = (await _parties.GetCustomerAsync(_current.TenantId, cid, ct))?.CreditLimit;
        // A customer without a limit, or one not found, is not checked.
        if (limit is null) return null;
        decimal balance = await _partyService.GetBalanceAsync(PartyKind.Customer, cid, ct);
        // Example: balance 800 plus document 300 against limit 1000 gives 1100 and fails. Reaching
        // exactly the limit passes.
        return balance + amount > limit.Value
            ? $"يتجاوز المستند الحد الائتماني للعميل ({limit.Value:N2}). الرصيد الحالي {balance:N2}."
            : null;
    }

    /// <summary>إشعار مدين إلكتروني 383 مستقل مع تخصيم كميته بالمتبقي بعد المرتجعات/الإشعارات.</summary>
    public Task<DocumentPostResult> CreateDebitNoteAsync(DebitNoteRequest r, CancellationToken ct = default)
    {
        // Permissions and the reason are checked before the transaction opens.
        _current.DemandAll("sales.view", "sales.return");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new ValidationException("debit.reason", "اكتب سبب الإشعار المدين.");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // Replays return the stored note with AlreadyExisted set to true and skip all other
            // work.
            SalesDebitNote? existingNote = await _documents.FindSalesDebitNoteByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            if (existingNote is not null) return new DocumentPostResult(existingNote.Id, existingNote.Number, existingNote.GrandTotal, true);
            // Loaded through the update-intended read inside the transaction, unlike the preview.
            SalesInvoice original = await _documents.GetSalesForUpdateAsync(_current.TenantId, r.OriginalInvoiceId, t)
                ?? throw new NotFoundException("sales.not_found", "الفاتورة الأصلية غير موجودة.");
            await EInvoiceGuard.DemandNotRejectedAsync(_documents, _current.TenantId, original, t);
            original.MarkAdjusted();
            if (original.ReplacedById is not null)
                throw new ConflictException("debit.corrected", $"الفاتورة {original.Number} صُحّحت ببديلة؛ أصدر الإشعار على الفاتورة البديلة.");
            // The number comes from the "DN" series for the issue date, before the note is built.
            string number = await _numbering.NextAsync(_current.TenantId, "DN", r.IssueDate, t);
            SalesDebitNote note = await BuildDebitNoteAsync(original, r, number, t);
            // Here a credit-limit breach throws; in the preview it is only a warning that blocks
            // issuing.
            if (await CreditLimitProblemAsync(note.PartyId, r.Settlement, note.GrandTotal, t) is { } limitProblem)
                throw new ValidationException("sales.credit_limit", limitProblem);

            // Stock leaves the warehouse only for debit types that move stock.
            if (DebitNoteTypes.MovesStock(note.DebitType))
            {
                // Unlike the preview, a missing tenant throws here because the negative-stock flag
                // is required.
                Tenant? tenant = await _tenants.GetAsync(_current.TenantId, t) ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
                foreach (SalesDebitNoteLine line in note.Lines.Where(l => l.IsStock))
                {
                    decimal factor = original.Lines.First(o => o.LineNo == line.OriginalLineNo).UnitFactor;
                    // Issues the base-unit quantity as a sale issue tied to this note. The cost
                    // returned is stored on the line and later feeds TotalCost.
                    decimal cost = await _stock.IssueAsync(line.ProductId!.Value, line.Description, note.WarehouseId!.Value,
                        r.IssueDate, MoneyMath.RoundQuantity(line.Quantity * factor), tenant.AllowNegativeStock,
                        StockMovementType.SaleIssue, "sales_debit_note", note.Id, number, t);
                    note.SetLineCost(line.LineNo, cost);
                }
            }

            // The note is added before posting so later steps can link journals to it.
            _documents.Add(note);

            // Splits net revenue by whether the original line was stock. Example: 100 net on a
            // stock line and 40 on a service line gives SalesRevenue 100 and ServiceRevenue 40.
            var revenueByRole = note.Lines.GroupBy(l => original.Lines.First(o => o.LineNo == l.OriginalLineNo).IsStock
                    ? AccountRole.SalesRevenue : AccountRole.ServiceRevenue)
                .ToDictionary(g => g.Key, g => g.Sum(l => l.NetAmount));
            // The posting key is derived from the note id, so each note posts one revenue entry
            // under that key.
            PostResult posted = await _posting.PostAsync(new AutoPostingRequest(
                JournalSource.SalesDebitNote, note.Id, number, r.IssueDate, r.IssueDate,
                $"إشعار مدين {number} ({DebitNoteTypes.Label(note.DebitType)}) — فاتورة {original.Number} — {note.PartyName}: {note.Reason}",
                PostingRules.SalesDebitNote(note.TotalNet, note.TotalTax, r.Settlement, number, note.PartyId, revenueByRole),
                $"sales-debit:{note.Id}", note.BranchId), t);
            note.LinkJournal(posted.EntryId);
            // A cost entry is posted only when stock issues produced a positive total cost, so
            // service-only notes and non-stock types post just the revenue entry.
            if (note.TotalCost > 0)
            {
                PostResult cost = await _posting.PostAsync(new AutoPostingRequest(
                    JournalSource.SalesDebitNote, note.Id, number, r.IssueDate, r.IssueDate,
                    $"تكلفة الكمية الإضافية — إشعار مدين {number}",
                    PostingRules.CostOfSales(note.TotalCost, number),
                    $"sales-debit-cost:{note.Id}", note.BranchId), t);
                note.LinkCostJournal(cost.EntryId);
            }

            await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_debit_note.post",
                "sales_debit_note", note.Id, new
                {
                    note.Number, Type = note.DebitType.ToString(), Original = original.Number,
                    note.GrandTotal, note.TotalTax, note.TotalCost, note.Reason, Settlement = r.Settlement.ToString(),
                    Lines = note.Lines.Select(l => new { l.OriginalLineNo, l.Quantity, l.UnitPrice, l.NetAmount, l.TaxAmount, l.CostAmount }),
                }, t);
            // One save commits the note, stock, journals and audit together.
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(note.Id, number, note.GrandTotal, false);
        }, ct);
    }

    // ─── بيع إضافي: فاتورة بيع جديدة مستقلة ───

    private static SalesInvoiceRequest AdditionalSaleOf(SalesInvoice inv, AdditionalSaleRequest r)
    {
        // An empty request or any non-positive quantity is rejected before lines are looked up.
        if (r.Lines.Count == 0 || r.Lines.Any(l => l.Quantity <= 0))
            throw new ValidationException("sale.qty", "أدخل كمية موجبة لسطر واحد على الأقل.");
        var lines = r.Lines.Select(x =>
        {
            // Each requested line must name a line of the referenced invoice, or validation fails.
            SalesInvoiceLine l = inv.Lines.FirstOrDefault(l => l.LineNo == x.OriginalLineNo)
                ?? throw new ValidationException("sale.line", $"السطر {x.OriginalLineNo} غير موجود في الفاتورة {inv.Number}.");
            // Prorates the original line discount. Example: a discount of 10 on quantity 4, resold
            // at quantity 2, gives 5. An original line with zero quantity carries no discount.
            decimal discount = l.Quantity > 0 ? MoneyMath.Round(l.LineDiscount * x.Quantity / l.Quantity) : 0m;
            // A unit is sent only when the factor is not 1; a missing unit code becomes an empty
            // string.
            return new DocumentLineRequest(l.ProductId, x.Quantity, l.UnitPrice, discount, l.Description,
                Unit: l.UnitFactor == 1m ? null : new LineUnit(l.UnitCode ?? "", l.UnitFactor));
        }).ToList();
        // Kind, customer and warehouse are copied from the referenced invoice. Date, settlement
        // and key come from the request. The walk-in name is used only when the invoice has no
        // customer id.
        return new SalesInvoiceRequest(inv.Kind, r.IssueDate, inv.CustomerId, r.Settlement, inv.WarehouseId,
            lines, r.IdempotencyKey,
            Notes: string.IsNullOrWhiteSpace(r.Notes) ? "بيع إضافي مستقل — مرجع الفاتورة " + inv.Number : r.Notes.Trim(),
            WalkInCustomerName: inv.CustomerId is null ? inv.CustomerName : null);
    }

    /// <summary>معاينة البيع الإضافي قبل إصدار فاتورة البيع الجديدة.</summary>
    public async Task<DocumentPreview> PreviewAdditionalSaleAsync(AdditionalSaleRequest r, CancellationToken ct = default)
    {
        _current.DemandAll("sales.create", "sales.post");
        SalesInvoice inv = await _documents.GetSalesAsync(_current.TenantId, r.OriginalInvoiceId, ct)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        SalesInvoiceRequest req = AdditionalSaleOf(inv, r);
        // Lines are rebuilt through DocumentLines.BuildAsync with sellingPrices set, and the draft
        // is built from that output.
        List<DocumentLineInput> lines = (await DocumentLines.BuildAsync(req.Lines, _catalog, _taxCodes,  _current.TenantId,
            req.IssueDate, ct, sellingPrices: true)).Built;
        // نصنع المسودة لقياس الكميات والعرض فقط (لا تُحفظ).
        var (draft, _) = SalesInvoice.Create(_current.TenantId, PreviewNumber, req.Kind, req.IssueDate, null,
            req.CustomerId, inv.CustomerName, inv.CustomerVatNumber, inv.BranchId, inv.WarehouseId,
            req.Settlement, lines, 0m, req.Notes, req.IdempotencyKey, _current.UserId, _clock.UtcNow);

        Tenant? tenant = await _tenants.GetAsync(_current.TenantId, ct);
        IReadOnlyList<StockBalance> balances0 = await _inventory.ListBalancesAsync(_current.TenantId, inv.WarehouseId, ct);
        var balances = balances0.ToDictionary(b => b.ProductId, b => b.Quantity);
        var warnings = new List<string>();
        bool canIssue = true;
        var previewLines = draft.Lines.Select(l =>
        {
            // Stock lines with no balance row count as 0 available; service lines are not checked.
            decimal? available = l.IsStock ? balances.GetValueOrDefault(l.ProductId) : null;
            string? problem = null;
            // Compares the draft's base-unit quantity, so unit factors are already applied.
            if (available is { } avail && l.BaseQuantity > avail)
            {
                bool neg = tenant?.AllowNegativeStock ?? false;
                problem = $"المتوفر {avail:0.####} أقل من {l.BaseQuantity:0.####}" + (neg ? " (المخزون السالب مسموح)" : "");
                warnings.Add($"«{l.Description}»: {problem}");
                if (!neg) canIssue = false;
            }
            return new PreviewLine(l.Description, l.Quantity, l.UnitPrice, l.NetAmount, l.TaxAmount,
                l.TotalAmount, available, problem);
        }).ToList();
        // Uses the original invoice's customer, because the new sale copies it.
        string? creditLimit = await CreditLimitProblemAsync(inv.CustomerId, r.Settlement, draft.GrandTotal, ct);
        if (creditLimit is not null) { warnings.Add(creditLimit); canIssue = false; }
        // The stock flag is true if any drafted line is a stock item.
        return new DocumentPreview($"فاتورة مبيعات جديدة مستقلة (بيع جديد لا يرتبط بتصحيح الفاتورة {inv.Number})",
            "فاتورة إلكترونية 388 — " + KindLabel(inv), draft.Lines.Any(l => l.IsStock), previewLines,
            draft.TotalNet, draft.TotalTax, draft.GrandTotal, warnings, canIssue);
    }

    /// <summary>بيع إضافي: فاتورة بيع جديدة مستقلة بكميات يحددها المستخدم فقط.</summary>
    public Task<DocumentPostResult> CreateAdditionalSaleAsync(AdditionalSaleRequest r, CancellationToken ct = default)
    {
        // اشتراطان كالحفظ في موقعيه: بند الخصم يُفحص في موقع الحفظ نفسه (طبقة الخدمة خط الدفاع الأخير).
        _current.DemandAll("sales.create", "sales.post");
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // Idempotency is checked among sales invoices with the request key; a replay returns
            // the earlier sale.
            SalesInvoice? existing = await _documents.FindSalesByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            if (existing is not null) return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, true);
            // Plain read: the referenced invoice is only a template and is not modified.
            SalesInvoice inv = await _documents.GetSalesAsync(_current.TenantId, r.OriginalInvoiceId, t)
                ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
            SalesInvoiceRequest request = AdditionalSaleOf(inv, r);
            // The discount permission is demanded only when a prorated line keeps a positive
            // discount.
            if (request.Lines.Any(l => l.LineDiscount > 0))
                _current.Demand("sales.discount");
            // Posting goes through SalesService.PostCoreAsync, as in CorrectAsync, but with null
            // instead of an original invoice id.
            SalesInvoice sale = await _sales.PostCoreAsync(request, null, t);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_invoice.additional_sale",
                "sales_invoice", sale.Id, new { sale.Number, Original = inv.Number, sale.GrandTotal, r.Lines }, t);
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(sale.Id, sale.Number, sale.GrandTotal, false);
        }, ct);
    }

    // ─── التصحيح والإلغاء المتوافقان مع الضريبة ───

    /// <summary>
    /// نوع الاسترداد في الإشعار الدائن المصحّح/الملغي: دفعت مبيعات على الحساب
    /// كمقبوض نقدي، ولم يُرحِّل الإرجاع مبالغ آجلة.
    /// </summary>
    private static SettlementType RefundFor(SalesInvoice inv)
        => inv.Settlement == SettlementType.Credit ? SettlementType.Cash : inv.Settlement;

    /// <summary>
    /// الإشعار الدائن الكامل للفاتورة عبر مسار المرتجع: لكل سطر الكمية المتبقية
    /// (الأصل + الإشعارات المدينة − المرتجع سابقًا)؛ الفاتورة المرتجعة كلها تُرفض.
    /// </summary>
    private async Task<SalesReturn> FullCreditNoteAsync(SalesInvoice inv, DateOnly date, string reason, string key, CancellationToken t)
    {
        // Prior returns and debit notes feed the remaining-quantity calculation below.
        IReadOnlyList<SalesReturn> prior = await _documents.ListSalesReturnsForInvoiceAsync(_current.TenantId, inv.Id, t);
        var previous = prior.SelectMany(x => x.Lines).ToList();
        IReadOnlyList<SalesDebitNote> debits = await _documents.ListSalesDebitNotesForInvoiceAsync(_current.TenantId, inv.Id, t);
        var debited = debits.SelectMany(x => x.Lines).ToList();
        // عودة جديدة = كل البنود − ما رد سابقًا + ما خُصم بإشعار مدين
        var lines = inv.Lines.Select(l => new ReturnLineRequest(l.LineNo, l.Quantity
            + debited.Where(d => d.OriginalLineNo == l.LineNo).Sum(d => d.Quantity)
            - previous.Where(p => p.OriginalLineNo == l.LineNo).Sum(p => p.Quantity)))
            .Where(l => l.Quantity > 0).ToList();
        // Example: 10 sold, 2 debited and 4 returned leaves 8 to credit. Lines at zero or below
        // are dropped, and if none remain the invoice cannot be cancelled or corrected.
        if (lines.Count == 0)
            throw new ConflictException("return.fully_returned",
                $"الفاتورة {inv.Number} مرتجعة بالكامل (صدرت عليها إشعارات دائنة بكل كمياتها): لا يمكن إلغاؤها أو تصحيحها أو إرجاع المزيد منها.");
        // A date before the invoice date is moved up to the invoice date. Credit invoices are
        // refunded as cash through RefundFor.
        return await _returns.PostSalesReturnCoreAsync(new ReturnRequest(
            inv.Id, date < inv.IssueDate ? inv.IssueDate : date, RefundFor(inv), lines, key, reason, null), t);
    }

    /// <summary>تصحيح فاتورة بيع: إن لم يمنع مانعُ العكس تُعدَّل الفاتورة مباشرة؛ وإلا يُصدر
    /// إشعار دائن كامل ثم فاتورة بديلة بالبيانات المصححة، ويُربط الأصل بالبديلة.</summary>
    public async Task<CorrectionResult> CorrectAsync(Guid originalId, SalesInvoiceRequest replacement, string reason, CancellationToken ct = default)
    {
        // All four permissions are demanded up front because the blocked path both returns and
        // posts a new invoice.
        _current.DemandAll("sales.void", "sales.return", "sales.create", "sales.post");
        SalesInvoice original = await _documents.GetSalesAsync(_current.TenantId, originalId, ct)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        // With no reversal block, the invoice is edited in place. No credit note or replacement is
        // created, and the direct flag is true.
        if (await _sales.ReversalBlockAsync(original, ct) is null)
        {
            DocumentEditResult edit = await _sales.EditAsync(originalId, replacement, reason, ct);
            return new CorrectionResult(null, null, edit.Id, edit.Number, edit.GrandTotal, true, edit.AlreadyExisted);
        }
        return await _uow.ExecuteInTransactionAsync(async t =>
        {
            // Replays are detected by the replacement's key. The credit note uses the same key
            // with ":credit" appended, so the two documents never share a key.
            SalesInvoice? existingNew = await _documents.FindSalesByKeyAsync(_current.TenantId, replacement.IdempotencyKey, t);
            if (existingNew is not null)
                return new CorrectionResult(null, null, existingNew.Id, existingNew.Number, existingNew.GrandTotal, false, true);
            SalesInvoice inv = await LoadForCorrectionAsync(originalId, reason, t);
            SalesReturn credit = await FullCreditNoteAsync(inv, replacement.IssueDate,
                "تصحيح الفاتورة " + inv.Number + ": " + reason.Trim(), replacement.IdempotencyKey + ":credit", t);
            // The credit note's changes are saved before the replacement is posted, so the
            // transaction holds two saves.
            await _uow.SaveChangesAsync(t);
            SalesInvoice newInvoice = await _sales.PostCoreAsync(replacement, inv.Id, t);
            // Links the original to its replacement; this is what later blocks debit notes on the
            // original.
            inv.LinkCorrection(newInvoice.Id);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_invoice.correct",
                "sales_invoice", inv.Id, new
                {
                    Original = inv.Number, Credit = credit.Number, Replacement = newInvoice.Number,
                    Reason = reason.Trim(), OriginalTotal = inv.GrandTotal,
                    CreditTotal = credit.GrandTotal, ReplacementTotal = newInvoice.GrandTotal,
                }, t);
            await _uow.SaveChangesAsync(t);
            // Returns both the credit note and the replacement, with the direct and
            // already-existed flags false.
            return new CorrectionResult(credit.Id, credit.Number, newInvoice.Id, newInvoice.Number,
                newInvoice.GrandTotal, false, false);
        }, ct);
    }

    /// <summary>إلغاء فاتورة بيع: إن لم يمنع مانعُ العكس تُلغى مباشرة؛ وإلا يُصدر
    /// إشعار دائن كامل بالكميات المتبقية.</summary>
    public async Task<CorrectionResult> CancelAsync(Guid invoiceId, string reason, DateOnly date, string idempotencyKey, CancellationToken ct = default)
    {
        _current.DemandAll("sales.void", "sales.return");
        SalesInvoice inv0 = await _documents.GetSalesAsync(_current.TenantId, invoiceId, ct)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        // With no reversal block, SalesService cancels the invoice directly and no documents are
        // returned.
        if (await _sales.ReversalBlockAsync(inv0, ct) is null)
        {
            await _sales.CancelAsync(invoiceId, reason, ct);
            return new CorrectionResult(null, null, null, null, null, true, false);
        }
        return await _uow.ExecuteInTransactionAsync(async t =>
        {
            // Replays are matched against sales returns by the caller's key, which is also the
            // credit note's key.
            SalesReturn? existingCancel = await _documents.FindSalesReturnByKeyAsync(_current.TenantId, idempotencyKey, t);
            if (existingCancel is not null)
                return new CorrectionResult(existingCancel.Id, existingCancel.Number, null, null, null, false, true);
            SalesInvoice inv = await LoadForCorrectionAsync(invoiceId, reason, t);
            // The credit note covers every remaining quantity and carries a reason prefixed with
            // the invoice number.
            SalesReturn credit = await FullCreditNoteAsync(inv, date,
                "إلغاء الفاتورة " + inv.Number + ": " + reason.Trim(), idempotencyKey, t);
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_invoice.cancel_by_credit_note",
                "sales_invoice", inv.Id, new
                {
                    Original = inv.Number, Credit = credit.Number, Reason = reason.Trim(), credit.GrandTotal,
                }, t);
            // The audit record and the credit note are committed in this single save.
            await _uow.SaveChangesAsync(t);
            return new CorrectionResult(credit.Id, credit.Number, null, null, null, false, false);
        }, ct);
    }
}
