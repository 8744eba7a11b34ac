using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;

namespace Ralrotix.Desktop.ViewModels;

// ─── Service models — pure data, no System.Windows reference ───

/// <summary>Paper layout for one run of labels. Sheets are modeled as columns × rows of identical
/// labels.</summary>
public sealed record LabelLayout(string Key, string Name, double WidthMm, double HeightMm, int Columns = 1, int Rows = 1)
{
    /// <summary>True when the layout is a sheet of several labels rather than one label at a time (thermal).</summary>
    public bool IsSheet => Columns * Rows > 1;
}

/// <summary>What to print on each label.</summary>
public sealed record LabelOptions(LabelLayout Layout, bool ShowName, bool ShowPrice, bool ShowStore, string StoreName);

/// <summary>One printable item.</summary>
public sealed record LabelItem(string Code, string Name, string Barcode, decimal? Price);

// ─── Viewer row ───

/// <summary>One product line in the label-printing table. Price is the shelf price including tax.</summary>
public sealed class LabelRow : ObservableObject
{
    private string _copies;

    public LabelRow(ProductView product)
    {
        // Starts at one copy. The raw typed text is kept here, and CopiesCount does the parsing
        // and clamping.
        _copies = "1";
        Product = product;
    }

    public ProductView Product { get; private set; }
    public string Code => Product.Code;
    public string Name => Product.NameAr;
    /// <summary>
    /// The first barcode is used; with none, the product code is printed in its place.
    /// </summary>
    public string Barcode => Product.Barcodes.FirstOrDefault() ?? Product.Code;
    public bool HasBarcode => Product.Barcodes.Count > 0;
    /// <summary>
    /// The shown text marks when the product code stands in for a barcode.
    /// </summary>
    public string BarcodeText => HasBarcode ? Barcode : $"{Product.Code} (رمز الصنف)";

    /// <summary>Shelf price with tax; tax is added when the sale price excludes it.</summary>
    public decimal ShelfPrice => Product.PriceIncludesTax
        ? Product.SalePrice
        : Math.Round(Product.SalePrice * (1 + Product.TaxRate / 100m), 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Example: a sale price of 10 excluding tax, at TaxRate 15, gives a shelf price of 11.50.
    /// </summary>
    public string Price => Display.Money(ShelfPrice);

    public string Copies
    {
        get => _copies;
        set => Set(ref _copies, value);
    }

    /// <summary>Copies as a number, 0–1000 (missing / invalid → 0).</summary>
    public int CopiesCount =>
        int.TryParse(Copies, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int n)
            ? Math.Clamp(n, 0, 1000) : 0;

    /// <summary>Swaps the row's product in place (and re-announces the barcode-derived members)
    /// instead of replacing the row and wiping the quantity the user typed.</summary>
    public void Replace(ProductView p)
    {
        // Copies is left as it is. The new product must be set before the notifications fire.
        Product = p;
        OnPropertyChanged(nameof(Barcode));
        OnPropertyChanged(nameof(HasBarcode));
        OnPropertyChanged(nameof(BarcodeText));
    }
}
