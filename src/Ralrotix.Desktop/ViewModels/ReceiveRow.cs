using System.Collections.ObjectModel;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>One counting unit of an item — the base unit or one of its packagings.</summary>
/// <param name="PackagingId">Null for the base unit.</param>
/// <param name="Factor">Base units per one of this unit.</param>
/// <param name="Price">That unit's sale price.</param>
public sealed record UnitChoice(Guid? PackagingId, string Name, decimal Factor, decimal Price);

/// <summary>
/// One editable line of a goods receipt — an item, how many of which unit, at what cost each —
/// together with whether the item needs an expiry date and the unit picker that goes with it.
/// </summary>
public sealed class ReceiveRow : ObservableObject
{
    private ProductOption? _product;
    private UnitChoice? _unit;
    private string _qty = "";
    private string _cost = "";
    private DateTime? _expiry;
    private string _batch = "";

    /// <summary>Bags / cartons / boxes the selected item can be counted in.</summary>
    public ObservableCollection<UnitChoice> Units { get; } = [];

    public ProductOption? Product
    {
        get => _product;
        set
        {
            // Picking the same product again returns early, so the unit list and the chosen unit
            // stay as they were.
            if (!Set(ref _product, value)) return;
            Units.Clear();
            if (value is { } p)
            {
                // Base unit first, then every active packaging — the base is always a choice.
                Units.Add(new UnitChoice(null, p.View.UnitName, 1m, p.View.SalePrice));
                // A null packaging list is treated as empty, and inactive packagings are never
                // offered.
                foreach (var pk in (p.View.Packagings ?? Array.Empty<PackagingView>()).Where(x => x.IsActive))
                    Units.Add(new UnitChoice(pk.Id, pk.Label, pk.Factor, pk.SalePrice));
            }
            // Receive in the biggest unit by default.
            Unit = Units.LastOrDefault();
            // NeedsExpiry depends only on Product, so it is raised here rather than in its own
            // setter.
            OnPropertyChanged(nameof(NeedsExpiry));
        }
    }

    public UnitChoice? Unit
    {
        get => _unit;
        set
        {
            // Only BaseText changes with the unit, because the cost is entered per chosen unit.
            if (Set(ref _unit, value)) OnPropertyChanged(nameof(BaseText));
        }
    }

    /// <summary>How many units were received — decimals/fractions accepted.</summary>
    public string QuantityText
    {
        get => _qty;
        set
        {
            if (Set(ref _qty, value))
            {
                OnPropertyChanged(nameof(BaseText));
                OnPropertyChanged(nameof(TotalText));
            }
        }
    }

    /// <summary>Cost per that unit.</summary>
    public string CostText
    {
        get => _cost;
        set
        {
            if (Set(ref _cost, value)) OnPropertyChanged(nameof(TotalText));
        }
    }

    public DateTime? Expiry { get => _expiry; set => Set(ref _expiry, value); }
    public string BatchNo { get => _batch; set => Set(ref _batch, value); }

    /// <summary>Live when the selected item has expiry tracking on.</summary>
    public bool NeedsExpiry => Product is { } p && (TracksExpiry?.Invoke(p.Id) ?? false);

    /// <summary>Resolver supplied by the editor.</summary>
    public Func<Guid, bool>? TracksExpiry { get; set; }

    /// <summary>
    /// Zero, negative or unparsable input gives null, which blanks both TotalText and BaseText.
    /// </summary>
    public decimal? Quantity => Amount.TryParseAny(_qty, out var d, 4) && d > 0 ? d : null;
    /// <summary>
    /// Unlike the quantity, a zero cost is accepted.
    /// </summary>
    public decimal? Cost => Amount.TryParseAny(_cost, out var d, 4) ? d : null;
    /// <summary>
    /// For example, 2 cartons at 30 each shows 60.
    /// </summary>
    public string TotalText => Quantity is { } q && Cost is { } c ? Display.Money(q * c) : "";

    /// <summary>"= 240 قطعة" — shown only when the chosen unit is bigger than the base unit.</summary>
    public string BaseText => Quantity is { } q && Unit is { Factor: var f } && f != 1m
        ? $"= {q * f:0.###} {Product?.View.UnitName}" : "";
}
