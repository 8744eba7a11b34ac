/*
 * Builds a display summary of a CSID certificate and pulls the VAT number from a certificate or
 * from a PKCS#10 request. Describe unwraps the token with EInvoiceService.CertificateFromToken,
 * loads it through ZatcaSigner.LoadCertificate, and returns the VAT number, subject, issuer,
 * decimal serial and expiry. VatOf and VatOfCsr share one lookup order: first the uid attribute
 * inside a directoryName in the SAN extension, read by UidFromSan, then a regex over the subject
 * text. Parse failures of the handled kinds return null instead of throwing.
 */
using System.Formats.Asn1;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// ملخص شهادة CSID للعرض
/// </summary>
public sealed record CertificateSummary(
    // الرقم الضريبي للشركة صاحبة الشهادة (مستخرج من امتداد SAN أو من النص)
    string? Vat,
    // موضوع الشهادة (CN وباقي الحقول)
    string Subject,
    // جهة الإصدار
    string Issuer,
    // الرقم التسلسلي بالنظام العشري
    string Serial,
    // تاريخ انتهاء الصلاحية
    DateTimeOffset NotAfter);

public static partial class ZatcaCertificates
{
    // OID السمة uid في اسم SAN المُسمّى
    private const string UidOid = "0.9.2342.19200300.100.1.1";

    // OID امتداد Subject Alternative Name
    private const string SanOid = "2.5.29.17";

    /// <summary>فك الحاوية واستخراج بيانات الشهادة</summary>
    public static CertificateSummary? Describe(string? binarySecurityToken)
    {
        // A blank token is treated as "no certificate" and returns null without any parsing.
        if (string.IsNullOrWhiteSpace(binarySecurityToken))
        {
            return null;
        }

        try
        {
            var token = EInvoiceService.CertificateFromToken(binarySecurityToken);
            using var cert = ZatcaSigner.LoadCertificate(token);
            var vat = VatOf(cert);
            var subject = cert.Subject;
            var issuer = cert.IssuerName.Name;
            var serial = ZatcaSigner.SerialDecimal(cert);
            var expiry = cert.NotAfter;
            // NotAfter comes back as a local DateTime, so it is converted to UTC and given a zero
            // offset, which keeps the summary the same on any machine time zone.
            return new CertificateSummary(
                vat, subject, issuer, serial, new DateTimeOffset(expiry.ToUniversalTime(), TimeSpan.Zero));
        }
        catch (Exception exception) when (exception is FormatException or System.Security.Cryptography.CryptographicException)
        {
            return null;
        }
    }

    /// <summary>الرقم الضريبي: أولاً من امتداد SAN ثم من النص</summary>
    public static string? VatOf(X509Certificate2 cert)
    {
        // الرقم الضريبي مخزّن في السمة uid ضمن directoryName في امتداد SAN
        foreach (var extension in cert.Extensions)
        {
            // Only the SAN extension is inspected; if several are present, the first one that
            // yields a uid wins.
            if (extension.Oid?.Value != SanOid)
            {
                continue;
            }

            var uid = UidFromSan(extension.RawData);
            if (uid is not null)
            {
                return uid;
            }
        }

        // من موضوع الشهادة: 15 رقماً يبدأ وينتهي بـ 3
        var match = VatPattern().Match(cert.Subject);
        // The regex result is used only as a fallback, after every SAN extension has been checked
        // without a uid.
        return match.Success ? match.Value : null;
    }

    /// <summary>الرقم الضريبي من طلب PKCS#10</summary>
    public static string? VatOfCsr(string csrPem)
    {
        try
        {
            // UnsafeLoadCertificateExtensions is required, or CertificateExtensions stays empty
            // and the SAN lookup below finds nothing. Signature checking is skipped because only
            // the fields are read.
            var request = CertificateRequest.LoadSigningRequestPem(
                csrPem,
                System.Security.Cryptography.HashAlgorithmName.SHA256,
                CertificateRequestLoadOptions.SkipSignatureValidation
                    | CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);

            foreach (var extension in request.CertificateExtensions)
            {
                if (extension.Oid?.Value != SanOid)
                {
                    continue;
                }

                var uid = UidFromSan(extension.RawData);
                if (uid is not null)
                {
                    return uid;
                }
            }

            var match = VatPattern().Match(request.SubjectName.Name);
            return match.Success ? match.Value : null;
        }
        catch (Exception exception) when (
            exception is System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            // Malformed PEM or an unreadable request yields null, the same as "no VAT found".
            return null;
        }
    }

    /// <summary>البحث عن السمة uid داخل directoryName في SAN</summary>
    private static string? UidFromSan(byte[] raw)
    {
        try
        {
            var root = new AsnReader(raw, AsnEncodingRules.DER).ReadSequence();
            while (root.HasData)
            {
                var outer = root.PeekTag();
                // Only context-specific tag [4] (directoryName) can carry the uid; other
                // GeneralName entries are skipped whole with ReadEncodedValue.
                if (outer.TagClass != TagClass.ContextSpecific || outer.TagValue != 4)
                {
                    root.ReadEncodedValue();
                    continue;
                }

                // The first read opens the explicit [4] wrapper and the second opens the Name
                // inside it, matching the layout ZatcaCsr writes.
                var name = root.ReadSequence(outer).ReadSequence();
                while (name.HasData)
                {
                    var set = name.ReadSetOf();
                    while (set.HasData)
                    {
                        var seq = set.ReadSequence();
                        var oid = seq.ReadObjectIdentifier();
                        var tag = seq.PeekTag();
                        // The value is decoded with the string tag it actually carries, so both
                        // UTF8String and PrintableString values work.
                        var value = seq.ReadCharacterString((UniversalTagNumber)tag.TagValue);
                        if (oid == UidOid)
                        {
                            return value.Trim();
                        }
                    }
                }
            }
        }
        catch (Exception exception) when (exception is AsnContentException or ArgumentException)
        {
        }

        // Reached when no uid exists or when the DER was malformed and the exception was swallowed
        // above.
        return null;
    }

    /// <summary>
    /// The lookarounds stop a match inside a longer digit run. For example, in
    /// "TST-0000000000-300000000000003" the run 300000000000003 matches, but a 16-digit run would
    /// not.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)3\d{13}3(?!\d)")]
    private static partial Regex VatPattern();
}
