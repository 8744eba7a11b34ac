/*
 * Turns point-of-sale shift and drawer-movement domain objects into read-only view records.
 * ShiftView.From pairs a shift with separately computed totals, and CashMovementView.From copies a
 * movement and adds a display label for its direction.
 */
using Ralrotix.Domain.Pos;

namespace Ralrotix.Application.Operations;

/// <summary>A shift / drawer session, with its live totals.</summary>
public sealed record ShiftView(
    Guid Id, string Number, Guid UserId, string UserName, Guid WarehouseId,
    bool IsOpen, DateTimeOffset OpenedAt, DateTimeOffset? ClosedAt,
    decimal OpeningFloat, ShiftTotals Totals, decimal ExpectedCash,
    decimal? CountedCash, decimal? Difference, string? Notes)
{
    /// <summary>
    /// A stored ExpectedCash on the shift wins. When it is null, the value is derived from the
    /// totals and the opening float.
    /// </summary>
    public static ShiftView From(PosShift s, ShiftTotals totals) => new(
        s.Id, s.Number, s.UserId, s.UserName, s.WarehouseId,
        s.IsOpen, s.OpenedAt, s.ClosedAt, s.OpeningFloat, totals,
        s.ExpectedCash ?? totals.ExpectedCash(s.OpeningFloat),
        s.CountedCash, s.Difference, s.Notes);
}

/// <summary>A pay-in / pay-out posted to the drawer during a shift.</summary>
public sealed record CashMovementView(
    Guid Id, CashMovementDirection Direction, decimal Amount, string? Reason, DateTimeOffset CreatedAt)
{
    /// <summary>
    /// Any direction other than In gets the pay-out label, including values outside the enum.
    /// </summary>
    public string DirectionName =>
        Direction == CashMovementDirection.In ? "إدخال للدرج" : "إخراج من الدرج";

    public static CashMovementView From(PosCashMovement m) =>
        new(m.Id, m.Direction, m.Amount, m.Reason, m.CreatedAt);
}
