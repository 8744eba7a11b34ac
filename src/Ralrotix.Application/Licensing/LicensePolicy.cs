/*
 * Decides offline what a signed license token allows at a given moment and returns a mode, a
 * title, a detail text and the claims for display. Evaluate runs its checks in a fixed order. The
 * first one that fails returns that outcome: ReadOnly for most failures, or Developer or
 * Unlicensed for a missing key or token. Only when all pass does it choose between Warning and
 * Active based on upcoming deadlines. CanPost lets only Active, Warning and Developer modes post.
 * Shown dates use a fixed UTC+3 offset.
 */
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Licensing;

public sealed record LicenseStatus(LicenseMode Mode, string Title, string Detail, LicenseClaims? Claims)
{
    public bool CanPost => Mode is LicenseMode.Active or LicenseMode.Warning or LicenseMode.Developer;
}

/// <summary>سياسة التحقق المحلي — تعمل دائمًا بدون إنترنت، والاتصال يجدّد refresh_by فقط.</summary>
public static class LicensePolicy
{
    /// <summary>هامش تسامح انحراف ساعة الجهاز.</summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromHours(6);

    /// <summary>
    /// Claim times are Unix seconds.
    /// </summary>
    static DateTimeOffset At(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix);
    /// <summary>
    /// With the fixed +03:00 offset, 22:30 UTC is shown as the next day's date.
    /// </summary>
    static string D(DateTimeOffset t) => t.ToOffset(TimeSpan.FromHours(3)).ToString("yyyy/MM/dd");

    public static LicenseStatus Evaluate(
        string? token, string publicKeyPem, string deviceId,
        DateTimeOffset now, DateTimeOffset? lastSeen, DateOnly buildDate, string product = "accounting")
    {
        // Checked before the token, so a build without a key always runs in Developer mode, which
        // CanPost allows.
        if (string.IsNullOrWhiteSpace(publicKeyPem))
            return new(LicenseMode.Developer, "نسخة تطوير", "لا يوجد مفتاح ترخيص مضمّن في هذه النسخة.", null);
        if (string.IsNullOrWhiteSpace(token))
            return new(LicenseMode.Unlicensed, "غير مفعّل", "فعّل مفتاح الترخيص أو ابدأ الفترة التجريبية للترحيل والإصدار.", null);

        // Verify returns null for a token not split into two parts, bad base64, a failed ECDSA
        // SHA-256 signature check or failed JSON parsing.
        var claims = LicenseTokens.Verify(token!, publicKeyPem);
        if (claims is null)
            return new(LicenseMode.ReadOnly, "ترخيص غير صالح", "رمز الترخيص على هذا الجهاز تالف أو غير موثّق. فعّل المفتاح من جديد.", null);
        if (claims.ProductCode != product)
            return new(LicenseMode.ReadOnly, "ترخيص لبرنامج آخر",
                $"هذا الترخيص خاص بـ «{RalrotixProducts.Name(claims.ProductCode)}». فعّل مفتاح «{RalrotixProducts.Name(product)}».", claims);
        // Device ids are compared case-insensitively.
        if (!string.Equals(claims.Device, deviceId, StringComparison.OrdinalIgnoreCase))
            return new(LicenseMode.ReadOnly, "ترخيص لجهاز آخر",
                "هذا الترخيص مفعّل على جهاز آخر. فعّل المفتاح على هذا الجهاز.", claims);

        var who = claims.Trial ? "الفترة التجريبية" : claims.PlanName;
        // Only revoked and suspended are decided here; any other status falls through, and
        // "expired" is checked after the expiry date.
        switch (claims.Status)
        {
            case "revoked":
                return new(LicenseMode.ReadOnly, "الترخيص ملغى", "أُلغي هذا الترخيص. تواصل مع الدعم.", claims);
            case "suspended":
                return new(LicenseMode.ReadOnly, "الترخيص موقوف", "أُوقف الترخيص مؤقتاً. تواصل مع الدعم.", claims);
        }
        // Rejects a clock set back more than six hours: last seen at 12:00, now 05:00 is
        // read-only, now 07:00 passes.
        if (lastSeen is { } last && now < last - ClockSkew)
            return new(LicenseMode.ReadOnly, "تاريخ الجهاز غير صحيح",
                $"ساعة الجهاز ({D(now)}) أقدم من آخر استخدام ({D(last)}). صحّح التاريخ ثم اضغط «تحقق الآن».", claims);
        // Expiry is inclusive, so the license stops at the exact expiry second.
        if (claims.ExpiresAt is { } exp && now >= At(exp))
            return new(LicenseMode.ReadOnly,
                claims.Trial ? "انتهت الفترة التجريبية" : "انتهى الاشتراك",
                (claims.Trial ? "اشترِ ترخيصاً" : "جدّد الاشتراك") + " للمتابعة. بياناتك محفوظة ويمكنك القراءة والتقارير والتصدير.", claims);
        // A status of "expired" is read-only even when ExpiresAt is absent or still in the future.
        if (claims.Status == "expired")
            return new(LicenseMode.ReadOnly, "انتهى الاشتراك", "جدّد الاشتراك ثم اضغط «تحقق الآن».", claims);
        // دائم: لا يعمل بنسخة صدرت بعد نهاية الدعم والتحديثات.
        if (claims.Perpetual && claims.SupportUntil is { } sup && buildDate.ToDateTime(TimeOnly.MinValue) > At(sup).UtcDateTime.Date)
            return new(LicenseMode.ReadOnly, "النسخة أحدث من فترة الدعم",
                "هذه النسخة صدرت بعد انتهاء الدعم والتحديثات (" + D(At(sup)) + "). جدّد الدعم أو استخدم نسخة سابقة.", claims);
        // Gets the same six-hour grace: with RefreshBy at 00:00, read-only starts at 06:00.
        if (now >= At(claims.RefreshBy) + ClockSkew)
            return new(LicenseMode.ReadOnly, "يلزم الاتصال للتحقق",
                "لم يتصل البرنامج بخادم التراخيص منذ " + D(At(claims.IssuedAt)) + ". اتصل بالإنترنت واضغط «تحقق الآن».", claims);

        // تنبيهات تنتهي قريبًا
        var warn = new List<string>();
        if (claims.ExpiresAt is { } exp2)
        {
            // It is always positive here, since an expired token returned earlier.
            var left = At(exp2) - now;
            // With 2.2 days left the message says 3; with 0.3 days Math.Max still shows 1.
            if (left <= TimeSpan.FromDays(7))
                warn.Add($"ينتهي خلال {Math.Max(1, (int)Math.Ceiling(left.TotalDays))} يوم ({D(At(exp2))})");
        }
        // This also fires inside the grace period after RefreshBy, where the difference is
        // negative.
        if (At(claims.RefreshBy) - now <= TimeSpan.FromDays(2))
            warn.Add("اتصل بالإنترنت قريباً للتحقق من الترخيص");
        // Without an expiry claim the Active detail says the license is permanent.
        var till = claims.ExpiresAt is { } e2 ? "حتى " + D(At(e2)) : "دائم";
        if (claims.Perpetual && claims.SupportUntil is { } s2) till += " — الدعم والتحديثات حتى " + D(At(s2));
        return warn.Count > 0
            ? new(LicenseMode.Warning, who, string.Join(" · ", warn), claims)
            : new(LicenseMode.Active, who, till, claims);
    }
}

/// <summary>
/// Carries the fixed code "license.read_only" with the caller's message.
/// </summary>
public sealed class LicenseReadOnlyException(string message) : AppException("license.read_only", message);
