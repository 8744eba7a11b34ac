/*
 * Immutable records carry a pre-order delivery request and its invoice result; ShiftId may be
 * omitted and defaults to null.
 */
using Ralrotix.Domain;

namespace Ralrotix.Application.FoodService;

public sealed record DeliverPreOrderRequest(
    Guid PreOrderId,
    bool PayByCard,
    string IdempotencyKey,
    Guid? ShiftId = null);

public sealed record DeliverPreOrderResult(
    Guid InvoiceId,
    string InvoiceNumber,
    decimal GrandTotal,
    decimal DepositApplied,
    decimal Collected,
    bool AlreadyExisted);
