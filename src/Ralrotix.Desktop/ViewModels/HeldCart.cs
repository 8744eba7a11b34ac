using Ralrotix.Application.Operations;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>A parked POS cart that can be resumed later: its lines (product, quantity, unit),
/// the discount text and the customer it was held for.</summary>
public sealed record HeldCart(int No, DateTime At, string Label,
    IReadOnlyList<(ProductView, decimal, PackagingView)> Lines, string Discount, string Customer)
{
    /// <summary>
    /// Uses only the 24-hour time, with no date: No 3 held at 14:05 reads "#3 · 14:05 · " plus
    /// Label.
    /// </summary>
    public string Title => $"#{No} · {At:HH:mm} · {Label}";
}
