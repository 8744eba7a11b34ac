/*
 * Finds original sales or purchase invoices by number or id and builds a returnable view that nets
 * out earlier returns and adds sales debit notes. It also posts sales and purchase returns. The
 * sales path splits into CreateSalesReturnAsync, which handles the idempotency key and
 * SaveChangesAsync, and the internal PostSalesReturnCoreAsync, which does not save, so any caller
 * must save within its own transaction. A sales return receives stock, posts a note journal and,
 * when cost is positive, a separate cost-reversal journal. A purchase return issues stock and
 * posts one journal. The list methods return summaries sorted newest first.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Auditing;
using Ralrotix.Domain.Accounting;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.Inventory;
namespace Ralrotix.Application.Operations;

/// <summary>عمليات المرتجع: البحث عن الفاتورة الأصلية، وترحيل مرتجع المبيعات ومرتجع المشتريات.</summary>
public sealed class ReturnsService(IDocumentRepository documents, ITenantRepository tenants, IPartyRepository parties,
    DocumentNumbering numbering, StockEngine stock, AutoPostingService posting, IUnitOfWork uow, AuditService audit,
    ICurrentUser current, IClock clock)
{
    // ——— جلب الفاتورة الأصلية بالرقم أو بالمعرّف ———

    public async Task<InvoiceForReturn> FindSalesInvoiceAsync(string number, CancellationToken ct = default)
    {
        // Both the view and the return permissions are demanded before any lookup.
        current.DemandAll("sales.view", "sales.return");
        // The number is trimmed and upper-cased before lookup, so " sr-12 " is searched as
        // "SR-12". The error message echoes the trimmed input, not the upper-cased form.
        var inv = await documents.FindSalesByNumberAsync(current.TenantId, Normalize(number), ct)
                  ?? throw new Application.Common.NotFoundException("sales.not_found",
                      $"لا توجد فاتورة مبيعات برقم «{number?.Trim()}».");
        return await SalesViewAsync(inv, ct);
    }

    public async Task<InvoiceForReturn> GetSalesInvoiceAsync(Guid id, CancellationToken ct = default)
    {
        current.DemandAll("sales.view", "sales.return");
        var inv = await documents.GetSalesAsync(current.TenantId, id, ct)
                  ?? throw new Application.Common.NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        return await SalesViewAsync(inv, ct);
    }

    public async Task<InvoiceForReturn> FindPurchaseInvoiceAsync(string number, CancellationToken ct = default)
    {
        current.DemandAll("purchases.view", "purchases.return");
        var inv = await documents.FindPurchaseByNumberAsync(current.TenantId, Normalize(number), ct)
                  ?? throw new Application.Common.NotFoundException("purchase.not_found",
                      $"لا توجد فاتورة مشتريات برقم «{number?.Trim()}».");
        return await PurchaseViewAsync(inv, ct);
    }

    public async Task<InvoiceForReturn> GetPurchaseInvoiceAsync(Guid id, CancellationToken ct = default)
    {
        current.DemandAll("purchases.view", "purchases.return");
        var inv = await documents.GetPurchaseAsync(current.TenantId, id, ct)
                  ?? throw new Application.Common.NotFoundException("purchase.not_found", "الفاتورة غير موجودة.");
        return await PurchaseViewAsync(inv, ct);
    }
    /// <summary>
    /// A null number becomes an empty string, so Normalize never throws on null.
    /// </summary>
    private static string Normalize(string number) => (number ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// The view's total is the invoice grand total plus all debit-note line totals. The returned
    /// total is the sum of earlier return line totals, and the last flag is true when the invoice
    /// has a CustomerId.
    /// </summary>
    internal async Task<InvoiceForReturn> SalesViewAsync(SalesInvoice inv, CancellationToken ct)
    {
        var previous = (await documents.ListSalesReturnsForInvoiceAsync(current.TenantId, inv.Id, ct))
            .SelectMany(r => r.Lines).ToList();
        var debits = (await documents.ListSalesDebitNotesForInvoiceAsync(current.TenantId, inv.Id, ct))
            .SelectMany(x => x.Lines).ToList();
        return new InvoiceForReturn(inv.Id, inv.Number, inv.IssueDate, inv.CustomerName, inv.Settlement,
            inv.GrandTotal + debits.Sum(d => d.TotalAmount), previous.Sum(l => l.TotalAmount), inv.IsCancelled, inv.CustomerId is not null,
            Lines(inv.Lines, previous, debits));
    }

    /// <summary>
    /// Purchases have no debit notes. The party label joins the supplier name with the supplier's
    /// own invoice number in parentheses, and the customer flag is always true.
    /// </summary>
    private async Task<InvoiceForReturn> PurchaseViewAsync(PurchaseInvoice inv, CancellationToken ct)
    {
        var previous = (await documents.ListPurchaseReturnsForInvoiceAsync(current.TenantId, inv.Id, ct))
            .SelectMany(r => r.Lines).ToList();
        return new InvoiceForReturn(inv.Id, inv.Number, inv.IssueDate, $"{inv.SupplierName} ({inv.OriginalSupplierInvoiceNumber})",
            inv.Settlement, inv.GrandTotal, previous.Sum(l => l.TotalAmount), inv.IsCancelled, true,
            Lines(inv.Lines, previous));
    }

    /// <summary>
    /// Lines are ordered by LineNo. For each line, orig is the invoiced quantity plus debit-note
    /// quantities, done is the quantity already returned, and the remainder is orig minus done. For
    /// example, quantity 10, a debit note of 2 and earlier returns of 5 give orig 12, done 5,
    /// remaining 7. Net, tax and total amounts add debit-note amounts in the same way.
    /// </summary>
    private static IReadOnlyList<ReturnableLine> Lines(IEnumerable<DocumentLine> lines, IReadOnlyList<ReturnLine> prev,
        IReadOnlyList<SalesDebitNoteLine>? debits = null) =>
        lines.OrderBy(l => l.LineNo).Select(l =>
        {
            var done = prev.Where(p => p.OriginalLineNo == l.LineNo).Sum(p => p.Quantity);
            var db = (debits ?? []).Where(x => x.OriginalLineNo == l.LineNo).ToList();
            var orig = l.Quantity + db.Sum(x => x.Quantity);
            return new ReturnableLine(l.LineNo, l.ProductId, l.ProductCode, l.Description, l.IsStock,
                orig, done, orig - done,
                l.UnitPrice, l.PriceIncludesTax,
                l.NetAmount + db.Sum(x => x.NetAmount), l.TaxRate, l.TaxAmount + db.Sum(x => x.TaxAmount),
                l.TotalAmount + db.Sum(x => x.TotalAmount));
        }).ToList();

    // ——— پوسٹنگ ———

    public Task<DocumentPostResult> CreateSalesReturnAsync(ReturnRequest r, CancellationToken ct = default)
    {
        current.DemandAll("sales.view", "sales.return");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // A return already saved under the same key is reported with the flag true, and
            // nothing is posted again.
            var existing = await documents.FindSalesReturnByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            if (existing is not null) return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, true);

            var doc = await PostSalesReturnCoreAsync(r, t);
            // The core method leaves saving to its caller, so the save happens here inside the
            // same transaction call.
            await uow.SaveChangesAsync(t);
            return new DocumentPostResult(doc.Id, doc.Number, doc.GrandTotal, false);
        }, ct);
    }

    /// <summary>جوهر ترحيل مرتجع المبيعات داخل معاملة قائمة؛ لا يحفظ التغييرات.</summary>
    internal async Task<SalesReturn> PostSalesReturnCoreAsync(ReturnRequest r, CancellationToken t)
    {
        var original = await documents.GetSalesForUpdateAsync(current.TenantId, r.OriginalInvoiceId, t)
                       ?? throw new Application.Common.NotFoundException("sales.not_found", "الفاتورة الأصلية غير موجودة.");
        // The e-invoice guard runs before the invoice is marked adjusted or any document is built.
        await EInvoiceGuard.DemandNotRejectedAsync(documents, current.TenantId, original, t);
        original.MarkAdjusted();

        // ما رُجع سابقاً من الفاتورة وسطور إشعارات المدين الصادرة عليها (مرتجع جزئي).
        var previous = (await documents.ListSalesReturnsForInvoiceAsync(current.TenantId, original.Id, t))
            .SelectMany(x => x.Lines).ToList();
        // Debit-note quantities count as returnable. The check below throws when every original
        // line is already returned up to its invoiced quantity plus debit notes. For example,
        // lines of 3 and 4 with returns of 3 and 4 are rejected, while a single unit left on any
        // line lets the request through.
        var debits = (await documents.ListSalesDebitNotesForInvoiceAsync(current.TenantId, original.Id, t))
            .SelectMany(x => x.Lines).ToList();
        // فاتورةٌ مرتجَعةٌ كلُّها لا يصلح إرجاعها ولا إلغاؤها ولا تصحيحها: رفضٌ صريح أوضح من بلوغ
        // «الكمية المرتجعة أكبر من الأصلية».
        if (original.Lines.All(l => previous.Where(p => p.OriginalLineNo == l.LineNo).Sum(p => p.Quantity)
                                    >= l.Quantity + debits.Where(d => d.OriginalLineNo == l.LineNo).Sum(d => d.Quantity)))
            throw new Ralrotix.Application.Common.ConflictException("return.fully_returned",
                $"الفاتورة {original.Number} مرتجعة بالكامل (صدرت عليها إشعارات دائنة بكل كمياتها): "
                + "لا يمكن إرجاع أو إلغاء أو تصحيح المزيد منها.");

        // The "SR" number is drawn only after the fully-returned check, so a rejected request
        // consumes no number.
        var number = await numbering.NextAsync(current.TenantId, "SR", r.IssueDate, t);
        var doc = SalesReturn.Create(current.TenantId, number, r.IssueDate, original, Quantities(r),
            previous, r.Settlement, r.Reason, r.Notes, r.IdempotencyKey, current.UserId, clock.UtcNow, debits);
        // The shift is looked up for the current user. When the user has no open shift, no shift
        // is attached.
        var shift = await documents.GetOpenShiftAsync(current.TenantId, current.UserId, t);
        if (shift is not null) doc.AttachPosShift(shift.Id);   // يُنسب المرتجع إلى الوردية المفتوحة للمستخدم

        // حركة المخزن: المرتجع وارد للمخزن بتكلفته الأصلية.
        foreach (var l in doc.Lines.Where(l => l.IsStock))
            await stock.ReceiveAsync(l.ProductId, doc.WarehouseId, r.IssueDate, l.BaseQuantity, l.CostAmount,
                StockMovementType.SaleReturnIn, "sales_return", doc.Id, number, t);

        // The document is added after stock has been received for lines with IsStock only, at each
        // line's CostAmount. Non-stock lines move no stock.
        documents.Add(doc);

        // The note entry carries net and tax, the settlement type and the party. Its key string
        // differs from the cost entry's, so each document has two distinct posting keys.
        var post = await posting.PostAsync(new AutoPostingRequest(JournalSource.SalesReturn, doc.Id, number,
            r.IssueDate, r.IssueDate,
            $"مرتجع مبيعات {number} — فاتورة {original.Number} — {doc.PartyName}",
            PostingRules.SalesReturnNote(doc.TotalNet, doc.TotalTax, r.Settlement, number, doc.PartyId),
            $"sales-return:{doc.Id}", doc.BranchId), t);
        doc.LinkJournal(post.EntryId);

        // عكس التكلفة في قيدٍ مستقل.
        if (doc.TotalCost > 0)
        {
            // The cost reversal is posted and linked only when TotalCost is positive, so a
            // zero-cost return has no cost journal.
            var costPost = await posting.PostAsync(new AutoPostingRequest(JournalSource.SalesReturn, doc.Id, number,
                r.IssueDate, r.IssueDate, $"عكس تكلفة مرتجع {number}",
                PostingRules.SalesReturnCost(doc.TotalCost, number), $"sales-return-cost:{doc.Id}", doc.BranchId), t);
            doc.LinkCostJournal(costPost.EntryId);
        }

        await audit.WriteAsync(current.TenantId, current.UserId, "sales_return.post", "sales_return", doc.Id,
            new { Number = number, Original = original.Number, doc.GrandTotal, doc.TotalTax, doc.TotalCost, Settlement = r.Settlement.ToString(), Lines = doc.Lines.Count, r.Reason }, t);
        // The document is returned unsaved. Persisting it is the caller's responsibility.
        return doc;
    }

    public Task<DocumentPostResult> CreatePurchaseReturnAsync(ReturnRequest r, CancellationToken ct = default)
    {
        current.DemandAll("purchases.view", "purchases.return");
        return uow.ExecuteInTransactionAsync(async t =>
        {
            var existing = await documents.FindPurchaseReturnByKeyAsync(current.TenantId, r.IdempotencyKey, t);
            if (existing is not null) return new DocumentPostResult(existing.Id, existing.Number, existing.GrandTotal, true);

            // This path reads the original with GetPurchaseAsync and, unlike sales, runs no
            // e-invoice guard, fully-returned check or debit-note lookup.
            var original = await documents.GetPurchaseAsync(current.TenantId, r.OriginalInvoiceId, t)
                           ?? throw new Application.Common.NotFoundException("purchase.not_found", "الفاتورة الأصلية غير موجودة.");
            // The tenant is loaded only for AllowNegativeStock, which is passed to every stock
            // issue.
            var tenant = await tenants.GetAsync(current.TenantId, t) ?? throw new Application.Common.NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            // The supplier may be null, in which case a null VAT number is passed to
            // PurchaseReturn.Create.
            var supplier = await parties.GetSupplierAsync(current.TenantId, original.SupplierId, t);

            var previous = (await documents.ListPurchaseReturnsForInvoiceAsync(current.TenantId, original.Id, t))
                .SelectMany(x => x.Lines);
            var number = await numbering.NextAsync(current.TenantId, "PR", r.IssueDate, t);
            var doc = PurchaseReturn.Create(current.TenantId, number, r.IssueDate, original, supplier?.VatNumber,
                Quantities(r), previous, r.Settlement, r.Reason, r.Notes, r.IdempotencyKey, current.UserId, clock.UtcNow);

            // صرف المرتجع من المخزن بتكلفته المحفوظة في السطر.
            foreach (var l in doc.Lines)
                await stock.IssueValueAsync(l.ProductId, l.Description, doc.WarehouseId, r.IssueDate, l.BaseQuantity,
                    l.CostAmount, tenant.AllowNegativeStock, StockMovementType.PurchaseReturnOut, "purchase_return",
                    doc.Id, number, t);

            // Every return line is issued from stock at its stored cost, without an IsStock
            // filter, before the document is added.
            documents.Add(doc);
            // A single journal is posted against the original invoice's SupplierId, with no
            // separate cost entry.
            var post = await posting.PostAsync(new AutoPostingRequest(JournalSource.PurchaseReturn, doc.Id, number,
                r.IssueDate, r.IssueDate,
                $"مرتجع مشتريات {number} — فاتورة {original.Number} — {doc.PartyName}",
                PostingRules.PurchaseReturn(doc.TotalNet, doc.TotalTax, r.Settlement, number, original.SupplierId),
                $"purchase-return:{doc.Id}", doc.BranchId), t);
            doc.LinkJournal(post.EntryId);

            await audit.WriteAsync(current.TenantId, current.UserId, "purchase_return.post", "purchase_return", doc.Id,
                new { Number = number, Original = original.Number, doc.GrandTotal, doc.TotalTax, Settlement = r.Settlement.ToString(), Lines = doc.Lines.Count }, t);
            await uow.SaveChangesAsync(t);
            return new DocumentPostResult(doc.Id, number, doc.GrandTotal, false);
        }, ct);
    }

    private static Dictionary<int, decimal> Quantities(ReturnRequest r)
    {
        // Duplicate line numbers are rejected before negative quantities, so a request with both
        // faults reports the duplicate.
        if (r.Lines.GroupBy(l => l.OriginalLineNo).Any(g => g.Count() > 1))
            throw new Ralrotix.Application.Common.ValidationException("return.duplicate_line", "السطر الواحد يُذكر مرة واحدة في المرتجع.");
        if (r.Lines.Any(l => l.Quantity < 0)) throw new Ralrotix.Application.Common.ValidationException("return.qty", "كمية المرتجع لا تكون سالبة.");
        // Zero quantities are dropped. For example, lines (1, 2), (2, 0) and (3, 1.5) give {1: 2,
        // 3: 1.5}.
        return r.Lines.Where(l => l.Quantity > 0).ToDictionary(l => l.OriginalLineNo, l => l.Quantity);
    }

    // ——— الاستعلام ———

    public async Task<IReadOnlyList<DocumentSummary>> ListSalesReturnsAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        current.Demand("sales.view");
        // The list uses the same ordering as quotations: newest IssueDate first, then number
        // descending by ordinal comparison.
        return (await documents.ListSalesReturnsAsync(current.TenantId, from, to, ct))
            .OrderByDescending(x => x.IssueDate).ThenByDescending(x => x.Number, StringComparer.Ordinal)
            .Select(x => new DocumentSummary(x.Id, x.Number, x.IssueDate, x.PartyName, x.Settlement, x.TotalNet,
                x.TotalTax, x.GrandTotal, x.TotalCost, x.OriginalNumber)).ToList();
    }

    public async Task<IReadOnlyList<DocumentSummary>> ListPurchaseReturnsAsync(DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        // Listing purchase returns needs only purchases.view, not the return permission.
        current.Demand("purchases.view");
        return (await documents.ListPurchaseReturnsAsync(current.TenantId, from, to, ct))
            .OrderByDescending(x => x.IssueDate).ThenByDescending(x => x.Number, StringComparer.Ordinal)
            .Select(x => new DocumentSummary(x.Id, x.Number, x.IssueDate, x.PartyName, x.Settlement, x.TotalNet,
                x.TotalTax, x.GrandTotal, x.TotalCost, x.OriginalNumber)).ToList();
    }
}
