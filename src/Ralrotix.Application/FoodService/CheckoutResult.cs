/*
 * Immutable checkout outcome: invoice id and number, grand total, cash, card and change amounts,
 * plus two status flags.
 */
using System;

namespace Ralrotix.Application.FoodService;

public sealed record CheckoutResult(
    Guid InvoiceId,
    string Number,
    decimal GrandTotal,
    decimal Cash,
    decimal Card,
    decimal Change,
    bool OrderClosed,
    bool AlreadyExisted);
