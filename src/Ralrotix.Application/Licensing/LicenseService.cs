using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralrotix.Application.Licensing;

/// <summary>
/// ترخيص موقّع بـ ECDSA — رمز = base64url(claims بصيغة JSON UTF-8) + "." + base64url(توقيع بصيغة DER).
/// </summary>
public static class LicenseTokens
{
    static byte[]? B64U(string s)
    {
        try
        {
            // This converts base64url to standard base64 and restores padding. A length of 6 gets
            // "==" and 8 gets none. A length of 4n+1 gets "===" and fails, which returns null.
            var t = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(t + new string('=', (4 - t.Length % 4) % 4));
        }
        catch (FormatException) { return null; }
    }

    /// <summary>تفكيك وتحقق من التوقيع بالمفتاح العام. يُرجع null إن كان الرمز غير صالح.</summary>
    public static LicenseClaims? Verify(string token, string publicKeyPem)
    {
        if (string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(publicKeyPem)) return null;
        // The token must have exactly two parts. A trailing dot yields three and is rejected.
        var parts = token.Trim().Split('.');
        if (parts.Length != 2) return null;
        var json = B64U(parts[0]); var sig = B64U(parts[1]);
        if (json is null || sig is null) return null;
        try
        {
            using var ec = ECDsa.Create();
            ec.ImportFromPem(publicKeyPem.AsSpan());
            // The signature covers the raw JSON bytes, so the claims are only parsed after the
            // signature checks out.
            if (!ec.VerifyData(json, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            // A signed payload of JSON null also yields null here.
            return JsonSerializer.Deserialize<LicenseClaims>(json);
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or ArgumentException) { return null; }
    }

    /// <summary>معرّف الجهاز لربط الترخيص: sha256("ralrotix-device|" + MachineGuid مصغّر).</summary>
    public static string DeviceId(string machineGuid) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("ralrotix-device|" + machineGuid.Trim().ToLowerInvariant())));
}
