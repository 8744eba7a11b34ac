namespace Ralrotix.Application.Operations;

/// <summary>
/// Σύνοψη κατάστασης διόρθωσης ενός παραστατικού: ευρετήριο credits, υπόλοιπα και
/// related documents.
/// </summary>
public sealed record CorrectionStatus(
    Guid InvoiceId,
    string Number,
    DateOnly Date,
    string Party,
    bool IsCancelled,
    bool IsPos,
    decimal OriginalTotal,
    decimal CreditedTotal,
    decimal DebitedTotal,
    decimal CurrentTotal,
    bool FullyCredited,
    bool UsesNotes,
    string Method,
    string EInvoiceStatus,
    IReadOnlyList<CorrectionLine> Lines,
    IReadOnlyList<RelatedDocument> Related,
    bool Simplified = false,
    string? WarehouseName = null,
    bool AllowNegativeStock = false);
