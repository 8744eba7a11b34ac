using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Guard shared by every service that books a sales invoice fiscally (POS, direct sales,
/// maintenance ...): a tax/simplified invoice rejected by ZATCA (<see
/// cref="EInvoiceStatus.Rejected"/>) must NEVER be posted as final revenue, because a credit note
/// has to reference a VALID original.
/// </summary>
public static class EInvoiceGuard
{
    /// <summary>The LATEST sales-invoice e-invoice document of the invoice, if any.</summary>
    public static async Task<EInvoiceDocument?> LatestAsync(
        IDocumentRepository documents, Guid tenantId, SalesInvoice invoice, CancellationToken ct)
        => await documents.GetEInvoiceAsync(
            tenantId,
            EInvoiceKind.SalesInvoice,
            invoice.Id, ct);

    /// <summary>Throw (409) when the invoice's latest e-invoice posture is Rejected; allow when
    /// accepted/pending/drafted/none. Correct the invoice (re-issue after a B2B fix + cancel
    /// accounting / scrap a simplified one) before fiscalising it.</summary>
    public static async Task DemandNotRejectedAsync(
        IDocumentRepository documents, Guid tenantId, SalesInvoice invoice, CancellationToken ct)
    {
        // Only the document this lookup returns decides; an invoice with no e-invoice document at
        // all is allowed through.
        var doc = await LatestAsync(documents, tenantId, invoice, ct);
        // Accepted, pending, drafted and any other status pass; only Rejected blocks fiscal
        // posting.
        if (doc is null || doc.Status != EInvoiceStatus.Rejected) return;

        // Both invoice kinds throw with the same error key, so callers can match on it without
        // branching; only the user-facing text differs by the Simplified flag.
        throw new ConflictException("einvoice.rejected_original", doc.Simplified
            ? $"رفضت الهيئة الإبلاغ عن الفاتورة المبسطة {invoice.Number}: لا يصدر عليها إشعار قبل إصلاح الخطأ وإعادة الإبلاغ عنها (سجل الفواتير الإلكترونية ← إعادة الإرسال بعد الإصلاح)."
            : $"رفضت الهيئة اعتماد الفاتورة الضريبية {invoice.Number} فهي غير صالحة ولا يصدر عليها إشعار. أصلح الخطأ وأعد إرسالها للاعتماد، أو صحّحها تصحيحاً كاملاً (إلغاء محاسبي + فاتورة بديلة).");
    }
}
