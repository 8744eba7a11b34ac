/*
 * Holds a customer's car, with a normalized plate key used for lookup and uniqueness. The
 * constructor sets only tenant, owner and timestamps, so plate, make and model stay empty until
 * Update supplies and validates them. Odometer readings pass through RecordOdometer, which keeps
 * the highest value seen.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Workshop;

/// <summary>سيارة عميل في الورشة. الهوية لوحة فريدة للمستأجر (<see cref="PlateKey"/>).</summary>
public sealed class Vehicle : TenantEntity
{
    public Guid CustomerId { get; private set; }
    public bool IsActive { get; private set; } = true;
    /// <summary>اللوحة بعد التوحيد — للبحث والتفرّد.</summary>
    public string PlateKey { get; private set; } = "";
    public string? PlateNumber { get; private set; }
    public string? Vin { get; private set; }
    public string Make { get; private set; } = "";
    public string Model { get; private set; } = "";
    public int? Year { get; private set; }
    public string? Color { get; private set; }
    public int? LastOdometer { get; private set; }
    public string? Notes { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    public string DisplayName => $"{Make} {Model}{(Year is { } y ? $" {y}" : "")} — {PlateNumber}";

    private Vehicle() { }

    public Vehicle(Guid tenantId, Guid customerId, DateTimeOffset now) : base(tenantId)
    {
        CustomerId = customerId;
        CreatedAt = now;
        UpdatedAt = now;
    }

    public void Update(Guid customerId, string? plateNumber, string? vin, string make, string model, int? year,
        string? color, int? odometer, string? notes, DateTimeOffset now)
    {
        PlateNumber = Guard.Required(plateNumber, "رقم اللوحة", 20);
        // The key is derived from the guarded plate, so lookups compare normalized forms rather
        // than raw input.
        PlateKey = NormalizePlate(PlateNumber);
        // Accepts 1950 through the year after now: if now.Year is N, N+1 passes and N+2 throws.
        if (year is { } y && (y < 1950 || y > now.Year + 1))
            throw new DomainException("vehicle.year", "سنة الصنع غير صحيحة.");
        CustomerId = customerId;
        // The VIN is limited to 17 characters and stored upper-cased.
        Vin = Guard.Optional(vin, "رقم الهيكل", 17)?.ToUpperInvariant();
        Make = Guard.Required(make, "الصنع", 60);
        Model = Guard.Required(model, "الطراز", 60);
        Year = year;
        Color = Guard.Optional(color, "اللون", 30);
        Notes = Guard.Optional(notes, "ملاحظات", 1000);
        // A lower odometer value in an update is ignored, not rejected; a negative one throws.
        if (odometer is { } km) RecordOdometer(km);
        UpdatedAt = now;
        Touch();
    }

    /// <summary>توحيد اللوحة: بلا مسافات أو شرطات، أرقام لاتينية، وأحرف لاتينية كبيرة.</summary>
    public static string NormalizePlate(string? plate)
    {
        // Null, empty or whitespace-only input yields an empty key.
        if (string.IsNullOrWhiteSpace(plate)) return "";
        var sb = new System.Text.StringBuilder(plate.Length);
        foreach (var ch in plate)
        {
            // Spaces and the separators - _ . / are dropped, so "AB-12 3" and "ab 123" both become
            // "AB123".
            if (char.IsWhiteSpace(ch) || ch is '-' or '_' or '.' or '/') continue;
            if (ch is >= '\u0660' and <= '\u0669') sb.Append((char)('0' + ch - '\u0660'));
            else if (ch is >= '\u06F0' and <= '\u06F9') sb.Append((char)('0' + ch - '\u06F0'));
            else sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>قراءة العداد لا تعود للخلف.</summary>
    public void RecordOdometer(int km)
    {
        if (km < 0) throw new DomainException("vehicle.odometer", "قراءة العداد لا تكون سالبة.");
        // The first reading is always stored; after that only a higher reading replaces it, and
        // equal or lower ones are dropped silently.
        if (LastOdometer is null || km > LastOdometer) LastOdometer = km;
    }
}
