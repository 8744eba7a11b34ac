/*
 * Wraps food-service views for an ordering screen: category chips with a selection flag, menu
 * tiles and order-line rows that turn item and line data into display text, plus a record that
 * pairs payment parts with line quantities. Tiles combine the item's availability flag with its
 * stock count. Replace lets a tile take a fresh item view while keeping its Image.
 */
using Ralrotix.Application.FoodService;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.FoodService;

namespace Ralrotix.Desktop.ViewModels;

public sealed record FsPaymentResult(IReadOnlyList<PaymentPart> Payments, IReadOnlyList<LineQty> Lines);

public sealed class FsCategoryChip : ObservableObject
{
    public FsCategoryChip(Guid? id, string name, int index)
    {
        Id = id;
        Name = name;
        ColorIndex = index;
    }

    public Guid? Id { get; }
    public string Name { get; }
    public int ColorIndex { get; }

    private bool _selected;
    public bool IsSelected { get => _selected; set => Set(ref _selected, value); }
}

public sealed class FsTile : ObservableObject
{
    public FsTile(MenuItemView item) => Item = item;

    public MenuItemView Item { get; private set; }
    public string Name => Item.Name;
    public string Price => Display.Money(Item.Price);
    public string Initial => Item.Name.Length > 0 ? Item.Name.Substring(0, 1) : "؟";
    /// <summary>
    /// An item is available when it is flagged available and either has no stock count or more than
    /// zero left. For example, OnHand 0 gives sold out, while a null OnHand does not block the
    /// item.
    /// </summary>
    public bool IsAvailable => Item.IsAvailable && (Item.OnHand is not { } onHand || onHand > 0m);
    public bool IsSoldOut => !IsAvailable;
    public string AvailabilityText
    {
        get
        {
            // The order matters: the flag wins over stock, an exhausted count comes next, and an
            // item without a stock count shows no text.
            if (!Item.IsAvailable) return "نفد";
            if (Item.OnHand is { } left && left <= 0m) return "نفد المخزون";
            return Item.OnHand is { } qty ? "متوفر " + Display.Qty(qty) : "";
        }
    }
    public bool HasOptions => Item.HasOptions;

    private byte[]? _image;
    public byte[]? Image
    {
        get => _image;
        // HasImage is derived from the backing field, so it is raised whenever the image actually
        // changes.
        set { if (Set(ref _image, value)) OnPropertyChanged(nameof(HasImage)); }
    }
    public bool HasImage => _image != null;

    public void Replace(MenuItemView item)
    {
        Item = item;
        // Only the item-derived properties are raised; Image stays untouched.
        foreach (var p in new[] { nameof(Name), nameof(Price), nameof(IsAvailable), nameof(IsSoldOut), nameof(AvailabilityText), nameof(HasOptions) })
            OnPropertyChanged(p);
    }
}

public sealed class FsLineRow
{
    public FsLineRow(OrderLineView view) => View = view;

    public OrderLineView View { get; }
    public string Name => View.Name;
    /// <summary>
    /// Null or blank parts are dropped before joining, so modifiers with no notes give just the
    /// modifiers text.
    /// </summary>
    public string Detail => string.Join(" · ", new[]
    {
        View.ModifiersText,
        View.Notes is { Length: > 0 } notes ? "ملاحظة: " + notes : null,
    }.Where(x => !string.IsNullOrWhiteSpace(x)));
    public bool HasDetail => Detail.Length > 0;
    public string QuantityText => Display.Qty(View.Quantity);
    public string Amount => Display.Money(View.Amount);
    public string UnitPrice => Display.Money(View.UnitPrice);
    /// <summary>
    /// The paid suffix is added only when some quantity has been invoiced, nothing remains and the
    /// line is not cancelled.
    /// </summary>
    public string StatusText => View.InvoicedQuantity > 0m && View.Remaining == 0m && View.Status != LineStatus.Cancelled
        ? View.StatusText + " · مدفوع"
        : View.StatusText;
    /// <summary>
    /// Any status other than the five listed maps to the cancelled key.
    /// </summary>
    public string StateKey => View.Status switch
    {
        LineStatus.New => "new",
        LineStatus.Sent => "sent",
        LineStatus.Preparing => "prep",
        LineStatus.Ready => "ready",
        LineStatus.Served => "served",
        _ => "cancelled",
    };
    public bool IsNew => View.Status == LineStatus.New;
    public bool IsCancelled => View.Status == LineStatus.Cancelled;
    public bool IsActive => !IsCancelled;
}
