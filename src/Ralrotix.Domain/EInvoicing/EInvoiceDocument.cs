/*
 * Describes sealed e-invoice documents in the device chain. EInvoiceKinds maps a kind to its UBL
 * type code and its Arabic and English titles. EInvoiceDocument stores one signed document with
 * its counter, previous hash, XML and QR. A document starts Pending, and RecordAttempt records
 * each submission result until a final status is reached, after which further attempts throw.
 * PrintQr prefers the QR found in the cleared XML and falls back to the locally generated one.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.EInvoicing;

/// <summary>
/// In all three mappings, any kind other than SalesReturn and SalesDebitNote is treated as an
/// invoice.
/// </summary>
public static class EInvoiceKinds
{
    /// <summary>كود نوع الوثيقة في UBL (InvoiceTypeCode): 388 فاتورة، 381 إشعار دائن، 383 إشعار مدين.</summary>
    public static string TypeCode(EInvoiceKind kind) => kind switch
    {
        EInvoiceKind.SalesReturn => "381",
        EInvoiceKind.SalesDebitNote => "383",
        _ => "388"
    };

    /// <summary>التسمية العربية للوثيقة بحسب النوع والتبسيط.</summary>
    public static string Label(EInvoiceKind kind, bool simplified) => kind switch
    {
        EInvoiceKind.SalesReturn => simplified ? "إشعار دائن مبسط" : "إشعار دائن ضريبي",
        EInvoiceKind.SalesDebitNote => simplified ? "إشعار مدين مبسط" : "إشعار مدين ضريبي",
        _ => simplified ? "فاتورة ضريبية مبسطة" : "فاتورة ضريبية"
    };

    /// <summary>التسمية الإنجليزية للوثيقة بحسب النوع والتبسيط.</summary>
    public static string EnglishLabel(EInvoiceKind kind, bool simplified) => kind switch
    {
        EInvoiceKind.SalesReturn => simplified ? "Simplified Credit Note" : "Tax Credit Note",
        EInvoiceKind.SalesDebitNote => simplified ? "Simplified Debit Note" : "Tax Debit Note",
        _ => simplified ? "Simplified Tax Invoice" : "Tax Invoice"
    };
}

/// <summary>
/// مستند فوترة إلكترونية مختوم داخل سلسلة الـ ICV/PIH. الإرسال إلى الهيئة لاحق ويُعاد عند الخطأ.
/// </summary>
public sealed class EInvoiceDocument : TenantEntity
{
    public Guid DeviceId { get; private set; }
    /// <summary>نوع وثيقة الفوترة الإلكترونية: فاتورة/إشعار دائن/إشعار مدين.</summary>
    public EInvoiceKind Kind { get; private set; }
    public Guid DocumentId { get; private set; }
    public string DocumentNumber { get; private set; } = default!;
    public DateOnly IssueDate { get; private set; }
    public bool Simplified { get; private set; }
    /// <summary>
    /// Set only when this document resubmits another; the constructor defaults it to null.
    /// </summary>
    public Guid? ResubmissionOf { get; private set; }

    public Guid InvoiceUuid { get; private set; }
    public long Icv { get; private set; }
    public string Pih { get; private set; } = default!;
    public string InvoiceHash { get; private set; } = default!;
    public string Xml { get; private set; } = default!;
    public string Qr { get; private set; } = default!;
    public decimal Total { get; private set; }
    public decimal Tax { get; private set; }

    public EInvoiceStatus Status { get; private set; }
    public string? Messages { get; private set; }
    public int Attempts { get; private set; }
    public DateTimeOffset? SubmittedAt { get; private set; }
    public string? ClearedXml { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    private EInvoiceDocument() { }

    public EInvoiceDocument(
        Guid tenantId,
        Guid deviceId,
        EInvoiceKind kind,
        Guid documentId,
        string number,
        DateOnly issueDate,
        bool simplified,
        Guid uuid,
        long icv,
        string pih,
        string hash,
        string xml,
        string qr,
        decimal total,
        decimal tax,
        DateTimeOffset now,
        Guid? resubmissionOf = null) : base(tenantId)
    {
        ResubmissionOf = resubmissionOf;
        DeviceId = deviceId;
        Kind = kind;
        DocumentId = documentId;
        DocumentNumber = number;
        IssueDate = issueDate;
        Simplified = simplified;
        InvoiceUuid = uuid;
        Icv = icv;
        Pih = pih;
        InvoiceHash = hash;
        Xml = xml;
        Qr = qr;
        Total = total;
        Tax = tax;
        // Every new document starts Pending, whatever the inputs.
        Status = EInvoiceStatus.Pending;
        CreatedAt = now;
    }

    /// <summary>
    /// Reported, Cleared and AcceptedWithWarnings end the retry cycle; any other status allows
    /// another attempt.
    /// </summary>
    public bool IsFinal => Status is EInvoiceStatus.Reported or EInvoiceStatus.Cleared or EInvoiceStatus.AcceptedWithWarnings;

    public void RecordAttempt(EInvoiceStatus status, string? messages, string? clearedXml, DateTimeOffset now)
    {
        // Prevents a later result from overwriting an accepted document.
        if (IsFinal)
            throw new DomainException("einvoice.final", "الفاتورة أُرسلت وقُبلت مسبقاً.");
        // Attempts counts every recorded result, including results that leave the status Pending.
        Attempts++;
        Status = status;
        // Messages longer than 4000 characters are cut to their first 4000; null stays null.
        Messages = messages is { Length: > 4000 } ? messages[..4000] : messages;
        // SubmittedAt holds the time of the latest non-Pending result.
        if (status != EInvoiceStatus.Pending) SubmittedAt = now;
        // A null cleared XML keeps any earlier one instead of erasing it.
        if (clearedXml is not null) ClearedXml = clearedXml;
        Touch();
    }

    /// <summary>
    /// رمز الـ QR المناسب للطباعة: من المستند المعتمد من الهيئة إن وُجد فيه، وإلا الـ QR الذي نصدره.
    /// </summary>
    public string? PrintQr
    {
        get
        {
            // If the cleared XML has no QR attachment, the locally generated QR is used.
            if (ClearedXml is { } xml && ExtractQr(xml) is { } q) return q;
            return Qr;
        }
    }

    /// <summary>رمز الـ QR من المرفق المسمّى QR في المستند.</summary>
    private static string? ExtractQr(string xml)
    {
        // Finds the attachment whose ID is QR, then the first binary object tag after it. The
        // value is the text between that tag's closing bracket and its end tag, so a value ABC
        // followed by the closing binary object tag returns ABC, trimmed.
        int tag = xml.IndexOf("<cbc:ID>QR</cbc:ID>", StringComparison.Ordinal);
        if (tag < 0) return null;
        int val = xml.IndexOf('>',
            xml.IndexOf("<cbc:EmbeddedDocumentBinaryObject", tag, StringComparison.Ordinal)) + 1;
        int end = xml.IndexOf("</cbc:EmbeddedDocumentBinaryObject>", val, StringComparison.Ordinal);
        // Returns null when no value start was found or the end tag does not come after it, so an
        // empty element also yields null.
        return val > 0 && end > val ? xml[val..end].Trim() : null;
    }
}
