/*
 * Defines the tenant aggregate. Create checks the code, the commercial registration, the VAT pair
 * and the language, lower-cases the code and starts the tenant as Active. UpdateProfile repeats
 * the registration and VAT checks but never changes the code, currency, language or status. The
 * flag setters and SetLogo assign their value and call Touch. MarkDefaultsApplied only moves the
 * defaults version forward. The address is taken as already built by NationalAddress.
 */
namespace Ralrotix.Domain.Tenancy;

using Ralrotix.Domain.Common;

/// <summary>المنشأة (المستأجر) مع البيانات الوطنية والعنوان الوطني وأعلام الإعداد.</summary>
public sealed class Tenant : Entity
{
    public string Code { get; private set; } = default!;
    public string LegalNameAr { get; private set; } = default!;
    public string? LegalNameEn { get; private set; }
    public string TradeName { get; private set; } = default!;
    public string? CommercialRegistration { get; private set; }
    public bool VatRegistered { get; private set; }
    public string? VatNumber { get; private set; }
    public string BaseCurrency { get; private set; } = "SAR";
    public string DefaultLanguage { get; private set; } = "ar";
    /// <summary>الشعار اختياري (المرجع إلى الملف).</summary>
    public Guid? LogoFileId { get; private set; }
    public NationalAddress Address { get; private set; } = NationalAddress.Empty();
    public TenantStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    /// <summary>
    /// علم التنفيذ الثنائي لعمليات الصلاحيات الحساسة (مسودة بالإدخال، تنفيذ بالموافقة).
    /// </summary>
    public bool DualApprovalForSensitiveOperations { get; private set; } = false;

    /// <summary>
    /// علم السماح بالمخزون السالب على مستوى المنشأة كلها، لا المستودع. مقفل افتراضياً.
    /// </summary>
    public bool AllowNegativeStock { get; private set; } = false;

    /// <summary>نسخة الإعدادات الافتراضية المطبّقة على المنشأة.</summary>
    public int DefaultsVersion { get; private set; } = 1;

    private Tenant() { }

    public static Tenant Create(string code, string legalNameAr, string? legalNameEn, string tradeName,
        string? commercialRegistration, bool vatRegistered, string? vatNumber,
        string baseCurrency, string defaultLanguage, NationalAddress address, DateTimeOffset now)
    {
        // The code must be 4 to 16 characters, each an ASCII letter, an ASCII digit or '-'.
        // "Shop-01" passes and is stored as "shop-01". "ab" fails on length, and "ab_1" fails on
        // the underscore.
        if (code is null || code.Length < 4 || code.Length > 16 || !code.All(c => char.IsAsciiLetterOrDigit(c) || c == '-'))
            throw new DomainException("tenant.code", "رمز المنشأة يجب أن يكون 4–16 حرفاً لاتينياً أو رقماً.");
        if (commercialRegistration is not null && !SaudiIdentifiers.IsValidCommercialRegistration(commercialRegistration))
            throw new DomainException("tenant.cr", "رقم السجل التجاري يجب أن يكون 10 أرقام.");
        // These two checks form one rule. A registered tenant needs a valid 15-digit number, and
        // an unregistered one needs null. For example, (true, null) throws here, and (false, "")
        // throws at the next check because an empty string is not null.
        if (vatRegistered && !SaudiIdentifiers.IsValidVatNumber(vatNumber))
            throw new DomainException("tenant.vat_number", "الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3.");
        if (!vatRegistered && vatNumber is not null)
            throw new DomainException("tenant.vat_number_unregistered", "لا يُدخل رقم ضريبي لمنشأة غير مسجلة في ضريبة القيمة المضافة.");
        // The match is case-sensitive, so "AR" is rejected. Null is rejected as well.
        if (defaultLanguage is not ("ar" or "en"))
            throw new DomainException("tenant.language", "اللغة يجب أن تكون ar أو en.");

        // The Guard calls run inside the initializer, so if one throws, no tenant is returned.
        // DefaultsVersion starts at 1, and both flags start false.
        return new Tenant
        {
            Code = code.ToLowerInvariant(),
            LegalNameAr = Guard.Required(legalNameAr, "الاسم النظامي بالعربية", 200),
            LegalNameEn = Guard.Optional(legalNameEn, "الاسم النظامي بالإنجليزية", 200),
            TradeName = Guard.Required(tradeName, "الاسم التجاري", 200),
            CommercialRegistration = commercialRegistration,
            VatRegistered = vatRegistered,
            VatNumber = vatNumber,
            BaseCurrency = Guard.Currency(baseCurrency),
            DefaultLanguage = defaultLanguage,
            Address = address,
            Status = TenantStatus.Active,
            CreatedAt = now,
        };
    }

    /// <summary>
    /// The identifier checks run before any assignment, so a bad registration or VAT number leaves
    /// the tenant unchanged.
    /// </summary>
    public void UpdateProfile(string legalNameAr, string? legalNameEn, string tradeName,
        string? commercialRegistration, bool vatRegistered, string? vatNumber, NationalAddress address)
    {
        if (commercialRegistration is not null && !SaudiIdentifiers.IsValidCommercialRegistration(commercialRegistration))
            throw new DomainException("tenant.cr", "رقم السجل التجاري يجب أن يكون 10 أرقام.");
        if (vatRegistered && !SaudiIdentifiers.IsValidVatNumber(vatNumber))
            throw new DomainException("tenant.vat_number", "الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3.");
        if (!vatRegistered && vatNumber is not null)
            throw new DomainException("tenant.vat_number_unregistered", "لا يُدخل رقم ضريبي لمنشأة غير مسجلة في ضريبة القيمة المضافة.");
        LegalNameAr = Guard.Required(legalNameAr, "الاسم النظامي بالعربية", 200);
        LegalNameEn = Guard.Optional(legalNameEn, "الاسم النظامي بالإنجليزية", 200);
        TradeName = Guard.Required(tradeName, "الاسم التجاري", 200);
        CommercialRegistration = commercialRegistration;
        VatRegistered = vatRegistered;
        VatNumber = vatNumber;
        // The address is replaced as a whole. NationalAddress offers no way to change a single
        // part.
        Address = address;
        Touch();
    }

    /// <summary>تفعيل أو إقفال العمل الثنائي لعمليات الصلاحيات الحساسة.</summary>
    public void SetDualApproval(bool enabled)
    {
        DualApprovalForSensitiveOperations = enabled;
        Touch();
    }

    /// <summary>السماح أو منع المخزون السالب على مستوى المنشأة.</summary>
    public void SetAllowNegativeStock(bool allow)
    {
        AllowNegativeStock = allow;
        Touch();
    }

    /// <summary>
    /// The version only increases. On a new tenant, MarkDefaultsApplied(1) does nothing and skips
    /// Touch. A call with 3 stores 3, and a later call with 2 is ignored.
    /// </summary>
    public void MarkDefaultsApplied(int version)
    {
        if (version <= DefaultsVersion) return;
        DefaultsVersion = version;
        Touch();
    }

    /// <summary>
    /// Passing null removes the logo reference.
    /// </summary>
    public void SetLogo(Guid? fileId)
    {
        LogoFileId = fileId;
        Touch();
    }
}
