namespace Ralrotix.Application.Accounting;

/// <summary>معاينة إقفال السنة.</summary>
public sealed record YearClosePreview(
    Guid YearId, string YearName, DateOnly EndDate,
    decimal TotalRevenue, decimal TotalExpenses, decimal NetProfit,
    int Accounts, string RetainedEarnings, int Drafts,
    IReadOnlyList<string> Blockers);
