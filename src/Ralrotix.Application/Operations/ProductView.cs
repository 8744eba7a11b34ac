/*
 * Read-only product snapshot that joins catalog, category, unit, tax and stock figures, and
 * derives flags for stock type and low stock.
 */
using System;
using System.Collections.Generic;
using Ralrotix.Domain.Catalog;
using Ralrotix.Domain.Tax;

namespace Ralrotix.Application.Operations;

public sealed record ProductView(
    Guid Id,
    string Code,
    string NameAr,
    string NameEn,
    ProductType Type,
    Guid? CategoryId,
    string CategoryName,
    Guid UnitId,
    string UnitName,
    decimal SalePrice,
    decimal? WholesalePrice,
    bool PriceIncludesTax,
    Guid TaxCodeId,
    string TaxName,
    TaxCategory TaxCategory,
    decimal TaxRate,
    decimal? ReorderLevel,
    string Description,
    bool IsActive,
    IReadOnlyList<string> Barcodes,
    decimal QuantityOnHand,
    decimal AverageCost,
    IReadOnlyList<PackagingView> Packagings = null)
{
    public bool IsStock => Type == ProductType.Stock;

    /// <summary>
    /// Items that are not stock, or have no reorder level, are never low. With a level of 10, a
    /// quantity of 10 is low but 10.5 is not.
    /// </summary>
    public bool IsLowStock => IsStock && ReorderLevel is decimal reorder && QuantityOnHand <= reorder;
}
