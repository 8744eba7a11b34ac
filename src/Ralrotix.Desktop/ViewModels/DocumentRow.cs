using Ralrotix.Application.Operations;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Documents;

namespace Ralrotix.Desktop.ViewModels;

/// <summary>One row of the document list: the <see cref="DocumentSummary"/>
/// plus the presentation strings. The status text and the settlement text may be
/// supplied by the caller; otherwise they are derived from the summary.</summary>
public sealed record DocumentRow(
    DocumentSummary Data,
    string? StatusText = null,
    string? SettlementText = null,
    bool IsOpen = false)
{
    public Guid Id => Data.Id;
    public string Number => Data.Number;
    public string Date => Display.Date(Data.Date);
    public string Party => Data.PartyName;
    public string Kind => Data.Kind;
    public string Settlement => SettlementText ?? Display.Of(Data.Settlement);
    public string Net => Display.Money(Data.TotalNet);
    public string Tax => Display.Money(Data.TotalTax);
    public string Total => Display.Money(Data.GrandTotal);
    public bool IsCancelled => Data.Status == DocumentStatus.Cancelled;
    /// <summary>
    /// Caller text wins. Otherwise cancellation outranks the replacement marker.
    /// </summary>
    public string Status => StatusText ?? (IsCancelled
        ? "ملغاة"
        : Data.ReplacesId.HasValue ? "بديلة (تصحيح)" : "مرحّلة");

    /// <summary>Tooltip for the status cell: the cancellation reason, which the row
    /// would otherwise not show. Null for a document that was not cancelled.</summary>
    public string? StatusTip => IsCancelled ? $"السبب: {Data.CancelReason}" : null;

    /// <summary>A quotation as a row with the quotation's own reading of its state:
    /// open, converted (and to what) or cancelled — and an open quotation past its
    /// validity date is shown as expired.</summary>
    public static DocumentRow FromQuotation(QuotationSummary q)
    {
        // Strictly before today's local date, so a quotation valid through today is not expired
        // yet, and one without a validity date never expires.
        var expired = q.ValidUntil is { } v && v < DateOnly.FromDateTime(DateTime.Today);
        // Cancellation outranks conversion and conversion outranks expiry, so a converted
        // quotation past its date still shows as converted.
        var state = q.IsCancelled ? "ملغى"
            : q.ConvertedNumber is { } n ? $"محوّل ← {n}"
            : expired ? "منتهي الصلاحية" : "مفتوح";

        // The Credit settlement is never shown because SettlementText always overrides it. Posted
        // keeps IsCancelled false for a live quotation.
        return new DocumentRow(
            new DocumentSummary(
                q.Id, q.Number, q.Date, q.CustomerName, SettlementType.Credit,
                q.TotalNet, q.TotalTax, q.GrandTotal, 0m,
                q.ValidUntil is { } d ? Display.Date(d) : "—",
                q.IsCancelled ? DocumentStatus.Cancelled : DocumentStatus.Posted),
            StatusText: state,
            SettlementText: "—",
            IsOpen: !q.IsCancelled && q.ConvertedInvoiceId is null);
    }

    /// <summary>An order as a row with its own reading of the state: open (with its
    /// deadline, and "متأخر" once that deadline is past), converted — and to what —
    /// or cancelled. The open check uses <see cref="OrderSummary.ConvertedInvoiceId"/>
    /// rather than the converted number.</summary>
    public static DocumentRow FromOrder(OrderSummary o)
    {
        // A delivery date of today is not late yet, and an order without one is never late.
        var late = o.DeliveryDate is { } d
            && d < DateOnly.FromDateTime(DateTime.Today);
        var state = o.IsCancelled ? "ملغى"
            : o.ConvertedNumber is { } invoice ? $"محوّل ← {invoice}"
            : late ? "متأخر عن التسليم" : "مفتوح";

        // Expiry or lateness does not close a row. Only cancellation or a converted invoice makes
        // IsOpen false.
        return new DocumentRow(
            new DocumentSummary(
                o.Id, o.Number, o.Date, o.PartyName, SettlementType.Credit,
                o.TotalNet, o.TotalTax, o.GrandTotal, 0m,
                o.DeliveryDate is { } due ? Display.Date(due) : "—",
                o.IsCancelled ? DocumentStatus.Cancelled : DocumentStatus.Posted),
            StatusText: state,
            SettlementText: "—",
            IsOpen: !o.IsCancelled && o.ConvertedInvoiceId is null);
    }
}
