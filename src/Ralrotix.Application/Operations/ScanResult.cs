/*
 * Pairs a product view with an optional packaging view.
 */
namespace Ralrotix.Application.Operations;

public sealed record ScanResult(ProductView Product, PackagingView? Packaging)
{
    /// <summary>
    /// Uses the packaging's sale price when present, otherwise the product's.
    /// </summary>
    public decimal Price => Packaging?.SalePrice ?? Product.SalePrice;
    /// <summary>
    /// Without packaging, the factor is 1.
    /// </summary>
    public decimal Factor => Packaging?.Factor ?? 1m;
}
