/*
 * Wraps bank statement lines and book lines for the reconciliation grids, turning each signed
 * amount into separate deposit and withdrawal columns and mapping match data into display labels.
 * A positive amount appears under Deposit, a negative one under Withdrawal as its absolute value,
 * and zero in neither.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Banking;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>سطر من كشف البنك في التطابق.</summary>
public sealed partial class StatementLineRow : ObservableObject
{
    public StatementLineRow(StatementLineView data)
    {
        Data = data;
    }

    public StatementLineView Data { get; }

    public int No => Data.LineNo;
    public string Date => Display.Date(Data.Date);
    /// <summary>
    /// The reference is appended in parentheses only when present.
    /// </summary>
    public string Description => Data.Description + (Data.Reference is null ? "" : " (" + Data.Reference + ")");
    public string Deposit => Data.Amount > 0 ? Display.Money(Data.Amount) : "";
    public string Withdrawal => Data.Amount < 0 ? Display.Money(-Data.Amount) : "";
    /// <summary>
    /// Prefers the matched document number; otherwise a check mark when the line is linked to a
    /// journal line or a created entry, else blank.
    /// </summary>
    public string Match => Data.MatchedNumber ?? (IsMatched ? "✓" : "");
    public bool IsMatched => Data.MatchedJournalLineId is not null || Data.CreatedEntryId is not null;
}

/// <summary>سطر من كشف الحساب في التطابق.</summary>
public sealed class BookLineRow : ObservableObject
{
    public BookLineRow(BookLineView data)
    {
        Data = data;
    }

    public BookLineView Data { get; }

    public string Number => Data.Number;
    public string Date => Display.Date(Data.Date);
    public string Description => Data.Description;
    public string Deposit => Data.Amount > 0 ? Display.Money(Data.Amount) : "";
    public string Withdrawal => Data.Amount < 0 ? Display.Money(-Data.Amount) : "";
    public bool IsCleared => Data.IsCleared;

    /// <summary>
    /// Statement, Offset and Opening have their own labels; every other kind falls through to the
    /// pending label.
    /// </summary>
    public string State => Data.Kind switch
    {
        BankMatchKind.Statement => "مطابق",
        BankMatchKind.Offset => "متقابل",
        BankMatchKind.Opening => "سابق",
        _ => "معلّق",
    };
}
