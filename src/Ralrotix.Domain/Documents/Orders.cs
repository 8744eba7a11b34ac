/*
 * Models sales and purchase orders as invoice documents that stay open until they are converted to
 * an invoice or cancelled. OrderDocument holds the party, delivery date and conversion link.
 * ApplyOrder validates the input, recomputes totals and rebuilds the lines through the abstract
 * ClearLines and AddLine hooks, which SalesOrder implements over its own list. Both the Create
 * factory and Revise go through ApplyOrder, while Revise, MarkConverted and MarkCancelled call
 * EnsureOpen first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Documents;

/// <summary>سطر أمر البيع — نموذج سطر الفاتورة نفسه.</summary>
public sealed class SalesOrderLine : DocumentLine
{
    private SalesOrderLine() { }

    /// <summary>
    /// Internal, so only this assembly can build a line; SalesOrder.AddLine creates them from each
    /// input and its calculator result.
    /// </summary>
    internal SalesOrderLine(
        Guid tenantId, Guid documentId, int lineNo,
        DocumentLineInput input, InvoiceLineResult r)
        : base(tenantId, documentId, lineNo, input, r)
    {
    }
}

/// <summary>سطر أمر الشراء — نموذج سطر الفاتورة نفسه.</summary>
public sealed class PurchaseOrderLine : DocumentLine
{
    private PurchaseOrderLine() { }

    internal PurchaseOrderLine(
        Guid tenantId, Guid documentId, int lineNo,
        DocumentLineInput input, InvoiceLineResult r)
        : base(tenantId, documentId, lineNo, input, r)
    {
    }
}

/// <summary>
/// جذع أمري البيع والشراء: وثيقة قبل الفاتورة — مفتوحة (قابلة للتحويل والتعديل والإلغاء)
/// أو محوَّلة أو ملغاة.
/// </summary>
public abstract partial class OrderDocument : InvoiceDocument
{
    /// <summary>نوع الأمر: بيع أو شراء.</summary>
    public abstract OrderKind Kind { get; }

    /// <summary>أسطر الأمر بالنموذج العام.</summary>
    public abstract IReadOnlyList<DocumentLine> GetLines();

    /// <summary>
    /// Prefixes the messages that EnsureOpen throws.
    /// </summary>
    protected abstract string Label { get; }
    protected abstract void ClearLines();
    /// <summary>
    /// Called once per input, numbered from 1, after ClearLines has emptied the collection.
    /// </summary>
    protected abstract void AddLine(int lineNo, DocumentLineInput input, InvoiceLineResult result);

    /// <summary>العميل في أمر البيع — المورد في أمر الشراء.</summary>
    public Guid? PartyId { get; private set; }
    public string? PartyName { get; private set; }
    public string? PartyVatNumber { get; private set; }

    public DateOnly? DeliveryDate { get; private set; }

    public Guid? ConvertedInvoiceId { get; private set; }
    public string? ConvertedNumber { get; private set; }
    /// <summary>
    /// True once MarkConverted has stored an invoice id; IsOpen below is false when the order is
    /// either converted or cancelled.
    /// </summary>
    public bool IsConverted => ConvertedInvoiceId != null;

    public bool IsOpen => !IsCancelled && !IsConverted;

    protected OrderDocument() { }

    /// <summary>
    /// Orders always pass SettlementType.Cash to the base header, and no order method changes it.
    /// </summary>
    protected OrderDocument(
        Guid tenantId, string number, DateOnly date,
        Guid branchId, Guid warehouseId, string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, date, branchId, warehouseId, SettlementType.Cash, notes, key, createdBy, now)
    {
    }

    protected void ApplyOrder(
        DateOnly date, DateOnly? deliveryDate, Guid? partyId, string? partyName, string? partyVat,
        IReadOnlyList<DocumentLineInput> lines, decimal documentDiscount)
    {
        // The delivery-date check and Compute both run before any field is set, so a bad delivery
        // date or line list leaves the party, totals and lines untouched.
        if (deliveryDate is { } d && d < date)
            throw new DomainException("order.delivery_date", "تاريخ التسليم يسبق تاريخ الأمر.");

        var totals = Compute(lines, documentDiscount);

        PartyId = partyId;
        // The party name is required for both kinds; only the field label in the error message
        // differs.
        PartyName = Guard.Required(partyName, Kind == OrderKind.Sales ? "اسم العميل" : "اسم المورد", 200);
        PartyVatNumber = partyVat;
        DeliveryDate = deliveryDate;
        ApplyTotals(totals);

        // Lines are replaced wholesale: the old ones are cleared, and the new ones are added from
        // 1, each with the result at the same index.
        ClearLines();
        for (int i = 0; i < lines.Count; i++)
            AddLine(i + 1, lines[i], totals.Lines[i]);
    }

    /// <summary>تعديل الأمر المفتوح — يستبدل الطرف والتسليم والأسطر والمجاميع.</summary>
    public void Revise(
        DateOnly date, DateOnly? deliveryDate, Guid? partyId, string? partyName, string? partyVat,
        IReadOnlyList<DocumentLineInput> lines, decimal documentDiscount, string? notes)
    {
        // A cancelled or converted order cannot be revised. ReviseHeader then sets the date and
        // notes before ApplyOrder checks the delivery date against that same date.
        EnsureOpen();
        ReviseHeader(date, notes);
        ApplyOrder(date, deliveryDate, partyId, partyName, partyVat, lines, documentDiscount);
    }

    public void MarkConverted(Guid invoiceId, string invoiceNumber)
    {
        // Conversion is one-way: afterwards IsConverted is true, and any later Revise,
        // MarkConverted or MarkCancelled throws order.converted.
        EnsureOpen();
        ConvertedInvoiceId = invoiceId;
        ConvertedNumber = invoiceNumber;
        Touch();
    }

    protected void EnsureOpen()
    {
        if (IsCancelled)
            throw new DomainException("order.cancelled", $"{Label} {Number} ملغى.");

        if (IsConverted)
            throw new DomainException("order.converted", $"{Label} {Number} حُوِّل إلى الفاتورة {ConvertedNumber}.");
    }

    public override void MarkCancelled(string reason, Guid userId, DateTimeOffset now)
    {
        // EnsureOpen runs before the base check, so a converted order cannot be cancelled, and a
        // cancelled order throws order.cancelled instead of the base message.
        EnsureOpen();
        base.MarkCancelled(reason, userId, now);
    }
}

/// <summary>أمر البيع — يُحوَّل إلى فاتورة بيع.</summary>
public sealed class SalesOrder : OrderDocument
{
    private readonly List<SalesOrderLine> _lines = new();
    /// <summary>
    /// Returns a new list sorted by LineNo on each read.
    /// </summary>
    public IReadOnlyList<SalesOrderLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();
    public override OrderKind Kind => OrderKind.Sales;
    public override IReadOnlyList<DocumentLine> GetLines() => Lines;

    protected override string Label => "أمر البيع";

    private SalesOrder() { }

    private SalesOrder(
        Guid tenantId, string number, DateOnly date,
        Guid branchId, Guid warehouseId, string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, date, branchId, warehouseId, notes, key, createdBy, now)
    { }

    public static SalesOrder Create(
        Guid tenantId,
        string number,
        DateOnly date,
        DateOnly? deliveryDate,
        Guid? customerId,
        string? customerName,
        string? customerVat,
        Guid branchId,
        Guid warehouseId,
        IReadOnlyList<DocumentLineInput> lines,
        decimal documentDiscount,
        string? notes,
        string key,
        Guid createdBy,
        DateTimeOffset now)
    {
        // The constructor sets only the header; ApplyOrder then validates the input, sets party
        // and totals, and adds lines carrying this order's Id.
        var so = new SalesOrder(tenantId, number, date, branchId, warehouseId, notes, key, createdBy, now);
        so.ApplyOrder(date, deliveryDate, customerId, customerName, customerVat, lines, documentDiscount);
        return so;
    }

    protected override void ClearLines() => _lines.Clear();

    /// <summary>
    /// Each new line takes the order's TenantId and Id as its document link.
    /// </summary>
    protected override void AddLine(int lineNo, DocumentLineInput input, InvoiceLineResult result)
        => _lines.Add(new SalesOrderLine(TenantId, Id, lineNo, input, result));
}
