/*
 * An immutable snapshot of a workshop work order and its vehicle, customer, lines, stock moves and
 * invoice figures. Its computed properties decide from status and contents which actions are
 * allowed.
 */
using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Workshop;

public sealed record WorkOrderView(
    Guid Id, string Number, WorkOrderStatus Status, string StatusText,
    VehicleView Vehicle, string CustomerName, string CustomerPhone, string CustomerVat,
    DateTimeOffset ReceivedAt, DateOnly ReceivedDate, int? OdometerIn,
    string? Complaint, string? Diagnosis, string? Technician, DateOnly? PromisedDate, string? Notes,
    Guid? QuotationId, string? QuotationNumber,
    IReadOnlyList<WorkOrderLineView> Lines, decimal DocumentDiscount,
    decimal TotalNet, decimal TotalTax, decimal GrandTotal,
    DateTimeOffset? ApprovedAt, string? ApprovedByName, ApprovalMethod? ApprovalMethod, string? ApprovalNote,
    decimal? ApprovedTotal, bool QuoteChangedSinceApproval,
    IReadOnlyList<WorkOrderMoveView> Moves,
    Guid? InvoiceId, string? InvoiceNumber, string? InvoiceStatus, decimal InvoiceTotal, decimal PaidAmount, decimal Outstanding,
    DateTimeOffset? CompletedAt, string? CancelReason)
{
    // Derived button state.
    public bool CanEditQuote => Status is not (WorkOrderStatus.Invoiced or WorkOrderStatus.Closed or WorkOrderStatus.Cancelled);
    /// <summary>
    /// Needs at least one line, so an empty quote cannot be approved.
    /// </summary>
    public bool CanApprove => Status == WorkOrderStatus.Quoted && Lines.Count > 0;
    /// <summary>
    /// The status test is applied first, then AND-ed with some part line still short of its
    /// quantity.
    /// </summary>
    public bool CanIssueParts => Status is WorkOrderStatus.Approved or WorkOrderStatus.InProgress or WorkOrderStatus.Completed
                                 && Lines.Any(l => l.IsPart && l.Remaining > 0m);
    /// <summary>
    /// Groups moves by product and is true if any product's quantities sum above zero, e.g. 3 and
    /// -1 give 2.
    /// </summary>
    public bool CanReturnParts => CanEditQuote && Moves.GroupBy(m => m.ProductId).Any(g => g.Sum(m => m.Quantity) > 0m);
    /// <summary>
    /// True when there are no part lines.
    /// </summary>
    public bool PartsComplete => Lines.Where(l => l.IsPart).All(l => l.Issued == l.Quantity);
    public bool CanComplete => Status is WorkOrderStatus.Approved or WorkOrderStatus.InProgress;
    /// <summary>
    /// Also needs the quote unchanged since approval and every part line fully issued.
    /// </summary>
    public bool CanInvoice => Status is WorkOrderStatus.Approved or WorkOrderStatus.InProgress or WorkOrderStatus.Completed
                              && !QuoteChangedSinceApproval && PartsComplete;
    /// <summary>
    /// An Outstanding of zero, meaning fully paid, gives false.
    /// </summary>
    public bool CanPay => Status == WorkOrderStatus.Invoiced && Outstanding > 0m;
    public bool CanCancel => Status is not (WorkOrderStatus.Invoiced or WorkOrderStatus.Closed or WorkOrderStatus.Cancelled);
}
