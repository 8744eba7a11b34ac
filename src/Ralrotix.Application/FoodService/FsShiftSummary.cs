/*
 * Bundles one shift with its cash and card sales, refunds and cash movements.
 */
namespace Ralrotix.Application.FoodService;

using Ralrotix.Application.Operations;

public sealed record FsShiftSummary(
    ShiftView Shift,
    decimal CashSales,
    decimal CardSales,
    decimal CashRefunds,
    decimal CardRefunds,
    IReadOnlyList<CashMovementView> Movements);
