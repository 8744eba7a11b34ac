/*
 * Creates, edits and cancels sales invoices for the current tenant. Each public entry point checks
 * permissions first, then runs all its work inside one unit-of-work transaction. PostCoreAsync is
 * the shared engine: it validates the warehouse, customer, POS shift and settlement, builds the
 * invoice from priced lines, issues stock and stores each line's cost, then posts a revenue
 * journal and a separate cost-of-sales journal. CancelCoreAsync undoes this by reversing both
 * linked journals and receiving stock back at the stored line costs, then stamps the invoice
 * cancelled instead of deleting it. EditAsync runs cancel then post in one transaction, and
 * neither core method saves on its own.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Parties;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.Operations;

/// <summary>فاتورة المبيعات: إنشاء وترحيل وتعديل وإلغاء.</summary>
public sealed class SalesService
{
    private readonly IDocumentRepository _documents;
    private readonly ICatalogRepository _catalog;
    private readonly ITaxCodeRepository _taxCodes;
    private readonly ITenantRepository _tenants;
    private readonly IPartyRepository _parties;
    private readonly PartyService _partyService;
    private readonly DocumentNumbering _numbering;
    private readonly StockEngine _stock;
    /// <summary>
    /// Used both to post new entries and to reverse the entries whose ids are stored on an invoice.
    /// </summary>
    private readonly AutoPostingService _posting;
    private readonly ApprovalService _approvals;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;
    public SalesService(IDocumentRepository documents, ICatalogRepository catalog, ITaxCodeRepository taxCodes, ITenantRepository tenants, IPartyRepository parties, PartyService partyService, DocumentNumbering numbering, StockEngine stock, AutoPostingService posting, ApprovalService approvals, IUnitOfWork uow, AuditService audit, ICurrentUser current, IClock clock)
    { _documents = documents; _catalog = catalog; _taxCodes = taxCodes; _tenants = tenants; _parties = parties; _partyService = partyService; _numbering = numbering; _stock = stock; _posting = posting; _approvals = approvals; _uow = uow; _audit = audit; _current = current; _clock = clock; }
    /// <summary>
    /// Both the create and post rights are always required. The discount right is added only when
    /// the document discount or any line discount is strictly positive: a line discount of 0.01
    /// triggers it, while zero does not.
    /// </summary>
    private void DemandPost(SalesInvoiceRequest r)
    { _current.DemandAll("sales.create", "sales.post"); if (r.DocumentDiscount > 0 || r.Lines.Any(l => l.LineDiscount > 0)) _current.Demand("sales.discount"); }

    /// <summary>ترحيل مع مفتاح عدم التكرار. الإعادة لا تعيد القيد.</summary>
    public Task<DocumentPostResult> CreateAndPostAsync(SalesInvoiceRequest r, CancellationToken ct = default)
    {
        // Permissions are checked before the transaction opens, so a denied caller never starts
        // one.
        DemandPost(r);
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // A retry with an already used idempotency key returns the stored invoice's id, number
            // and total with AlreadyExisted true, and no second journal or stock movement is made.
            var existing = await _documents.FindSalesByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            if (existing is not null) return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, AlreadyExisted: true);
            var invoice = await PostCoreAsync(r, replacesId: null, t);
            // Saving happens here because PostCoreAsync leaves saving to its caller.
            await _uow.SaveChangesAsync(t);
            return new DocumentPostResult(invoice.Id, invoice.Number, invoice.GrandTotal, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>
    /// Edit = إلغاء (معكوس + عودة المخزون + «ملغية — …») ثم ترحيل من جديد بالبيانات المصححة،
    /// وكلها في معاملة واحدة. الفاتورة الملغاة تبقى بمسلسلها كسجل تدقيق، وتكلفتها الأصلية المحفوظة
    /// تُرجع إلى المخزون.
    /// </summary>
    public Task<DocumentEditResult> EditAsync(Guid originalId, SalesInvoiceRequest r, string reason, CancellationToken ct = default)
    {
        // An edit needs the void right for the original and the posting rights, including
        // discount, for the replacement request.
        _current.Demand("sales.void"); DemandPost(r);
        return _uow.ExecuteInTransactionAsync(async t =>
        {
            // A missing original throws NotFound before the idempotency key is even looked at.
            var original = await _documents.GetSalesForUpdateAsync(_current.TenantId, originalId, t) ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
            // If the key was already used, for example by an earlier successful edit, that invoice
            // is returned and the original is left as it is.
            var existing = await _documents.FindSalesByKeyAsync(_current.TenantId, r.IdempotencyKey, t);
            if (existing is not null)
                return new DocumentEditResult(existing.Id, existing.Number, existing.GrandTotal, original.Id, original.Number, AlreadyExisted: true);

            await CancelCoreAsync(original, reason, t);
            // The cancellation is saved before the replacement is built, and both steps sit in the
            // same transaction.
            await _uow.SaveChangesAsync(t);
            var replacement = await PostCoreAsync(r, replacesId: original.Id, t);
            // The replacement already records the original through replacesId, so this call
            // completes a two-way link.
            original.LinkReplacement(replacement.Id);

            // The audit entry is filed under the original invoice's id and records both numbers
            // and both totals.
            await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_invoice.edit", "sales_invoice", original.Id,
                new { Original = original.Number, Replacement = replacement.Number, Reason = reason, OriginalTotal = original.GrandTotal, ReplacementTotal = replacement.GrandTotal }, t);
            await _uow.SaveChangesAsync(t);
            return new DocumentEditResult(replacement.Id, replacement.Number, replacement.GrandTotal, original.Id, original.Number, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>
    /// إلغاء عند الخطأ: قيد معاكس + عودة المخزون بالتكلفة الأصلية + ختم «ملغية — …».
    /// لا تُعدَّل الفاتورة ولا تُحذف.
    /// </summary>
    public Task CancelAsync(Guid id, string reason, CancellationToken ct = default)
    {
        // Cancelling needs only the void right. Posting rights are not checked because nothing new
        // is posted.
        _current.Demand("sales.void");

        return _uow.ExecuteInTransactionAsync(async t =>
        {
            var original = await _documents.GetSalesForUpdateAsync(_current.TenantId, id, t) ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
            await CancelCoreAsync(original, reason, t);

            await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_invoice.cancel", "sales_invoice", original.Id,
                new { original.Number, reason, original.GrandTotal }, t);
            await _uow.SaveChangesAsync(t);
            // The bool only gives the transaction lambda a value; CancelAsync itself returns a
            // plain Task.
            return true;
        }, ct);
    }

    /// <summary>إلغاء الفاتورة: قيد معاكس + عودة المخزون بالتكلفة الأصلية + قيد التكلفة المعاكس + ختم «ملغية — …».</summary>
    private async Task CancelCoreAsync(SalesInvoice original, string? reason, CancellationToken t)
    {
        // The guards run in a fixed order: already cancelled, existing returns, blank reason,
        // e-invoicing block, then approval. Each one throws before any reversal, so a rejected
        // call changes nothing.
        if (original.IsCancelled) throw new ConflictException("sales.already_cancelled", $"الفاتورة {original.Number} ملغاة مسبقاً.");
        var returns = await _documents.ListSalesReturnsForInvoiceAsync(_current.TenantId, original.Id, t);
        // Even a single sales return blocks both cancel and edit, whatever quantity it covers.
        if (returns.Count > 0) throw new ConflictException("sales.has_returns", $"على الفاتورة {original.Number} مرتجعات، فلا تُعدَّل ولا تُلغى. استخدم مرتجع المبيعات للكميات المتبقية.");
        if (string.IsNullOrWhiteSpace(reason)) throw new ValidationException("document.reason", "اكتب سبب التعديل أو الإلغاء.");

        // الفاتورة المرتبطة بالفوترة الإلكترونية تُصحَّح بإشعار، لا بالقيود العكسية.
        var blocked = await ReversalBlockAsync(original, t);
        if (blocked is not null) throw new ConflictException("sales.use_correction", blocked);

        // الموافقة المزدوجة للعمليات الحساسة عند تفعيلها للمنشأة.
        var tenantD = await _tenants.GetAsync(_current.TenantId, t) ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // An approval for this invoice's id is consumed only when the tenant has dual approval
        // turned on.
        if (tenantD.DualApprovalForSensitiveOperations)
            await _approvals.ConsumeAsync(null, "document.cancel", "sales_invoice", original.Id, t);

        // The reason is non-null here because blank reasons were rejected above. Its trimmed text
        // goes into the narrative of both reversals.
        var why = $"إلغاء فاتورة {original.Number}: {reason!.Trim()}";
        // Reversals are dated on the original issue date. Each journal is reversed only if its id
        // is linked; an invoice with zero total cost has no cost entry to reverse.
        if (original.JournalEntryId is { } jid)
            await _posting.ReverseSystemEntryAsync(jid, original.IssueDate, why, t);

        // قيد تكلفة المبيعات المحفوظ على الفاتورة يُعكس أيضاً.
        if (original.CostJournalEntryId is { } costJid)
            await _posting.ReverseSystemEntryAsync(costJid, original.IssueDate, why, t);

        // Only stock lines return to the warehouse, at their base quantity and stored CostAmount.
        // Inventory therefore gets back the value the sale took out.
        foreach (var line in original.Lines.Where(l => l.IsStock))
            await _stock.ReceiveAsync(line.ProductId, original.WarehouseId, original.IssueDate, line.BaseQuantity, line.CostAmount,
                StockMovementType.CancelIn, "sales_invoice", original.Id, original.Number, t);

        // The invoice is stamped with the trimmed reason, the current user and the UTC time.
        original.MarkCancelled(reason.Trim(), _current.UserId, _clock.UtcNow);
    }

    /// <summary>
    /// سبب منع إلغاء الفاتورة بالقيود العكسية بسبب الفوترة الإلكترونية، أو null إن لم يوجد مانع.
    /// </summary>
    internal async Task<string?> ReversalBlockAsync(SalesInvoice invoice, CancellationToken t)
    {
        // The checks run in order. A rejected simplified e-invoice blocks. A rejected standard one
        // returns null at once, so reversal is allowed even if a device is active. Any other
        // e-invoice blocks, with the pending message or otherwise the accepted message.
        var eInvoice = await _documents.GetEInvoiceAsync(_current.TenantId, EInvoiceKind.SalesInvoice, invoice.Id, t);
        if (eInvoice is { Status: EInvoiceStatus.Rejected })
            return eInvoice.Simplified
                ? $"رفضت الهيئة الإبلاغ عن الفاتورة المبسطة {invoice.Number} وقد سُلّمت للعميل فهي صادرة ولا تُلغى بالقيود العكسية. أصلح الخطأ وأعد الإبلاغ عنها من «سجل الفواتير الإلكترونية»، ثم صحّحها بإشعار دائن/مدين عند الحاجة."
                : null;
        if (eInvoice is not null)
            return eInvoice.Status == EInvoiceStatus.Pending
                ? $"الفاتورة {invoice.Number} صدرت إلكترونياً وبانتظار ردّ الهيئة: لا تُلغى بالقيود العكسية. استخدم «تصحيح الفاتورة» (إشعار دائن مرتبط بالأصل)."
                : $"الفاتورة {invoice.Number} صدرت إلكترونياً وقُبلت لدى الهيئة: لا تُلغى ولا تُعدَّل. استخدم «تصحيح الفاتورة» (إشعار دائن/مدين، ثم فاتورة بديلة عند الحاجة).";
        // With no e-invoice record, an active device still forces correction by a credit note. Any
        // other device state, or no device, allows reversal.
        var device = await _documents.GetCurrentEInvoiceDeviceAsync(_current.TenantId, t);
        return device is { Status: EInvoiceDeviceStatus.Active }
            ? $"الربط مع الهيئة مفعّل: الفاتورة {invoice.Number} تُصحّح بإشعار دائن مرتبط بها يُرسل للهيئة، لا بالقيود العكسية. استخدم «تصحيح الفاتورة»."
            : null;
    }

    /// <summary>
    /// محرك البيع المشترك: ترويسة + بنود + مخزون + ترحيل + ختم. الاستدعاء لا يحفظ؛ الحفظ على المستدعي.
    /// </summary>
    internal async Task<SalesInvoice> PostCoreAsync(SalesInvoiceRequest r, Guid? replacesId, CancellationToken t)
    {
        // The tenant is loaded for its AllowNegativeStock setting, which is used when stock is
        // issued.
        var tenant = await _tenants.GetAsync(_current.TenantId, t) ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // The warehouse must be in the tenant's list and active. The invoice's branch is taken
        // from it.
        var warehouse = (await _tenants.ListWarehousesAsync(_current.TenantId, t)).FirstOrDefault(w => w.Id == r.WarehouseId && w.IsActive)
            ?? throw new ValidationException("document.warehouse", "المستودع غير موجود أو موقوف.");

        string? customerVat = null;
        string customerName;
        // A registered customer must exist and be active. Standard invoices also need a complete
        // address. A walk-in sale uses the trimmed given name, or a default name when that is
        // blank.
        if (r.CustomerId is { } customerId)
        {
            var customer = await _parties.GetCustomerAsync(_current.TenantId, customerId, t) ?? throw new ValidationException("sales.customer", "العميل غير موجود.");
            if (!customer.IsActive) throw new ValidationException("sales.customer_inactive", "العميل موقوف.");
            // الفاتورة الضريبية القياسية لمشتر مسجّل يشترط العنوان الوطني الكامل (نظام ضريبة القيمة المضافة).
            if (r.Kind == SalesInvoiceKind.Standard && !customer.Address.IsCompleteForStandardInvoice)
                throw new ValidationException("sales.customer_address", "الفاتورة الضريبية القياسية تتطلب العنوان الوطني الكامل للعميل. أكمل بيانات العميل أو أصدر فاتورة مبسطة.");
            customerName = customer.NameAr; customerVat = customer.VatNumber;
        }
        else customerName = string.IsNullOrWhiteSpace(r.WalkInCustomerName) ? "عميل نقدي" : r.WalkInCustomerName.Trim();

        // Lines are priced with selling prices. The returned products map is used below to issue
        // stock for each stock line.
        var (inputs, products) = await DocumentLines.BuildAsync(r.Lines, _catalog, _taxCodes, _current.TenantId, r.IssueDate, t, sellingPrices: true);
        // The number is drawn with the "INV" series and the issue date before the invoice exists.
        // The quotation and sales order are stamped with this same number.
        var number = await _numbering.NextAsync(_current.TenantId, "INV", r.IssueDate, t);
        // The totals returned here feed the revenue posting rules below.
        var (invoice, totals) = SalesInvoice.Create(_current.TenantId, number, r.Kind, r.IssueDate, r.DueDate, r.CustomerId, customerName, customerVat, warehouse.BranchId, warehouse.Id, r.Settlement, inputs, r.DocumentDiscount, r.Notes, r.IdempotencyKey, _current.UserId, _clock.UtcNow);
        if (replacesId is { } rid) invoice.MarkReplaces(rid);

        // فاتورة نقطة البيع تُربط بوردية مفتوحة للكاشير نفسه وفي المستودع نفسه.
        if (r.PosShiftId is { } shiftId)
        {
            var shift = await _documents.GetShiftAsync(_current.TenantId, shiftId, t) ?? throw new NotFoundException("pos.shift_not_found", "الوردية غير موجودة.");
            if (!shift.IsOpen) throw new ValidationException("pos.shift_closed", $"الوردية {shift.Number} مغلقة. افتح وردية جديدة.");
            if (shift.UserId != _current.UserId) throw new ValidationException("pos.shift_user", "الوردية تخص كاشيراً آخر.");
            if (shift.WarehouseId != warehouse.Id) throw new ValidationException("pos.shift_warehouse", "مستودع الفاتورة يختلف عن مستودع الوردية.");
            invoice.AttachPosShift(shift.Id);
        }

        // Mixed settlement is accepted only with a POS shift. A missing card amount is treated as
        // 0.
        if (r.Settlement == SettlementType.Mixed)
        {
            if (r.PosShiftId is null) throw new ValidationException("settlement.mixed", "الدفع المختلط متاح في نقطة البيع فقط.");
            invoice.SetMixedPayment(r.MixedCardAmount ?? 0m);
        }

        // عرض السعر: يُعلَّم محوَّلاً ويُربط بالفاتورة.
        if (r.QuotationId is { } qid)
        {
            var quotation = await _documents.GetQuotationAsync(_current.TenantId, qid, t) ?? throw new NotFoundException("quotation.not_found", "عرض السعر غير موجود.");
            // The quotation records the new invoice's id and number, and the invoice records the
            // quotation's id.
            quotation.MarkConverted(invoice.Id, number);
            invoice.LinkQuotation(qid);
        }
        // أمر البيع: يُحوَّل ويُربط بالفاتورة.
        if (r.SalesOrderId is { } soid)
        {
            await OrderService.ConvertAsync(_documents, _current.TenantId, OrderKind.Sales, soid, r.CustomerId, invoice.Id, number, t);
            invoice.LinkSalesOrder(soid);
        }

        // البيع الآجل: فحص الحد الائتماني للعميل قبل الترحيل.
        if (r.Settlement == SettlementType.Credit && r.CustomerId is { } creditCustomer
            && (await _parties.GetCustomerAsync(_current.TenantId, creditCustomer, t))?.CreditLimit is { } limit)
        {
            // This runs only for credit sales to a registered customer who has a CreditLimit;
            // without a limit there is no check. With a balance of 800, an invoice of 300 and a
            // limit of 1000, the sum 1100 is rejected, while a sum of exactly 1000 passes.
            var balance = await _partyService.GetBalanceAsync(PartyKind.Customer, creditCustomer, t);
            if (balance + invoice.GrandTotal > limit)
                throw new ValidationException("sales.credit_limit", $"تتجاوز الفاتورة الحد الائتماني للعميل ({limit:N2}). الرصيد الحالي {balance:N2}.");
        }

        // Each stock line is issued at its base quantity, and the cost returned is stored on the
        // line. This feeds TotalCost and is what cancellation later restores.
        foreach (var line in invoice.Lines.Where(l => l.IsStock))
        {
            var product = products[line.ProductId];
            var cost = await _stock.IssueAsync(product.Id, product.NameAr, warehouse.Id, r.IssueDate, line.BaseQuantity, tenant.AllowNegativeStock, StockMovementType.SaleIssue, "sales_invoice", invoice.Id, number, t);
            invoice.SetLineCost(line.LineNo, cost);
        }
        // The invoice is added only after every line cost has been set.
        _documents.Add(invoice);

        // قيد الفاتورة: الإيراد والضريبة والتسوية.
        var groups = invoice.Lines.GroupBy(l => l.IsStock ? AccountRole.SalesRevenue : AccountRole.ServiceRevenue).ToDictionary(g => g.Key, g => g.Sum(l => l.GrossAmount));
        // The entry's idempotency key comes from the invoice id, and the card part of a mixed
        // payment goes to the posting rules.
        var posting = await _posting.PostAsync(new AutoPostingRequest(
            JournalSource.SalesInvoice, invoice.Id, number, r.IssueDate, r.IssueDate,
            $"فاتورة مبيعات {number} — {customerName}",
            PostingRules.SalesInvoice(totals, groups, r.Settlement, number, r.CustomerId, invoice.PaidCard ?? 0m),
            IdempotencyKey: $"sales-invoice:{invoice.Id}", BranchId: warehouse.BranchId), t);
        // The journal id is stored so CancelCoreAsync can reverse this entry.
        invoice.LinkJournal(posting.EntryId);

        // قيد تكلفة المبيعات منفصل، ويُعكس عند الإلغاء بحسب هذا الربط.
        if (invoice.TotalCost > 0m)
        {
            // A cost entry is posted only when TotalCost is positive, so an invoice with only
            // service lines or with zero-cost stock gets none.
            var costPosting = await _posting.PostAsync(new AutoPostingRequest(
                JournalSource.CostOfSales, invoice.Id, number, r.IssueDate, r.IssueDate, $"تكلفة مبيعات {number}",
                PostingRules.CostOfSales(invoice.TotalCost, number), IdempotencyKey: $"sales-cost:{invoice.Id}", BranchId: warehouse.BranchId), t);
            invoice.LinkCostJournal(costPosting.EntryId);
        }
        // The audit entry includes the id of any replaced invoice, which is null for a plain post.
        await _audit.WriteAsync(_current.TenantId, _current.UserId, "sales_invoice.post", "sales_invoice", invoice.Id,
            new { Number = number, Kind = r.Kind.ToString(), Settlement = r.Settlement.ToString(), Customer = customerName, invoice.GrandTotal, invoice.TotalTax, invoice.TotalCost, Lines = invoice.Lines.Count, Replaces = replacesId }, t);
        return invoice;
    }

    public async Task<IReadOnlyList<DocumentSummary>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        _current.Demand("sales.view");

        // Invoices are sorted newest issue date first, with ties ordered by number descending
        // under ordinal comparison, so "INV-9" comes before "INV-10". Standard invoices get the
        // tax-invoice label and all others the simplified label.
        return (await _documents.ListSalesAsync(_current.TenantId, from, to, ct)).OrderByDescending(i => i.IssueDate).ThenByDescending(i => i.Number, StringComparer.Ordinal)
            .Select(i => new DocumentSummary(i.Id, i.Number, i.IssueDate, i.CustomerName, i.Settlement, i.TotalNet, i.TotalTax, i.GrandTotal, i.TotalCost, i.Kind == SalesInvoiceKind.Standard ? "ضريبية" : "مبسطة", i.Status, i.CancelReason, i.ReplacedById, i.ReplacesId)).ToList();
    }

    public async Task<SalesInvoice> GetAsync(Guid id, CancellationToken ct = default)
    {
        _current.Demand("sales.view");

        // This read is a plain get, while cancel and edit use the for-update lookup.
        return await _documents.GetSalesAsync(_current.TenantId, id, ct) ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
    }
}
