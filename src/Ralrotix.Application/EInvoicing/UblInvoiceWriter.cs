/*
 * Builds a UBL 2.1 invoice as text from a UblInvoice. It fills separate CanonicalXmlWriter
 * instances for the root header, the document zone, the QR attachment, the signature stub and the
 * middle section, then joins them in schema order. The template carries two placeholder tokens
 * that the caller replaces later. The hash input is built from the same pieces, with the
 * extensions token removed and the QR and signature elements cut down to their leading whitespace.
 * WriteParty and WriteTaxCategory append nested blocks to whichever writer they are given.
 */
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// كاتب UBL 2.1 للفوترة: ملاحظة، مرجع المستند الأصلي، سبب الإصدار،
/// بيانات البائع والمشتري، الضرائب، البنود والمجاميع، ورمز النوع.
///
/// عناصر العنوان الاختيارية لا تُكتب فارغة أبدًا.
/// ويحمل القالب رمزين حارسين (الامتدادات وQR) يُملآن لاحقًا.
/// </summary>
public static class UblInvoiceWriter
{
    public const string ExtensionsToken = "\u0001UBL-EXTENSIONS\u0001";
    /// <summary>
    /// Written as the text of the QR attachment's EmbeddedDocumentBinaryObject, so it appears only
    /// in the template and never in the hash input.
    /// </summary>
    public const string QrToken = "\u0001QR\u0001";

    private const string NsInvoice = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
    private const string NsCac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
    private const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private const string NsExt = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";

    /// <summary>
    /// Always two decimals with a dot and no group separator, whatever the thread culture; for
    /// example, 1234.5 becomes 1234.50 and 7 becomes 7.00.
    /// </summary>
    public static string Money(decimal v) => v.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Up to six decimals with trailing zeros dropped; for example, 2.500 becomes 2.5 and 3 becomes
    /// 3.
    /// </summary>
    private static string Qty(decimal v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>يبني القالب ومدخل الهاش (القالب دون الامتدادات وQR والتوقيع).</summary>
    public static UblTemplate Write(UblInvoice inv)
    {
        var w = new CanonicalXmlWriter();
        w.Raw($"<Invoice xmlns=\"{NsInvoice}\" xmlns:cac=\"{NsCac}\" xmlns:cbc=\"{NsCbc}\" xmlns:ext=\"{NsExt}\">");
        w.Raw("\n    " + ExtensionsToken);

        // ── ترتيب مخطط UBL لعناصر الجذر (لا ترتيبٌ عشوائي) ──
        var r = new CanonicalXmlWriter(1);
        r.Leaf("cbc:ProfileID", "reporting:1.0");
        r.Leaf("cbc:ID", inv.Number);
        r.Leaf("cbc:UUID", inv.Uuid.ToString());
        r.Leaf("cbc:IssueDate", inv.IssueDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
        r.Leaf("cbc:IssueTime", inv.IssueTime.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture));
        // The value is the numeric enum value of inv.Type and the name attribute is inv.TypeName;
        // UblInspector reads both back and uses the first two characters of the name to tell
        // simplified from standard.
        r.Leaf("cbc:InvoiceTypeCode",
            ((int)inv.Type).ToString(System.Globalization.CultureInfo.InvariantCulture),
            ("name", inv.TypeName));
        // A blank or whitespace-only note is left out entirely rather than written as an empty
        // element.
        if (!string.IsNullOrWhiteSpace(inv.Note))
            r.Leaf("cbc:Note", inv.Note.Trim(), ("languageID", "ar"));
        r.Leaf("cbc:DocumentCurrencyCode", "SAR");
        r.Leaf("cbc:TaxCurrencyCode", "SAR");

        // Written only when an original invoice number is supplied; UblInspector.Mismatch reports
        // its absence for every kind other than SalesInvoice.
        if (inv.BillingReference is { } original)
            r.Open("cac:BillingReference")
             .Open("cac:InvoiceDocumentReference").Leaf("cbc:ID", original).Close("cac:InvoiceDocumentReference")
             .Close("cac:BillingReference");

        // ▶ جزء المستند: المستندان الإضافيان ICV ثم PIH.
        r.Open("cac:AdditionalDocumentReference")
         .Leaf("cbc:ID", "ICV")
         .Leaf("cbc:UUID", inv.Icv.ToString(System.Globalization.CultureInfo.InvariantCulture))
         .Close("cac:AdditionalDocumentReference");

        r.Open("cac:AdditionalDocumentReference")
         .Leaf("cbc:ID", "PIH")
         .Open("cac:Attachment")
         .Leaf("cbc:EmbeddedDocumentBinaryObject", inv.Pih, ("mimeCode", "text/plain"))
         .Close("cac:Attachment")
         .Close("cac:AdditionalDocumentReference");

        var documentZone = r.ToString();

        // ▶ QR: مرفق نصي يحمل الرمز الحارس.
        var qr = new CanonicalXmlWriter(1);
        qr.Open("cac:AdditionalDocumentReference")
          .Leaf("cbc:ID", "QR")
          .Open("cac:Attachment")
          .Leaf("cbc:EmbeddedDocumentBinaryObject", QrToken, ("mimeCode", "text/plain"))
          .Close("cac:Attachment")
          .Close("cac:AdditionalDocumentReference");

        var sig = new CanonicalXmlWriter(1);
        sig.Open("cac:Signature")
           .Leaf("cbc:ID", "urn:oasis:names:specification:ubl:signature:Invoice")
           .Leaf("cbc:SignatureMethod", "urn:oasis:names:specification:ubl:dsig:enveloped:xades")
           .Close("cac:Signature");

        var mid = new CanonicalXmlWriter(1);
        WriteParty(mid, "cac:AccountingSupplierParty", inv.Seller);
        // With no buyer, an empty AccountingCustomerParty element is still written on its own
        // line, so the element is present in every invoice.
        if (inv.Buyer is { } b) WriteParty(mid, "cac:AccountingCustomerParty", b);
        else mid.NewLine().Raw("<cac:AccountingCustomerParty></cac:AccountingCustomerParty>");

        if (inv.DeliveryDate is { } dd)
            mid.Open("cac:Delivery").Leaf("cbc:ActualDeliveryDate", dd.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).Close("cac:Delivery");

        // InstructionNote follows the payment means code only when non-blank, and UblInspector
        // later reads the issue reason from it.
        mid.Open("cac:PaymentMeans").Leaf("cbc:PaymentMeansCode", inv.PaymentMeansCode);
        if (!string.IsNullOrWhiteSpace(inv.InstructionNote))
            mid.Leaf("cbc:InstructionNote", inv.InstructionNote.Trim());
        mid.Close("cac:PaymentMeans");

        // TaxTotal أول بلا TaxSubtotal، ثم ثانٍ مع مجاميع كل فئة.
        mid.Open("cac:TaxTotal").Leaf("cbc:TaxAmount", Money(inv.TaxTotal), Sar).Close("cac:TaxTotal");
        // The second TaxTotal repeats the same total, then adds one TaxSubtotal per entry of
        // inv.Subtotals in their given order; an empty list leaves only the amount.
        mid.Open("cac:TaxTotal").Leaf("cbc:TaxAmount", Money(inv.TaxTotal), Sar);
        foreach (var s in inv.Subtotals)
        {
            mid.Open("cac:TaxSubtotal")
               .Leaf("cbc:TaxableAmount", Money(s.Taxable), Sar)
               .Leaf("cbc:TaxAmount", Money(s.Tax), Sar);
            WriteTaxCategory(mid, "cac:TaxCategory", s.Category, s.Percent, s.ExemptionCode, s.ExemptionReason);
            mid.Close("cac:TaxSubtotal");
        }
        mid.Close("cac:TaxTotal");

        // Allowance and prepaid totals are fixed at 0.00, so PayableAmount always equals the
        // tax-inclusive total.
        mid.Open("cac:LegalMonetaryTotal")
           .Leaf("cbc:LineExtensionAmount", Money(inv.LineExtensionTotal), Sar)
           .Leaf("cbc:TaxExclusiveAmount", Money(inv.TaxExclusive), Sar)
           .Leaf("cbc:TaxInclusiveAmount", Money(inv.TaxInclusive), Sar)
           .Leaf("cbc:AllowanceTotalAmount", "0.00", Sar)
           .Leaf("cbc:PrepaidAmount", "0.00", Sar)
           .Leaf("cbc:PayableAmount", Money(inv.TaxInclusive), Sar)
           .Close("cac:LegalMonetaryTotal");

        foreach (var ln in inv.Lines)
        {
            // Each line's RoundingAmount is its extension plus its tax; for example, 100.00 and
            // 15.00 give 115.00.
            mid.Open("cac:InvoiceLine")
               .Leaf("cbc:ID", ln.Id.ToString(System.Globalization.CultureInfo.InvariantCulture))
               .Leaf("cbc:InvoicedQuantity", Qty(ln.Quantity), ("unitCode", ln.UnitCode))
               .Leaf("cbc:LineExtensionAmount", Money(ln.LineExtension), Sar);

            // الضريبة أولًا ثم الصنف (ترتيب UBL)
            mid.Open("cac:TaxTotal")
               .Leaf("cbc:TaxAmount", Money(ln.TaxAmount), Sar)
               .Leaf("cbc:RoundingAmount", Money(ln.LineExtension + ln.TaxAmount), Sar)
               .Close("cac:TaxTotal");

            mid.Open("cac:Item").Leaf("cbc:Name", ln.Name.Trim());
            WriteTaxCategory(mid, "cac:ClassifiedTaxCategory", ln.Category, ln.Percent);
            mid.Close("cac:Item");

            // السعر: بلا خصم وبقسمة دقيقة = سعر الوحدة فقط؛
            // وإلا مبلغ السطر مع الكمية الأساسية، وخصم AllowanceCharge إن وُجد.
            decimal unitPrice = decimal.Round(ln.LineExtension / ln.Quantity, 2, MidpointRounding.AwayFromZero);
            mid.Open("cac:Price");
            if (ln.Discount == 0 && unitPrice * ln.Quantity == ln.LineExtension)
            {
                mid.Leaf("cbc:PriceAmount", Money(unitPrice), Sar);
            }
            else
            {
                // The price covers the whole line against a base quantity equal to the line
                // quantity, so no rounded unit price is written; only a positive discount adds an
                // allowance measured against ln.Gross.
                mid.Leaf("cbc:PriceAmount", Money(ln.LineExtension), Sar)
                    .Leaf("cbc:BaseQuantity", Qty(ln.Quantity), ("unitCode", ln.UnitCode));
                if (ln.Discount > 0)
                    mid.Open("cac:AllowanceCharge")
                        .Leaf("cbc:ChargeIndicator", "false")
                        .Leaf("cbc:AllowanceChargeReason", "discount")
                        .Leaf("cbc:Amount", Money(ln.Discount), Sar)
                        .Leaf("cbc:BaseAmount", Money(ln.Gross), Sar)
                        .Close("cac:AllowanceCharge");
            }
            mid.Close("cac:Price");

            mid.Close("cac:InvoiceLine");
        }

        // القالب: الرأس، جزء المستند، QR، التوقيع، ثم الوسط.
        // مدخل الهاش: نفسه دون الامتدادات ودون عناصر QR والتوقيع (تبقى مسافاتها البادئة فقط).
        var qrxml = qr.ToString();
        var sign = sig.ToString();
        var head = w.ToString();
        var template = head + documentZone + qrxml + sign + mid + "\n</Invoice>";
        // The tokens and the QR and signature elements are the only differences from the template,
        // so later token replacement leaves this input unchanged. The slices rely on each writer
        // emitting whitespace before its first '<'.
        var hashInput = head.Replace(ExtensionsToken, "")
            + documentZone
            + qrxml[..qrxml.IndexOf('<')]
            + sign[..sign.IndexOf('<')]
            + mid
            + "\n</Invoice>";
        return new UblTemplate(template, hashInput);
    }

    /// <summary>
    /// Percent goes through Money, so 15 becomes 15.00. Exemption code and reason are added only
    /// for categories Z, E and O and only when non-blank, so any passed with category S are
    /// dropped.
    /// </summary>
    private static void WriteTaxCategory(CanonicalXmlWriter w, string element, string category, decimal percent,
        string? code = null, string? reason = null)
    {
        w.Open(element).Leaf("cbc:ID", category).Leaf("cbc:Percent", Money(percent));
        if (category is "Z" or "E" or "O")
        {
            if (!string.IsNullOrWhiteSpace(code))
                w.Leaf("cbc:TaxExemptionReasonCode", code);
            if (!string.IsNullOrWhiteSpace(reason))
                w.Leaf("cbc:TaxExemptionReason", reason);
        }
        w.Open("cac:TaxScheme").Leaf("cbc:ID", "VAT").Close("cac:TaxScheme").Close(element);
    }

    /// <summary>
    /// Shared currencyID attribute, matching the fixed SAR document and tax currency codes.
    /// </summary>
    private static readonly (string, string) Sar = ("currencyID", "SAR");

    /// <summary>
    /// Emits identification, address, tax scheme and legal entity in that order; p.Name must not be
    /// null because it is trimmed unconditionally.
    /// </summary>
    private static void WriteParty(CanonicalXmlWriter w, string element, UblParty p)
    {
        w.Open(element).Open("cac:Party");

        // Identification is written only when both the scheme and the value are non-blank.
        if (!string.IsNullOrWhiteSpace(p.IdScheme) && !string.IsNullOrWhiteSpace(p.IdValue))
            w.Open("cac:PartyIdentification").Leaf("cbc:ID", p.IdValue.Trim(), ("schemeID", p.IdScheme!)).Close("cac:PartyIdentification");

        // The whole PostalAddress is skipped when there is no address; inside it, blank optional
        // parts are omitted, but Country is written unconditionally.
        if (p.Address is { } a)
        {
            // ترتيب العنوان: الشارع، المبنى، الإضافي، الحي، المدينة، الرمز، الدولة.
            void opt(string n, string? v) { if (!string.IsNullOrWhiteSpace(v)) w.Leaf(n, v!.Trim()); }
            w.Open("cac:PostalAddress");
            opt("cbc:StreetName", a.Street);
            opt("cbc:BuildingNumber", a.Building);
            opt("cbc:PlotIdentification", a.Additional);
            opt("cbc:CitySubdivisionName", a.District);
            opt("cbc:CityName", a.City);
            opt("cbc:PostalZone", a.PostalCode);
            w.Open("cac:Country").Leaf("cbc:IdentificationCode", a.Country).Close("cac:Country");
            w.Close("cac:PostalAddress");
        }

        // PartyTaxScheme يُكتب دائمًا، والرقم الضريبي فيه فقط إن وُجد؛ ثم PartyLegalEntity.
        if (!string.IsNullOrWhiteSpace(p.VatNumber))
            w.Open("cac:PartyTaxScheme").Leaf("cbc:CompanyID", p.VatNumber.Trim()).Open("cac:TaxScheme").Leaf("cbc:ID", "VAT").Close("cac:TaxScheme").Close("cac:PartyTaxScheme");
        else
            w.Open("cac:PartyTaxScheme").Open("cac:TaxScheme").Leaf("cbc:ID", "VAT").Close("cac:TaxScheme").Close("cac:PartyTaxScheme");

        w.Open("cac:PartyLegalEntity").Leaf("cbc:RegistrationName", p.Name.Trim()).Close("cac:PartyLegalEntity");

        w.Close("cac:Party").Close(element);
    }
}

/// <summary>قالب UBL جاهز: الوثيقة للكتابة ومدخل الهاش.</summary>
public sealed record UblTemplate(string Template, string HashInput);
