/*
 * Signs a prepared UBL invoice. It hashes the template's hash input with SHA-256 and signs those
 * hash bytes with ECDSA. It then builds the XAdES signed properties and their digest, a
 * UBLExtensions block and a TLV QR code, and substitutes them into placeholders in the template.
 * Sign is the entry point and drives the other helpers in a fixed order: certificate details
 * first, then signed properties in two forms, then extensions and QR. Verify and DecodeQr check
 * the outputs in reverse. All members are static and share only the namespace and algorithm
 * constants.
 */
using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// التوقيع الرقمي لنسخة XML من الفاتورة (ZATCA).
///
/// يُحسب هاش الفاتورة من نص الإدخال المعدّ للهاش ويُوقَّع بالمفتاح الخاص،
/// ثم تُبنى الخصائص الموقَّعة (<c>SignedProperties</c>) وبصمتها، وعقدة
/// <c>UBLExtensions</c> ورمز QR، وتُحقن في قالب الفاتورة.
/// </summary>
public static class ZatcaSigner
{
    /// <summary>قيمة هاش الفاتورة السابقة (PIH) المعتمدة لأول فاتورة.</summary>
    public const string FirstPih =
        "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";

    /// <summary>
    /// Namespace URIs written as prefix declarations: NsDs on ds:Signature and on hash-form leaves,
    /// NsXades on QualifyingProperties.
    /// </summary>
    private const string NsDs = "http://www.w3.org/2000/09/xmldsig#";
    private const string NsXades = "http://uri.etsi.org/01903/v1.3.2#";
    private const string Sha256Uri = "http://www.w3.org/2001/04/xmlenc#sha256";
    /// <summary>
    /// Constructor argument for the outer SignedProperties writer; the inner writer is given 10.
    /// </summary>
    private const int PropsDepth = 9;

    /// <summary>
    /// هاش الفاتورة: SHA-256 لنص الإدخال المعدّ للهاش بترميز Base64.
    /// </summary>
    public static string InvoiceHash(string hashInput) =>
        Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(hashInput)));

    /// <summary>
    /// Takes the lowercase hex text of SHA-256 and Base64-encodes those ASCII bytes, not the 32 raw
    /// bytes. The result is 88 characters, where InvoiceHash gives 44.
    /// </summary>
    public static string HexBase64(string text) => Convert.ToBase64String(
        Encoding.UTF8.GetBytes(Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant()));

    /// <summary>
    /// Removes PEM armour lines and all whitespace, leaving bare Base64. The certificate digest is
    /// therefore computed over this exact text, not over DER bytes.
    /// </summary>
    public static string CertificateBody(string pemOrBase64) =>
        string.Concat(pemOrBase64.Replace("-----BEGIN CERTIFICATE-----", "")
                   .Replace("-----END CERTIFICATE-----", "")
                   .Where(c => !char.IsWhiteSpace(c)));

    /// <summary>
    /// Accepts PEM or bare Base64 because it strips again before decoding; Convert.FromBase64String
    /// throws FormatException on invalid input.
    /// </summary>
    public static X509Certificate2 LoadCertificate(string body) =>
        X509CertificateLoader.LoadCertificate(Convert.FromBase64String(CertificateBody(body)));

    /// <summary>
    /// SerialNumber is hex, and the leading "0" keeps a first digit of 8–F from parsing as
    /// negative. For example, "FF" alone gives -1, while "0FF" gives 255.
    /// </summary>
    public static string SerialDecimal(X509Certificate2 cert) =>
        System.Numerics.BigInteger.Parse("0" + cert.SerialNumber,
            System.Globalization.NumberStyles.HexNumber,
            System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>يحمّل المفتاح الخاص من نص PEM.</summary>
    public static ECDsa LoadPrivateKey(string pem)
    {
        // The caller owns the returned key and must dispose it.
        var key = ECDsa.Create();
        key.ImportFromPem(pem);
        return key;
    }

    /// <summary>يوقّع النص المولَّد — لا يُعدّل عليه لاحقًا.</summary>
    public static SignedInvoice Sign(
        UblTemplate template, UblInvoice model, string certificate, ECDsa privateKey,
        DateTimeOffset signingTime, string sellerName, string sellerVat)
    {
        // Hashes only the template's prepared hash input, so the extensions and QR inserted later
        // do not affect it.
        var invoiceHash = InvoiceHash(template.HashInput);
        // SignData hashes these 32 bytes again with SHA-256 before signing, and Verify repeats
        // exactly this step. The signature is DER-encoded rather than r||s.
        var hashBytes = Convert.FromBase64String(invoiceHash);
        var signature = Convert.ToBase64String(
            privateKey.SignData(hashBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));

        var certBody = CertificateBody(certificate);
        // Disposed when Sign returns, after Qr has read its public key and signature.
        using var cert = LoadCertificate(certBody);
        // UTC with whole seconds and no offset suffix.
        var time = signingTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var digest = HexBase64(certBody);
        var issuer = cert.IssuerName.Name;
        var serial = SerialDecimal(cert);

        // The embedded form omits namespace declarations, while the hash form declares them. The
        // digest comes from the hash form, and both calls must get identical arguments, or
        // propsDigest will not match the embedded content.
        var signedProperties = SignedProperties(time, digest, issuer, serial, forHashing: false);
        var propsDigest = HexBase64(SignedProperties(time, digest, issuer, serial, forHashing: true));

        var extensions = Extensions(invoiceHash, propsDigest, signature, certBody, signedProperties);
        var qr = Qr(model, sellerName, sellerVat, invoiceHash, signature, cert);

        var xml = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
                + template.Template
                    .Replace("\u0001UBL-EXTENSIONS\u0001", extensions)
                    .Replace("\u0001QR\u0001", qr);
        return new SignedInvoice(xml, invoiceHash, signature, qr);
    }

    /// <summary>
    /// Writes the outer element by hand and the nested certificate details through a second writer,
    /// then appends that writer's output raw.
    /// </summary>
    internal static string SignedProperties(string time, string certDigest, string issuer, string serial, bool forHashing)
    {
        // في النسخة المُضمنة في الوثيقة تُعرَّف xmlns:ds وxmlns:xades على عقد أعلى؛ عند
        // حساب الهاش تُقصّ العقدة من سياقها، فتُكتب هاتان البادئتان صراحة على العقد
        // التي تستخدمهما.
        var autonomous = forHashing
            ? new[] { ("xmlns:ds", NsDs) }
            : Array.Empty<(string, string)>();

        var sb = new CanonicalXmlWriter(PropsDepth);
        // Only the hash form declares xmlns:xades on the root, because the embedded copy inherits
        // it from QualifyingProperties.
        if (!forHashing) sb.Raw("<xades:SignedProperties Id=\"xadesSignedProperties\">");
        else sb.Raw("<xades:SignedProperties xmlns:xades=\"http://uri.etsi.org/01903/v1.3.2#\" Id=\"xadesSignedProperties\">");
        var inner = new CanonicalXmlWriter(10);
        inner.Open("xades:SignedSignatureProperties")
            .Leaf("xades:SigningTime", time)
            .Open("xades:SigningCertificate")
            .Open("xades:Cert")
            .Open("xades:CertDigest");
        // The autonomous pairs are spread first, so xmlns:ds comes before Algorithm, matching
        // canonical XML's namespace-before-attribute order.
        inner.Empty("ds:DigestMethod", [.. autonomous, ("Algorithm", Sha256Uri)]);
        inner.Leaf("ds:DigestValue", certDigest, autonomous)
            .Close("xades:CertDigest")
            .Open("xades:IssuerSerial")
            .Leaf("ds:X509IssuerName", issuer, autonomous)
            .Leaf("ds:X509SerialNumber", serial, autonomous)
            .Close("xades:IssuerSerial")
            .Close("xades:Cert")
            .Close("xades:SigningCertificate")
            .Close("xades:SignedSignatureProperties");
        sb.Raw(inner.ToString());

        // The closing tag goes on its own line, after the inner content.
        sb.NewLine().Raw("</xades:SignedProperties>");
        return sb.ToString();
    }

    private static string Extensions(string invoiceHash, string propsDigest, string signature, string certBody,
        string signedProperties)
    {
        var e = new CanonicalXmlWriter(1)
            .Raw("<ext:UBLExtensions>")
            .Enter();

        // Declares the sig, sac and sbc prefixes here; ext and cbc are not declared in this block.
        e.Open("ext:UBLExtension")
            .Leaf("ext:ExtensionURI", "urn:oasis:names:specification:ubl:dsig:enveloped:xades")
            .Open("ext:ExtensionContent")
            .Open("sig:UBLDocumentSignatures",
            ("xmlns:sig", "urn:oasis:names:specification:ubl:schema:xsd:CommonSignatureComponents-2"),
            ("xmlns:sac", "urn:oasis:names:specification:ubl:schema:xsd:SignatureAggregateComponents-2"),
            ("xmlns:sbc", "urn:oasis:names:specification:ubl:schema:xsd:SignatureBasicComponents-2"))
            .Open("sac:SignatureInformation")
            .Leaf("cbc:ID", "urn:oasis:names:specification:ubl:signature:1")
            .Leaf("sbc:ReferencedSignatureID", "urn:oasis:names:specification:ubl:signature:Invoice")
            .Open("ds:Signature", ("xmlns:ds", NsDs), ("Id", "signature"))
            .Open("ds:SignedInfo");

        e.Empty("ds:CanonicalizationMethod", ("Algorithm", "http://www.w3.org/2006/12/xml-c14n11"));
        e.Empty("ds:SignatureMethod", ("Algorithm", "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256"));
        // المرجع الأول: الفاتورة بعد استبعاد الامتدادات والتوقيع ورمز QR
        e.Open("ds:Reference", ("Id", "invoiceSignedData"), ("URI", ""))
            .Open("ds:Transforms");

        // The first reference excludes the extensions, cac:Signature and the QR document
        // reference. This is why inserting them after hashing leaves invoiceHash valid.
        foreach (var xpath in new[]
        {
            "not(//ancestor-or-self::ext:UBLExtensions)",
            "not(//ancestor-or-self::cac:Signature)",
            "not(//ancestor-or-self::cac:AdditionalDocumentReference[cbc:ID='QR'])"
        })
        {
            e.Open("ds:Transform", ("Algorithm", "http://www.w3.org/TR/1999/REC-xpath-19991116"))
             .Leaf("ds:XPath", xpath)
             .Close("ds:Transform");
        }

        e.Empty("ds:Transform", ("Algorithm", "http://www.w3.org/2006/12/xml-c14n11"));
        e.Close("ds:Transforms");
        e.Empty("ds:DigestMethod", ("Algorithm", Sha256Uri));
        // The same Base64 of raw hash bytes that was signed and placed in the QR.
        e.Leaf("ds:DigestValue", invoiceHash)
            .Close("ds:Reference");

        // The URI must match the Id written by SignedProperties, so renaming one requires renaming
        // the other.
        e.Open("ds:Reference",
            ("Type", "http://www.w3.org/2000/09/xmldsig#SignatureProperties"),
            ("URI", "#xadesSignedProperties"));
        e.Empty("ds:DigestMethod", ("Algorithm", Sha256Uri));
        e.Leaf("ds:DigestValue", propsDigest)
            .Close("ds:Reference")

            .Close("ds:SignedInfo");
        e.Leaf("ds:SignatureValue", signature);
        // Carries the same certificate text that HexBase64 digested for CertDigest.
        e.Open("ds:KeyInfo")
            .Open("ds:X509Data")
            .Leaf("ds:X509Certificate", certBody)
            .Close("ds:X509Data")
            .Close("ds:KeyInfo");

        // Declares the xades namespace that the embedded SignedProperties relies on; Target
        // matches the ds:Signature Id.
        e.Open("ds:Object")
            .Open("xades:QualifyingProperties", ("xmlns:xades", NsXades), ("Target", "signature"));
        // Inserted verbatim.
        e.NewLine().Raw(signedProperties);
        e.Close("xades:QualifyingProperties")
            .Close("ds:Object")

            .Close("ds:Signature")
            .Close("sac:SignatureInformation")
            .Close("sig:UBLDocumentSignatures")
            .Close("ext:ExtensionContent")
            .Close("ext:UBLExtension");

        e.Exit().NewLine().Raw("</ext:UBLExtensions>");
        return e.ToString();
    }

    /// <summary>
    /// رمز الاستجابة السريعة بترميز TLV.
    /// - الفواتير المبسطة: الحقول من 1 إلى 9، منها المفتاح العام (8) وتوقيع الشهادة (9).
    /// - الفواتير القياسية: الحقول من 1 إلى 8 بدون توقيع الشهادة.
    /// </summary>
    public static string Qr(UblInvoice model, string sellerName, string sellerVat,
        string hash, string signature, X509Certificate2 cert)
    {
        using var ms = new MemoryStream();
        // Each text field is encoded as UTF-8 before length checking, so multi-byte names reach
        // the limit sooner.
        void Text(byte tag, string value) => Tlv(ms, tag, Encoding.UTF8.GetBytes(value));

        Text(1, sellerName);
        Text(2, sellerVat);
        Text(3, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{model.IssueDate:yyyy-MM-dd}T{model.IssueTime:HH:mm:ss}"));
        Text(4, UblInvoiceWriter.Money(model.TaxInclusive));
        Text(5, UblInvoiceWriter.Money(model.TaxTotal));
        Text(6, hash);
        Text(7, signature);
        // Tag 8 is the DER SubjectPublicKeyInfo bytes, not text.
        Tlv(ms, 8, cert.PublicKey.ExportSubjectPublicKeyInfo());
        // الحقل التاسع توقيع الجهة المُصدِرة على الشهادة، ويُرفق بالفواتير المبسطة فقط.
        if (model.Simplified) Tlv(ms, 9, CertificateSignature(cert));
        return Convert.ToBase64String(ms.ToArray());
    }

    /// <summary>
    /// The length is a single byte, so any field over 255 bytes throws instead of being truncated.
    /// </summary>
    private static void Tlv(Stream s, byte tag, byte[] value)
    {
        if (value.Length > 255)
            throw new InvalidOperationException($"حقل QR رقم {tag} أطول من 255 بايت.");
        s.WriteByte(tag);
        s.WriteByte((byte)value.Length);
        s.Write(value);
    }

    public static byte[] CertificateSignature(X509Certificate2 cert)
    {
        // The certificate is SEQUENCE { tbsCertificate, signatureAlgorithm, signatureValue }. The
        // first two are skipped, and the signature's bit string is returned without its unused-bit
        // count.
        var der = new AsnReader(cert.RawData, AsnEncodingRules.DER);
        var reader = der.ReadSequence();
        reader.ReadEncodedValue();
        reader.ReadEncodedValue();
        return reader.ReadBitString(out _);
    }

    /// <summary>يفك ترميز رمز QR من صيغة TLV.</summary>
    public static IReadOnlyDictionary<int, byte[]> DecodeQr(string base64)
    {
        var bytes = Convert.FromBase64String(base64);
        var result = new Dictionary<int, byte[]>();
        var i = 0;
        // Reads tag/length pairs until fewer than two bytes remain. A repeated tag overwrites the
        // earlier value.
        while (i + 2 <= bytes.Length)
        {
            var tag = bytes[i];
            var len = bytes[i + 1];
            result[tag] = bytes[(i + 2)..(i + 2 + len)];
            i += 2 + len;
        }
        return result;
    }

    /// <summary>يتحقق من هاش النص ومن التوقيع بالمفتاح العام للشهادة.</summary>
    public static bool Verify(string hashInput, string hash, string signature, string certificate)
    {
        // Comparing the recomputed hash first rejects altered input without any key work.
        if (InvoiceHash(hashInput) != hash) return false;
        using var cert = LoadCertificate(certificate);
        // Returns null for a certificate without an EC key, which makes the result false.
        using var public1 = cert.GetECDsaPublicKey();
        // Verifies over the decoded hash bytes, mirroring Sign.
        return public1 is { } pub1 && pub1.VerifyData(Convert.FromBase64String(hash),
            Convert.FromBase64String(signature), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }

}
