/*
 * Records carrying invoice print settings: the view includes logo bytes and a Default used when
 * nothing is stored, while the input omits the logo, which is supplied separately.
 */
using Ralrotix.Domain.Printing;

namespace Ralrotix.Application.Printing;

public sealed record PrintSettingsView(
    InvoiceTemplate Template,
    string AccentColor,
    byte[]? Logo,
    string? FooterText,
    string? BankDetails,
    bool ShowAmountInWords,
    bool ShowSignatures)
{
    public static PrintSettingsView Default { get; } = new(InvoiceTemplate.Classic, "#0F8A4B", null, null, null, true, false);
}

public sealed record PrintSettingsInput(
    InvoiceTemplate Template,
    string AccentColor,
    string? FooterText,
    string? BankDetails,
    bool ShowAmountInWords,
    bool ShowSignatures);
