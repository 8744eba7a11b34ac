namespace Ralrotix.Application.Workshop;

/// <summary>
/// A single estimate line input: the catalog product, quantity and unit price, with an optional line discount and
/// an optional description.
/// </summary>
public sealed record EstimateLine(
    Guid ProductId,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount = 0,
    string? Description = null);
