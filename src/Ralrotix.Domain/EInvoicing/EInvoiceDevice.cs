/*
 * Holds one e-invoicing device's signing material, certificate tokens and a running chain of
 * invoice counter and previous hash. SetCompliance moves the device from Draft to Compliance, and
 * Activate then moves it to Active. RenewProduction later replaces the production credentials, and
 * Retire ends the device. Issuance stamps NextIcv on a document and then calls Advance with that
 * counter and the new hash, which keeps the chain without gaps. A hold set by Hold blocks Advance
 * until ReleaseHold clears it.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.EInvoicing;

/// <summary>
/// جهاز الفوترة الإلكترونية للمنشأة لدى الزكاة والدخل — المفتاح الخاص وCSID وملف التسلسل (ICV/PIH) وتتبّع الشهادة.
/// </summary>
public sealed class EInvoiceDevice : TenantEntity
{
    public int Environment { get; private set; }

    public string CommonName { get; private set; } = default!;
    public string SerialNumber { get; private set; } = default!;
    public string OrganizationUnit { get; private set; } = default!;
    public string InvoiceTypes { get; private set; } = default!;
    public string Location { get; private set; } = default!;
    public string Industry { get; private set; } = default!;

    public string PrivateKeyPem { get; private set; } = default!;
    public string CsrPem { get; private set; } = default!;

    /// <summary>شهادة الامتثال (Compliance CSID).</summary>
    public string? ComplianceToken { get; private set; }
    public string? ComplianceSecret { get; private set; }
    public string? ComplianceRequestId { get; private set; }
    public string? CompliancePassed { get; private set; }

    /// <summary>شهادة الإنتاج (Production CSID).</summary>
    public string? ProductionToken { get; private set; }
    public string? ProductionSecret { get; private set; }
    public DateTimeOffset? CertificateExpiresAt { get; private set; }
    public EInvoiceDeviceStatus Status { get; private set; }

    /// <summary>
    /// Zero on a new device, so the first counter Advance accepts is 1.
    /// </summary>
    public long LastIcv { get; private set; }
    /// <summary>هاش آخر فاتورة في السلسلة.</summary>
    public string LastHash { get; private set; } = default!;

    public DateTimeOffset CreatedAt { get; private set; }
    public DateTimeOffset? ActivatedAt { get; private set; }

    /// <summary>
    /// وضع إيقاف الإصدار المحلي. عند تعيينه لا يُصدر أي مستند إلكتروني جديد على هذا الجهاز.
    /// </summary>
    public string? HoldReason { get; private set; }
    public DateTimeOffset? HoldSince { get; private set; }

    public bool IsHeld() => HoldReason is not null;

    private EInvoiceDevice() { }

    public EInvoiceDevice(
        Guid tenantId,
        int environment,
        string commonName,
        string serialNumber,
        string organizationUnit,
        string invoiceTypes,
        string location,
        string industry,
        string privateKeyPem,
        string csrPem,
        string firstHash,
        DateTimeOffset now) : base(tenantId)
    {
        Environment = environment;
        CommonName = Guard.Required(commonName, "الاسم الشائع", 100);
        SerialNumber = Guard.Required(serialNumber, "الرقم التسلسلي", 200);
        OrganizationUnit = Guard.Required(organizationUnit, "اسم الفرع", 100);
        InvoiceTypes = Guard.Required(invoiceTypes, "أنواع الفواتير", 4);
        Location = Guard.Required(location, "العنوان", 200);
        Industry = Guard.Required(industry, "النشاط", 100);
        PrivateKeyPem = privateKeyPem;
        CsrPem = csrPem;
        // The chain starts from the supplied first hash, so that value is the previous hash of the
        // first document.
        LastHash = firstHash;
        Status = EInvoiceDeviceStatus.Draft;
        CreatedAt = now;
    }

    public void SetCompliance(string token, string secret, string requestId)
    {
        // Calling again while in Compliance is allowed, so a new compliance certificate can
        // replace the old one; any recorded check result is cleared.
        if (Status is not (EInvoiceDeviceStatus.Draft or EInvoiceDeviceStatus.Compliance))
            throw new DomainException("einvoice.device_state", "الجهاز ليس في مرحلة التسجيل.");
        ComplianceToken = token;
        ComplianceSecret = secret;
        ComplianceRequestId = requestId;
        CompliancePassed = null;
        Status = EInvoiceDeviceStatus.Compliance;
        Touch();
    }

    /// <summary>
    /// Records the check result text without checking status or changing it.
    /// </summary>
    public void MarkCompliancePassed(string checks)
    {
        CompliancePassed = checks;
        Touch();
    }

    /// <summary>
    /// Only a device in Compliance can be activated; a Draft, Active or Retired device throws.
    /// </summary>
    public void Activate(string token, string secret, DateTimeOffset? expiresAt, DateTimeOffset now)
    {
        if (Status != EInvoiceDeviceStatus.Compliance)
            throw new DomainException("einvoice.device_state", "يجب الحصول على شهادة الامتثال واجتياز الفحوص أولاً.");
        ProductionToken = token;
        ProductionSecret = secret;
        CertificateExpiresAt = expiresAt;
        Status = EInvoiceDeviceStatus.Active;
        ActivatedAt = now;
        Touch();
    }

    /// <summary>
    /// Replaces the production credentials and expiry without a status check and without touching
    /// the chain.
    /// </summary>
    public void RenewProduction(string token, string secret, DateTimeOffset? expiresAt)
    {
        ProductionToken = token;
        ProductionSecret = secret;
        CertificateExpiresAt = expiresAt;
        Touch();
    }

    /// <summary>
    /// Retiring also clears any hold, so a retired device reports IsHeld as false.
    /// </summary>
    public void Retire()
    {
        Status = EInvoiceDeviceStatus.Retired;
        HoldReason = null;
        HoldSince = null;
        Touch();
    }

    /// <summary>إيقاف الإصدار المحلي على هذا الجهاز مع تسجيل السبب وتاريخ بدء الإيقاف.</summary>
    public void Hold(string reason, DateTimeOffset now)
    {
        // Holding a retired device is silently ignored.
        if (Status == EInvoiceDeviceStatus.Retired) return;
        // نبدأ مدّة الإيقاف من أول مرة فقط؛ تغيير السبب لاحقاً لا يعيد عدّ المدة.
        if (HoldReason is null) HoldSince = now;
        // The reason must pass the required check with a limit of 500; a second call only replaces
        // the reason.
        HoldReason = Guard.Required(reason, "سبب الإيقاف", 500);
        Touch();
    }

    /// <summary>
    /// Clears the hold unconditionally, including when none was set.
    /// </summary>
    public void ReleaseHold()
    {
        HoldReason = null;
        HoldSince = null;
        Touch();
    }

    /// <summary>الـ ICV التالي الذي سيُختم على مستند الفوترة الإلكترونية.</summary>
    public long NextIcv() => LastIcv + 1;

    /// <summary>اعتماد إصدار مستند في السلسلة. لا يُقبل إلا الـ ICV التالي بالتسلسل.</summary>
    public void Advance(long icv, string hash)
    {
        // A held device refuses every advance, and the error message includes the hold reason.
        if (HoldReason is not null)
            throw new DomainException("einvoice.hold",
                "إصدار الفواتير الإلكترونية موقوف على هذا الجهاز: " + HoldReason);
        // With LastIcv 5 only 6 is accepted; repeating 5 or skipping to 7 throws, and both counter
        // and hash stay unchanged.
        if (icv != LastIcv + 1)
            throw new DomainException("einvoice.chain", "تسلسل الفواتير الإلكترونية غير متصل.");
        LastIcv = icv;
        LastHash = hash;
        Touch();
    }
}
