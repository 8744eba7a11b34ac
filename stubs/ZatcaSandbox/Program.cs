// Stand-in for ZATCA's Fatoora e-invoicing API (https://gw-fatoora.zatca.gov.sa/e-invoicing/{developer-portal|simulation|core}/),
// which can't be reached from here. It is not ZATCA's code; its state lives in memory. It serves only the calls that
// Ralrotix's ZatcaHttpGateway makes, and does their work from what it receives:
// - compliance: checks the OTP (6 digits; on the developer portal ZATCA's fixed 123345), verifies the CSR and its template,
//   issues a certificate for the CSR's public key signed by its own ECDSA CA, and remembers the token and secret it hands out;
// - every other call: Basic token:secret must be one it issued (401 otherwise); production/csids needs the compliance
//   request id and a passed compliance check for every invoice kind the CSR enables;
// - invoices: decodes the base64 UBL, checks its UUID, its hash (SHA-256 of the canonical XML without UBLExtensions,
//   cac:Signature and the QR reference) against the request and the signature's digest, the signature against the issued
//   certificate, the seller's VAT number and the totals; answers REPORTED / CLEARED (with the cleared XML) or with
//   warnings (202) or errors (400), and 409 for an invoice already reported or cleared.
// Run: dotnet run --project stubs/ZatcaSandbox [-- --urls http://127.0.0.1:PORT]; it prints the address it listens on.
// Tests call ZatcaSandbox.StartAsync() in-process and pass the address as ZatcaHttpGateway's base-address override.
using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json.Serialization;
using System.Xml;

namespace Ralrotix.Stubs.ZatcaSandbox;

public static class ZatcaSandbox
{
    public static async Task Main(string[] args)
    {
        await using var app = Build(args.Length > 0 ? args : ["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        Console.WriteLine("ZATCA stand-in listening on " + string.Join(", ", app.Urls));
        await app.WaitForShutdownAsync();
    }

    /// <summary>Starts on 127.0.0.1 with a free port; returns the app (dispose it to stop) and its base address.</summary>
    public static async Task<(WebApplication App, string BaseAddress)> StartAsync()
    {
        var app = Build(["--urls", "http://127.0.0.1:0"]);
        await app.StartAsync();
        return (app, app.Urls.First().TrimEnd('/') + "/");
    }

    private static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var fatoora = new Fatoora();
        IResult Locked(Func<IResult> f) { lock (fatoora) return f(); }

        var api = app.MapGroup("/e-invoicing/{env}").AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.RouteValues["env"] is not ("developer-portal" or "simulation" or "core") ? (object?)Results.NotFound()
            : ctx.HttpContext.Request.Headers["Accept-Version"] != "V2" ? Fatoora.Fail("Invalid-Request-Version", "Accept-Version must be V2")
            : await next(ctx));
        api.MapPost("/compliance", (string env, HttpRequest r, CsrBody b) =>
            Locked(() => fatoora.Compliance(env, r.Headers["OTP"].ToString(), b.Csr)));
        api.MapPost("/production/csids", (string env, HttpRequest r, ProductionBody b) =>
            Locked(() => fatoora.Production(env, r, b.ComplianceRequestId)));
        api.MapPost("/compliance/invoices", (string env, HttpRequest r, InvoiceBody b) =>
            Locked(() => fatoora.Submit(env, r, b, "compliance")));
        api.MapPost("/invoices/reporting/single", (string env, HttpRequest r, InvoiceBody b) =>
            Locked(() => fatoora.Submit(env, r, b, "reporting")));
        api.MapPost("/invoices/clearance/single", (string env, HttpRequest r, InvoiceBody b) =>
            r.Headers["Clearance-Status"] == "1" ? Locked(() => fatoora.Submit(env, r, b, "clearance"))
            : Fatoora.Fail("Invalid-Clearance-Status", "Clearance-Status must be 1"));
        return app;
    }
}

internal sealed record CsrBody(string? Csr);

internal sealed record ProductionBody([property: JsonPropertyName("compliance_request_id")] string? ComplianceRequestId);

internal sealed record InvoiceBody(string? InvoiceHash, string? Uuid, string? Invoice);

internal sealed record Credential(string Env, bool Production, long RequestId, CertificateRequest Csr, X509Certificate2 Cert, string Secret)
{
    public HashSet<string> Passed { get; } = [];
    public HashSet<string> Accepted { get; } = [];
}

internal sealed class Fatoora
{
    private const string VatOid = "0.9.2342.19200300.100.1.1";
    /// <summary>
    /// The issuing key is generated anew for each Fatoora instance and kept only in memory, so
    /// certificates issued here chain to no ZATCA CA, and the tokens issued are forgotten when the
    /// process stops, unlike Fatoora's certificates, which ZATCA's own CA signs.
    /// </summary>
    private readonly ECDsa _caKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly X500DistinguishedName _caName = new("CN=ZATCA stand-in issuing CA, O=Ralrotix tests, C=SA");
    private readonly Dictionary<string, Credential> _issued = [];
    private long _lastRequestId = 1234567890000;

    public static IResult Fail(string code, string message) => Results.Json(new { code, message }, statusCode: 400);

    public IResult Compliance(string env, string otp, string? csrBase64)
    {
        if (otp.Length != 6 || !otp.All(char.IsAsciiDigit) || env == "developer-portal" && otp != "123345")
            return Fail("Invalid-OTP", "The provided OTP is invalid");
        CertificateRequest csr;
        try
        {
            var bytes = Convert.FromBase64String(csrBase64 ?? "");
            var text = Encoding.UTF8.GetString(bytes);
            const CertificateRequestLoadOptions options = CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions;
            csr = text.Contains("-----BEGIN")
                ? CertificateRequest.LoadSigningRequestPem(text, HashAlgorithmName.SHA256, options)
                : CertificateRequest.LoadSigningRequest(bytes, HashAlgorithmName.SHA256, options);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException or ArgumentException)
        {
            return CsrError("The CSR can't be read or its signature doesn't verify: " + ex.Message);
        }
        var template = env switch { "simulation" => "PREZATCA-Code-Signing", "core" => "ZATCA-Code-Signing", _ => "TSTZATCA-Code-Signing" };
        if (Template(csr) != template)
            return CsrError($"The CSR's certificate template must be {template} in this environment");
        if (San(csr.CertificateExtensions, VatOid) is not { Length: 15 })
            return CsrError("The CSR carries no 15-digit VAT number (SAN uid)");
        return Issue(env, false, csr);
    }

    public IResult Production(string env, HttpRequest r, string? requestId)
    {
        if (Caller(r, env, false) is not { } c) return Results.Unauthorized();
        if (requestId != c.RequestId.ToString(CultureInfo.InvariantCulture))
            return Fail("Invalid-Request-ID", "compliance_request_id doesn't match the compliance CSID");
        var title = San(c.Csr.CertificateExtensions, "2.5.4.12") ?? "";
        var missing = new[] { "standard", "simplified" }.Where((_, i) => title.Length > i && title[i] == '1')
            .SelectMany(kind => new[] { "388", "381", "383" }.Select(code => kind + " " + code)).Except(c.Passed).ToList();
        return missing.Count > 0
            ? Fail("Missing-ComplianceSteps", "Compliance checks not passed: " + string.Join(", ", missing))
            : Issue(env, true, c.Csr);
    }

    public IResult Submit(string env, HttpRequest r, InvoiceBody b, string mode)
    {
        if (Caller(r, env, mode != "compliance") is not { } c) return Results.Unauthorized();
        var errors = new List<object>();
        var warnings = new List<object>();
        var (simplified, type) = Inspect(c, b, mode, errors, warnings);
        var ok = errors.Count == 0;
        var repeat = ok && mode != "compliance" && !c.Accepted.Add(b.Uuid + "|" + b.InvoiceHash);
        if (ok && mode == "compliance") c.Passed.Add((simplified ? "simplified " : "standard ") + type);
        var reporting = mode == "reporting" || mode == "compliance" && simplified;
        // For a first accepted clearance, clearedInvoice echoes the submitted base64 XML
        // unchanged, whereas Fatoora returns the cleared invoice with its own cryptographic stamp
        // and QR code added.
        return Results.Json(new
        {
            validationResults = new
            {
                infoMessages = Array.Empty<object>(),
                warningMessages = warnings,
                errorMessages = errors,
                status = !ok ? "ERROR" : warnings.Count > 0 ? "WARNING" : "PASS",
            },
            reportingStatus = reporting ? ok ? "REPORTED" : "NOT_REPORTED" : null,
            clearanceStatus = reporting ? null : ok ? "CLEARED" : "NOT_CLEARED",
            clearedInvoice = !reporting && ok && !repeat ? b.Invoice : null,
        }, statusCode: !ok ? 400 : repeat ? 409 : warnings.Count > 0 ? 202 : 200);
    }

    private static (bool Simplified, string? Type) Inspect(Credential c, InvoiceBody b, string mode, List<object> errors, List<object> warnings)
    {
        void Error(string code, string message) => errors.Add(Message("ERROR", code, message));
        XmlDocument Load()
        {
            var d = new XmlDocument { PreserveWhitespace = true };
            d.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(b.Invoice ?? "")));
            return d;
        }
        XmlDocument doc, forHash;
        try { (doc, forHash) = (Load(), Load()); }
        catch (Exception ex) when (ex is FormatException or XmlException)
        {
            Error("invalid-invoice", "The invoice isn't base64 of a UBL XML document: " + ex.Message);
            return (mode == "reporting", null);
        }
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
        ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        ns.AddNamespace("ext", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2");
        ns.AddNamespace("ds", "http://www.w3.org/2000/09/xmldsig#");
        string? V(string xpath) => doc.SelectSingleNode(xpath, ns)?.InnerText.Trim();
        decimal D(string xpath) => decimal.TryParse(V(xpath), CultureInfo.InvariantCulture, out var d) ? d : 0m;

        var type = V("/*/cbc:InvoiceTypeCode");
        var simplified = doc.SelectSingleNode("/*/cbc:InvoiceTypeCode/@name", ns)?.Value?.StartsWith("02", StringComparison.Ordinal) == true;
        if (type is not ("388" or "381" or "383")) Error("invalid-invoice-type", "InvoiceTypeCode must be 388, 381 or 383");
        if (mode == "reporting" && !simplified) Error("invalid-invoice-type", "Only simplified invoices are reported; standard ones are cleared");
        if (mode == "clearance" && simplified) Error("invalid-invoice-type", "Only standard invoices are cleared; simplified ones are reported");
        if (!string.Equals(V("/*/cbc:UUID"), b.Uuid, StringComparison.OrdinalIgnoreCase))
            Error("invalid-invoice-uuid", "The UUID in the request doesn't match the invoice's cbc:UUID");

        foreach (var xpath in new[] { "/*/ext:UBLExtensions", "/*/cac:Signature", "/*/cac:AdditionalDocumentReference[cbc:ID='QR']" })
            if (forHash.SelectSingleNode(xpath, ns) is { } node) node.ParentNode!.RemoveChild(node);
        var c14n = new XmlDsigC14NTransform();
        c14n.LoadInput(forHash);
        var hash = Convert.ToBase64String(SHA256.HashData((Stream)c14n.GetOutput(typeof(Stream))));
        if (hash != b.InvoiceHash) Error("invalid-invoice-hash", "The invoiceHash in the request doesn't match the hash of the invoice XML");
        if (V("//ds:Reference[@Id='invoiceSignedData']/ds:DigestValue") != hash)
            Error("invalid-signed-hash", "The signature's invoiceSignedData digest doesn't match the hash of the invoice XML");
        if (V("//ds:X509Certificate") != Convert.ToBase64String(c.Cert.RawData))
            Error("invalid-certificate", "The invoice isn't signed with the certificate issued for these credentials");
        else if (!Verifies(c.Cert, hash, V("//ds:SignatureValue")))
            Error("invalid-signature", "The signature doesn't verify with the issued certificate");

        if (V("/*/cac:AccountingSupplierParty/cac:Party/cac:PartyTaxScheme/cbc:CompanyID") != San(c.Cert.Extensions.Cast<X509Extension>(), VatOid))
            Error("seller-vat-mismatch", "The seller's VAT number isn't the one in the certificate");
        if (!long.TryParse(V("/*/cac:AdditionalDocumentReference[cbc:ID='ICV']/cbc:UUID"), out var icv) || icv < 1)
            Error("invalid-icv", "The invoice counter (ICV) is missing or not a positive number");
        if (string.IsNullOrEmpty(V("/*/cac:AdditionalDocumentReference[cbc:ID='PIH']/cac:Attachment/cbc:EmbeddedDocumentBinaryObject")))
            Error("missing-pih", "The previous invoice hash (PIH) is missing");
        if (D("/*/cac:LegalMonetaryTotal/cbc:TaxInclusiveAmount") != D("/*/cac:LegalMonetaryTotal/cbc:TaxExclusiveAmount") + D("/*/cac:TaxTotal[1]/cbc:TaxAmount"))
            Error("BR-CO-15", "Invoice total with VAT must equal the total without VAT plus the total VAT");
        if (!simplified && string.IsNullOrEmpty(V("/*/cac:AccountingCustomerParty/cac:Party/cac:PartyTaxScheme/cbc:CompanyID")))
            warnings.Add(Message("WARNING", "buyer-vat-missing", "A standard invoice should carry the buyer's VAT number"));
        return (simplified, type);
    }

    private static object Message(string type, string code, string message) =>
        new { type, code, category = "stand-in", message, status = type };

    private static bool Verifies(X509Certificate2 cert, string hash, string? signature)
    {
        try
        {
            using var key = cert.GetECDsaPublicKey()!;
            return key.VerifyData(Convert.FromBase64String(hash), Convert.FromBase64String(signature ?? ""),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch (FormatException) { return false; }
    }

    private IResult Issue(string env, bool production, CertificateRequest csr)
    {
        var serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7F;
        var now = DateTimeOffset.UtcNow;
        var cert = csr.Create(_caName, X509SignatureGenerator.CreateForECDsa(_caKey), now.AddMinutes(-5), now.AddYears(production ? 5 : 1), serial);
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(Convert.ToBase64String(cert.RawData)));
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var requestId = ++_lastRequestId;
        _issued[token] = new Credential(env, production, requestId, csr, cert, secret);
        return Results.Json(new
        {
            requestID = requestId,
            tokenType = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3",
            dispositionMessage = "ISSUED",
            binarySecurityToken = token,
            secret,
        });
    }

    private Credential? Caller(HttpRequest r, string env, bool production)
    {
        var header = r.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return null;
        try
        {
            var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..]));
            var i = pair.IndexOf(':');
            return i > 0 && _issued.TryGetValue(pair[..i], out var c) && c.Secret == pair[(i + 1)..]
                   && c.Env == env && c.Production == production ? c : null;
        }
        catch (FormatException) { return null; }
    }

    private static IResult CsrError(string message) =>
        Results.Json(new { errors = new[] { new { code = "Invalid-CSR", message } } }, statusCode: 400);

    private static string? Template(CertificateRequest csr)
    {
        if (csr.CertificateExtensions.FirstOrDefault(e => e.Oid?.Value == "1.3.6.1.4.1.311.20.2") is not { } ext) return null;
        var reader = new AsnReader(ext.RawData, AsnEncodingRules.DER);
        return reader.ReadCharacterString((UniversalTagNumber)reader.PeekTag().TagValue);
    }

    /// <summary>An attribute of the directoryName in the subject-alternative-name extension (VAT number, invoice kinds).</summary>
    private static string? San(IEnumerable<X509Extension> extensions, string oid)
    {
        if (extensions.FirstOrDefault(e => e.Oid?.Value == "2.5.29.17") is not { } san) return null;
        try
        {
            var name = new AsnReader(san.RawData, AsnEncodingRules.DER).ReadSequence()
                .ReadSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)).ReadEncodedValue();
            return new X500DistinguishedName(name.Span).EnumerateRelativeDistinguishedNames()
                .FirstOrDefault(n => n.GetSingleElementType().Value == oid)?.GetSingleElementValue();
        }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException or InvalidOperationException)
        {
            return null;
        }
    }
}
