/*
 * Represents one cart line: a product, an optional packaging unit and an editable quantity that
 * starts at 1. Price and stock quantity come from the packaging when one is chosen and from the
 * product otherwise. Total and Net are plain strings that callers assign.
 */
using System.Globalization;
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>سطر السلة.</summary>
public sealed class CartLine : ObservableObject
{
    private decimal _quantity;
    private string _total;
    private string _net;

    public CartLine(ProductView product, PackagingView? packaging = null)
    {
        // A new line counts one unit; Total and Net stay empty until a caller assigns them.
        _quantity = 1m;
        _total = "";
        _net = "";
        Product = product;
        Packaging = packaging;
    }

    public ProductView Product { get; }

    public PackagingView? Packaging { get; }

    /// <summary>سعر الوحدة المختارة.</summary>
    public decimal Price => Packaging?.SalePrice ?? Product.SalePrice;

    /// <summary>الكمية بالوحدة الأساسية (للمخزون).</summary>
    public decimal BaseQuantity => Quantity * (Packaging?.Factor ?? 1m);

    /// <summary>
    /// With a packaging, its label is appended after the product name so different units of the
    /// same product can be told apart.
    /// </summary>
    public string Name => Packaging is null ? Product.NameAr : Product.NameAr + " — " + Packaging.Label;

    public string Code => Product.Code;

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // QuantityText is derived from Quantity, so it is re-announced only when Set reports
            // that the value changed.
            if (Set(ref _quantity, value))
            {
                OnPropertyChanged(nameof(QuantityText));
            }
        }
    }

    /// <summary>
    /// The invariant culture always gives a '.' separator; 3 shows as "3", 2.5 as "2.5" and 1.23456
    /// rounds to "1.235".
    /// </summary>
    public string QuantityText => Quantity.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// A suffix is added only when the product price excludes tax.
    /// </summary>
    public string UnitPrice => Display.Money(Price) + (Product.PriceIncludesTax ? "" : " +ض");

    public string Total { get => _total; set => Set(ref _total, value); }

    public string Net { get => _net; set => Set(ref _net, value); }
}
