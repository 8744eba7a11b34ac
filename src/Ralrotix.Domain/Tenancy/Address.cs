/*
 * Holds and checks a national address and the digit-format checks it relies on. Create tests each
 * numeric part for an exact count of ASCII digits through SaudiIdentifiers.IsDigits, and tests the
 * country code by length only. It passes the text parts through Guard.Optional and upper-cases the
 * country before building the instance. Empty gives an instance with every part null and the
 * country "SA". IsCompleteForStandardInvoice later reports whether five of the parts are present.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Tenancy;

/// <summary>
/// العنوان الوطني الموحد السعودي.
/// </summary>
public sealed class NationalAddress
{
    public string? BuildingNumber { get; private set; }
    public string? StreetName { get; private set; }
    public string? District { get; private set; }
    public string? City { get; private set; }
    public string? PostalCode { get; private set; }
    public string? AdditionalNumber { get; private set; }
    /// <summary>رمز ISO 3166-1 alpha-2.</summary>
    public string CountryCode { get; private set; } = "SA";

    /// <summary>
    /// The private constructor leaves Empty and Create as the only ways to build an instance.
    /// </summary>
    private NationalAddress() { }

    public static NationalAddress Empty() => new();

    public static NationalAddress Create(string? buildingNumber, string? streetName,
        string? district, string? city, string? postalCode, string? additionalNumber, string countryCode = "SA")
    {
        // Null means the part was not given and skips the check. Any other value needs exactly 4
        // ASCII digits, so an empty string, "123" or "12a4" all throw.
        if (buildingNumber is not null && !SaudiIdentifiers.IsDigits(buildingNumber, 4))
            throw new DomainException("address.building_number", "رقم المبنى يجب أن يكون 4 أرقام.");
        if (postalCode is not null && !SaudiIdentifiers.IsDigits(postalCode, 5))
            throw new DomainException("address.postal_code", "الرمز البريدي يجب أن يكون 5 أرقام.");
        if (additionalNumber is not null && !SaudiIdentifiers.IsDigits(additionalNumber, 4))
            throw new DomainException("address.additional_number", "الرقم الإضافي يجب أن يكون 4 أرقام.");
        // Only the length is tested, not whether both characters are letters. "sa" passes and is
        // stored as "SA".
        if (countryCode is null || countryCode.Length != 2)
            throw new DomainException("address.country", "رمز الدولة يجب أن يكون حرفين وفق ISO 3166.");

        return new NationalAddress
        {
            BuildingNumber = buildingNumber,
            StreetName = Guard.Optional(streetName, "الشارع", 200),
            District = Guard.Optional(district, "الحي", 100),
            City = Guard.Optional(city, "المدينة", 100),
            PostalCode = postalCode,
            AdditionalNumber = additionalNumber,
            CountryCode = countryCode.ToUpperInvariant(),
        };
    }

    /// <summary>
    /// AdditionalNumber and CountryCode play no part here, so an address without an additional
    /// number can still count as complete.
    /// </summary>
    public bool IsCompleteForStandardInvoice =>
        BuildingNumber is not null && StreetName is not null && District is not null
        && City is not null && PostalCode is not null;
}

/// <summary>تحقق صيغ الأرقام الوطنية السعودية (الطول والبادئة/اللاحقة).</summary>
public static class SaudiIdentifiers
{
    /// <summary>
    /// For example, "300000000000003" passes: it has 15 ASCII digits and '3' at both ends. A null
    /// value fails the property pattern before All runs.
    /// </summary>
    public static bool IsValidVatNumber(string? value) =>
        value is { Length: 15 } && value.All(char.IsAsciiDigit) && value[0] == '3' && value[14] == '3';

    public static bool IsValidCommercialRegistration(string? value) =>
        value is { Length: 10 } && value.All(char.IsAsciiDigit);

    /// <summary>
    /// char.IsAsciiDigit accepts only '0' to '9', so Arabic-Indic digits such as '٣' fail.
    /// </summary>
    public static bool IsDigits(string? value, int length) =>
        value is not null && value.Length == length && value.All(char.IsAsciiDigit);
}
