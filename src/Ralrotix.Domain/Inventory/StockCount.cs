using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Inventory;

/// <summary>A single counted line as submitted to <see cref="StockCount.Create"/>.</summary>
public sealed record StockCountInput(Guid ProductId, string ProductCode, string Description, decimal CountedQuantity);

/// <summary>
/// Periodic-inventory count (جرد فعلي). The clerk enters each product's observed on-hand quantity;
/// posting reconciles the book to those counts, recording a gain or a loss per line and writing the adjusting
/// journal. The entity holds the submitted count, the per-line settlement record and the journal it produced,
/// in one record.
/// </summary>
public sealed class StockCount : TenantEntity
{
    public string Number { get; private set; } = default!;
    public DateOnly Date { get; private set; }
    public Guid WarehouseId { get; private set; }
    /// <summary>Sum of the lines where the count found <em>more</em> than the book — the inventory gain.</summary>
    public decimal TotalGain { get; private set; }
    /// <summary>Positive magnitude of the count finding <em>less</em> than the book — the loss.</summary>
    public decimal TotalLoss { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public string? Notes { get; private set; }
    public string IdempotencyKey { get; private set; } = default!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>
    /// Returns a new list sorted by LineNo on every read, so callers cannot change the line set
    /// through it.
    /// </summary>
    public IReadOnlyList<StockCountLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();

    private readonly List<StockCountLine> _lines = [];
    private StockCount() { }

    /// <summary>Builds a draft count from the counter's entry sheet against a single warehouse.</summary>
    public static StockCount Create(
        Guid tenantId, string number, DateOnly date, Guid warehouseId,
        IReadOnlyList<StockCountInput> items, string? notes, string key, Guid createdBy, DateTimeOffset now)
    {
        if (items.Count == 0)
            throw new DomainException("document.no_lines", "أدخل الكمية المعدودة لصنف واحد على الأقل.");
        // Zero is a valid count, meaning nothing was found on hand; only negative quantities are
        // rejected.
        if (items.Any(i => i.CountedQuantity < 0))
            throw new DomainException("count.negative", "الكمية المعدودة لا تكون سالبة.");
        // Unlike a transfer, a repeated product is rejected rather than merged, since one product
        // has only one observed quantity.
        if (items.GroupBy(i => i.ProductId).Any(g => g.Count() > 1))
            throw new DomainException("count.duplicate", "الصنف الواحد يُذكر مرة واحدة في الجرد.");
        if (items.Any(i => !MoneyMath.HasAtMostScale(i.CountedQuantity, 4)))
            throw new DomainException("document.qty_scale", "الكمية تقبل 4 منازل عشرية كحد أقصى.");

        var count = new StockCount
        {
            TenantId = tenantId,
            Number = Guard.Required(number, "رقم المستند", 30),
            Date = date,
            WarehouseId = warehouseId,
            Notes = Guard.Optional(notes, "ملاحظات", 500),
            IdempotencyKey = Guard.Required(key, "مفتاح عدم التكرار", 100),
            CreatedBy = createdBy,
            CreatedAt = now,
        };
        var lineNo = 0;
        foreach (var i in items)
            count._lines.Add(new StockCountLine(tenantId, count.Id, ++lineNo, i));
        return count;
    }

    /// <summary>Records how one line was settled and rolls the totals.</summary>
    public void SettleLine(int lineNo, decimal systemQuantity, decimal valueDifference)
    {
        // Single throws when no line has this number. Both totals are rebuilt from every line, so
        // settling a line again replaces its effect instead of adding to it. An unsettled line
        // holds a zero difference and counts in neither total.
        _lines.Single(l => l.LineNo == lineNo).Settle(systemQuantity, valueDifference);
        TotalGain = _lines.Where(l => l.ValueDifference > 0).Sum(l => l.ValueDifference);
        // Negated so the loss is a positive magnitude: differences of +50, -20 and -5 give
        // TotalGain 50 and TotalLoss 25.
        TotalLoss = -_lines.Where(l => l.ValueDifference < 0).Sum(l => l.ValueDifference);
    }

    public void LinkJournal(Guid id) { JournalEntryId = id; Touch(); }
}
