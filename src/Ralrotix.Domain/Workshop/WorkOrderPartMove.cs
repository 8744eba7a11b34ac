using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Workshop;

/// <summary>
/// قطعة مصروفة (أو مرتجعة بكمية سالبة) على أمر شغل. كل حركة مرتبطة بسند تحويل داخلي مكتمل.
/// </summary>
public sealed class WorkOrderPartMove : TenantEntity
{
    public Guid WorkOrderId { get; private set; }
    public Guid ProductId { get; private set; }
    /// <summary>موجب = صرف، سالب = إرجاع.</summary>
    public decimal Quantity { get; private set; }
    /// <summary>
    /// Every move points to a completed internal transfer document, so one transfer backs each
    /// issue or return.
    /// </summary>
    public Guid TransferId { get; private set; }
    public string TransferNumber { get; private set; } = default!;
    /// <summary>
    /// MoveDate is the business date passed in. CreatedAt is the clock time that
    /// WorkOrder.PartMoves sorts by.
    /// </summary>
    public DateOnly MoveDate { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private WorkOrderPartMove() { }

    /// <summary>
    /// Values are stored without checks. The rules on quantity sign and return limits are applied
    /// in WorkOrder.AddPartMove.
    /// </summary>
    internal WorkOrderPartMove(Guid tenantId, Guid workOrderId, Guid productId, decimal quantity,
        Guid transferId, string transferNumber, DateOnly date, DateTimeOffset now) : base(tenantId)
    {
        WorkOrderId = workOrderId;
        ProductId = productId;
        Quantity = quantity;
        TransferId = transferId;
        TransferNumber = transferNumber;
        MoveDate = date;
        CreatedAt = now;
    }
}
