/*
 * Defines display records and an editable grid row for sales invoices. ProductOption wraps a
 * ProductView for dropdown text, and ProductSuggestion formats stock, unit and price for instant
 * search. Two small records pair settlement types and invoice kinds with display names.
 * InvoiceLineRow keeps a line's entered text in notifying properties, beside plain decimal values.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

#region مصادر القوائم والاقتراحات

/// <summary>صنف في قائمة الاختيار المنسدلة للبحث والاختيار.</summary>
public sealed record ProductOption(ProductView View)
{
    public Guid Id => View.Id;
    /// <summary>
    /// Joins code and Arabic name with an em dash, e.g. code A1 with name N gives "A1 — N".
    /// </summary>
    public string Display => View.Code + " — " + View.NameAr;
}

/// <summary>مقترح صنف في قائمة البحث الفوري (سعر بيع أو تكلفة).</summary>
public sealed record ProductSuggestion(ProductOption Option, bool SalesPrice)
{
    public string Code => Option.View.Code;
    public string Name => Option.View.NameAr;
    public string Unit => Option.View.UnitName;
    /// <summary>
    /// Non-stock items show a fixed service label instead of a quantity on hand.
    /// </summary>
    public string Available => Option.View.IsStock ? Display.Qty(Option.View.QuantityOnHand) : "خدمة";
    /// <summary>
    /// The SalesPrice flag picks the sale price for the suggestion, otherwise the average cost.
    /// </summary>
    public string Price => Display.Money(SalesPrice ? Option.View.SalePrice : Option.View.AverageCost);
}

/// <summary>خيار طريقة التسوية مع العرض.</summary>
public sealed record SettlementOption(SettlementType Type, string Name);

/// <summary>خيار نوع الفاتورة.</summary>
public sealed record KindOption(SalesInvoiceKind Kind, string Name);

#endregion

#region بند الفاتورة

/// <summary>بند تشغيلي للعرض والإدخال في الشبكة.</summary>
public sealed class InvoiceLineRow : ObservableObject
{
    /// <summary>
    /// Quantity text starts at "1" so a new row means one unit, while the other texts start empty.
    /// </summary>
    private string _qty = "1", _price = "", _discount = "", _net = "", _tax = "", _total = "", _info = "";
    private int _no;
    private Guid? _productId;

    public int No { get => _no; set => Set(ref _no, value); }
    public Guid? ProductId { get => _productId; set => Set(ref _productId, value); }
    public string QuantityText { get => _qty; set => Set(ref _qty, value); }
    public string PriceText { get => _price; set => Set(ref _price, value); }
    public string DiscountText { get => _discount; set => Set(ref _discount, value); }
    public string NetText { get => _net; set => Set(ref _net, value); }
    public string TaxText { get => _tax; set => Set(ref _tax, value); }
    public string TotalText { get => _total; set => Set(ref _total, value); }
    public string Info { get => _info; set => Set(ref _info, value); }
    /// <summary>
    /// The Calc values are plain auto-properties, so setting them raises no change notification.
    /// </summary>
    public decimal CalcQuantity { get; set; }
    public decimal CalcNet { get; set; }
    public decimal CalcUnitPrice { get; set; }
}

#endregion
