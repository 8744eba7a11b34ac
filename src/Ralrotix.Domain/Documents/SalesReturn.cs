/*
 * Builds sales return documents from a sales invoice, splitting each returned line's net, tax and
 * cost in proportion to the quantity taken back. SalesReturn.Create checks the settlement rule
 * first. For each requested line, it calls ReturnPortion.Of with the earlier returns and any debit
 * note lines for that line, then wraps the result in a SalesReturnLine and totals them through
 * ReturnDocument.ApplyTotals. The ReturnDocument constructor validates the header against the
 * original invoice, and ReturnLine copies the product, unit and tax details from the original
 * line.
 */
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Domain.Documents;

/// <summary>
/// بند مرتجع — كامل أو جزئي. الصافي والضريبة والقيمة مقتطعان من الفاتورة الأصلية
/// بالتناسب، وفي آخر مرتجع للبند يُؤخذ المتبقي بالضبط (مجموع المرتجعات لا يتجاوز الأصل).
/// </summary>
public sealed record ReturnPortion(
    DocumentLine Original,
    decimal Quantity,
    decimal Net,
    decimal Tax,
    decimal Cost)
{
    /// <param name="previous">
    /// المرتجعات السابقة للفاتورة نفسها (بطلبات غير ملغاة). المجموع يبقى ≤ الفاتورة.
    /// </param>
    public static ReturnPortion Of(DocumentLine original, decimal quantity,
        IEnumerable<ReturnLine> previous,
        decimal debitedNet = 0m, decimal debitedTax = 0m, decimal debitedQuantity = 0m,
        decimal debitedCost = 0m)
    {
        if (quantity <= decimal.Zero)
            throw new DomainException("return.qty", "كمية المرتجع يجب أن تكون أكبر من صفر.");
        if (!MoneyMath.HasAtMostScale(quantity, 4))
            throw new DomainException("document.qty_scale", "الكمية تقبل 4 منازل عشرية كحد أقصى.");

        // Only earlier returns of the same original line count. The caller must pass returns of
        // this invoice alone, because matching here is by line number only.
        var prior = previous.Where(l => l.OriginalLineNo == original.LineNo).ToList();
        var priorQty = prior.Sum(l => l.Quantity);
        // divisor يتضمن المدين كما أن حصة الإرجاع للبنود المباعة لا تتزاحم مع المدين المنفصل.
        var divisor = original.Quantity + debitedQuantity;
        // Debit note quantities enlarge the returnable amount. For example, an original of 10
        // units with a debit note adding 2, and 3 already returned, leaves remaining = 10 + 2 - 3
        // = 9.
        var remaining = divisor - priorQty;
        if (quantity > remaining)
            throw new DomainException("return.exceeds",
                $"«{original.Description}»: الكمية المتبقية القابلة للإرجاع {remaining:0.####} وهي أقل من {quantity:0.####}.");

        // Debit note amounts are added so that a return shares out the invoice line and its debit
        // notes together, using the same divisor as the quantity.
        var totalNet = original.NetAmount + debitedNet;
        var totalTax = original.TaxAmount + debitedTax;
        var totalCost = original.CostAmount + debitedCost;

        // إرجاع الكل يأخذ المتبقي بالضبط — من دون تراكم فرق تقريب.
        if (quantity == remaining)
            return new(original, quantity,
                totalNet - prior.Sum(l => l.NetAmount),
                totalTax - prior.Sum(l => l.TaxAmount),
                totalCost - prior.Sum(l => l.CostAmount));

        // The ratio is taken against the whole divisor, not the remaining quantity. For example,
        // with an original of 10 units, net 1000, tax 150, cost 600 and no debits, a return of 4
        // gives a ratio of 0.4 and shares of 400, 60 and 240 before rounding. If 3 had already
        // been returned (300, 45, 180), a later return of the last 3 takes the exact-remainder
        // branch instead: 1000-300-400 = 300, 150-45-60 = 45, 600-180-240 = 180.
        var ratio = quantity / divisor;
        return new(original, quantity,
            MoneyMath.Round(totalNet * ratio),
            MoneyMath.Round(totalTax * ratio),
            // التكلفة مقتطعة بالنسبة ذاتها (قاعدة R2-2): الجزئي لا يأخذ التكلفة كاملة.
            MoneyMath.Round(totalCost * ratio));
    }
}

/// <summary>
/// A stored line of a sales or purchase return. Product, unit and tax fields come from the original
/// invoice line, while quantity and amounts come from the ReturnPortion. OriginalLineNo is the key
/// that ReturnPortion.Of matches earlier returns on.
/// </summary>
public abstract class ReturnLine : TenantEntity
{
    public Guid DocumentId { get; private set; }
    public int LineNo { get; private set; }
    public int OriginalLineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string? ProductCode { get; private set; }
    public string Description { get; private set; } = null!;
    public bool IsStock { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal NetAmount { get; private set; }
    public TaxCategory TaxCategory { get; private set; }
    public decimal TaxRate { get; private set; }
    public decimal TaxAmount { get; private set; }
    public decimal TotalAmount { get; private set; }
    public decimal CostAmount { get; private set; }
    /// <summary>كمية الوحدة الأساسية = الكمية × معامل الوحدة. عرض.</summary>
    public decimal BaseQuantity => MoneyMath.RoundQuantity(Quantity * UnitFactor);

    public string? UnitCode { get; private set; }
    /// <summary>
    /// Defaults to 1, so a line whose factor is never set has a BaseQuantity equal to its Quantity.
    /// The constructor overwrites it from the original line.
    /// </summary>
    public decimal UnitFactor { get; private set; } = 1m;

    protected ReturnLine() { }

    protected ReturnLine(Guid tenantId, Guid documentId, int lineNo, ReturnPortion p)
        : base(tenantId)
    {
        DocumentId = documentId;
        LineNo = lineNo;
        OriginalLineNo = p.Original.LineNo;
        ProductId = p.Original.ProductId;
        ProductCode = p.Original.ProductCode;
        Description = p.Original.Description;
        IsStock = p.Original.IsStock;
        Quantity = p.Quantity;
        UnitPrice = p.Original.UnitPrice;
        NetAmount = p.Net;
        TaxCategory = p.Original.TaxCategory;
        TaxRate = p.Original.TaxRate;
        TaxAmount = p.Tax;
        // The total is the portion's net plus tax rather than a fresh UnitPrice times Quantity, so
        // the stored amounts add up exactly to the shares taken from the invoice.
        TotalAmount = p.Net + p.Tax;
        CostAmount = p.Cost;
        UnitCode = p.Original.UnitCode;
        UnitFactor = p.Original.UnitFactor;
    }
}

public sealed class SalesReturnLine : ReturnLine
{
    private SalesReturnLine() { }
    internal SalesReturnLine(Guid tenantId, Guid documentId, int lineNo, ReturnPortion p)
        : base(tenantId, documentId, lineNo, p) { }
}

public sealed class PurchaseReturnLine : ReturnLine
{
    private PurchaseReturnLine() { }
    internal PurchaseReturnLine(Guid tenantId, Guid documentId, int lineNo, ReturnPortion p)
        : base(tenantId, documentId, lineNo, p) { }
}

/// <summary>
/// Header shared by return documents. The constructor checks the settlement, the original's
/// cancellation state and the date, and it takes the branch and warehouse from the original invoice
/// rather than from the caller.
/// </summary>
public abstract class ReturnDocument : TenantEntity
{
    public string Number { get; private set; } = null!;
    public DateOnly IssueDate { get; private set; }
    public Guid OriginalInvoiceId { get; private set; }
    public string OriginalNumber { get; private set; } = null!;
    /// <summary>العميل/المورد الأصلي — يجب تطابقه في مرتجعات الفاتورة (الفحص في المعالج).</summary>
    public Guid? PartyId { get; private set; }
    public string PartyName { get; private set; } = null!;
    public string? PartyVatNumber { get; private set; }
    public Guid BranchId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public SettlementType Settlement { get; private set; }
    public decimal TotalNet { get; private set; }
    public decimal TotalTax { get; private set; }
    public decimal GrandTotal { get; private set; }
    public decimal TotalCost { get; private set; }
    public string? Reason { get; private set; }
    public string? Notes { get; private set; }
    public Guid? JournalEntryId { get; private set; }
    public Guid? CostJournalEntryId { get; private set; }
    /// <summary>وردية الكاشير التي تثبت المرتجع — قد تختلف عن ورديّة الفاتورة الأصلية.</summary>
    public Guid? PosShiftId { get; private set; }

    public void AttachPosShift(Guid shiftId) { PosShiftId = shiftId; Touch(); }
    public DocumentStatus Status { get; private set; } = DocumentStatus.Posted;
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    protected ReturnDocument() { }

    protected ReturnDocument(Guid tenantId, string number, DateOnly issueDate,
        InvoiceDocument original, Guid? partyId, string partyName, string? partyVat,
        SettlementType settlement, string? reason, string? notes, string key,
        Guid createdBy, DateTimeOffset now)
        : base(tenantId)
    {
        if (!Enum.IsDefined(settlement))
            throw new DomainException("document.settlement", "طريقة السداد غير صالحة.");
        if (original.IsCancelled)
            throw new DomainException("return.original_cancelled",
                $"الفاتورة {original.Number} ملغاة ولا يُرجع منها.");
        // A return may share the invoice date but may not precede it.
        if (issueDate < original.IssueDate)
            throw new DomainException("return.date", "تاريخ المرتجع لا يسبق تاريخ الفاتورة الأصلية.");

        Number = Guard.Required(number, "رقم المستند", 30);
        IssueDate = issueDate;
        OriginalInvoiceId = original.Id;
        OriginalNumber = original.Number;
        PartyId = partyId;
        PartyName = Guard.Required(partyName, "الاسم", 200);
        PartyVatNumber = partyVat;
        BranchId = original.BranchId;
        WarehouseId = original.WarehouseId;
        Settlement = settlement;
        Reason = Guard.Optional(reason, "سبب الإرجاع", 300);
        Notes = Guard.Optional(notes, "ملاحظات", 500);
        IdempotencyKey = Guard.Required(key, "مفتاح عدم التكرار", 100);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    /// <summary>
    /// Throws when no line reached the list, for example when every value in a quantity map is
    /// zero. Cost is totalled separately and is not included in GrandTotal.
    /// </summary>
    protected void ApplyTotals(IReadOnlyList<ReturnLine> lines)
    {
        if (lines.Count == 0)
            throw new DomainException("return.no_lines", "حدد كمية مرتجعة لسطر واحد على الأقل.");
        TotalNet = lines.Sum(l => l.NetAmount);
        TotalTax = lines.Sum(l => l.TaxAmount);
        GrandTotal = TotalNet + TotalTax;
        TotalCost = lines.Sum(l => l.CostAmount);
    }

    public void LinkJournal(Guid id) { JournalEntryId = id; Touch(); }
    public void LinkCostJournal(Guid id) { CostJournalEntryId = id; Touch(); }
}

public sealed class SalesReturn : ReturnDocument
{
    private readonly List<SalesReturnLine> _lines = [];

    private SalesReturn() { }
    private SalesReturn(Guid tenantId, string number, DateOnly date, SalesInvoice original,
        SettlementType settlement, string? reason, string? notes, string key, Guid createdBy, DateTimeOffset now)
        : base(tenantId, number, date, original, original.CustomerId, original.CustomerName,
            original.CustomerVatNumber, settlement, reason, notes, key, createdBy, now) { }

    public static SalesReturn Create(
        Guid tenantId, string number, DateOnly date,
        SalesInvoice original,
        IReadOnlyDictionary<int, decimal> quantities,
        IEnumerable<ReturnLine> previous,
        SettlementType settlement, string? reason, string? notes,
        string key, Guid createdBy, DateTimeOffset now,
        IEnumerable<SalesDebitNoteLine>? debits = null)
    {
        // Debit note lines default to none, in which case each portion is computed from the
        // invoice line alone.
        var debitLines = (debits ?? []).ToList();
        // مرتجع فاتورة آجلة على «عميل» (لا العميل النقدي) يقلّل مديونيته؛
        // أما إرجاع الآجل لمستند لا عميل فيه، فرصيده مالٌ لا مستند يحمله.
        if (settlement == SettlementType.Credit && original.CustomerId is null)
            throw new DomainException("return.credit_walkin",
                "مرتجع فاتورة عميل نقدي يُرد نقداً أو عبر البنك، لا على الحساب.");

        // The header is built before the lines so that its Id can be stamped on each line as its
        // DocumentId.
        var ret = new SalesReturn(tenantId, number, date, original, settlement, reason, notes, key, createdBy, now);
        var prior = previous.ToList();
        var i = 0;
        foreach (var (lineNo, qty) in quantities.Where(q => q.Value > 0).OrderBy(q => q.Key))
        {
            var source = original.Lines.FirstOrDefault(l => l.LineNo == lineNo)
                ?? throw new DomainException("return.line", $"السطر {lineNo} غير موجود في الفاتورة {original.Number}.");
            // Debit note lines are matched by original line number and summed field by field
            // before the share is taken.
            var relatedDebits = debitLines.Where(x => x.OriginalLineNo == lineNo).ToList();
            ret._lines.Add(new SalesReturnLine(tenantId, ret.Id, ++i,
                ReturnPortion.Of(source, qty, prior,
                    relatedDebits.Sum(x => x.NetAmount),
                    relatedDebits.Sum(x => x.TaxAmount),
                    relatedDebits.Sum(x => x.Quantity),
                    relatedDebits.Sum(x => x.CostAmount))));
        }
        ret.ApplyTotals(ret._lines);
        return ret;
    }

    public IReadOnlyList<SalesReturnLine> Lines => _lines.OrderBy(l => l.LineNo).ToList();
}
