/*
 * Holds a customer price quotation that can be revised, cancelled or marked as converted to an
 * invoice, and refuses all three once it is cancelled or converted. Create and Revise both run
 * Apply, which checks the validity date, computes totals through the base Compute, sets the
 * customer fields and appends lines numbered from 1. The settlement type is fixed to cash at
 * construction.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Documents;

public sealed class QuotationLine : DocumentLine
{
    private QuotationLine() { }
    internal QuotationLine(Guid tenantId, Guid documentId, int lineNo, DocumentLineInput input, Tax.InvoiceLineResult r)
        : base(tenantId, documentId, lineNo, input, r) { }
}

public sealed class Quotation : InvoiceDocument
{
    private readonly List<QuotationLine> _lines = [];

    private Quotation() { }
    private Quotation(Guid tenantId, string number, DateOnly date, Guid branchId, Guid warehouseId,
        string? notes, string key, Guid createdBy, DateTimeOffset now)
        // عرض السعر غير مؤثر — طريقة السداد تُحدَّد عند التحويل.
        : base(tenantId, number, date, branchId, warehouseId, SettlementType.Cash, notes, key, createdBy, now) { }

    public static Quotation Create(
        Guid tenantId, string number, DateOnly date, DateOnly? validUntil,
        Guid? customerId, string customerName, string? customerVat,
        Guid branchId, Guid warehouseId, IReadOnlyList<DocumentLineInput> lines,
        decimal documentDiscount, string? notes, string key, Guid createdBy, DateTimeOffset now)
    {
        var q = new Quotation(tenantId, number, date, branchId, warehouseId, notes, key, createdBy, now);
        q.Apply(date, validUntil, customerId, customerName, customerVat, lines, documentDiscount);
        return q;
    }

    public void Revise(DateOnly date, DateOnly? validUntil, Guid? customerId, string customerName,
        string? customerVat, IReadOnlyList<DocumentLineInput> lines, decimal documentDiscount, string? notes)
    {
        EnsureOpen();
        ReviseHeader(date, notes);
        // Apply only appends, so the old lines must be cleared first; without this a revision
        // would keep the previous lines alongside the new ones.
        _lines.Clear();
        Apply(date, validUntil, customerId, customerName, customerVat, lines, documentDiscount);
    }

    private void Apply(DateOnly date, DateOnly? validUntil, Guid? customerId, string customerName,
        string? customerVat, IReadOnlyList<DocumentLineInput> lines, decimal documentDiscount)
    {
        // A null validUntil skips the check, and a validUntil equal to the date passes; only a
        // strictly earlier date is rejected.
        if (validUntil is { } vu && vu < date)
            throw new DomainException("quotation.valid_until", "تاريخ انتهاء العرض يسبق تاريخه.");
        var t = Compute(lines, documentDiscount);
        CustomerId = customerId;
        CustomerName = Guard.Required(customerName, "اسم العميل", 200);
        CustomerVatNumber = customerVat;
        ValidUntil = validUntil;
        ApplyTotals(t);
        for (var i = 0; i < lines.Count; i++)
            _lines.Add(new QuotationLine(TenantId, Id, i + 1, lines[i], t.Lines[i]));
    }

    public void MarkConverted(Guid invoiceId, string invoiceNumber)
    {
        // Once ConvertedInvoiceId is set, IsConverted becomes true, and every later Revise,
        // MarkConverted or MarkCancelled throws quotation.converted.
        EnsureOpen();
        ConvertedInvoiceId = invoiceId;
        ConvertedNumber = invoiceNumber;
        Touch();
    }

    private void EnsureOpen()
    {
        if (IsCancelled) throw new DomainException("quotation.cancelled", $"عرض السعر {Number} ملغى.");
        if (IsConverted) throw new DomainException("quotation.converted",
            $"عرض السعر {Number} حُوِّل إلى الفاتورة {ConvertedNumber}.");
    }

    public override void MarkCancelled(string reason, Guid userId, DateTimeOffset now)
    {
        // Because this check runs first, a converted quotation cannot be cancelled, and a second
        // cancellation reports quotation.cancelled before the base cancellation runs.
        EnsureOpen();
        base.MarkCancelled(reason, userId, now);
    }

    public Guid? CustomerId { get; private set; }
    public string CustomerName { get; private set; } = null!;
    public string? CustomerVatNumber { get; private set; }
    public DateOnly? ValidUntil { get; private set; }
    public Guid? ConvertedInvoiceId { get; private set; }
    public string? ConvertedNumber { get; private set; }
    public bool IsConverted => ConvertedInvoiceId != null;

    public IReadOnlyList<QuotationLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();
    public bool IsOpen => !IsCancelled && !IsConverted;
}
