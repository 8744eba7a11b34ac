using System;
using System.Collections.Generic;

namespace Ralrotix.Application.FoodService;

/// <summary>
/// Checkout request — koi order, shift, and one or more payment parts.
/// IdempotencyKey zaruri — double-checkout protection.
/// </summary>
public sealed record CheckoutRequest(
    Guid OrderId,
    Guid ShiftId,
    IReadOnlyList<PaymentPart> Payments,
    string IdempotencyKey,
    IReadOnlyList<LineQty>? Lines = null,
    Guid? CustomerId = null,
    bool TaxInvoice = false);
