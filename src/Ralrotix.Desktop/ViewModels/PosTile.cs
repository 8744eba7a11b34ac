/*
 * Shows a product as a sale-screen tile with its name, a tax-inclusive price, a first-letter
 * fallback and an optional image.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>بلاطة صنف في شاشة البيع.</summary>
public sealed class PosTile : ObservableObject
{
    private byte[]? _image;

    public PosTile(ProductView product) => Product = product;

    public ProductView Product { get; }

    public string Name => Product.NameAr;

    /// <summary>
    /// ShelfPrice adds tax only when the product price excludes it, rounding to 2 places with
    /// midpoints away from zero; 9.99 at 15 percent gives 11.4885, shown as 11.49.
    /// </summary>
    public string Price => Display.Money(ShelfPrice);

    /// <summary>السعر المعروض — شامل الضريبة دائماً.</summary>
    public decimal ShelfPrice => Product.PriceIncludesTax
        ? Product.SalePrice
        : decimal.Round(Product.SalePrice * (1m + Product.TaxRate / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// An empty name shows "?"; otherwise the tile shows the name's first character.
    /// </summary>
    public string Initial => Product.NameAr.Length == 0 ? "?" : Product.NameAr[..1];

    public byte[]? Image
    {
        get => _image;
        set
        {
            // HasImage is derived from the image, so it is re-announced only when Set reports a
            // change.
            if (Set(ref _image, value))
            {
                OnPropertyChanged(nameof(HasImage));
            }
        }
    }

    public bool HasImage => _image is not null;

    /// <summary>
    /// Only stock-tracked products can be out of stock, once the quantity on hand is zero or less.
    /// </summary>
    public bool OutOfStock => Product.IsStock && Product.QuantityOnHand <= 0m;
}
