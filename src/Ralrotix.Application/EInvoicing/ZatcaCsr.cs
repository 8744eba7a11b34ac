using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Ralrotix.Application.EInvoicing;

/// <summary>بيانات CSR لموقع الفاتورة الإلكترونية</summary>
/// <param name="Environment">بيئة زاتكا</param>
/// <param name="CommonName">CN مثل TST-0000000000-300000000000003</param>
/// <param name="SerialNumber">رقم نموذج الحل 1-الاسم|2-الإصدار|3-معرّف الحل في Fatoora</param>
/// <param name="OrganizationName">اسم المنشأة</param>
/// <param name="OrganizationUnit">فرع المنشأة</param>
/// <param name="VatNumber">15 رقماً يبدأ وينتهي بـ 3</param>
/// <param name="InvoiceTypes">TSCZ مثل 1100 للسمة title</param>
/// <param name="Location">عنوان الفرع مثل Riyadh Front Desk</param>
/// <param name="Industry">القطاع للسمة businessCategory</param>
public sealed record CsrInput(
    ZatcaEnvironment Environment,
    string CommonName,
    string SerialNumber,
    string OrganizationName,
    string OrganizationUnit,
    string VatNumber,
    string InvoiceTypes,
    string Location,
    string Industry);

/// <summary>
/// منشئ طلب الشهادة CSR وفق بروتوكول ZATCA بمفتاح على منحنى secp256k1
/// </summary>
public static class ZatcaCsr
{
    /// <summary>اسم قالب الشهادة لكل بيئة</summary>
    public static string TemplateName(ZatcaEnvironment env) => env switch
    {
        ZatcaEnvironment.Simulation => "PREZATCA-Code-Signing",
        ZatcaEnvironment.Production => "ZATCA-Code-Signing",
        _ => "TSTZATCA-Code-Signing"
    };

    /// <summary>
    /// The caller owns the returned key and must dispose it.
    /// </summary>
    public static ECDsa NewKey()
    {
        try
        {
            // Curve support comes from the operating system; a failure surfaces as
            // InvalidOperationException with the original exception as its inner exception.
            return ECDsa.Create(ECCurve.CreateFromFriendlyName("secP256k1"));
        }
        catch (Exception exception) when (exception is PlatformNotSupportedException
            or CryptographicException)
        {
            // نظام تشغيل لا يدعم منحنى secP256k1 — لا يمكن الفوترة بدونه
            throw new InvalidOperationException(
                "نظام التشغيل لا يدعم منحنى التشفير secp256k1 المطلوب للفوترة الإلكترونية. "
                    + "حدّث Windows ثم أعد المحاولة.", exception);
        }
    }

    /// <summary>
    /// Validation runs before any key is generated. For example, 300000000000003 passes, while 14
    /// digits, a leading 1, or Arabic-Indic digits are rejected.
    /// </summary>
    public static CsrResult Create(CsrInput input)
    {
        // الرقم الضريبي: 15 رقماً يبدأ وينتهي بالرقم 3
        // يُشترط أن يكون كل رقم ASCII لا مجرد رقم —
        // الرقم العربي ١٢٣ يمرّ على char.IsDigit لكن التشفير يرفضه
        if (input.VatNumber.Length != 15
            || !input.VatNumber.All(char.IsAsciiDigit)
            || input.VatNumber[0] != '3'
            || input.VatNumber[^1] != '3')
        {
            throw new ArgumentException("الرقم الضريبي يجب أن يكون 15 رقماً يبدأ وينتهي بالرقم 3.");
        }

        // The key is disposed on return, so the exported private key PEM is the only copy kept.
        using var key = NewKey();

        var subject = new X500DistinguishedNameBuilder();
        subject.AddCommonName(input.CommonName);
        subject.AddOrganizationName(input.OrganizationName);
        subject.AddOrganizationalUnitName(input.OrganizationUnit);
        subject.AddCountryOrRegion("SA");

        var request = new CertificateRequest(subject.Build(), key, HashAlgorithmName.SHA256);

        // امتداد قالب الشهادة 1.3.6.1.4.1.311.20.2 بترميز DER
        var template = new AsnWriter(AsnEncodingRules.DER);
        // Template names contain only letters and hyphens, which PrintableString allows.
        template.WriteCharacterString(
            UniversalTagNumber.PrintableString, TemplateName(input.Environment));
        request.CertificateExtensions.Add(new X509Extension(
            new Oid("1.3.6.1.4.1.311.20.2"), template.Encode(), false));

        // السمات التفصيلية للمنشأة داخل SAN
        var thirdSubject = new X500DistinguishedNameBuilder();
        // The uid attribute carries the VAT number that VatOf and VatOfCsr read back from the SAN.
        thirdSubject.Add("2.5.4.15", input.Industry, UniversalTagNumber.UTF8String);
        thirdSubject.Add("2.5.4.26", input.Location, UniversalTagNumber.UTF8String);
        thirdSubject.Add("2.5.4.12", input.InvoiceTypes, UniversalTagNumber.UTF8String);
        thirdSubject.Add("0.9.2342.19200300.100.1.1", input.VatNumber, UniversalTagNumber.UTF8String);
        thirdSubject.Add("2.5.4.4", input.SerialNumber, UniversalTagNumber.UTF8String);

        // [4] directoryName صريح داخل GeneralNames
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // This is a constructed explicit [4] that wraps the Name, and UidFromSan relies on
            // exactly this nesting.
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
            {
                writer.WriteEncodedValue(thirdSubject.Build().RawData);
            }
        }
        request.CertificateExtensions.Add(new X509Extension(
            new Oid("2.5.29.17"), writer.Encode(), false));

        var pem = request.CreateSigningRequestPem();
        // The private key must be exported here, before the using declaration disposes the key.
        return new CsrResult(key.ExportECPrivateKeyPem(), pem);
    }
}
