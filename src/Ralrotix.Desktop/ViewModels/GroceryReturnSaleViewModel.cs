/*
 * Holds one returnable sale line for the return screen. It shows the line's sold and remaining
 * figures read-only, and keeps the user's return and damaged quantities as raw text that is parsed
 * each time it is read.
 */
using System.Globalization;
using Ralrotix.Application.Grocery;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Desktop.Printing;

namespace Ralrotix.Desktop.ViewModels;

public sealed class GroceryReturnRow : ObservableObject
{
    private string _qty = "";
    private string _damaged = "";

    public GroceryReturnRow(ReturnableLine line) => Line = line;

    public ReturnableLine Line { get; }
    public string Description => Line.Description;
    /// <summary>
    /// "0.###" prints up to three decimals: 2.5 shows as "2.5" and 3 as "3".
    /// </summary>
    public string SoldText => Line.Quantity.ToString("0.###", CultureInfo.InvariantCulture);
    public string RemainingText => Line.Remaining.ToString("0.###", CultureInfo.InvariantCulture);
    public string PriceText => Display.Money(Line.UnitPrice);

    public string QuantityText { get => _qty; set => Set(ref _qty, value); }
    public string DamagedText { get => _damaged; set => Set(ref _damaged, value); }

    /// <summary>
    /// Empty or unparsable text yields null rather than zero.
    /// </summary>
    public decimal? Quantity => Amount.TryParseAny(_qty, out var v, 4) ? v : null;
    public decimal? Damaged => Amount.TryParseAny(_damaged, out var v, 4) ? v : null;
}
