/*
 * Builds and revises purchase orders that accept only stock item lines, rejecting any service line
 * before anything else runs. Header fields and totals are worked out by the OrderDocument base
 * through ApplyOrder and base.Revise. The class keeps its own private line list, which the base
 * type can reach only through the ClearLines and AddLine overrides. Lines are exposed as a copy
 * sorted by line number.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Documents;

/// <summary>أمر الشراء — مستند تعاقدي غير مؤثر في المخزون أو الحسابات.</summary>
public sealed class PurchaseOrder : OrderDocument
{
    private readonly List<PurchaseOrderLine> _lines = [];

    private PurchaseOrder() { }

    private PurchaseOrder(Guid tenantId, string number, DateOnly date, Guid branchId, Guid warehouseId,
        string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, date, branchId, warehouseId, notes, key, createdBy, now) { }

    public static PurchaseOrder Create(
        Guid tenantId, string number, DateOnly date, DateOnly? deliveryDate,
        Guid supplierId, string supplierName, string? supplierVat,
        Guid branchId, Guid warehouseId,
        IReadOnlyList<DocumentLineInput> lines, decimal documentDiscount,
        string? notes, string key, Guid createdBy, DateTimeOffset now)
    {
        // The check runs before the object is built, so a single service line among the inputs
        // means no order is created at all.
        if (lines.Any(l => !l.IsStock))
            throw new DomainException("purchase.service_line", "أمر الشراء للأصناف المخزنية فقط.");

        var o = new PurchaseOrder(tenantId, number, date, branchId, warehouseId, notes, key, createdBy, now);
        o.ApplyOrder(date, deliveryDate, supplierId, supplierName, supplierVat, lines, documentDiscount);
        return o;
    }

    public void Revise(DateOnly date, DateOnly? deliveryDate, Guid supplierId,
        string supplierName, string? supplierVat, IReadOnlyList<DocumentLineInput> lines,
        decimal documentDiscount, string? notes)
    {
        // The check runs before delegating, so a rejected revision leaves the existing lines and
        // totals untouched.
        if (lines.Any(l => !l.IsStock))
            throw new DomainException("purchase.service_line", "أمر الشراء للأصناف المخزنية فقط.");

        base.Revise(date, deliveryDate, supplierId, supplierName, supplierVat, lines, documentDiscount, notes);
    }

    protected override void ClearLines() => _lines.Clear();
    protected override void AddLine(int lineNo, DocumentLineInput input, Tax.InvoiceLineResult result)
        => _lines.Add(new(TenantId, Id, lineNo, input, result));

    /// <summary>
    /// Each read builds a new list ordered by LineNo, so callers cannot change the internal list
    /// through it.
    /// </summary>
    public IReadOnlyList<PurchaseOrderLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();

    public override OrderKind Kind => OrderKind.Purchase;
    public override IReadOnlyList<DocumentLine> GetLines() => Lines;
    protected override string Label => "أمر الشراء";
}
