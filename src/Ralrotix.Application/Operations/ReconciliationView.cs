/*
 * Read-only records carry a bank reconciliation to callers: the header, the entered statement
 * lines, the book lines and a summary of the balancing figures that decides whether the
 * reconciliation may be completed.
 */
using System;
using System.Collections.Generic;

namespace Ralrotix.Application.Operations;

/// <summary>A row of the entered bank statement.</summary>
public sealed record StatementLineView(
    Guid Id,
    int LineNo,
    DateOnly Date,
    string Description,
    string? Reference,
    decimal Amount,
    Guid? MatchedJournalLineId,
    string? MatchedNumber,
    Guid? CreatedEntryId);

/// <summary>Statement ↔ book summary figures.</summary>
public sealed record ReconciliationSummary(
    decimal BookBalance,
    decimal StatementBalance,
    decimal OutstandingDeposits,
    decimal OutstandingWithdrawals,
    decimal AdjustedStatementBalance,
    decimal Difference,               // should be 0 to complete
    int UnmatchedStatementLines)
{
    /// <summary>
    /// True only when Difference is exactly zero and no statement line is unmatched; for example,
    /// Difference 0 with 2 unmatched lines gives false.
    /// </summary>
    public bool CanComplete => Difference == 0m && UnmatchedStatementLines == 0;
}

/// <summary>
/// Combines the header fields, both line lists and an already computed summary; nothing here
/// derives Summary from Lines.
/// </summary>
public sealed record ReconciliationView(
    Guid Id,
    string Number,
    Guid BankAccountId,
    string BankName,
    Guid AccountId,
    DateOnly StatementDate,
    decimal StatementBalance,
    bool IsDraft,
    DateTimeOffset? CompletedAt,
    string? Notes,
    IReadOnlyList<StatementLineView> Lines,
    IReadOnlyList<BookLineView> BookLines,
    ReconciliationSummary Summary);
