using System.Formats.Asn1;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Ralrotix.Application.Backup;
using Ralrotix.Application.Common;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Application.Identity;
using Ralrotix.Application.Licensing;
using Ralrotix.Application.Operations;

namespace Ralrotix.Tests;

public class ApplicationRuleTests
{
    // ── Licence: every token signed here is one the policy must refuse ──

    private const string Device = "device-1";
    /// <summary>
    /// Fixed clock. The claims are issued one day before it, are due for refresh ten days after it,
    /// and expire thirty days after it.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
    private static readonly LicenseClaims Claims = new()
    {
        Product = RalrotixProducts.Accounting, Device = Device, Status = "active", Billing = "monthly", PlanName = "أساسي",
        IssuedAt = Now.AddDays(-1).ToUnixTimeSeconds(), ExpiresAt = Now.AddDays(30).ToUnixTimeSeconds(), RefreshBy = Now.AddDays(10).ToUnixTimeSeconds(),
    };

    /// <summary>
    /// Base64url without padding, the form each part of the token uses.
    /// </summary>
    private static string B64U(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Signs <paramref name="signed"/> (never a passing claim set) and shows <paramref name="shown"/> in the token.</summary>
    private static LicenseStatus Refused(LicenseClaims signed, LicenseClaims? shown = null)
    {
        // A fresh key per call. Its public key is the one passed to Evaluate, so only the claims
        // can make the token fail.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var sig = key.SignData(JsonSerializer.SerializeToUtf8Bytes(signed), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        // The shown payload may differ from the signed one, which lets a test edit claims after
        // signing.
        var token = B64U(JsonSerializer.SerializeToUtf8Bytes(shown ?? signed)) + "." + B64U(sig);
        var status = LicensePolicy.Evaluate(token, key.ExportSubjectPublicKeyInfoPem(), Device, Now, null, new DateOnly(2026, 1, 1));
        Assert.Equal(LicenseMode.ReadOnly, status.Mode);
        Assert.False(status.CanPost);
        return status;
    }

    [Fact]
    public void License_NoToken_IsUnlicensed()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var status = LicensePolicy.Evaluate(null, key.ExportSubjectPublicKeyInfoPem(), Device, Now, null, new DateOnly(2026, 1, 1));
        Assert.Equal(LicenseMode.Unlicensed, status.Mode);
        Assert.False(status.CanPost);
    }

    [Fact]
    public void License_PayloadEditedAfterSigning_IsInvalid()
        => Assert.Null(Refused(Claims with { Device = "device-2" }, shown: Claims).Claims);   // device edited to this one

    [Theory]
    [InlineData(RalrotixProducts.Workshop, Device, "ترخيص لبرنامج آخر")]
    [InlineData(RalrotixProducts.Accounting, "device-2", "ترخيص لجهاز آخر")]
    public void License_OtherProductOrDevice_IsReadOnly(string product, string device, string title)
        => Assert.Equal(title, Refused(Claims with { Product = product, Device = device }).Title);

    /// <summary>
    /// Expiry is exclusive: a licence whose ExpiresAt equals the current instant is already
    /// expired.
    /// </summary>
    [Fact]
    public void License_ExpiresAtTheExpiryInstant()
        => Assert.Equal("انتهى الاشتراك", Refused(Claims with { ExpiresAt = Now.ToUnixTimeSeconds() }).Title);

    // ── Passwords ──

    public static TheoryData<string, string> Passwords => new()
    {
        { "كلمةسر2025", "" },                         // exactly MinLength, Arabic letters count
        { "abcdefgh1", "password.too_short" },
        { new string('a', 128) + "1", "password.too_long" },
        { "abcdefghijk", "password.weak" },
        { "12345678901", "password.weak" },
        { "xAHMED12345", "password.contains_username" },
    };

    /// <summary>
    /// An empty code means Validate threw nothing. The data shows that 10 characters pass, 9 and
    /// 129 fail, letters only or digits only are weak, and the user name is found regardless of
    /// case.
    /// </summary>
    [Theory]
    [MemberData(nameof(Passwords))]
    public void PasswordPolicy_Validate(string password, string code)
        => Assert.Equal(code, (Record.Exception(() => PasswordPolicy.Validate(password, "ahmed")) as ValidationException)?.Code ?? "");

    // ── Backup ──

    private const string Recovery = "MGLR-ABCDE-FGHIJ-KLMNO-PQRST-UVWX2";
    /// <summary>
    /// The same key typed without its prefix, in lower case, with spaces for some hyphens and
    /// blanks at both ends.
    /// </summary>
    private const string RecoveryTyped = " abcde fghij-klmno pqrst uvwx2 ";

    [Fact]
    public void RecoveryKey_IgnoresCaseSpacesAndPrefix()
    {
        Assert.True(RecoveryKey.IsValid(RecoveryTyped));
        // Dropping the last character makes the key invalid.
        Assert.False(RecoveryKey.IsValid(Recovery[..^1]));
        Assert.Equal(Recovery, RecoveryKey.Format(RecoveryTyped));
        // The key id comes from the normalised key, so both spellings give the same id.
        Assert.Equal(RecoveryKey.KeyIdHex(Recovery), RecoveryKey.KeyIdHex(RecoveryTyped.ToUpperInvariant()));
    }

    [Fact]
    public void BackupArchive_CreateThenExtract_RestoresDbAndKey()
    {
        var dir = Directory.CreateTempSubdirectory("ralrotix-backup-").FullName;
        try
        {
            var db = Path.Combine(dir, "src.db");
            var bytes = RandomNumberGenerator.GetBytes(1024 * 1024 + 100);   // > one 1 MiB frame
            File.WriteAllBytes(db, bytes);
            var bak = Path.Combine(dir, "b.bak");
            // "00ff" is stored with the database and comes back from Extract as dbKey.
            BackupArchive.Create(bak, Recovery, new BackupManifest { Tenant = "t1" }, db, "00ff");
            // The key id can be read from the archive without the recovery key.
            Assert.Equal(RecoveryKey.KeyIdHex(Recovery), BackupArchive.ReadKeyId(bak));

            var (manifest, dbPath, dbKey) = BackupArchive.Extract(bak, RecoveryTyped, Path.Combine(dir, "out"));
            Assert.Equal(bytes, File.ReadAllBytes(dbPath));
            Assert.Equal(("00ff", "t1", bytes.LongLength), (dbKey, manifest.Tenant, manifest.DbSize));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void BackupArchive_Decrypt_RefusesOtherKeyAndDroppedLastFrame()
    {
        var enc = new MemoryStream();
        BackupArchive.Encrypt(new MemoryStream(new byte[1024 * 1024 + 1]), enc, Recovery);   // last frame: 1 byte
        var file = enc.ToArray();
        // A key that differs in one group must fail outright rather than produce output.
        Assert.Throws<BackupException>(() => BackupArchive.Decrypt(new MemoryStream(file), Stream.Null, "MGLR-ZZZZZ-FGHIJ-KLMNO-PQRST-UVWX2"));
        // The slice drops the whole final frame, the one holding the single trailing byte.
        // Decryption must still refuse the shortened file.
        Assert.Throws<BackupException>(() => BackupArchive.Decrypt(new MemoryStream(file[..^(1 + 4 + 1 + 16)]), Stream.Null, Recovery));
    }

    // ── Spreadsheets ──

    [Fact]
    public void ImportTemplate_ReadsBackAsWritten()
    {
        var ms = new MemoryStream();
        ImportService.WriteTemplate(ImportKind.Products, ms);
        ms.Position = 0;
        var rows = Spreadsheet.Read(ms, "نموذج.xlsx");
        var cols = ImportService.Columns(ImportKind.Products);
        Assert.Equal(cols.Select(c => c.Required ? c.Header + " *" : c.Header), rows[0]);
        Assert.Equal(cols.Select(c => c.Example), rows[1]);   // "1.50" and the 13-digit barcode keep their text
    }

    [Fact]
    public void Spreadsheet_SkippedCellsPastColumnZ_ReadAsEmpty()
    {
        var ms = new MemoryStream();
        // 28 columns put the last value in column AB, past Z. The 26 null cells between come back
        // as empty strings, and 5m comes back as "5".
        var row = new object[28];
        (row[0], row[27]) = ("x", 5m);
        Spreadsheet.WriteXlsx(ms, "s", Enumerable.Range(0, 28).Select(i => "h" + i).ToList(), [row], []);
        ms.Position = 0;
        var read = Spreadsheet.Read(ms, "t.XLSX");
        Assert.Equal("h27", read[0][27]);
        string[] expected = ["x", .. Enumerable.Repeat("", 26), "5"];
        Assert.Equal(expected, read[1]);
    }

    [Fact]
    public void Spreadsheet_ReadsCsvWithBomSemicolonsAndQuotes()
    {
        // Read strips the BOM, splits on semicolons, turns doubled quotes into one and keeps a
        // newline inside quotes. "1,50" stays text.
        var csv = "\uFEFFالرمز;الاسم;السعر\r\nP1;\"ماء; \"\"زمزم\"\"\";1,50\r\nP2;\"سطر\nثان\";2\r\n";
        var rows = Spreadsheet.Read(new MemoryStream(Encoding.UTF8.GetBytes(csv)), "a.csv");
        Assert.Equal<string[]>([["الرمز", "الاسم", "السعر"], ["P1", "ماء; \"زمزم\"", "1,50"], ["P2", "سطر\nثان", "2"]], rows);
    }

    // ── Barcodes ──

    private static string? Scan(bool[] modules, ZXing.OneD.OneDReader reader)
    {
        // Draws the modules as an 8-row image at 2 pixels per module, with 10 blank modules on
        // each side. For 95 modules that is (95 + 20) * 2 = 230 pixels across.
        const int quiet = 10, scale = 2, height = 8;
        int w = (modules.Length + 2 * quiet) * scale;
        var lum = new byte[w * height];
        for (int i = 0; i < lum.Length; i++)
        {
            // The pixel column divided by scale gives the module index, shifted by the quiet zone.
            // Indices outside the modules stay white.
            int m = i % w / scale - quiet;
            lum[i] = m >= 0 && m < modules.Length && modules[m] ? (byte)0 : (byte)255;
        }
        var source = new ZXing.RGBLuminanceSource(lum, w, height, ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
        return reader.decode(new ZXing.BinaryBitmap(new ZXing.Common.GlobalHistogramBinarizer(source)))?.Text;
    }

    [Fact]
    public void Barcodes_InternalEan13_HasCheckDigitAScannerAccepts()
    {
        var code = Barcodes.InternalEan13(12345);
        // Worked check digit: 2,0,0,0,0,0,0,1,2,3,4,5 weighted 1,3,1,3,… sum to 35, so the check
        // digit is 5.
        Assert.Equal("2000000123455", code);
        var bars = Barcodes.Encode(code);
        Assert.Equal(BarcodeFormat.Ean13, bars.Format);
        Assert.Equal(code, Scan(bars.Modules, new ZXing.OneD.EAN13Reader()));
    }

    [Fact]
    public void Barcodes_WrongCheckDigit_FallsBackToCode128_NonAsciiRefused()
    {
        // The same digits ending in 4 fail the check, so Encode falls back to Code 128 and keeps
        // the text as given.
        var bars = Barcodes.Encode("2000000123454");
        Assert.Equal(BarcodeFormat.Code128, bars.Format);
        Assert.Equal("2000000123454", Scan(bars.Modules, new ZXing.OneD.Code128Reader()));
        Assert.Throws<ValidationException>(() => Barcodes.Encode("صنف1"));
    }

    // ── ZATCA ──

    private const string Vat = "399999999900003";
    private static readonly CsrInput Csr = new(ZatcaEnvironment.Simulation, "TST-886431145-Ralrotix",
        "1-Ralrotix|2-1.0|3-ed22f1d8-e6a2-1118-9b58-d9a8f11e445f", "مؤسسة رالروتكس", "الفرع الرئيسي", Vat, "1100", "Tabuk", "Retail");

    private static CertificateRequest LoadCsr(string pem) =>
        CertificateRequest.LoadSigningRequestPem(pem, HashAlgorithmName.SHA256, CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);

    [Fact]
    public void ZatcaCsr_SignedSecp256k1RequestWithVatAndTemplate()
    {
        var csr = ZatcaCsr.Create(Csr);
        var request = LoadCsr(csr.CsrPem);   // checks the request's own signature
        using var key = ZatcaSigner.LoadPrivateKey(csr.PrivateKeyPem);
        Assert.Equal("1.3.132.0.10", key.ExportParameters(false).Curve.Oid.Value);
        Assert.Equal(Vat, ZatcaCertificates.VatOfCsr(csr.CsrPem));
        var template = request.CertificateExtensions.Single(e => e.Oid?.Value == "1.3.6.1.4.1.311.20.2");
        Assert.Equal("PREZATCA-Code-Signing", new AsnReader(template.RawData, AsnEncodingRules.DER).ReadCharacterString(UniversalTagNumber.PrintableString));
        // A VAT number starting with an Arabic-Indic digit is refused.
        Assert.Throws<ArgumentException>(() => ZatcaCsr.Create(Csr with { VatNumber = "٣99999999900003" }));
    }

    [Fact]
    public void ZatcaSigner_SignedInvoice_HashQrAndXmlAgree()
    {
        var csr = ZatcaCsr.Create(Csr);
        using var key = ZatcaSigner.LoadPrivateKey(csr.PrivateKeyPem);
        // Issues a certificate for the CSR's own key, valid one day either side of now, so the
        // signer has one to embed.
        using var cert = LoadCsr(csr.CsrPem).Create(new X500DistinguishedName("CN=Test CA"), X509SignatureGenerator.CreateForECDsa(key),
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1), [0x1f, 0x2e]);
        var seller = new UblParty("مؤسسة رالروتكس", Vat, "CRN", "1010010000", new UblAddress("شارع الملك", "1234", "5678", "الروضة", "تبوك", "47912"));
        var model = new UblInvoice("INV-1", Guid.NewGuid(), new DateOnly(2026, 3, 1), new TimeOnly(9, 30, 0), UblDocumentType.Invoice, true,
            null!, null!, "10", 1, ZatcaSigner.FirstPih, seller, null, null,
            [new UblLine(1, "ماء", 2m, 100m, 100m, 0m, "S", 15m, 15m, null, null)], [new UblTaxSubtotal("S", 15m, 100m, 15m, null, null)], 100m, 15m, null);

        var culture = CultureInfo.CurrentCulture;
        // Writing and signing run under ar-SA, so any culture-dependent formatting would change
        // the strings asserted below. The finally block restores the culture for other tests.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("ar-SA");   // as the desktop runs
        UblTemplate template;
        SignedInvoice signed;
        try
        {
            template = UblInvoiceWriter.Write(model);
            signed = ZatcaSigner.Sign(template, model, cert.ExportCertificatePem(), key, Now, "مؤسسة رالروتكس", Vat);
        }
        finally { CultureInfo.CurrentCulture = culture; }

        Assert.Equal(ZatcaSigner.FirstPih, ZatcaSigner.HexBase64("0"));
        Assert.True(ZatcaSigner.Verify(template.HashInput, signed.InvoiceHash, signed.SignatureValue, cert.ExportCertificatePem()));
        var qr = ZatcaSigner.DecodeQr(signed.Qr);
        // Reads QR tag t as UTF-8. Tags 1 to 5 hold the seller, the VAT number, the timestamp, the
        // total with VAT (100 + 15 = 115.00) and the VAT (15.00).
        string Tag(int t) => Encoding.UTF8.GetString(qr[t]);
        Assert.Equal(("مؤسسة رالروتكس", Vat, "2026-03-01T09:30:00", "115.00", "15.00"), (Tag(1), Tag(2), Tag(3), Tag(4), Tag(5)));
        Assert.Equal((signed.InvoiceHash, signed.SignatureValue), (Tag(6), Tag(7)));
        using var pub = ECDsa.Create();
        pub.ImportSubjectPublicKeyInfo(qr[8], out _);
        // The signature in tag 7 covers the hash bytes in tag 6 and verifies with the public key
        // in tag 8.
        Assert.True(pub.VerifyData(Convert.FromBase64String(Tag(6)), Convert.FromBase64String(Tag(7)), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        Assert.Equal(ZatcaSigner.CertificateSignature(cert), qr[9]);   // simplified invoices carry tag 9

        var xml = XDocument.Parse(signed.Xml);
        XNamespace cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
            cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2", ds = "http://www.w3.org/2000/09/xmldsig#";
        // The XML embeds the same QR text and carries the invoice hash as the digest of the
        // invoiceSignedData reference.
        Assert.Equal(signed.Qr, xml.Descendants(cac + "AdditionalDocumentReference")
            .Single(e => (string?)e.Element(cbc + "ID") == "QR").Descendants(cbc + "EmbeddedDocumentBinaryObject").Single().Value);
        Assert.Equal(signed.InvoiceHash, xml.Descendants(ds + "Reference")
            .Single(r => (string?)r.Attribute("Id") == "invoiceSignedData").Element(ds + "DigestValue")!.Value);
    }
}
