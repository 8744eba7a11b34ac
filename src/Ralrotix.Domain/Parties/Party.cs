/*
 * Shared base for customers and suppliers, holding identity, contact details, national address,
 * payment terms and an active flag. The constructor sets only the code and creation time. The
 * remaining fields are filled through Update, which validates the VAT number, commercial
 * registration, payment terms and email before assigning anything. Customer adds an optional
 * credit limit, and Supplier adds nothing.
 */
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Domain.Parties;

/// <summary>
/// الأساس المشترك للعملاء والموردين.
/// الرقم الضريبي/السجل التجاري يُتحقق منهما.
/// </summary>
public abstract class Party : TenantEntity
{
    public string Code { get; private set; } = null!;
    public string NameAr { get; private set; } = null!;
    public string? NameEn { get; private set; }
    public string? VatNumber { get; private set; }
    public string? CommercialRegistration { get; private set; }
    public string? Phone { get; private set; }
    public string? Email { get; private set; }
    /// <summary>العنوان الوطني.</summary>
    public NationalAddress Address { get; private set; } = NationalAddress.Empty();
    public int PaymentTermsDays { get; private set; }
    public bool IsActive { get; private set; } = true;
    public string? Notes { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    protected Party() { }

    protected Party(Guid tenantId, string code, DateTimeOffset now) : base(tenantId)
    {
        Code = Guard.Required(code, "الرمز", 30);
        CreatedAt = now;
    }

    public void Update(string nameAr, string? nameEn, string? vatNumber,
        string? commercialRegistration, string? phone, string? email,
        NationalAddress address, int paymentTermsDays, string? notes)
    {
        // Only null skips this check. Any other value must pass the validator or the whole update
        // throws.
        if (vatNumber is not null && !SaudiIdentifiers.IsValidVatNumber(vatNumber))
            throw new DomainException("party.vat_number", "الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3.");
        if (commercialRegistration is not null && !SaudiIdentifiers.IsValidCommercialRegistration(commercialRegistration))
            throw new DomainException("party.cr", "رقم السجل التجاري يجب أن يكون 10 أرقام.");
        // The range is inclusive: 0 and 365 are accepted, while -1 and 366 are rejected.
        if (paymentTermsDays is < 0 or > 365)
            throw new DomainException("party.terms", "مدة السداد بين 0 و365 يوماً.");
        // The email is lowercased with the invariant culture. The only format check is that it
        // contains an '@'.
        var normalizedEmail = Guard.Optional(email, "البريد الإلكتروني", 254)?.ToLowerInvariant();
        if (normalizedEmail is not null && !normalizedEmail.Contains('@'))
            throw new DomainException("party.email", "البريد الإلكتروني غير صالح.");

        // Name, phone and notes are checked by Guard as each one is assigned, after the
        // identifier, terms and email checks above.
        NameAr = Guard.Required(nameAr, "الاسم", 200);
        NameEn = Guard.Optional(nameEn, "الاسم بالإنجليزية", 200);
        VatNumber = vatNumber;
        CommercialRegistration = commercialRegistration;
        Phone = Guard.Optional(phone, "الجوال", 20);
        Email = normalizedEmail;
        Address = address;
        PaymentTermsDays = paymentTermsDays;
        Notes = Guard.Optional(notes, "ملاحظات", 500);
        Touch();
    }

    /// <summary>
    /// Setting the same value again still goes through Touch. No state check is made.
    /// </summary>
    public void SetActive(bool active) { IsActive = active; Touch(); }
}

public sealed class Customer : Party
{
    /// <summary>سقف ائتماني؛ null يعني بلا سقف.</summary>
    public decimal? CreditLimit { get; private set; }

    private Customer() { }
    public Customer(Guid tenantId, string code, DateTimeOffset now) : base(tenantId, code, now) { }

    public void SetCreditLimit(decimal? limit)
    {
        // A null limit does not match the pattern, so passing null removes the limit. Zero is
        // allowed.
        if (limit is < 0) throw new DomainException("customer.credit_limit", "الحد الائتماني لا يكون سالباً.");
        CreditLimit = limit is null ? null : MoneyMath.Round(limit.Value);
        Touch();
    }
}

public sealed class Supplier : Party
{
    private Supplier() { }
    public Supplier(Guid tenantId, string code, DateTimeOffset now) : base(tenantId, code, now) { }
}
