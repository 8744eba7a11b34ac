/*
 * Provides the default tax code templates: one standard 15% code and five zero-rate codes across
 * the zero-rated, exempt and out-of-scope categories. Each non-standard entry carries a reason
 * code, which the TaxCode constructor requires for those categories. The templates therefore
 * satisfy its rate and reason checks.
 */
namespace Ralrotix.Domain.Tax;

/// <summary>قالب رمز ضريبة سعودي.</summary>
public sealed record TaxCodeTemplate(
    string Code, string NameAr, string? NameEn, TaxCategory Category,
    decimal RatePercent, string? ReasonCode, string? ReasonAr);

/// <summary>الرموز السعودية الافتراضية لفئات ZATCA.</summary>
public static class SaudiTaxCodes
{
    /// <summary>
    /// Initialized once; the property has no setter.
    /// </summary>
    public static IReadOnlyList<TaxCodeTemplate> Defaults { get; } =
    [
        new("S15", "ضريبة القيمة المضافة 15%", "VAT 15%", TaxCategory.Standard, 15m, null, null),
        new("Z-EXP", "نسبة صفرية - تصدير سلع", "Zero rated - Export of goods",
            TaxCategory.ZeroRated, 0m, "VATEX-SA-32", "تصدير السلع من المملكة"),
        new("Z-MED", "نسبة صفرية - أدوية ومعدات طبية مؤهلة", "Zero rated - Qualified medicines",
            TaxCategory.ZeroRated, 0m, "VATEX-SA-35", "الأدوية والمعدات الطبية المؤهلة"),
        new("E-FIN", "معفى - خدمات مالية", "Exempt - Financial services",
            TaxCategory.Exempt, 0m, "VATEX-SA-29", "الخدمات المالية المعفاة"),
        new("E-RE", "معفى - توريد عقار سكني", "Exempt - Residential real estate",
            TaxCategory.Exempt, 0m, "VATEX-SA-30", "توريد العقارات السكنية المعفاة"),
        new("O", "خارج نطاق الضريبة", "Out of scope", TaxCategory.OutOfScope, 0m,
            "VATEX-SA-OOS", "توريد خارج نطاق ضريبة القيمة المضافة"),
    ];
}
