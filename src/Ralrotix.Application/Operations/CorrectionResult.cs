namespace Ralrotix.Application.Operations;

/// <summary>
/// Result of a correction, which may include a credit note and/or a replacement invoice.
/// </summary>
public sealed record CorrectionResult(
    Guid? CreditNoteId,
    string? CreditNoteNumber,
    Guid? ReplacementId,
    string? ReplacementNumber,
    decimal? ReplacementTotal,
    bool ByReversal,
    bool AlreadyExisted);
