using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Tenant-scoped access to workshop work: vehicles and the work orders opened
/// against them.
/// </summary>
public interface IWorkshopRepository
{
    Task<Vehicle?> GetVehicleAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    /// <summary>
    /// Takes the plate key, not the plate as entered; callers derive the key first so the same
    /// vehicle is found.
    /// </summary>
    Task<Vehicle?> FindVehicleByPlateAsync(Guid tenantId, string plateKey, CancellationToken ct = default);
    Task<Vehicle?> FindVehicleByVinAsync(Guid tenantId, string vin, CancellationToken ct = default);
    Task<IReadOnlyList<Vehicle>> ListVehiclesAsync(Guid tenantId, CancellationToken ct = default);

    void Add(Vehicle vehicle);

    Task<WorkOrder?> GetWorkOrderAsync(Guid tenantId, Guid id, CancellationToken ct = default);

    /// <summary>
    /// Finds a work order by its key, so a retried request gets back the order
    /// that already exists instead of a second one.
    /// </summary>
    Task<WorkOrder?> FindWorkOrderByKeyAsync(Guid tenantId, string key, CancellationToken ct = default);

    /// <summary>
    /// A null vehicleId lists every work order of the tenant; a value narrows the list to that
    /// vehicle.
    /// </summary>
    Task<IReadOnlyList<WorkOrder>> ListWorkOrdersAsync(Guid tenantId, Guid? vehicleId, CancellationToken ct = default);

    void Add(WorkOrder order);
}
