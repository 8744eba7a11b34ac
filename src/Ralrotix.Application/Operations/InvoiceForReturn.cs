/*
 * Immutable records describe an invoice offered for return, with its totals, cancellation and
 * customer flags, and a read-only list of lines.
 */
using System;
using System.Collections.Generic;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Operations;

/// <summary>
/// ReturnedTotal is stored beside GrandTotal, not computed from Lines.
/// </summary>
public sealed record InvoiceForReturn(
    Guid Id, string Number, DateOnly Date, string PartyName,
    SettlementType Settlement, decimal GrandTotal, decimal ReturnedTotal,
    bool IsCancelled, bool HasCustomer,
    IReadOnlyList<ReturnableLine> Lines);

/// <summary>
/// Quantity, Returned and Remaining are taken as given; nothing here checks that they agree.
/// </summary>
public sealed record ReturnableLine(
    int LineNo, Guid ProductId, string ProductCode, string Description,
    bool IsStock, decimal Quantity, decimal Returned, decimal Remaining,
    decimal UnitPrice, bool PriceIncludesTax, decimal NetAmount,
    decimal TaxRate, decimal TaxAmount, decimal TotalAmount);
