/*
 * Holds one product's fields as an immutable record; nullable members are optional, and barcodes
 * come as a read-only list.
 */
using Ralrotix.Domain.Catalog;

namespace Ralrotix.Application.Operations;

/// <summary>
/// Record equality compares Barcodes by list reference, not by contents.
/// </summary>
public sealed record ProductInput(
    string Code,
    string? NameAr,
    string? NameEn,
    ProductType Type,
    Guid? CategoryId,
    Guid UnitId,
    decimal SalePrice,
    decimal? WholesalePrice,
    bool PriceIncludesTax,
    Guid TaxCodeId,
    decimal? ReorderLevel,
    string? Description,
    IReadOnlyList<string> Barcodes);
