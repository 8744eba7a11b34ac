/*
 * Builds a transfer document that moves goods between two different warehouses. Create validates
 * the warehouses, runs the items through Merge, then numbers the resulting lines from 1. Merge
 * also validates the items and collapses repeated products into one line each. Costs are unknown
 * at creation. SetLineCost fills them in one line at a time and re-sums the document total, so the
 * total is complete only after every line is costed. The file also holds a stock-count line: it
 * stores the counted quantity at creation and receives the system quantity and value difference
 * later through Settle.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Inventory;

/// <summary>
/// مدخل بند مخزني (صنف وكمية).
/// </summary>
public sealed record StockItemInput(Guid ProductId, string ProductCode, string Description, decimal Quantity);

/// <summary>
/// بند في تحويل بين مستودعين.
/// </summary>
public sealed class StockTransferLine : TenantEntity
{
    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; } = null!;
    public string Description { get; private set; } = null!;
    public decimal Quantity { get; private set; }
    /// <summary>تكلفة الكمية المنقولة.</summary>
    public decimal CostAmount { get; private set; }

    private StockTransferLine() { }

    internal StockTransferLine(Guid tenantId, Guid documentId, int lineNo, StockItemInput i)
        : base(tenantId)
    {
        DocumentId = documentId; LineNo = lineNo;
        ProductId = i.ProductId; ProductCode = i.ProductCode;
        // Quantity is copied without checks here because Merge has already validated it before any
        // line is built.
        Description = Guard.Required(i.Description, "الصنف", 300);
        Quantity = i.Quantity;
    }

    /// <summary>
    /// This setter is internal. Code outside the assembly goes through StockTransfer.SetLineCost,
    /// which also keeps TotalValue in step.
    /// </summary>
    internal void SetCost(decimal cost) => CostAmount = cost;
}

/// <summary>
/// تحويل مخزني بين مستودعين مختلفين؛ بنود الصنف الواحد تُدمج في سطر واحد.
/// </summary>
public sealed class StockTransfer : TenantEntity
{
    public string Number { get; private set; } = null!;
    public DateOnly Date { get; private set; }
    public Guid FromWarehouseId { get; private set; }
    public Guid ToWarehouseId { get; private set; }
    public decimal TotalValue { get; private set; }
    public string? Notes { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private readonly List<StockTransferLine> _lines = [];
    /// <summary>
    /// Each read builds a new list sorted by LineNo, so changing the returned list does not affect
    /// _lines.
    /// </summary>
    public IReadOnlyList<StockTransferLine> Lines => [.. _lines.OrderBy(l => l.LineNo)];

    private StockTransfer() { }

    public static StockTransfer Create(Guid tenantId, string number, DateOnly date,
        Guid fromWarehouseId, Guid toWarehouseId, IReadOnlyList<StockItemInput> items,
        string? notes, string key, Guid createdBy, DateTimeOffset now)
    {
        if (fromWarehouseId == toWarehouseId)
            throw new DomainException("transfer.same_warehouse", "المستودع المحوَّل منه والمحوَّل إليه يجب أن يختلفا.");
        // Merge runs before the document exists, so invalid items throw before anything is
        // constructed.
        var merged = Merge(items);
        var doc = new StockTransfer
        {
            TenantId = tenantId, Number = Guard.Required(number, "رقم المستند", 30), Date = date,
            FromWarehouseId = fromWarehouseId, ToWarehouseId = toWarehouseId,
            Notes = Guard.Optional(notes, "ملاحظات", 500),
            IdempotencyKey = Guard.Required(key, "مفتاح عدم التكرار", 100),
            CreatedBy = createdBy, CreatedAt = now
        };
        var lineNo = 0;
        // Lines are numbered 1..n in merged order, which is the order in which each product first
        // appears in the input.
        foreach (var i in merged) doc._lines.Add(new StockTransferLine(tenantId, doc.Id, ++lineNo, i));
        return doc;
    }

    public void SetLineCost(int lineNo, decimal cost)
    {
        // Single throws if no line carries that number. The total is re-summed from all lines, so
        // lines not yet costed count as zero.
        _lines.Single(l => l.LineNo == lineNo).SetCost(cost);
        TotalValue = _lines.Sum(l => l.CostAmount);
    }

    internal static IReadOnlyList<StockItemInput> Merge(IReadOnlyList<StockItemInput> items)
    {
        // Quantities are checked for positivity and for at most 4 decimal places on each input
        // item, before any summing.
        if (items.Count == 0) throw new DomainException("document.no_lines", "أضف صنفاً واحداً على الأقل.");
        if (items.Any(i => i.Quantity <= 0)) throw new DomainException("stock.qty", "الكمية يجب أن تكون أكبر من صفر.");
        if (items.Any(i => !MoneyMath.HasAtMostScale(i.Quantity, 4)))
            throw new DomainException("document.qty_scale", "الكمية تقبل 4 منازل عشرية كحد أقصى.");
        // Code and description come from a product's first item. For example, A 2, B 1, A 3.5
        // merge into A 5.5 and B 1.
        return items.GroupBy(i => i.ProductId)
            .Select(g => g.First() with { Quantity = g.Sum(x => x.Quantity) }).ToList();
    }
}

// ================== الجرد ==================

/// <summary>
/// سطر في الجرد: الكمية المعدودة مقابل كمية النظام، مع فرق الكمية وفرق القيمة.
/// </summary>
public sealed class StockCountLine : TenantEntity
{
    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; } = null!;
    public string Description { get; private set; } = null!;
    public decimal SystemQuantity { get; private set; }
    public decimal CountedQuantity { get; private set; }
    public decimal Difference { get; private set; }
    public decimal ValueDifference { get; private set; }

    private StockCountLine() { }

    internal StockCountLine(Guid tenantId, Guid documentId, int lineNo, StockCountInput i) : base(tenantId)
    {
        DocumentId = documentId; LineNo = lineNo;
        ProductId = i.ProductId; ProductCode = i.ProductCode;
        Description = Guard.Required(i.Description, "الصنف", 300);
        // SystemQuantity, Difference and ValueDifference stay zero until Settle is called.
        CountedQuantity = i.CountedQuantity;
    }

    internal void Settle(decimal systemQuantity, decimal valueDifference)
    {
        SystemQuantity = systemQuantity;
        // A positive difference means a surplus and a negative one a shortage: counted 8 against
        // system 10 gives -2. ValueDifference is supplied by the caller, not computed here.
        Difference = MoneyMath.RoundQuantity(CountedQuantity - systemQuantity);
        ValueDifference = valueDifference;
    }
}
