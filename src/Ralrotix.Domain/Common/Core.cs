/*
 * Provides the domain's error type, which pairs a stable code with a message, and the Guard
 * helpers that check and normalise input before it is stored.
 */
namespace Ralrotix.Domain.Common;

/// <summary>خطأ قاعدة عمل.</summary>
public sealed class DomainException(string code, string message) : Exception(message)
{
    public string Code { get; } = code;
}

internal static class Guard
{
    public static string Required(string? value, string field, int maxLength)
    {
        // Whitespace-only input counts as missing. The length limit applies to the trimmed text,
        // so padding never makes a value too long.
        if (string.IsNullOrWhiteSpace(value)) throw new DomainException("validation.required", $"الحقل «{field}» مطلوب.");
        var t = value.Trim();
        if (t.Length > maxLength) throw new DomainException("validation.too_long", $"الحقل «{field}» يتجاوز {maxLength} حرفاً.");
        return t;
    }

    public static string? Optional(string? value, string field, int maxLength)
    {
        // Blank input becomes null rather than an empty string.
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        if (t.Length > maxLength) throw new DomainException("validation.too_long", $"الحقل «{field}» يتجاوز {maxLength} حرفاً.");
        return t;
    }

    public static string Currency(string? code)
    {
        // Nothing is trimmed or case-folded: "SAR" passes, while "sar" or " SAR" is rejected.
        if (code is not { Length: 3 } || !code.All(char.IsAsciiLetterUpper))
            throw new DomainException("currency.invalid", "رمز العملة يجب أن يكون 3 أحرف لاتينية كبيرة وفق ISO 4217 مثل SAR.");
        return code;
    }
}
