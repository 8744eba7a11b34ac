namespace Ralrotix.Application.Accounting;

/// <summary>One posted journal line on an account, with the running balance
/// after it.</summary>
public sealed record StatementLine(
    Guid EntryId,
    string Number,
    DateOnly PostingDate,
    DateOnly DocumentDate,
    string? Description,
    decimal Debit,
    decimal Credit,
    decimal RunningBalance);

/// <summary>A single account's statement — posted activity over a date range,
/// running from the opening balance.</summary>
public sealed record AccountStatement(
    Guid AccountId,
    string Code,
    string NameAr,
    DateOnly From,
    DateOnly To,
    decimal OpeningBalance,
    IReadOnlyList<StatementLine> Lines,
    decimal ClosingBalance);
