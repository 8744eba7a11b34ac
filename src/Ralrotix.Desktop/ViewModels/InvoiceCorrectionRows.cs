/*
 * Wraps one `CorrectionLine` as display strings for an invoice-correction grid. Quantities and
 * money are formatted through `Display`, and every total is net plus tax.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

public sealed class CorrectionLineRow(CorrectionLine data) : ObservableObject
{
    public CorrectionLine Data { get; } = data;
    public int LineNo => Data.LineNo;
    public string Description => Data.Description;
    public string Quantity => Display.Qty(Data.Quantity);
    /// <summary>
    /// Zero added, returned, credited or debited amounts show as blank cells rather than 0.
    /// </summary>
    public string Added => Data.DebitedQuantity == 0 ? "" : Display.Qty(Data.DebitedQuantity);
    public string Returned => Data.ReturnedQuantity == 0 ? "" : Display.Qty(Data.ReturnedQuantity);
    public string Remaining => Display.Qty(Data.RemainingQuantity);
    public string OriginalTotal => Display.Money(Data.OriginalNet + Data.OriginalTax);
    /// <summary>
    /// Blank when the credited net is zero; otherwise, for example, net 100 with tax 15 shows as
    /// the money value 115.
    /// </summary>
    public string Credited => Data.CreditedNet == 0 ? "" : Display.Money(Data.CreditedNet + Data.CreditedTax);
    public string Debited => Data.DebitedNet == 0 ? "" : Display.Money(Data.DebitedNet + Data.DebitedTax);
    public string RemainingTotal => Display.Money(Data.RemainingNet + Data.RemainingTax);
    /// <summary>
    /// At most two decimals are shown, so 15 becomes "15%" and 12.5 becomes "12.5%".
    /// </summary>
    public string Rate => $"{Data.TaxRate:0.##}%";
}
