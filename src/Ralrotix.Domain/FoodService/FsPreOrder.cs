/*
 * Holds a customer pre-order for one tenant: a JSON snapshot of the booked lines, an agreed due
 * time, a rounded total and a running paid amount. The constructor checks the inputs, and every
 * booking starts as Booked. AddPayment adds deposits up to the total. MarkReady moves a Booked
 * order to Ready. Deliver or Cancel then end the booking. Deliver accepts Booked or Ready and
 * stores the invoice id and number that the caller passes in. Delivered and Cancelled block
 * Deliver, Cancel and MarkReady, but AddPayment is refused only when the order is Cancelled.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// طلب مسبق: حجز بأصناف وتسبيق وموعد تسليم. الفوترة عند التسليم بفاتورة،
/// والإلغاء ممكن قبل التسليم.
/// </summary>
public sealed class FsPreOrder : TenantEntity
{
    public string Number { get; private set; } = null!;
    public Guid BranchId { get; private set; }
    /// <summary>مخزن الفوترة عند التسليم.</summary>
    public Guid WarehouseId { get; private set; }
    public Guid CustomerId { get; private set; }
    public string CustomerName { get; private set; } = null!;
    public string? Phone { get; private set; }
    /// <summary>موعد التسليم المتفق.</summary>
    public DateTimeOffset DueAt { get; private set; }
    public string? Specs { get; private set; }
    public PreOrderStatus Status { get; private set; } = PreOrderStatus.Booked;
    /// <summary>لقطة بنود الحجز JSON.</summary>
    public string LinesJson { get; private set; } = null!;
    public decimal Total { get; private set; }
    public decimal Paid { get; private set; }
    public Guid? InvoiceId { get; private set; }
    public string? InvoiceNumber { get; private set; }
    public string IdempotencyKey { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public string? CancelReason { get; private set; }

    private FsPreOrder() { }

    public FsPreOrder(Guid tenantId, string number, Guid branchId, Guid warehouseId, Guid customerId,
        string customerName, string? phone, DateTimeOffset dueAt, string? specs, string linesJson,
        decimal total, string key, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        // The total is checked for being positive before MoneyMath.Round is applied, and before
        // any text field is checked.
        if (total <= 0) throw new DomainException("fs.preorder_total", "إجمالي الطلب المسبق أكبر من صفر.");
        Number = Guard.Required(number, "رقم الطلب", 30);
        BranchId = branchId;
        WarehouseId = warehouseId;
        CustomerId = customerId;
        CustomerName = Guard.Required(customerName, "اسم العميل", 120);
        Phone = Guard.Optional(phone, "الجوال", 20);
        DueAt = dueAt;
        Specs = Guard.Optional(specs, "المواصفات", 1000);
        LinesJson = linesJson;
        Total = MoneyMath.Round(total);
        IdempotencyKey = Guard.Required(key, "مفتاح العملية", 100);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    /// <summary>
    /// Derived on each read rather than stored. For example, Total 100 with Paid 60 gives 40.
    /// </summary>
    public decimal Remaining => MoneyMath.Round(Total - Paid);

    public void AddPayment(decimal amount)
    {
        if (Status == PreOrderStatus.Cancelled)
            throw new DomainException("fs.preorder_cancelled", "الطلب المسبق ملغى.");
        // Zero or negative amounts are refused, and so is any amount that would push the rounded
        // paid sum above Total. For example, with Total 100 and Paid 60, an amount of 50 gives 110
        // and throws, while 40 brings Paid to exactly 100 and Remaining to 0.
        if (amount <= 0 || MoneyMath.Round(Paid + amount) > Total)
            throw new DomainException("fs.preorder_overpay", $"المبلغ أكبر من المتبقي ({Remaining:N2}).");
        Paid = MoneyMath.Round(Paid + amount);
        Touch();
    }

    public void MarkReady()
    {
        // Only a Booked order can become Ready. Calling this twice, or calling it on a Delivered
        // or Cancelled order, throws fs.preorder_state.
        if (Status != PreOrderStatus.Booked)
            throw new DomainException("fs.preorder_state", "الطلب ليس في حالة «محجوز».");
        Status = PreOrderStatus.Ready;
        Touch();
    }

    public void Deliver(Guid invoiceId, string invoiceNumber)
    {
        // Ready is not required first, so a Booked order can be delivered directly. Paid and
        // Remaining are not checked here.
        if (Status is PreOrderStatus.Delivered or PreOrderStatus.Cancelled)
            throw new DomainException("fs.preorder_state", "الطلب مُسلَّم أو ملغى.");
        Status = PreOrderStatus.Delivered;
        InvoiceId = invoiceId;
        InvoiceNumber = invoiceNumber;
        Touch();
    }

    public void Cancel(string reason)
    {
        if (Status is PreOrderStatus.Delivered or PreOrderStatus.Cancelled)
            throw new DomainException("fs.preorder_state", "الطلب مُسلَّم أو ملغى.");
        // The reason must pass Guard.Required with a bound of 300 before the status changes. Paid
        // is left as it is.
        CancelReason = Guard.Required(reason, "سبب الإلغاء", 300);
        Status = PreOrderStatus.Cancelled;
        Touch();
    }
}
