/*
 * Immutable read model of a production entry; AlreadyExisted defaults to false.
 */
namespace Ralrotix.Application.FoodService;

public sealed record ProductionView(
    Guid Id, string Number, Guid ProductId, string Product, Guid WarehouseId,
    DateOnly Date, decimal Quantity, decimal Cost, DateOnly? ExpiryDate,
    string? Notes, bool AlreadyExisted = false)
{
    /// <summary>
    /// Zero quantity yields 0 instead of throwing on division; for example, Cost 10 over Quantity 3
    /// rounds to 3.3333.
    /// </summary>
    public decimal UnitCost =>
        Quantity == 0 ? 0m : Math.Round(Cost / Quantity, 4);
}
