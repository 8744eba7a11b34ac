/*
 * Immutable input for a production entry, including an idempotency key and an optional expiry
 * date.
 */
namespace Ralrotix.Application.FoodService;

public sealed record ProductionRequest(
    Guid ProductId, Guid WarehouseId, DateOnly Date, decimal Quantity,
    string IdempotencyKey, DateOnly? ExpiryDate = null, string? Notes = null);
