/*
 * Builds a purchase return against a purchase invoice, taking the supplier id and name from that
 * invoice. Create turns each positive requested quantity into a return line through
 * ReturnPortion.Of. Only after all lines exist does it total the document with ApplyTotals.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Documents;

/// <summary>مردود مشتريات.</summary>
public sealed class PurchaseReturn : ReturnDocument
{
    private readonly List<PurchaseReturnLine> _lines = [];

    /// <summary>
    /// Builds a new list sorted by LineNo on every access.
    /// </summary>
    public IReadOnlyList<PurchaseReturnLine> Lines => [.. _lines.OrderBy(l => l.LineNo)];

    private PurchaseReturn() { }

    private PurchaseReturn(Guid tenantId, string number, DateOnly date, PurchaseInvoice original, string? supplierVat,
        SettlementType settlement, string? reason, string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, date, original, original.SupplierId, original.SupplierName, supplierVat,
            settlement, reason, notes, key, createdBy, now)
    { }

    /// <param name="previous">المردود السابق لكل سطر — لمنع إرجاع أكثر من المباع.</param>
    public static PurchaseReturn Create(Guid tenantId, string number, DateOnly date, PurchaseInvoice original,
        string? supplierVat, IReadOnlyDictionary<int, decimal> quantities, IEnumerable<ReturnLine> previous,
        SettlementType settlement, string? reason, string? notes, string key,
        Guid createdBy, DateTimeOffset now)
    {
        var doc = new PurchaseReturn(tenantId, number, date, original, supplierVat, settlement,
            reason, notes, key, createdBy, now);
        // Materialised once, so the previous returns are enumerated a single time however many
        // lines are processed.
        var prev = previous.ToList();
        var no = 0;
        foreach (var (lineNo, qty) in quantities.Where(q => q.Value > 0).OrderBy(q => q.Key))
        {
            // A requested line number missing from the invoice aborts the whole return, with no
            // partial document returned.
            var src = original.Lines.FirstOrDefault(l => l.LineNo == lineNo)
                ?? throw new DomainException("return.line", $"السطر {lineNo} غير موجود في الفاتورة {original.Number}.");
            doc._lines.Add(new PurchaseReturnLine(tenantId, doc.Id, ++no, ReturnPortion.Of(src, qty, prev)));
        }
        doc.ApplyTotals(doc._lines);
        return doc;
    }
}
