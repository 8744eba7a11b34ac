namespace Ralrotix.Application.Accounting;

/// <summary>The trial balance over a period, with column totals.</summary>
public sealed record TrialBalance(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<TrialBalanceRow> Rows,
    decimal TotalOpeningDebit,
    decimal TotalOpeningCredit,
    decimal TotalPeriodDebit,
    decimal TotalPeriodCredit,
    decimal TotalClosingDebit,
    decimal TotalClosingCredit)
{
    /// <summary>True when all three column pairs agree — a structurally
    /// correct set of books.</summary>
    public bool IsBalanced =>
        TotalOpeningDebit == TotalOpeningCredit
        && TotalPeriodDebit == TotalPeriodCredit
        && TotalClosingDebit == TotalClosingCredit;
}
