/*
 * Immutable records holding a vehicle's service history: one entry per work order, and a wrapper
 * pairing the vehicle with its visits and a spending total.
 */
using Ralrotix.Domain.Workshop;

namespace Ralrotix.Application.Workshop;

/// <summary>
/// Odometer, Diagnosis, Technician and InvoiceNumber are nullable, so any of them may be absent on
/// a visit.
/// </summary>
public sealed record VehicleHistoryEntry(
    Guid WorkOrderId,
    string Number,
    DateOnly Date,
    int? Odometer,
    WorkOrderStatus Status,
    string StatusText,
    string Complaint,
    string? Diagnosis,
    string? Technician,
    IReadOnlyList<string> Work,
    IReadOnlyList<string> Parts,
    decimal Total,
    string? InvoiceNumber);

public sealed record VehicleHistory(
    VehicleView Vehicle,
    IReadOnlyList<VehicleHistoryEntry> Visits,
    decimal TotalSpent);
