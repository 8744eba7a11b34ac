/*
 * Parses invoice XML back into four facts: the type code, its name attribute, the billing
 * reference and the instruction note. It then compares them with the expected kind, simplified
 * flag and original invoice number. The result is null when all of them agree, or otherwise one
 * Arabic message joining every problem found.
 */
using System.Xml;
using System.Xml.Linq;
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.EInvoicing;

/// <summary>حقائق UBL للمراجعة قبل الإرسال: رمز النوع، النوع الفرعي، المرجع، والسبب.</summary>
public sealed record UblFacts(string? TypeCode, string? SubType, string? BillingReference, string? Reason)
{
    /// <summary>المبسط = 02xxxxx / الضريبي غير ذلك؛ null لا يمكن الحكم.</summary>
    public bool? XmlSimplified => SubType is { Length: >= 2 } s ? s.StartsWith("02", StringComparison.Ordinal) : null;
}

public static class UblInspector
{
    private static readonly XNamespace Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
    private static readonly XNamespace Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

    /// <summary>
    /// Malformed XML yields all-null facts instead of throwing, which Mismatch then reports as a
    /// missing type code.
    /// </summary>
    public static UblFacts Read(string xml)
    {
        try
        {
            var root = XDocument.Parse(xml).Root;
            if (root is null) return new UblFacts(null, null, null, null);
            // Type code and billing reference are looked up only as direct children of the root;
            // the note is the first InstructionNote under any PaymentMeans.
            var kind = root.Element(Cbc + "InvoiceTypeCode");
            var bref = root.Element(Cac + "BillingReference")?.Element(Cac + "InvoiceDocumentReference")?.Element(Cbc + "ID")?.Value;
            var note = root.Descendants(Cac + "PaymentMeans").Elements(Cbc + "InstructionNote").FirstOrDefault()?.Value;
            return new UblFacts(kind?.Value.Trim(), kind?.Attribute("name")?.Value, bref?.Trim(), note?.Trim());
        }
        catch (XmlException) { return new UblFacts(null, null, null, null); }
    }

    /// <summary>سبب عدم التطابق (null = مطابق): النوع الرمزي والفرعي والمرجع والسبب.</summary>
    public static string? Mismatch(UblFacts x, EInvoiceKind kind, bool simplified, string? originalNumber)
    {
        var issues = new List<string>();
        var code = EInvoiceKinds.TypeCode(kind);
        if (x.TypeCode != code) issues.Add($"رمز النوع في XML {x.TypeCode ?? "مفقود"} والمتوقع {code}");
        // Skipped when the name attribute is missing or shorter than two characters; for example,
        // 0200000 counts as simplified and 0100000 does not.
        if (x.XmlSimplified is { } xs && xs != simplified)
            issues.Add(xs ? "XML مبسط والمستند ضريبي" : "XML ضريبي والمستند مبسط");
        // Every kind except SalesInvoice needs a reference and a reason. When originalNumber is
        // null, only the reference's presence is checked; otherwise it is compared by exact
        // string.
        if (kind != EInvoiceKind.SalesInvoice)
        {
            if (string.IsNullOrWhiteSpace(x.BillingReference)) issues.Add("لا يوجد مرجع للفاتورة الأصلية (BillingReference)");
            else if (originalNumber is not null && x.BillingReference != originalNumber)
                issues.Add($"المرجع في XML {x.BillingReference} والفاتورة الأصلية {originalNumber}");
            if (string.IsNullOrWhiteSpace(x.Reason)) issues.Add("لا يوجد سبب الإصدار (InstructionNote)");
        }
        return issues.Count == 0 ? null : string.Join("؛ ", issues);
    }
}
