using Ralrotix.Domain.FoodService;

namespace Ralrotix.Application.FoodService;

/// <summary>سطر الطلبية كما يعرضه النظام.</summary>
public sealed record OrderLineView(
    Guid Id,
    int LineNo,
    Guid ProductId,
    string Name,
    decimal Quantity,
    decimal UnitPrice,
    decimal Discount,
    decimal Amount,
    string ModifiersText,
    string? Notes,
    IReadOnlyList<Guid> OptionIds,
    LineStatus Status,
    string StationName,
    decimal InvoicedQuantity,
    decimal Remaining,
    bool Wasted,
    string? CancelReason)
{
    /// <summary>حالة السطر بنص عربي (للشاشات فوق API لا تتحوّل أرقام الـenum تلقائياً).</summary>
    public string StatusText => Status switch
    {
        LineStatus.New => "جديد",
        LineStatus.Sent => "مرسل للتحضير",
        LineStatus.Preparing => "قيد التحضير",
        LineStatus.Ready => "جاهز",
        LineStatus.Served => "تم التسليم",
        _ => "ملغى"
    };
}
