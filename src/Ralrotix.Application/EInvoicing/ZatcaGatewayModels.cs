using System.Text.Json.Serialization;

namespace Ralrotix.Application.EInvoicing;

/// <summary>رسالة تحقق من ردّ الهيئة (errorMessages / warningMessages / infoMessages).</summary>
public sealed record ZatcaMessage
{
    [JsonPropertyName("type")] public string? Type { get; init; }
    [JsonPropertyName("code")] public string? Code { get; init; }
    [JsonPropertyName("category")] public string? Category { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("status")] public string? Status { get; init; }

    /// <summary>
    /// Without a code, only the message is shown. A null message gives an empty string.
    /// </summary>
    public override string ToString() => string.IsNullOrEmpty(Code) ? Message ?? "" : $"{Code}: {Message}";
}

/// <summary>validationResults في ردّ الهيئة؛ Status هو PASS أو WARNING أو ERROR.</summary>
public sealed record ZatcaValidation
{
    /// <summary>
    /// These default to empty when the key is absent, but an explicit JSON null still yields null,
    /// which Detail guards against.
    /// </summary>
    [JsonPropertyName("infoMessages")] public IReadOnlyList<ZatcaMessage> Infos { get; init; } = [];
    [JsonPropertyName("warningMessages")] public IReadOnlyList<ZatcaMessage> Warnings { get; init; } = [];
    [JsonPropertyName("errorMessages")] public IReadOnlyList<ZatcaMessage> Errors { get; init; } = [];
    [JsonPropertyName("status")] public string? Status { get; init; }
}

/// <summary>
/// ردّ الهيئة على فحص امتثال أو إبلاغ أو تخليص: جسم JSON كما أعادته بوابة «فاتورة»،
/// ورمز HTTP الذي تضعه البوابة (200 قبول، 202 قبول بتحذيرات، 303 التخليص متوقف، 400 رفض، 409 سبق قبوله).
/// </summary>
public sealed record ZatcaSubmitResult
{
    /// <summary>
    /// This is not read from JSON. The gateway sets it with `with` after deserializing.
    /// </summary>
    [JsonIgnore] public int HttpStatus { get; init; }
    [JsonPropertyName("validationResults")] public ZatcaValidation? Validation { get; init; }
    [JsonPropertyName("reportingStatus")] public string? ReportingStatus { get; init; }
    [JsonPropertyName("clearanceStatus")] public string? ClearanceStatus { get; init; }

    /// <summary>الفاتورة المعتمدة (Base64) في ردّ التخليص.</summary>
    [JsonPropertyName("clearedInvoice")] public string? ClearedInvoice { get; init; }

    /// <summary>
    /// Only 200 or 202 can be accepted, so 303, 400 and 409 never count. A missing reporting or
    /// clearance status does not block acceptance.
    /// </summary>
    public bool Accepted => HttpStatus is 200 or 202 && ReportingStatus != "NOT_REPORTED" && ClearanceStatus != "NOT_CLEARED";

    /// <summary>ملخص رسائل الهيئة سطراً لكل رسالة: الأخطاء ثم التحذيرات.</summary>
    public string Detail()
    {
        // Info messages are left out. Errors come before warnings.
        var lines = (Validation?.Errors ?? []).Select(m => "خطأ: " + m)
            .Concat((Validation?.Warnings ?? []).Select(m => "تحذير: " + m)).ToList();
        return lines.Count > 0
            ? string.Join("\n", lines)
            : $"ردّ الهيئة: HTTP {HttpStatus}" + ((ReportingStatus ?? ClearanceStatus) is { } s ? " — " + s : "");
    }
}

/// <summary>رفضت الهيئة الطلب نفسه (رمز HTTP غير متوقع أو ردّ غير مقروء).</summary>
public sealed class ZatcaRequestException(int status, string message) : Common.AppException("zatca.request", message)
{
    public int Status { get; } = status;
}

/// <summary>تعذر الوصول إلى الهيئة (انقطاع شبكة أو مهلة أو خدمة متوقفة)؛ يُعاد الإرسال لاحقاً.</summary>
public sealed class ZatcaUnavailableException : Exception
{
    public ZatcaUnavailableException(string message) : base(message) { }

    public ZatcaUnavailableException(string message, Exception inner) : base(message, inner) { }
}
