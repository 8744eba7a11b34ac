/*
 * Wraps one trial-balance row and exposes its code, Arabic name, account type and six amounts as
 * strings for grid binding, recomputing each from the wrapped data on every read.
 */
using Ralrotix.Application.Accounting;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>One account's trial-balance line, pre-formatted for the grid.</summary>
public sealed record TrialRow(TrialBalanceRow Data)
{
    public string Code => Data.Code;
    public string Name => Data.NameAr;
    public string Type => Display.Of(Data.Type);
    /// <summary>
    /// Opening, period and closing amounts keep debit and credit in separate columns, each passed
    /// through the same formatter.
    /// </summary>
    public string OpeningDebit => Display.MoneyOrEmpty(Data.OpeningDebit);
    public string OpeningCredit => Display.MoneyOrEmpty(Data.OpeningCredit);
    public string PeriodDebit => Display.MoneyOrEmpty(Data.PeriodDebit);
    public string PeriodCredit => Display.MoneyOrEmpty(Data.PeriodCredit);
    public string ClosingDebit => Display.MoneyOrEmpty(Data.ClosingDebit);
    public string ClosingCredit => Display.MoneyOrEmpty(Data.ClosingCredit);
}
