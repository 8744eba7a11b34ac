using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// بند طلب الخدمة الغذائية.
/// الحالة: جديد ← مرسل ← قيد التحضير ← جاهز ← مقدَّم.
/// </summary>
public sealed class FsOrderLine : TenantEntity
{
    public Guid OrderId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    /// <summary>اسم الصنف لقطة من الكتالوج.</summary>
    public string Name { get; private set; } = null!;
    public decimal Quantity { get; private set; }
    public decimal UnitPrice { get; private set; }
    public decimal Discount { get; private set; }
    /// <summary>خيارات السطر كـ JSON؛ وتمثيل نصي للعرض.</summary>
    public string? ModifiersJson { get; private set; }
    public string? ModifiersText { get; private set; }
    public string? Notes { get; private set; }
    public LineStatus Status { get; private set; } = LineStatus.New;
    /// <summary>محطة التحضير.</summary>
    public Guid? StationId { get; private set; }
    public PrepMode PrepMode { get; private set; }
    /// <summary>الكمية المُفوترة من هذا السطر (عبر الفواتير الجزئية).</summary>
    public decimal InvoicedQuantity { get; private set; }
    /// <summary>وقت صرف مكونات هذا السطر — يُمنع الصرف المكرر.</summary>
    public DateTimeOffset? ConsumedAt { get; private set; }
    /// <summary>تكلفة المكونات المصروفة.</summary>
    public decimal ConsumedCost { get; private set; }
    public bool Wasted { get; private set; }

    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? SentAt { get; private set; }
    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? ReadyAt { get; private set; }
    public DateTimeOffset? ServedAt { get; private set; }
    public string? CancelReason { get; private set; }
    public Guid? CancelledBy { get; private set; }

    private FsOrderLine() { }

    internal FsOrderLine(Guid tenantId, Guid orderId, int lineNo, Guid productId, string name,
        decimal quantity, decimal unitPrice, string? modifiersJson, string? modifiersText, string? notes,
        Guid? stationId, PrepMode mode, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // Quantity must be above zero and carry at most four decimal places, so 1.25 passes while
        // 0.00001 is refused, even though the message mentions only the zero rule.
        if (quantity <= 0 || !MoneyMath.HasAtMostScale(quantity, 4))
            throw new DomainException("fs.qty", "الكمية يجب أن تكون أكبر من صفر.");
        if (unitPrice < 0)
            throw new DomainException("fs.price", "السعر لا يكون سالباً.");
        OrderId = orderId;
        LineNo = lineNo;
        ProductId = productId;
        Name = Guard.Required(name, "اسم الصنف", 200);
        Quantity = quantity;
        UnitPrice = unitPrice;
        ModifiersJson = modifiersJson;
        ModifiersText = Guard.Optional(modifiersText, "الخيارات", 500);
        Notes = Guard.Optional(notes, "ملاحظة الصنف", 200);
        StationId = stationId;
        PrepMode = mode;
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    /// <summary>
    /// The line value after its discount, for example 3 × 12.50 − 5.00 = 32.50. Edit and
    /// SetDiscount keep the discount at or below quantity × price.
    /// </summary>
    public decimal Amount => MoneyMath.Round(Quantity * UnitPrice - Discount);

    /// <summary>
    /// A cancelled line has nothing left to invoice. Otherwise, with 5 ordered and 3 invoiced, 2
    /// remain.
    /// </summary>
    public decimal UninvoicedQuantity => Status == LineStatus.Cancelled ? 0m : Quantity - InvoicedQuantity;

    public bool IsSent => Status is not LineStatus.New and not LineStatus.Cancelled;

    public bool PrepStarted => Status is LineStatus.Preparing or LineStatus.Ready or LineStatus.Served;

    /// <summary>تعديل الكمية/السعر/الخيارات قبل الإرسال فقط.</summary>
    public void Edit(decimal quantity, decimal unitPrice, string? modifiersJson, string? modifiersText, string? notes)
    {
        if (Status != LineStatus.New)
            throw new DomainException("fs.line_sent", $"«{Name}» أُرسل للتحضير؛ ألغِه وأضف سطراً جديداً بالتعديل.");
        if (quantity <= 0 || !MoneyMath.HasAtMostScale(quantity, 4))
            throw new DomainException("fs.qty", "الكمية يجب أن تكون أكبر من صفر.");
        Quantity = quantity;
        UnitPrice = unitPrice;
        ModifiersJson = modifiersJson;
        ModifiersText = Guard.Optional(modifiersText, "الخيارات", 500);
        Notes = Guard.Optional(notes, "ملاحظة الصنف", 200);
        // Lowering the quantity or price can leave the old discount larger than the line. It is
        // then dropped to zero rather than capped, so it has to be set again.
        if (Discount > Quantity * UnitPrice) Discount = 0; // خصم السطر لا يتجاوز قيمته
        Touch();
    }

    public void SetDiscount(decimal discount)
    {
        // The discount is frozen once any part of the line is invoiced, so invoices already issued
        // keep matching the line.
        if (InvoicedQuantity > 0) throw new DomainException("fs.line_invoiced", "السطر مفوتر.");
        if (discount < 0 || discount > Quantity * UnitPrice)
            throw new DomainException("fs.line_discount", "الخصم بين صفر وقيمة السطر.");
        Discount = MoneyMath.Round(discount);
        Touch();
    }

    public void Send(DateTimeOffset now, bool toKitchen)
    {
        // Sending again, or sending a cancelled line, does nothing, so a whole order can be sent
        // repeatedly.
        if (Status != LineStatus.New) return;
        SentAt = now;
        // Lines not routed to the kitchen, and lines with no station, skip the kitchen display and
        // are ready at once, with ReadyAt equal to SentAt.
        Status = toKitchen && StationId is not null ? LineStatus.Sent : LineStatus.Ready;
        if (Status == LineStatus.Ready) ReadyAt = now;
        Touch();
    }

    public void StartPrep(DateTimeOffset now)
    {
        if (Status != LineStatus.Sent)
            throw new DomainException("fs.kds_state", $"«{Name}» ليس في حالة «جديد» في شاشة المطبخ.");
        Status = LineStatus.Preparing;
        StartedAt = now;
        Touch();
    }

    public void MarkReady(DateTimeOffset now)
    {
        if (Status is not (LineStatus.Sent or LineStatus.Preparing))
            throw new DomainException("fs.kds_state", $"«{Name}» ليس قيد التحضير.");
        // A line can be marked ready straight from Sent. In that case the start time becomes the
        // ready time, and an earlier start time is kept.
        StartedAt ??= now;
        Status = LineStatus.Ready;
        ReadyAt = now;
        Touch();
    }

    public void MarkServed(DateTimeOffset now)
    {
        if (Status != LineStatus.Ready)
            throw new DomainException("fs.kds_state", $"«{Name}» ليس جاهزاً.");
        Status = LineStatus.Served;
        ServedAt = now;
        Touch();
    }

    public void MarkConsumed(decimal cost, DateTimeOffset now)
    {
        // Ingredients are issued once per line. This check applies in every status, including
        // after cancellation.
        if (ConsumedAt is not null)
            throw new DomainException("fs.consumed", "مكونات السطر صُرفت من قبل.");
        ConsumedAt = now;
        ConsumedCost = MoneyMath.Round(cost);
        Touch();
    }

    public void AddInvoiced(decimal quantity)
    {
        // Partial invoicing is capped by the remainder: with 5 ordered and 3 invoiced, asking for
        // 3 is refused. A cancelled line has a remainder of zero, so every request on it fails.
        if (quantity <= 0 || quantity > UninvoicedQuantity)
            throw new DomainException("fs.invoice_qty",
                $"«{Name}»: الكمية المطلوب فوترتها أكبر من المتبقي ({UninvoicedQuantity:0.####}).");
        InvoicedQuantity += quantity;
        Touch();
    }

    /// <summary>إلغاء السطر؛ ما صُرفت مكوناته يُحسب هدراً.</summary>
    public void Cancel(string reason, Guid userId)
    {
        // Cancelling twice is a no-op and happens before the reason is validated.
        if (Status == LineStatus.Cancelled) return;
        // Invoiced quantity must be reversed by a credit note, so the line cannot simply be
        // cancelled.
        if (InvoicedQuantity > 0)
            throw new DomainException("fs.line_invoiced", $"«{Name}» مفوتر؛ أرجعه بإشعار دائن.");
        CancelReason = Guard.Required(reason, "سبب الإلغاء", 300);
        CancelledBy = userId;
        // A line counts as waste only if its ingredients were already issued when it was
        // cancelled.
        Wasted = ConsumedAt is not null;
        Status = LineStatus.Cancelled;
        Touch();
    }
}
