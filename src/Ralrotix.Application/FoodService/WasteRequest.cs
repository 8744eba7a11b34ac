/*
 * Immutable input for a waste entry, carrying a reason and an idempotency key.
 */
namespace Ralrotix.Application.FoodService;

public sealed record WasteRequest(
    Guid ProductId, Guid WarehouseId, DateOnly Date, decimal Quantity,
    string Reason, string IdempotencyKey);
