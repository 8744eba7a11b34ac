using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.FoodService;

/// <summary>
/// تذكرة مطبخ لمحطة تحضير. محتوى التذكرة مُثبَّت عند الإنشاء،
/// فإعادة الطباعة تعرض المضمون الأصلي بتاريخه الأصلي.
/// </summary>
public sealed class FsKitchenTicket : TenantEntity
{
    public Guid OrderId { get; private set; }
    public Guid StationId { get; private set; }
    /// <summary>رقم تسلسلي داخل الطلب لتمييز «تذكرة 2»/«تذكرة 3».</summary>
    public int Sequence { get; private set; }
    public TicketKind Kind { get; private set; }
    /// <summary>محتوى التذكرة جاهز للطباعة (لقطة ثابتة).</summary>
    public string Content { get; private set; } = null!;
    public Guid CreatedBy { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    /// <summary>وقت الاستلام الأول في شاشة المطبخ.</summary>
    public DateTimeOffset? AcknowledgedAt { get; private set; }

    private FsKitchenTicket() { }

    public FsKitchenTicket(Guid tenantId, Guid orderId, Guid stationId, int sequence, TicketKind kind,
        string content, Guid createdBy, DateTimeOffset now) : base(tenantId)
    {
        OrderId = orderId;
        StationId = stationId;
        Sequence = sequence;
        Kind = kind;
        // Content is fixed here and no method changes it, so every reprint shows this exact text.
        Content = Guard.Required(content, "محتوى التذكرة", 4000);
        CreatedBy = createdBy;
        CreatedAt = now;
    }

    public void Acknowledge(DateTimeOffset now)
    {
        // Only the first acknowledgement time is kept; later calls leave it unchanged but still
        // call Touch.
        AcknowledgedAt ??= now;
        Touch();
    }
}
