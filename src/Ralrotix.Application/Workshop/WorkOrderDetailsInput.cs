namespace Ralrotix.Application.Workshop;

/// <summary>Editable header fields that can be set independently of estimate creation (TORDAVEL-29).</summary>
public sealed record WorkOrderDetailsInput(
    string? Complaint,
    string? Diagnosis,
    string? Technician,
    DateOnly? PromisedDate,
    string? Notes);
