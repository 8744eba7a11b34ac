namespace Ralrotix.Application.Workshop;

/// <summary>
/// Document-level context for creating an estimate (TORDAVEL-34): the document date (catalog snapshots are resolved
/// as of it) and an optional document-level discount & notes.
/// </summary>
/// <param name="Date">The estimate date (propagated to the document and used as the snapshot "as-of").</param>
/// <param name="Lines">The line inputs.</param>
/// <param name="ValidUntil">Optional estimate expiry.</param>
/// <param name="DocumentDiscount">Optional document-level discount percentage.</param>
/// <param name="Notes">Optional client-visible notes.</param>
public sealed record EstimateRequest(
    DateOnly Date,
    IReadOnlyList<EstimateLine> Lines,
    DateOnly? ValidUntil = null,
    decimal DocumentDiscount = 0,
    string? Notes = null);
