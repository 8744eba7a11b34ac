/*
 * Represents one tenant tax code: a category and rate valid from EffectiveFrom through an optional
 * EffectiveTo. The constructor keeps the rate within 0 to 100. It requires Standard codes to have
 * a rate above zero, and other categories to have a zero rate and a non-blank reason code.
 * IsEffectiveOn answers whether the code applies on a given date, and EndOn closes its window.
 */
namespace Ralrotix.Domain.Tax;

using Ralrotix.Domain.Common;

/// <summary>رمز ضريبة — شريحة سعرية واحدة صالحة لمدى زمني ضمن الفئة.</summary>
public sealed class TaxCode : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public TaxCategory Category { get; private set; }
    public decimal RatePercent { get; private set; }
    public string? ExemptionReasonCode { get; private set; }
    public string? ExemptionReasonAr { get; private set; }
    public DateOnly EffectiveFrom { get; private set; }
    public DateOnly? EffectiveTo { get; private set; }
    public bool IsActive { get; private set; } = true;

    private TaxCode() { }   // EF

    public TaxCode(
        Guid tenantId, string code, string nameAr, string? nameEn,
        TaxCategory category, decimal ratePercent, DateOnly effectiveFrom,
        string? exemptionReasonCode = null, string? exemptionReasonAr = null) : base(tenantId)
    {
        // Codes are stored upper-case, so "s15" becomes "S15".
        Code = Guard.Required(code, "رمز الضريبة", 20).ToUpperInvariant();
        NameAr = Guard.Required(nameAr, "اسم الضريبة", 100);
        NameEn = Guard.Optional(nameEn, "اسم الضريبة بالإنجليزية", 100);
        Category = category;
        if (ratePercent < 0 || ratePercent > 100)
            throw new DomainException("tax.rate_range", "نسبة الضريبة يجب أن تكون بين 0 و100.");
        if (category == TaxCategory.Standard && ratePercent == 0)
            throw new DomainException("tax.standard_rate", "الفئة القياسية تتطلب نسبة أكبر من صفر.");
        if (category != TaxCategory.Standard && ratePercent != 0)
            throw new DomainException("tax.non_standard_rate", "الفئات الصفرية والمعفاة وخارج النطاق نسبتها صفر.");
        // This check runs on the raw argument before Guard.Optional processes it, so a
        // whitespace-only reason is rejected here.
        if (category != TaxCategory.Standard && string.IsNullOrWhiteSpace(exemptionReasonCode))
            throw new DomainException("tax.reason_required", "يجب تحديد رمز وسبب الإعفاء أو النسبة الصفرية أو خارج النطاق.");
        RatePercent = ratePercent;
        EffectiveFrom = effectiveFrom;
        ExemptionReasonCode = Guard.Optional(exemptionReasonCode, "رمز سبب الإعفاء", 30);
        ExemptionReasonAr = Guard.Optional(exemptionReasonAr, "سبب الإعفاء", 300);
    }

    /// <summary>
    /// Both ends are inclusive, and a null EffectiveTo means no end. An inactive code is never
    /// effective.
    /// </summary>
    public bool IsEffectiveOn(DateOnly date) =>
        IsActive && date >= EffectiveFrom && (EffectiveTo is null || date <= EffectiveTo);

    /// <summary>إنهاء السريان بعد اليوم المحدد.</summary>
    public void EndOn(DateOnly lastDay)
    {
        // A last day equal to EffectiveFrom is allowed and leaves a one-day window. A later call
        // replaces the earlier end.
        if (lastDay < EffectiveFrom)
            throw new DomainException("tax.end_before_start", "تاريخ الانتهاء يسبق تاريخ السريان.");
        EffectiveTo = lastDay;
        Touch();
    }
}
