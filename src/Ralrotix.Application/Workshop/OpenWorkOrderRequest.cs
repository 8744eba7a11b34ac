using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Workshop;

/// <summary>
/// Open a work order for a vehicle (TORDAVEL-29). <paramref name="Date"/> is the repair date; the body is
/// independently editable afterwards via <see cref="WorkOrderDetailsInput"/> + UpdateWorkOrderDetails before
/// an estimate. <paramref name="IdempotencyKey"/> is generated client-side per submit so a network retry does not
/// create a duplicate; the same (vehicle, key) returns the same work order (TORDAVEL-109).
/// </summary>
public sealed record OpenWorkOrderRequest(
    Guid VehicleId,
    DateOnly Date,
    int? Odometer,
    string? Complaint,
    string? Technician,
    DateOnly? PromisedDate,
    string? Notes,
    string IdempotencyKey);
