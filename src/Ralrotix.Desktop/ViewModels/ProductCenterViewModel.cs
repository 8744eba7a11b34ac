/*
 * Defines display records for the product center, wrapping each ProductView in a grid row that
 * turns its fields into ready-to-show strings, with dashes for stock figures on non-stock items.
 */
using System.Windows;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Catalog;
using Ralrotix.Desktop.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>One entry in the new-product type menu: the product type and its Arabic label.</summary>
public sealed record ProductTypeOption(ProductType Type, string Name);

/// <summary>One row in the product grid.</summary>
public sealed record ProductRow(ProductView Data)
{
    public string Code => Data.Code;
    public string Name => Data.NameAr;
    public string Type => Data.IsStock ? "مخزني" : "خدمة";
    public string Category => Data.CategoryName ?? "";
    public string Unit => Data.UnitName;
    /// <summary>
    /// The tax-inclusive marker is appended only when PriceIncludesTax is set.
    /// </summary>
    public string Price => Display.Money(Data.SalePrice) + (Data.PriceIncludesTax ? " (شامل)" : "");
    public string Tax => Data.TaxName;
    public string OnHand => Data.IsStock ? Display.Qty(Data.QuantityOnHand) : "—";
    public string AvgCost => Data.IsStock ? Display.Money(Data.AverageCost) : "—";
    /// <summary>
    /// An inactive product shows its suspended label even when stock is low; an active one shows
    /// the low-stock label or an empty string.
    /// </summary>
    public string Status => Data.IsActive ? (Data.IsLowStock ? "تحت حد الطلب" : "") : "موقوف";
}
