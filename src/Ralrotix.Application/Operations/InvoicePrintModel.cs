using Ralrotix.Domain.Accounting.Posting;

namespace Ralrotix.Application.Operations;

/// <summary>تجميع قالب/لغة/نمط/مستلمين في نموذج PDF واحد</summary>
public sealed record InvoicePrintModel(
    string TitleAr,
    string TitleEn,
    string Number,
    DateOnly IssueDate,
    DateTimeOffset IssuedAt,
    DateOnly? DueDate,
    SettlementType Settlement,
    PrintParty Seller,
    PrintParty Buyer,
    string BuyerName,
    string? SupplierInvoiceNumber,
    IReadOnlyList<PrintLine> Lines,
    decimal TotalGross,
    decimal TotalDiscount,
    decimal TotalNet,
    decimal TotalTax,
    decimal GrandTotal,
    string? Notes,
    string QrPayload,
    bool IsCancelled,
    string? StatusNote,
    string? ReplacesNote,
    string CurrencyCode,
    /// <summary>يُمرَّر من الطبقة العليا: «استحقاق: دفع فوري» / «استحقاق: {التاريخ}»</summary>
    string? DueLabel = null,
    /// <summary>يُمرَّر من الطبقة العليا — ملاحظة اشتقاقية مترجمة لقيمة المعروض</summary>
    string? PaymentNote = null);
