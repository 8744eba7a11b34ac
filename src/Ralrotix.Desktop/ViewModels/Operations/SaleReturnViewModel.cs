/*
 * Defines display types for a sale return screen. ReturnRow wraps a ReturnableLine and shows its
 * sold, returned and remaining quantities and unit price as formatted text. It also holds the
 * quantity and amount the user types as raw strings. RefundOption pairs a SettlementType with its
 * shown name.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>One returnable line, with the quantity / amount the cashier is taking back.</summary>
public sealed class ReturnRow : ObservableObject
{
    private string _qty = string.Empty;
    private string _amount = string.Empty;

    public ReturnRow(ReturnableLine line) { Line = line; }

    public ReturnableLine Line { get; }
    public int No => Line.LineNo;
    public string Code => Line.ProductCode;
    public string Description => Line.Description;
    public string Sold => Display.Qty(Line.Quantity);
    /// <summary>
    /// A line with nothing returned yet shows a dash instead of zero.
    /// </summary>
    public string Returned => Line.Returned == 0 ? "—" : Display.Qty(Line.Returned);
    public string Remaining => Display.Qty(Line.Remaining);
    public bool CanReturn => Line.Remaining > 0;
    public string UnitPrice => Display.Money(Line.UnitPrice);

    public string QuantityText { get => _qty; set => Set(ref _qty, value); }
    public string AmountText { get => _amount; set => Set(ref _amount, value); }
}

/// <summary>A refund mode, as the screen shows it.</summary>
public sealed record RefundOption(SettlementType Type, string Name);
