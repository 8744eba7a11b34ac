/*
 * Wraps one count-sheet line for editing. The user types the counted quantity as text, and the
 * difference, its value at average cost and the shortage flag are recomputed from that text
 * against the system quantity.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>سطر جرد: الكمية المعدودة قابلة للتحرير مع حساب الفرق والقيمة.</summary>
public sealed class CountRow : ObservableObject
{
    string _counted = "";

    public CountRow(CountSheetLine line) { Line = line; }
    public CountSheetLine Line { get; }
    public string Code => Line.Code;
    public string Name => Line.NameAr;
    public string Unit => Line.UnitName;
    public string SystemText => Display.Qty(Line.SystemQuantity);
    public string CountedText
    {
        get => _counted;
        // The difference, value and shortage properties are all derived from this text, so each
        // one must be re-announced here or the grid keeps showing stale figures.
        set { if (Set(ref _counted, value)) { OnPropertyChanged(nameof(DifferenceText)); OnPropertyChanged(nameof(ValueText)); OnPropertyChanged(nameof(IsShort)); } }
    }
    /// <summary>
    /// Blank or whitespace text yields null even if the parser accepts it, so an untouched row
    /// shows no difference instead of being treated as counted zero.
    /// </summary>
    public decimal? Counted => Amount.TryParseAny(CountedText, out var v, 4) && !string.IsNullOrWhiteSpace(CountedText) ? v : null;
    public decimal? Difference => Counted is { } c ? c - Line.SystemQuantity : null;
    public string DifferenceText => Difference is { } d ? (d > 0 ? "+" : "") + Display.Qty(d) : "";
    /// <summary>
    /// A zero difference shows nothing. For example, a difference of -3 at an average cost of 1.255
    /// gives -3.765, which rounds to two places as -3.76.
    /// </summary>
    public string ValueText => Difference is { } d and not 0 ? Display.Money(Math.Round(d * Line.AverageCost, 2)) : "";
    /// <summary>
    /// When nothing is counted, Difference is null and the lifted comparison is false, so uncounted
    /// rows are never flagged short.
    /// </summary>
    public bool IsShort => Difference < 0;
}
