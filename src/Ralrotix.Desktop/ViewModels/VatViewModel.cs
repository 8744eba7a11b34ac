/*
 * Read-only display wrappers for a VAT return grid and its detail list. Amounts are formatted
 * through StatementPrinter and dates through Display, and VatPeriodOption pairs a name with a date
 * range.
 */
using Ralrotix.Application.Tax;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;

namespace Ralrotix.Desktop.ViewModels;

public sealed record VatBoxRow(VatBox Data)
{
    public int Number => Data.Number;
    /// <summary>
    /// Manually entered boxes get a pencil mark after their name.
    /// </summary>
    public string Name => Data.Name + (Data.IsManual ? "  ✎" : "");
    /// <summary>
    /// Boxes numbered 13 and above show only their VAT, with the amount and adjustment columns left
    /// blank.
    /// </summary>
    public string Amount => Data.Number < 13 ? StatementPrinter.Amount(Data.Amount) : "";
    /// <summary>
    /// A zero adjustment is left blank instead of being shown as a formatted zero.
    /// </summary>
    public string Adjustment => Data.Number < 13 && Data.Adjustment != 0 ? StatementPrinter.Amount(Data.Adjustment) : "";
    public string Vat => StatementPrinter.Amount(Data.Vat);
    public bool IsTotal => Data.IsTotal;
}

public sealed record VatDetailRow(VatDetail Data)
{
    public int Box => Data.Box;
    public string Type => Data.DocumentType;
    public string Number => Data.Number;
    public string Date => Display.Date(Data.Date);
    public string Party => Data.Party;
    /// <summary>
    /// A missing VAT number is shown as an empty cell.
    /// </summary>
    public string VatNumber => Data.VatNumber ?? "";
    public string Amount => StatementPrinter.Amount(Data.Amount);
    public string Vat => StatementPrinter.Amount(Data.Vat);
    public string Code => Data.TaxCode;
}

public sealed record VatPeriodOption(string Name, DateOnly From, DateOnly To);
