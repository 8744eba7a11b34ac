/*
 * Builds display rows for a correction note screen. Each line row wraps a correction line, formats
 * its original and remaining figures, and turns the user's typed entry into a net amount, tax and
 * total for the note. The owner's current mode, return by quantity or by value, is read through a
 * delegate on every access. A mode switch therefore needs Refresh so that the bound fields re-read
 * it. A separate record formats a linked document for listing.
 */
using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>صف معروض لنوع الإشعار.</summary>
public sealed record DebitTypeOption(DebitNoteType Type, string Name, string Hint);

/// <summary>
/// سطر الإشعار الدائن.
/// الصفوف التصحيحية مقترحة بالكامل بفاتورتها الأصلية (السعر والخصم) — المستخدم
/// يكتب القيمة المرتجعة، والتفصيل إلزامي للخصم الجزئي والكمية.
/// </summary>
public sealed class DebitLineRow : ObservableObject
{
    /// <summary>
    /// The mode is asked for on every read rather than stored, so every derived value follows the
    /// owner's current choice.
    /// </summary>
    private readonly Func<bool> _byQuantity;
    /// <summary>
    /// Runs after each accepted input change so the owner can recompute note totals.
    /// </summary>
    private readonly Action _changed;
    private string _input;

    public DebitLineRow(CorrectionLine data, Func<bool> byQuantity, Action changed)
    {
        _byQuantity = byQuantity;
        _changed = changed;
        _input = "";
        Data = data;
    }

    public CorrectionLine Data { get; }

    public int LineNo => Data.LineNo;
    public string Description => Data.Description;
    public string OriginalQty => Display.Qty(Data.Quantity);
    public string CurrentQty => Display.Qty(Data.RemainingQuantity);
    public string UnitNetPrice => Display.Money(Data.UnitNetPrice);
    /// <summary>
    /// A null availability marks a line with no stock figure, shown with the service label.
    /// </summary>
    public string Available => Data.Available is decimal d ? Display.Qty(d) : "خدمة";
    public string CurrentValue => Display.Money(Data.RemainingNet + Data.RemainingTax);
    public string DiscountInfo => Data.Discount == 0
        ? "—"
        : Display.Money(Data.Discount) + " (صُحّح " + Display.Money(Data.DiscountCorrected) + ")";
    public string Rate => $"{Data.TaxRate:0.##}%";

    /// <summary>الخانة المرنة — كمية المرتجع أو صافي القيمة حسب نوع الإشعار.</summary>
    public string Input
    {
        get => _input;
        set
        {
            // Notifications and the owner callback run only when Set reports a change.
            if (Set(ref _input, value))
            {
                OnPropertyChanged(nameof(Net));
                OnPropertyChanged(nameof(Tax));
                OnPropertyChanged(nameof(Total));
                OnPropertyChanged(nameof(Warning));
                OnPropertyChanged(nameof(AfterQty));
                _changed();
            }
        }
    }

    /// <summary>
    /// Blank, unparsable, zero or negative text yields null, so only positive amounts take part.
    /// </summary>
    public decimal? Value =>
        string.IsNullOrWhiteSpace(Input) || !Amount.TryParse(Input, out var v) || v <= 0 ? null : v;

    /// <summary>
    /// Blank input is empty, not invalid; only rejected non-blank text is flagged.
    /// </summary>
    public bool Invalid => !string.IsNullOrWhiteSpace(Input) && Value is null;

    /// <summary>صافي السطر داخل الإشعار.</summary>
    public decimal NetValue => Value is not decimal v
        ? 0m
        : _byQuantity()
            ? Data.Quantity > 0 ? decimal.Round(Data.OriginalNet * v / Data.Quantity, 2, MidpointRounding.AwayFromZero) : 0m
            : decimal.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// NetValue prorates the original net in quantity mode, for example 3 of 7 units of 133.33
    /// gives 57.14. Tax is rounded on that rounded net: 57.14 at 15% gives 8.571, kept as 8.57.
    /// </summary>
    public decimal TaxValue => decimal.Round(NetValue * Data.TaxRate / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// A zero net, from empty or invalid input, leaves the cells blank.
    /// </summary>
    public string Net => NetValue == 0 ? "" : Display.Money(NetValue);
    public string Tax => NetValue == 0 ? "" : Display.Money(TaxValue);
    public string Total => NetValue == 0 ? "" : Display.Money(NetValue + TaxValue);

    /// <summary>الكمية بعد الإشعار — الكمية المرتجعة تُعاد إلى المتوفر.</summary>
    public string AfterQty
    {
        get
        {
            // Only a valid quantity-mode entry shows a result, which adds the returned quantity
            // back onto the remaining quantity.
            if (!_byQuantity() || Value is not decimal q)
                return "";
            return Display.Qty(Data.RemainingQuantity + q);
        }
    }

    public string Warning
    {
        get
        {
            if (Invalid)
                return "قيمة غير صالحة";
            // Invalid text is reported first; the stock limit applies only in quantity mode when
            // availability is known.
            if (_byQuantity() && Value is decimal q && Data.Available is decimal a && q > a)
                return "المتوفر " + Display.Qty(a) + " فقط";
            return "";
        }
    }

    /// <summary>يُستدعى بعد تغيّر الصافي/الضريبة للسعر والخصم.</summary>
    public void Refresh()
    {
        // Raises the same derived properties as the Input setter but does not call the owner
        // callback.
        OnPropertyChanged(nameof(Net));
        OnPropertyChanged(nameof(Tax));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(Warning));
        OnPropertyChanged(nameof(AfterQty));
    }
}

/// <summary>صف فاتورة مرتبطة.</summary>
public sealed record RelatedRow(RelatedDocument Data)
{
    public string Kind => Data.Kind;
    public string Number => Data.Number;
    public string Date => Display.Date(Data.Date);
    public string Total => Display.Money(Data.Total);
    public string Reason => Data.Reason ?? "";
    /// <summary>
    /// Joins the creator with the creation time converted to local time.
    /// </summary>
    public string By => Data.CreatedBy + " · " + Data.CreatedAt.LocalDateTime.ToString("yyyy/MM/dd HH:mm");
    public string EStatus => Data.EInvoiceStatus ?? "—";
}
