/*
 * Loads a sales invoice for correction and builds a correction snapshot of it.
 * LoadForCorrectionAsync uses the for-update load and rejects invoices that are already cancelled
 * or already replaced. GetStatusAsync is read-only. It nets each original line against the lines
 * of sales returns (credit notes) and debit notes linked to the invoice, matched by
 * OriginalLineNo. It then lists those notes and any replacement invoice with their e-invoice
 * status. Finally it reports the totals and whether corrections go by notes or by reversing
 * entries.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.Operations;

public sealed partial class InvoiceCorrectionService
{
    /// <summary>الفاتورة المصحَّحة أو الملغاة بإشعار دائن، محمّلة للتحديث داخل المعاملة.</summary>
    private async Task<SalesInvoice> LoadForCorrectionAsync(Guid invoiceId, string reason, CancellationToken t)
    {
        // The reason is checked before any database access, so a blank reason fails without
        // loading the invoice.
        if (string.IsNullOrWhiteSpace(reason)) throw new ValidationException("document.reason", "اكتب سبب التعديل أو الإلغاء.");
        SalesInvoice inv = await _documents.GetSalesForUpdateAsync(_current.TenantId, invoiceId, t)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        if (inv.IsCancelled) throw new ConflictException("sales.already_cancelled", $"الفاتورة {inv.Number} ملغاة مسبقاً.");
        // A replaced invoice is refused even when it is not cancelled, so any further correction
        // goes to the replacement.
        if (inv.ReplacedById is not null)
            throw new ConflictException("sales.corrected", $"الفاتورة {inv.Number} صُحّحت ببديلة؛ صحّح الفاتورة البديلة.");
        return inv;
    }

    /// <summary>حالة تصحيح الفاتورة: البنود والمتبقي منها، والمستندات المرتبطة بها، وطريقة التصحيح المتاحة.</summary>
    public async Task<CorrectionStatus> GetStatusAsync(Guid invoiceId, CancellationToken ct = default)
    {
        // The permission check comes before any read, so a user without sales.view gets no data.
        _current.Demand("sales.view");
        SalesInvoice inv = await _documents.GetSalesAsync(_current.TenantId, invoiceId, ct)
            ?? throw new NotFoundException("sales.not_found", "الفاتورة غير موجودة.");
        var returns = await _documents.ListSalesReturnsForInvoiceAsync(_current.TenantId, inv.Id, ct);
        var debits = await _documents.ListSalesDebitNotesForInvoiceAsync(_current.TenantId, inv.Id, ct);
        // Return lines and debit lines are flattened across every note, so several notes touching
        // the same original line add up.
        var returned = returns.SelectMany(x => x.Lines).ToList();
        // Each debit line keeps its note's DebitType, so discount-correction amounts can be summed
        // separately further down.
        var debited = debits.SelectMany(d => d.Lines.Select(l => (d.DebitType, l))).ToList();
        var tenant = await _tenants.GetAsync(_current.TenantId, ct);
        var warehouse = (await _tenants.ListWarehousesAsync(_current.TenantId, ct)).FirstOrDefault(w => w.Id == inv.WarehouseId);
        var balances = (await _inventory.ListBalancesAsync(_current.TenantId, inv.WarehouseId, ct)).ToDictionary(b => b.ProductId, b => b.Quantity);
        var lines = inv.Lines.Select(l =>
        {
            var r = returned.Where(x => x.OriginalLineNo == l.LineNo).ToList();
            var d = debited.Where(x => x.l.OriginalLineNo == l.LineNo).ToList();
            decimal rq = r.Sum(x => x.Quantity), dq = d.Sum(x => x.l.Quantity);
            decimal cn = r.Sum(x => x.NetAmount), ctx = r.Sum(x => x.TaxAmount), dn = d.Sum(x => x.l.NetAmount), dt = d.Sum(x => x.l.TaxAmount);
            // Remaining quantity is original plus debited minus returned. For example, 10 sold, 3
            // returned and 2 debited gives 9. Net and tax remaining follow the same formula.
            return new CorrectionLine(l.LineNo, l.Description, l.Quantity, rq, l.Quantity + dq - rq,
                l.NetAmount, l.TaxAmount, cn, ctx, dn, dt, l.NetAmount + dn - cn, l.TaxAmount + dt - ctx, l.TaxRate,
                dq, l.Quantity > 0 ? MoneyMath.Round(l.NetAmount / l.Quantity) : 0m, l.UnitPrice, l.IsStock,
                l.IsStock ? balances.GetValueOrDefault(l.ProductId) : null, l.LineDiscount + l.DocumentDiscountShare,
                d.Where(x => x.DebitType == DebitNoteType.DiscountCorrection).Sum(x => x.l.NetAmount));
        }).ToList();

        var users = (await _users.ListAsync(_current.TenantId, ct)).ToDictionary(u => u.Id, u => u.DisplayName);
        // A null from EStatus becomes "", so a document without an e-invoice still gets a row.
        async Task<string> EOf(EInvoiceKind kind, Guid id) => EStatus(await _documents.GetEInvoiceAsync(_current.TenantId, kind, id, ct)) ?? "";
        var related = new List<RelatedDocument>();
        foreach (var x in returns)
            related.Add(new RelatedDocument("إشعار دائن", x.Id, x.Number, x.IssueDate, x.GrandTotal, x.Reason,
                users.GetValueOrDefault(x.CreatedBy), x.CreatedAt, await EOf(EInvoiceKind.SalesReturn, x.Id)));
        foreach (var x in debits)
            related.Add(new RelatedDocument("إشعار مدين", x.Id, x.Number, x.IssueDate, x.GrandTotal, x.Reason,
                users.GetValueOrDefault(x.CreatedBy), x.CreatedAt, await EOf(EInvoiceKind.SalesDebitNote, x.Id)));
        // The replacement is listed only if ReplacedById is set and that invoice still loads.
        if (inv.ReplacedById is { } rid && await _documents.GetSalesAsync(_current.TenantId, rid, ct) is { } rep)
            related.Add(new RelatedDocument("فاتورة بديلة", rep.Id, rep.Number, rep.IssueDate, rep.GrandTotal, null,
                users.GetValueOrDefault(rep.CreatedBy), rep.CreatedAt, await EOf(EInvoiceKind.SalesInvoice, rep.Id)));

        // Outstanding equals grand total minus credited plus debited. For example, 1000 − 300 + 50
        // gives 750.
        decimal credited = returns.Sum(x => x.GrandTotal), debitedTotal = debits.Sum(x => x.GrandTotal);
        // Any non-null block from ReversalBlockAsync switches the invoice to the notes route.
        // Otherwise it uses reversing entries.
        var usesNotes = await _sales.ReversalBlockAsync(inv, ct) is not null;
        return new CorrectionStatus(inv.Id, inv.Number, inv.IssueDate, inv.CustomerName ?? "عميل نقدي", inv.IsCancelled,
            inv.PosShiftId is not null, inv.GrandTotal, credited, debitedTotal, inv.GrandTotal - credited + debitedTotal,
            lines.Count > 0 && lines.All(l => l.RemainingQuantity <= 0), usesNotes,
            usesNotes ? "بالإشعارات: إشعار دائن مرتبط بالفاتورة للإلغاء أو التصحيح (ثم فاتورة بديلة)، وإشعار مدين للزيادة."
                : "بالقيود العكسية: الإلغاء يعكس القيد ويعيد المخزون، والتصحيح يلغي الفاتورة ويصدر بديلة.",
            EStatus(await EInvoiceGuard.LatestAsync(_documents, _current.TenantId, inv, ct))!,
            lines, related.OrderBy(x => x.CreatedAt).ToList(), inv.Kind == SalesInvoiceKind.Simplified,
            warehouse?.NameAr, tenant?.AllowNegativeStock ?? false);
    }
}
