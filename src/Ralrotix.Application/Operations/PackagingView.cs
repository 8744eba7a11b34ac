/*
 * Immutable view of one packaging unit of a product, with a display label.
 */
using System;

namespace Ralrotix.Application.Operations;

public sealed record PackagingView(
    Guid Id,
    Guid ProductId,
    Guid UnitId,
    string UnitCode,
    string UnitName,
    decimal Factor,
    string Barcode,
    decimal SalePrice,
    bool IsActive)
{
    /// <summary>
    /// Up to four decimals, trailing zeros dropped: factor 12 shows as "Box (12)", 0.25 as "Box
    /// (0.25)".
    /// </summary>
    public string Label => $"{UnitName} ({Factor:0.####})";
}
