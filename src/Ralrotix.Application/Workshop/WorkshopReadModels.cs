/*
 * Immutable records carrying work order data: an order summary with money totals and status, its
 * line items, and stock moves tied to transfer numbers.
 */
using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Workshop;

public sealed record WorkOrderSummary(Guid Id, string Number, DateOnly ReceivedDate, Guid VehicleId, string Vehicle, string PlateNumber, Guid CustomerId, string CustomerName, WorkOrderStatus Status, string StatusText, decimal Total, decimal Outstanding, string? InvoiceNumber, string Technician, DateOnly? PromisedDate);

public sealed record WorkOrderLineView(int LineNo, Guid ProductId, string Code, string Description, bool IsPart, decimal Quantity, decimal UnitPrice, decimal Discount, decimal Net, decimal Tax, decimal Total, decimal Issued)
{
    /// <summary>
    /// Only part lines track issued stock, so any non-part line reports zero; for a part with
    /// Quantity 5 and Issued 3 this gives 2, and issuing more than ordered gives a negative value.
    /// </summary>
    public decimal Remaining => IsPart ? Quantity - Issued : 0;
}

public sealed record WorkOrderMoveView(DateOnly Date, string TransferNumber, Guid ProductId, string Description, decimal Quantity);
