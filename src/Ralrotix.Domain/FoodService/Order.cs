/*
 * Models a food-service order that owns its lines in a private list exposed read-only.
 * SetCustomer, SetDiscount, AddLine, MoveToTable and Cancel each call EnsureOpen first, so they
 * work only while Status is Open. Invoicing is driven by callers: they bill uninvoiced line
 * quantities and call TakeDiscountShare once per invoice. That spreads the order-level discount
 * across partial invoices and tracks the amount already given in DiscountInvoiced. TryClose moves
 * the order to Closed only when it has active lines and all of them are fully invoiced. Cancel is
 * refused once any line has an invoiced quantity.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// الطلب: داخلي/ذهاب/توصيل.
/// «طلب مفتوح» (IsOpen=true) يقبل التعديل. الفوترة تأخذ البنود غير المفوترة
/// (فوترة جزئية عبر عدة فواتير، مع توزيع الخصم العام عليها بالتناسب).
/// </summary>
public sealed class FsOrder : TenantEntity
{
    public string Number { get; private set; } = null!;
    public Guid BranchId { get; private set; }
    public Guid WarehouseId { get; private set; }
    public ServiceType ServiceType { get; private set; }
    /// <summary>طاولة الطلبات الداخلية؛ null للذهاب والتوصيل.</summary>
    public Guid? TableId { get; private set; }
    /// <summary>رقم تسليم الذهاب.</summary>
    public int PickupNumber { get; private set; }
    public DateOnly BusinessDate { get; private set; }
    public Guid? ShiftId { get; private set; }
    public string? CustomerName { get; private set; }
    public string? CustomerPhone { get; private set; }
    public string? DeliveryAddress { get; private set; }
    public string? Notes { get; private set; }
    public OrderStatus Status { get; private set; } = OrderStatus.Open;
    /// <summary>خصم على مستوى الطلب (مُقسَّم على الفواتير بالتناسب).</summary>
    public decimal DocumentDiscount { get; private set; }
    /// <summary>الخصم المفوتر مسبقاً من الطلب (للفوترة الجزئية عبر عدة فواتير).</summary>
    public decimal DiscountInvoiced { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? ClosedAt { get; private set; }
    public string? CancelReason { get; private set; }

    private readonly List<FsOrderLine> _lines = [];
    public IReadOnlyCollection<FsOrderLine> Lines => _lines;

    private FsOrder() { }

    public FsOrder(Guid tenantId, string number, Guid branchId, Guid warehouseId, ServiceType service,
        Guid? tableId, int pickupNumber, DateOnly businessDate, Guid? shiftId, string idempotencyKey,
        Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // Rejects numeric values that are not a named ServiceType member before any field is set.
        if (!Enum.IsDefined(service))
            throw new DomainException("fs.service", "نوع الخدمة غير صالح.");
        Number = Guard.Required(number, "رقم الطلب", 30);
        BranchId = branchId;
        WarehouseId = warehouseId;
        ServiceType = service;
        // A table id is kept only for DineIn. For takeaway or delivery it is dropped to null
        // whatever the caller passes.
        TableId = service == ServiceType.DineIn ? tableId : null;
        PickupNumber = pickupNumber;
        BusinessDate = businessDate;
        ShiftId = shiftId;
        IdempotencyKey = Guard.Required(idempotencyKey, "مفتاح الطلب", 100);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    public bool IsOpen => Status == OrderStatus.Open;

    private void EnsureOpen()
    {
        if (!IsOpen)
            throw new DomainException("fs.order_closed", $"الطلب {Number} مغلق.");
    }

    public void SetCustomer(string? name, string? phone, string? address, string? notes)
    {
        EnsureOpen();
        CustomerName = Guard.Optional(name, "اسم العميل", 120);
        CustomerPhone = Guard.Optional(phone, "الجوال", 20);
        DeliveryAddress = Guard.Optional(address, "عنوان التوصيل", 300);
        Notes = Guard.Optional(notes, "ملاحظات الطلب", 300);
        Touch();
    }

    public void SetDiscount(decimal discount)
    {
        EnsureOpen();
        if (discount < 0) throw new DomainException("fs.discount", "لا يُقبل خصم سالب.");
        // The discount is frozen once any share has been taken, because later shares are computed
        // against DocumentDiscount and a change would break the proportions already invoiced.
        if (DiscountInvoiced > 0)
            throw new DomainException("fs.discount_invoiced", "صدرت فاتورة من الطلب؛ لا يُعدَّل الخصم العام.");
        // The discount is compared with LinesTotal, which counts only active lines, and the check
        // uses the value before rounding.
        if (discount > LinesTotal) throw new DomainException("fs.discount_exceeds", "الخصم أكبر من قيمة الطلب.");
        DocumentDiscount = MoneyMath.Round(discount);
        Touch();
    }

    /// <summary>
    /// حصة فاتورة من الخصم العام للطلب (فوترة جزئية): تناسبية على قيمة بنود الفاتورة،
    /// والأخيرة تأخذ المتبقي كاملاً. لا تُمنح الحصة مرتين.
    /// </summary>
    public decimal TakeDiscountShare(decimal invoiceLinesAmount, bool lastInvoice)
    {
        // Whatever remains of the discount is given out. If nothing is left, the invoice gets zero
        // and no state changes. This method does not call EnsureOpen.
        var remaining = DocumentDiscount - DiscountInvoiced;
        if (remaining <= 0) return 0;
        // A share is the discount times this invoice's lines divided by all active lines, rounded
        // and capped at what remains. For example, a discount of 10 on an order of 200, with a
        // first invoice of 50, gives 2.5. The last invoice, or any invoice when LinesTotal is
        // zero, takes the whole remainder.
        var share = lastInvoice || LinesTotal == 0
            ? remaining
            : Math.Min(remaining, MoneyMath.Round(DocumentDiscount * invoiceLinesAmount / LinesTotal));
        // For example, a remainder of 7.5 against last-invoice lines worth 5 yields 5, and 2.5
        // stays untaken.
        share = Math.Min(share, invoiceLinesAmount); // لا يتجاوز قيمة بنود الفاتورة
        // Adding the share here keeps later calls from granting the same part of the discount
        // again.
        DiscountInvoiced += share;
        Touch();
        return share;
    }

    public FsOrderLine AddLine(Guid productId, string name, decimal quantity, decimal unitPrice,
        string? modifiersJson, string? modifiersText, string? notes, Guid? stationId, PrepMode mode,
        Guid createdBy, DateTimeOffset now)
    {
        EnsureOpen();
        var line = new FsOrderLine(TenantId, Id, _lines.Count == 0 ? 1 : _lines.Max(l => l.LineNo) + 1,
            productId, name, quantity, unitPrice, modifiersJson, modifiersText, notes,
            stationId, mode, createdBy, now);
        _lines.Add(line);
        Touch();
        return line;
    }

    /// <summary>سطر الطلب؛ يرمي fs.line_not_found إن لم يوجد.</summary>
    public FsOrderLine Line(Guid lineId) =>
        _lines.FirstOrDefault(l => l.Id == lineId)
        ?? throw new DomainException("fs.line_not_found", "سطر الطلب غير موجود.");

    /// <summary>نقل الطلب الداخلي بين الطاولات.</summary>
    public void MoveToTable(Guid tableId)
    {
        EnsureOpen();
        if (ServiceType != ServiceType.DineIn)
            throw new DomainException("fs.move_service", "النقل بين الطاولات للطلبات الداخلية فقط.");
        TableId = tableId;
        Touch();
    }

    /// <summary>
    /// Cancelled lines are left out of the totals, the invoicing checks and closing, but they stay
    /// in Lines.
    /// </summary>
    public IEnumerable<FsOrderLine> ActiveLines => _lines.Where(l => l.Status != LineStatus.Cancelled);

    public decimal LinesTotal => MoneyMath.Round(ActiveLines.Sum(l => l.Amount));

    /// <summary>
    /// Also true when there are no active lines, which is why TryClose checks Any separately.
    /// </summary>
    public bool FullyInvoiced => ActiveLines.All(l => l.UninvoicedQuantity == 0m);

    public bool TryClose(DateTimeOffset now)
    {
        if (!IsOpen) return false;
        // An order with no active lines, or with quantities still uninvoiced, stays open and
        // returns false instead of throwing.
        if (!ActiveLines.Any() || !FullyInvoiced) return false;
        Status = OrderStatus.Closed;
        ClosedAt = now;
        Touch();
        return true;
    }

    public void Cancel(string reason, DateTimeOffset now)
    {
        EnsureOpen();
        // Every line is checked for an invoiced quantity, cancelled lines included.
        if (_lines.Any(l => l.InvoicedQuantity > 0))
            throw new DomainException("fs.cancel_invoiced",
                "في الطلب أصناف مفوترة؛ ألغِ الأصناف غير المفوترة أو أرجع الفاتورة بإشعار دائن.");
        CancelReason = Guard.Required(reason, "سبب الإلغاء", 300);
        Status = OrderStatus.Cancelled;
        ClosedAt = now;
        Touch();
    }
}
