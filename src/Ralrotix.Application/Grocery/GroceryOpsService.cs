using Ralrotix.Application.Operations;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Grocery;

/// <summary>What we surface after a customer return: a reverse sale.</summary>
/// <param name="ReturnId">The return's id.</param>
/// <param name="Number">The human-readable number.</param>
/// <param name="GrandTotal">What the customer is owed.</param>
/// <param name="Refund">How they were paid back (cash / till card).</param>
/// <param name="DamagedQuantity">The damaged portion — written off, no money back.</param>
/// <param name="DamagedValue">Its value at cost. <see cref="GroceryReturnResult.Refund"/> excludes it.</param>
/// <param name="AlreadyExisted"><see langword="true"/> on a replay; a return journals once.</param>
public sealed record GroceryReturnResult(
    Guid ReturnId,
    string Number,
    decimal GrandTotal,
    SettlementType Refund,
    decimal DamagedQuantity,
    decimal DamagedValue,
    bool AlreadyExisted);

/// <summary>A shrinkage request: quantity lost with no sale at its centre.</summary>
/// <param name="ProductId">The product.</param>
/// <param name="WarehouseId">Where it left — the stock falls here.</param>
/// <param name="Date">The day it left.</param>
/// <param name="Quantity">How much, as a positive number.</param>
/// <param name="Reason">Free text, required — shrinkage in its own right.</param>
/// <param name="IdempotencyKey">Written into the transaction reference; a retry is a no-op.</param>
/// <param name="PackagingId">A packaging line — scale it by the units it holds. Null is no packaging.</param>
public sealed record WriteOffRequest(
    Guid ProductId,
    Guid WarehouseId,
    DateOnly Date,
    decimal Quantity,
    string Reason,
    string IdempotencyKey,
    Guid? PackagingId = null);

/// <summary>A held bill: a customer sets their shopping aside, and it waits at the desk.</summary>
/// <param name="Id">The hold's id.</param>
/// <param name="Label">Whatever names it when you pick it back up.</param>
/// <param name="Total">The bill's total at the moment it was set aside.</param>
/// <param name="CreatedAt">When it was held.</param>
/// <param name="Lines">The basket.</param>
public sealed record HeldCartView(
    Guid Id,
    string Label,
    decimal Total,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CartLine> Lines);

/// <summary>One method's book at close: what came in, what went back, and what that is.</summary>
/// <param name="Method">The medium's code.</param>
/// <param name="Sales">What it took.</param>
/// <param name="Refunds">What it gave back.</param>
public sealed record PaymentSummaryLine(string Method, decimal Sales, decimal Refunds)
{
    /// <summary>The net: what it holds.</summary>
    public decimal Net => Sales - Refunds;
}

/// <summary>What the cashier and the manager are each handed at close.</summary>
/// <remarks>
/// Their difference carries no arithmetic — it is <c>Shift.Difference</c>, taken straight from the shift.
/// </remarks>
/// <param name="Shift">The shift — with <c>CountedCash</c> and <c>Difference</c> when closed.</param>
/// <param name="ByMethod">What each medium took against what it gave back.</param>
/// <param name="Movements">The drawer's cash movements.</param>
public sealed record ShiftCloseSummary(
    ShiftView Shift,
    IReadOnlyList<PaymentSummaryLine> ByMethod,
    IReadOnlyList<CashMovementView> Movements)
{
    /// <summary>What the drawer should hold.</summary>
    public decimal Expected => Shift.ExpectedCash;

    /// <summary>What was counted — <see langword="null"/> until the shift closes.</summary>
    public decimal? Counted => Shift.CountedCash;

    /// <summary>Short or over — <see langword="null"/> until the shift closes.</summary>
    public decimal? Difference => Shift.Difference;
}
