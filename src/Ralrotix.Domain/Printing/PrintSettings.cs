/*
 * Holds one tenant's invoice print look: template, accent colour, optional logo, footer and bank
 * text, and two display switches. The constructor sets the defaults, and Update and SetLogo are
 * the only methods that change them afterwards. Each of them validates its input first, then
 * assigns, stamps UpdatedAt with the caller's time and calls Touch. CheckLogo is static, so the
 * logo checks can also run without an instance.
 */
namespace Ralrotix.Domain.Printing;

using Ralrotix.Domain.Common;

/// <summary>إعدادات الطباعة والمظهر لكل مستأجر (صف/مستأجر).</summary>
public sealed class PrintSettings : TenantEntity
{
    public InvoiceTemplate Template { get; private set; }
    public string AccentColor { get; private set; } = "#0F8A4B";
    public byte[]? Logo { get; private set; }
    public string? FooterText { get; private set; }
    public string? BankDetails { get; private set; }
    public bool ShowAmountInWords { get; private set; }
    public bool ShowSignatures { get; private set; }
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>
    /// 300 × 1024 = 307,200 bytes; CheckLogo rejects any larger image.
    /// </summary>
    public const int MaxLogoBytes = 300 * 1024;

    private PrintSettings() { }   // EF

    public PrintSettings(Guid tenantId, DateTimeOffset now) : base(tenantId)
    {
        Template = InvoiceTemplate.Classic;
        ShowAmountInWords = true;
        UpdatedAt = now;
    }

    public void Update(
        InvoiceTemplate template, string accentColor, string? footerText, string? bankDetails,
        bool showAmountInWords, bool showSignatures, DateTimeOffset now)
    {
        // Every check runs before any property is assigned, so a rejected call leaves all settings
        // as they were.
        if (!Enum.IsDefined(template))
            throw new DomainException("print.template", "قالب غير معروف.");
        // Null becomes empty and fails the check below. An input of " #0f8a4b " is stored as
        // "#0F8A4B".
        var color = (accentColor ?? "").Trim().ToUpperInvariant();
        if (color.Length != 7 || color[0] != '#' || !color[1..].All(Uri.IsHexDigit))
            throw new DomainException("print.color", "اللون غير صالح (الصيغة ‎#RRGGBB).");
        var footer = Optional(footerText, 500, "نص التذييل");
        var bank = Optional(bankDetails, 300, "بيانات البنك");
        Template = template;
        AccentColor = color;
        FooterText = footer;
        BankDetails = bank;
        ShowAmountInWords = showAmountInWords;
        ShowSignatures = showSignatures;
        UpdatedAt = now;
        Touch();
    }

    public void SetLogo(byte[]? image, DateTimeOffset now)
    {
        CheckLogo(image);
        // An empty array passes CheckLogo and clears the logo, the same as null.
        Logo = image is { Length: > 0 } ? image : null;
        UpdatedAt = now;
        Touch();
    }

    public static void CheckLogo(byte[]? image)
    {
        if (image is not { Length: > 0 }) return;
        if (image.Length > MaxLogoBytes)
            throw new DomainException("print.logo_size", "حجم الشعار أكبر من 300 ك.ب. صغّر الصورة ثم أعد المحاولة.");
        // Only the leading signature bytes of PNG or JPEG are compared; the rest of the image is
        // not inspected.
        var isPng = image.Length > 8 && image[0] == 0x89 && image[1] == 0x50
                    && image[2] == 0x4E && image[3] == 0x47;
        var isJpg = image.Length > 3 && image[0] == 0xFF && image[1] == 0xD8 && image[2] == 0xFF;
        if (!isPng && !isJpg)
            throw new DomainException("print.logo_type", "الشعار يجب أن يكون صورة PNG أو JPG.");
    }

    private static string? Optional(string? value, int max, string field)
    {
        var t = value?.Trim();
        // Whitespace-only text is stored as null, and the length limit applies after trimming.
        if (string.IsNullOrEmpty(t)) return null;
        if (t.Length > max) throw new DomainException("print.length", $"{field} أطول من {max} حرفاً.");
        return t;
    }
}
