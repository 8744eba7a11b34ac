/*
 * Immutable line carrying a product id, quantity, and an optional unit price and notes.
 */
namespace Ralrotix.Application.FoodService;

public sealed record PreOrderLine(
    Guid ProductId, decimal Quantity, decimal? UnitPrice = null,
    string? Notes = null);
