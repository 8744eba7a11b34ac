namespace Ralrotix.Application.Workshop;

using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Workshop;

public sealed record VehicleInput(
    Guid CustomerId,
    string? PlateNumber,
    string? Vin,
    string Make,
    string Model,
    int? Year,
    string? Color,
    int? Odometer,
    string? Notes);

/// <summary>A vehicle as list rows show it: the owner's name along, and how often it has been
/// in — because the next question after «what car is that?» is usually «how often does it
/// visit?».</summary>
public sealed record VehicleView(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    string? CustomerPhone,
    string? PlateNumber,
    string? Vin,
    string Make,
    string Model,
    int? Year,
    string? Color,
    int? LastOdometer,
    string? Notes,
    bool IsActive,
    int Visits,
    DateOnly? LastVisit)
{
    /// <summary>
    /// A null Year drops both the year and its leading space, so no gap is left. A null PlateNumber
    /// renders as empty text, leaving the name ending in "— ".
    /// </summary>
    public string DisplayName => $"{Make} {Model}{(Year is { } y ? $" {y}" : "")} — {PlateNumber}";
}
