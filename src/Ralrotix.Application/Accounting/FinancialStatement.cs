/*
 * Immutable records describing a generated financial statement: a titled, period-labelled list of
 * rows, each with an amount and an optional comparative amount.
 */
namespace Ralrotix.Application.Accounting;

/// <summary>A row of a generated financial statement.</summary>
public sealed record FsLine(string Label, string Code, decimal? Amount, decimal? Comparative, FsLineKind Kind, int Indent = 0);

/// <summary>
/// ComparativePeriod is nullable, like each row's Comparative amount, so a statement can omit the
/// comparison column.
/// </summary>
public sealed record FinancialStatement(string Title, string Period, string? ComparativePeriod,
    IReadOnlyList<FsLine> Lines, string Check, bool IsValid);
