namespace Ralrotix.Application.Approvals;

/// <summary>
/// The named operations that require an approval record rather than an
/// ordinary action — a posted-journal reversal, a period reopen, a document
/// cancel.
///
/// Kept as named constants rather than free strings so a typo at a call site is
/// a compile error, not a quietly separate operation nobody enforces.
/// </summary>
public static class SensitiveOperations
{
    /// <summary>
    /// Keep each value distinct: two constants sharing one string would act as a single operation.
    /// </summary>
    public const string JournalReverse = "journal.reverse";
    public const string PeriodReopen = "period.reopen";
    public const string DocumentCancel = "document.cancel";
}
