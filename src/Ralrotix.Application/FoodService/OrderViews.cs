using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

/// <summary>صورة العرض من الطلب — تُعرَض في الشاشة/الطباعة/الشاشة الثانية وتُرسَل لعقدة KDS.</summary>
public sealed record OrderView(
    Guid Id,
    string Number,
    Guid BranchId,
    Guid WarehouseId,
    ServiceType Service,
    Guid? TableId,
    string TableName,
    int PickupNumber,
    OrderStatus Status,
    OrderStage Stage,
    IReadOnlyList<OrderLineView> Lines,
    decimal Subtotal,
    decimal Discount,
    decimal Total,
    decimal Invoiced,
    decimal Remaining,
    PayTiming PayTiming,
    string CustomerName,
    string CustomerPhone,
    string DeliveryAddress,
    string Notes,
    DateTimeOffset CreatedAt,
    IReadOnlyList<string> Invoices)   // أرقام الفواتير الناتجة (متعدّدة عند الدفع الجزئي)
{
    /// <summary>هل هناك بندود لم تُرسَل للتحضير بعد — تظهر «إرسال» في شاشة الطلب.</summary>
    public bool HasUnsent => Lines.Any(l => l.Status == LineStatus.New);

    /// <summary>
    /// Any stage other than the four listed shows the cancelled text.
    /// </summary>
    public string StageText => Stage switch
    {
        OrderStage.Open => "طلب مفتوح",
        OrderStage.Sent => "مرسل للتحضير",
        OrderStage.Ready => "جاهز",
        OrderStage.Paid => "مدفوع",
        _ => "ملغى"
    };

    /// <summary>
    /// Any service other than dine-in and takeaway shows the delivery text.
    /// </summary>
    public string ServiceText => Service switch
    {
        ServiceType.DineIn => "داخلي",
        ServiceType.Takeaway => "سفري",
        _ => "توصيل"
    };
}
