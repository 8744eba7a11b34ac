namespace Ralrotix.Application.Operations;

/// <summary>
/// Resultado de corrección que puede incluir nota de crédito y/o factura reemplazo.
/// </summary>
public sealed record CorrectionResult(
    Guid? CreditNoteId,
    string? CreditNoteNumber,
    Guid? ReplacementId,
    string? ReplacementNumber,
    decimal? ReplacementTotal,
    bool ByReversal,
    bool AlreadyExisted);
