/*
 * Records supplier purchase invoices and handles their cancellation, correction, listing and
 * lookup. Each public method first checks the caller's permissions and then runs inside one
 * unit-of-work transaction. CreateAndPostAsync and EditAsync look up the idempotency key before
 * doing any work. PostCoreAsync checks the supplier, supplier number and warehouse, builds the
 * invoice, receives stock and posts the journal entry. CancelCoreAsync issues that stock back out,
 * reverses the entry and marks the invoice cancelled. Neither core method saves; the public
 * callers call SaveChangesAsync on the transaction once the changes are complete.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Approvals;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Inventory;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Application.Operations;

/// <summary>
/// فواتير المشتريات: ترحيلها وإلغاؤها وتصحيحها وعرضها.
///
/// يُمنع ترحيل فاتورة بلا رقم لفاتورة المورّد، ويُمنع تكرار الرقم
/// في دفاتر المورد نفسه لكشف المستندات المزدوجة، ولا يجوز أن يحتوي
/// الرقم على النص المحجوز [ملغاة].
///
/// التصحيح بالإلغاء والإعادة كما في المبيعات؛ وإلغاء الفاتورة يُخرج
/// كمياتها من المستودع، فيتوقف عند المادة التي لا يكفي رصيدها ما لم
/// تسمح المنشأة بالرصيد السالب.
/// </summary>
public sealed class PurchaseService(
    IDocumentRepository documents,
    ICatalogRepository catalog,
    ITaxCodeRepository taxCodes,
    ITenantRepository tenants,
    IPartyRepository parties,
    DocumentNumbering numbering,
    StockEngine stock,
    AutoPostingService posting,
    ApprovalService approvals,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock
)
{
    /// <summary>
    /// If an invoice already carries this idempotency key, its result is returned with
    /// AlreadyExisted set to true. Otherwise a new invoice is posted and saved.
    /// </summary>
    public Task<DocumentPostResult> CreateAndPostAsync(
        PurchaseInvoiceRequest r, CancellationToken ct = default)
    {
        // Both permissions are required because creating and posting happen in a single call.
        current.DemandAll(["purchases.create", "purchases.post"]);
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // إعادة الإرسال بعد انقطاع: لا تُرحَّل فاتورتان للاستلام
            // الواحد (حركتا مخزون بالتكلفة + قيدان محاسبيان + تسوية
            // مزدوجة) حين يعيد العميل الإرسال فيما انقطع الرد سابقاً.
            var prior = await documents.FindPurchaseByKeyAsync(
                current.TenantId, r.IdempotencyKey, t);
            // On a retry nothing is posted again, so stock is not received twice and no second
            // journal entry is written.
            if (prior is not null)
                return new DocumentPostResult(
                    prior.Id, prior.Number, prior.GrandTotal, AlreadyExisted: true);
            var invoice = await PostCoreAsync(r, replacesId: null, t);
            // PostCoreAsync does not save on its own, so without this call the new invoice would
            // not be written.
            await uow.SaveChangesAsync(t);
            return new DocumentPostResult(
                invoice.Id, invoice.Number, invoice.GrandTotal, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>
    /// التصحيح بالإلغاء والإعادة في معاملة واحدة، مع مفتاح منع التكرار:
    /// إعادة الإرسال بعد انقطاع الرد تعيد البديلة المرحّلة سابقاً ولا
    /// تُلغي الأصل ولا تُنشئ بديلة ثانية.
    /// </summary>
    public Task<DocumentEditResult> EditAsync(Guid originalId, PurchaseInvoiceRequest r,
        string reason, CancellationToken ct = default)
    {
        // All three permissions are required because an edit both cancels the original and posts a
        // replacement.
        current.DemandAll(["purchases.void", "purchases.create", "purchases.post"]);
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // The original is loaded before the key check, so a retry whose original has since
            // disappeared still throws not-found rather than returning the earlier replacement.
            var original = await documents.GetPurchaseForUpdateAsync(
                current.TenantId, originalId, t)
                ?? throw new NotFoundException("purchase.not_found",
                    "الفاتورة غير موجودة.");
            // اِبحث أولاً: إعادة إرسال العملية بعد انقطاع الرد لا يجوز
            // أن تمرّ بالإلغاء — فالفاتورة صارت مُلغاة في المرة الأولى
            // والإلغاء سيرفض الطلب الذي هو في الحقيقة مكرّر.
            var prior = await documents.FindPurchaseByKeyAsync(
                current.TenantId, r.IdempotencyKey, t);
            if (prior is not null)
                return new DocumentEditResult(
                    prior.Id, prior.Number, prior.GrandTotal,
                    original.Id, original.Number, AlreadyExisted: true);
            // The cancellation is flushed before the replacement is posted, so the replacement's
            // checks and postings run against the already-cancelled original.
            await CancelCoreAsync(original, reason, t);
            await uow.SaveChangesAsync(t);
            var replacement = await PostCoreAsync(r, replacesId: original.Id, t);
            // PostCoreAsync has already marked the replacement with replacesId, so after this line
            // the two invoices point at each other.
            original.LinkReplacement(replacement.Id);
            await audit.WriteAsync(current.TenantId, current.UserId,
                "purchase_invoice.edit", "purchase_invoice", original.Id, new
                {
                    OriginalNumber = original.Number,
                    ReplacementNumber = replacement.Number,
                    Reason = reason,
                    OldTotal = original.GrandTotal,
                    NewTotal = replacement.GrandTotal,
                }, t);
            // This second save writes the replacement link and the edit audit record.
            await uow.SaveChangesAsync(t);
            return new DocumentEditResult(
                replacement.Id, replacement.Number, replacement.GrandTotal,
                original.Id, original.Number, AlreadyExisted: false);
        }, ct);
    }

    /// <summary>
    /// إلغاء فاتورة: إخراج الكميات المستلمة من مستودعها، وعكس قيدها،
    /// ووسم الفاتورة ملغاة دون الحذف.
    /// <list type="bullet">
    /// <item>يُرفض الإلغاء بعد صدور مرتجع على الفاتورة؛ تُستخدم مرتجعات
    /// المشتريات للكميات المتبقية.</item>
    /// <item>بلا سبب يُرفض الإلغاء.</item>
    /// <item>يُستهلك اعتماد ثانٍ حين تفرضه المنشأة للعمليات الحساسة.</item>
    /// </list>
    /// </summary>
    public Task CancelAsync(Guid id, string reason, CancellationToken ct = default)
    {
        current.Demand("purchases.void");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var invoice = await documents.GetPurchaseForUpdateAsync(current.TenantId, id, t)
                ?? throw new NotFoundException("purchase.not_found", "الفاتورة غير موجودة.");
            await CancelCoreAsync(invoice, reason, t);
            await audit.WriteAsync(current.TenantId, current.UserId, "purchase_invoice.cancel",
                "purchase_invoice", invoice.Id,
                new { invoice.Number, Reason = reason, invoice.GrandTotal }, t);
            await uow.SaveChangesAsync(t);
            // The transaction helper expects a result, so a value is returned here. The public
            // method exposes only a Task and discards it.
            return true;
        }, ct);
    }

    /// <summary>قلب الإلغاء المعاد استعماله داخل المعاملة نفسها.</summary>
    private async Task CancelCoreAsync(PurchaseInvoice original, string reason, CancellationToken t)
    {
        // The checks run in a fixed order: already cancelled, then existing returns, then the
        // reason. For example, a cancelled invoice with an empty reason fails as already
        // cancelled, not on the missing reason.
        if (original.IsCancelled)
            throw new ConflictException("purchase.already_cancelled",
                $"الفاتورة {original.Number} ملغاة مسبقاً.");
        var returns = await documents.ListPurchaseReturnsForInvoiceAsync(
            current.TenantId, original.Id, t);
        if (returns.Count > 0)
            throw new ConflictException("purchase.has_returns",
                $"على الفاتورة {original.Number} مرتجعات، فلا تُعدَّل ولا تُلغى. "
                + "استخدم مرتجع المشتريات للكميات المتبقية.");
        // A reason that is null or contains only whitespace is rejected, since it is written into
        // the journal narration and the cancellation mark.
        if (string.IsNullOrWhiteSpace(reason))
            throw new ValidationException("document.reason", "اكتب سبب التعديل أو الإلغاء.");
        var tenant = await tenants.GetAsync(current.TenantId, t)
            ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // An approval is consumed only when the tenant has dual approval switched on. A tenant
        // without it cancels with no approval step.
        if (tenant.DualApprovalForSensitiveOperations)
            await approvals.ConsumeAsync(
                null, "document.cancel", "purchase_invoice", original.Id, t);
        // Products are loaded once for the distinct product ids on the lines and kept in a
        // dictionary keyed by Id, instead of being queried line by line.
        var products = (await catalog.GetProductsAsync(current.TenantId,
            [.. original.Lines.Select(l => l.ProductId).Distinct()], t))
            .ToDictionary(p => p.Id);
        foreach (var line in original.Lines)
        {
            // If a product is not in the catalog result, the line's own description is used as the
            // name passed to the stock engine.
            var productName = products.TryGetValue(line.ProductId, out var p)
                ? p.NameAr : line.Description;
            // Each line gives back exactly the base quantity and cost amount it received, dated on
            // the invoice issue date. The tenant's negative-stock setting is passed along with it.
            await stock.IssueValueAsync(line.ProductId, productName, original.WarehouseId,
                original.IssueDate, line.BaseQuantity, line.CostAmount, tenant.AllowNegativeStock,
                StockMovementType.CancelOut, "purchase_invoice",
                original.Id, original.Number, t);
        }
        // The reason is trimmed for both the narration and the cancellation mark. For example, "
        // wrong price " becomes "wrong price".
        var entry = $"إلغاء فاتورة مشتريات {original.Number}: {reason.Trim()}";
        // A reversal is made only when a journal entry is linked, and it is dated on the original
        // issue date rather than today.
        if (original.JournalEntryId is { } journal)
            await posting.ReverseSystemEntryAsync(journal, original.IssueDate, entry, t);
        // The invoice is marked cancelled last, so if any earlier step throws it is left
        // uncancelled.
        original.MarkCancelled(reason.Trim(), current.UserId, clock.UtcNow);
    }

    /// <summary>
    /// ترحيل فاتورة المشتريات: استلام المخزون بالتكلفة، وتحويل أمر
    /// الشراء المرتبط إن وُجد، وإنشاء القيد الآلي.
    /// </summary>
    internal async Task<PurchaseInvoice> PostCoreAsync(
        PurchaseInvoiceRequest r, Guid? replacesId, CancellationToken t)
    {
        // A missing supplier is reported as a validation error on the request rather than as
        // not-found.
        var supplier = await parties.GetSupplierAsync(
            current.TenantId, r.SupplierId, t)
            ?? throw new ValidationException("purchase.supplier", "المورد غير موجود.");
        if (!supplier.IsActive)
            throw new ValidationException("purchase.supplier_inactive",
                "المورد موقوف.");
        // A null number turns into an empty string. Padded input is trimmed, so "  " is rejected
        // and " INV-7 " is stored and checked as "INV-7".
        var supplierNumber = r.SupplierInvoiceNumber?.Trim() ?? "";
        if (supplierNumber.Length == 0)
            throw new ValidationException("purchase.supplier_number",
                "أدخل رقم فاتورة المورد.");
        // The reserved marker is found with an ordinal match anywhere in the number.
        if (supplierNumber.Contains("[ملغاة]", StringComparison.Ordinal))
            throw new ValidationException("purchase.supplier_number",
                "رقم فاتورة المورد يحتوي على نص محجوز.");
        // يُمنع تكرار رقم فاتورة المورّد في دفاتر هذا المورد.
        if (await documents.SupplierInvoiceExistsAsync(
                current.TenantId, supplier.Id, supplierNumber, t))
        {
            // Duplicates are detected per supplier using the trimmed number, so two different
            // suppliers may each have an "INV-7".
            throw new ConflictException("purchase.duplicate_supplier_invoice",
                $"فاتورة المورد رقم «{supplierNumber}» مسجلة مسبقاً لهذا المورد.");
        }

        // The warehouse must be one of the tenant's warehouses and must be active. An inactive
        // warehouse fails the same way as an unknown id.
        var warehouses = await tenants.ListWarehousesAsync(current.TenantId, t);
        var warehouse = warehouses.FirstOrDefault(
            w => w.Id == r.WarehouseId && w.IsActive)
            ?? throw new ValidationException("document.warehouse",
                "المستودع غير موجود أو موقوف.");

        // Lines are built with sellingPrices set to false, and the second value of the result
        // tuple is discarded.
        var (inputs, _) = await DocumentLines.BuildAsync(
            r.Lines, catalog, taxCodes, current.TenantId,
            r.IssueDate, t, sellingPrices: false);

        // The "PI" number is requested only after every validation above has passed.
        var number = await numbering.NextAsync(
            current.TenantId, "PI", r.IssueDate, t);
        // Create returns both the invoice and its totals. The totals feed the posting rules
        // further down.
        var (invoice, totals) = PurchaseInvoice.Create(current.TenantId, number, r.IssueDate,
            r.DueDate, supplier.Id, supplier.NameAr, supplierNumber, warehouse.BranchId,
            warehouse.Id, r.Settlement, inputs, r.DocumentDiscount, r.Notes, r.IdempotencyKey,
            current.UserId, clock.UtcNow);

        if (replacesId is { } original)
            invoice.MarkReplaces(original);

        // The purchase order is converted using the invoice's id and number before the invoice is
        // added to the repository.
        if (r.PurchaseOrderId is { } poId)
        {
            await OrderService.ConvertAsync(documents, current.TenantId, OrderKind.Purchase,
                poId, supplier.Id, invoice.Id, number, t);
            invoice.LinkPurchaseOrder(poId);
        }

        // Each line is received into the selected warehouse at its own cost amount, dated on the
        // request's issue date.
        foreach (var line in invoice.Lines)
        {
            await stock.ReceiveAsync(line.ProductId, warehouse.Id, r.IssueDate,
                line.BaseQuantity, line.CostAmount,
                StockMovementType.PurchaseReceipt, "purchase_invoice", invoice.Id, number, t);
        }

        documents.Add(invoice);

        // Both posting dates are the issue date, the branch comes from the warehouse, and the
        // request also carries a key built from the invoice id.
        var result = await posting.PostAsync(new AutoPostingRequest(
            JournalSource.PurchaseInvoice, invoice.Id, number, r.IssueDate, r.IssueDate,
            $"فاتورة مشتريات {number} — {supplier.NameAr} ({supplierNumber})",
            PostingRules.PurchaseInvoice(totals, r.Settlement, number, supplier.Id),
            $"purchase-invoice:{invoice.Id}",
            warehouse.BranchId, null), t);
        // The linked entry id is what CancelCoreAsync later reverses.
        invoice.LinkJournal(result.EntryId);

        // For ordinary posts ReplacesId is null, and it carries the original's id when this is a
        // replacement.
        await audit.WriteAsync(current.TenantId, current.UserId, "purchase_invoice.post",
            "purchase_invoice", invoice.Id, new
            {
                Number = number, Supplier = supplier.NameAr, SupplierInvoice = supplierNumber,
                Total = invoice.GrandTotal, Tax = invoice.TotalTax, Lines = invoice.Lines.Count,
                ReplacesId = replacesId,
            }, t);
        // The invoice is returned unsaved, and the caller decides when to save it.
        return invoice;
    }

    /// <summary>
    /// Results are sorted newest date first, then by number in descending ordinal order. For
    /// example, "PI-0010" comes before "PI-0009", but "PI-9" would come before "PI-10".
    /// </summary>
    public async Task<IReadOnlyList<DocumentSummary>> ListAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        current.Demand("purchases.view");
        return (await documents.ListPurchasesAsync(current.TenantId, from, to, ct))
            .OrderByDescending(i => i.IssueDate)
            .ThenByDescending(i => i.Number, StringComparer.Ordinal)
            .Select(i => new DocumentSummary(i.Id, i.Number, i.IssueDate,
                $"{i.SupplierName} ({i.OriginalSupplierInvoiceNumber})",
                i.Settlement, i.TotalNet, i.TotalTax, i.GrandTotal, i.TotalNet, "مشتريات",
                i.Status, i.CancelReason, i.ReplacedById, i.ReplacesId))
            .ToList();
    }

    /// <summary>
    /// Only view permission is needed, and an unknown id throws the same not-found error used by
    /// the other methods.
    /// </summary>
    public async Task<PurchaseInvoice> GetAsync(Guid id, CancellationToken ct = default)
    {
        current.Demand("purchases.view");
        return await documents.GetPurchaseAsync(current.TenantId, id, ct)
            ?? throw new NotFoundException("purchase.not_found", "الفاتورة غير موجودة.");
    }
}
