/*
 * Records carrying a pre-order request in (customer, due time, lines, deposit and its payment
 * method, idempotency key, optional shift and customer) and two read-only views of a saved
 * pre-order and its lines, with total, paid and remaining amounts.
 */
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

public sealed record PreOrderRequest(
    Guid BranchId,
    string CustomerName,
    string Phone,
    DateTimeOffset DueAt,
    string Specs,
    IReadOnlyList<PreOrderLine> Lines,
    decimal Deposit,
    bool DepositByCard,
    string IdempotencyKey,
    Guid? ShiftId = null,
    Guid? CustomerId = null);

public sealed record PreOrderLineView(
    Guid ProductId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount,
    string Notes);

public sealed record PreOrderView(
    Guid Id,
    string Number,
    Guid BranchId,
    Guid CustomerId,
    string CustomerName,
    string Phone,
    DateTimeOffset DueAt,
    string Specs,
    IReadOnlyList<PreOrderLineView> Lines,
    decimal Total,
    decimal Paid,
    decimal Remaining,
    PreOrderStatus Status,
    string? InvoiceNumber,
    DateTimeOffset CreatedAt,
    bool AlreadyExisted = false)
{
    /// <summary>
    /// Any status other than the three named cases, including undefined enum values, falls through
    /// to the last label.
    /// </summary>
    public string StatusText => Status switch
    {
        PreOrderStatus.Booked => "محجوز",
        PreOrderStatus.Ready => "جاهز للتسليم",
        PreOrderStatus.Delivered => "تم التسليم",
        _ => "ملغى"
    };
}
