/*
 * Runs a tenant's e-invoicing device for the tax authority (ZATCA) through its setup, and turns
 * posted sales documents into signed, hash-chained UBL XML that is sent to the authority. Setup is
 * a chain of calls, each checking the status the one before left: CreateDeviceAsync makes the key
 * and CSR offline, RequestComplianceAsync trades an OTP for a compliance certificate,
 * RunComplianceChecksAsync sends signed sample documents, and ActivateAsync gets the production
 * certificate. Once the device is active, ProcessAsync or IssueAsync queues unissued invoices,
 * returns and debit notes, builds UBL for each and signs it in its own transaction.
 * SubmitPendingAsync then sends the pending documents in order. The device record is the shared
 * state: its ICV counter and last hash link each document to the one before, and a hold or a
 * certificate VAT mismatch stops issuing.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Accounting.Posting;
using Ralrotix.Domain.Common;
using Ralrotix.Domain.Documents;
using Ralrotix.Domain.EInvoicing;
using Ralrotix.Domain.Tax;
using Ralrotix.Domain.Tenancy;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// محرك الفوترة الإلكترونية (ZATCA): تهيئة الجهاز وطلبات الشهادات، ثم توليد فواتير ECDSA وإرسالها.
/// </summary>
public sealed class EInvoiceService(
    IDocumentRepository documents,
    IPartyRepository parties,
    ITaxCodeRepository taxCodes,
    ITenantRepository tenants,
    IUnitOfWork uow,
    IZatcaGateway gateway,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    /// <summary>نسخة النظام في معرّف الجهاز.</summary>
    public const string Version = "0.16";

    /// <summary>
    /// Fixed UTC+3 offset. It turns UTC instants into the local dates and times used for issue
    /// times, sample invoices and the activation-day window.
    /// </summary>
    private static readonly TimeSpan Ksa = TimeSpan.FromHours(3);

    /// <summary>الهاش السابق لأول مستند في السلسلة.</summary>
    private const string GenesisPreviousHash = "NWZlY2ViNjZmZmM4NmYzOGQ5NTI3ODZjNmQ2OTZjNzljMmRiYzIzOWRkNGU5MWI0NjcyOWQ3M2EyN2ZiNTdlOQ==";

    /// <summary>بادئة رسالة وقف إصدار الفواتير الإلكترونية.</summary>
    public const string HoldPrefix = "إصدار الفواتير الإلكترونية موقوف: ";

    /// <summary>
    /// الرقم الضريبي لعينة شهادة الإنتاج الثابتة في بيئة المطورين.
    /// </summary>
    public const string SandboxSampleVat = "399999999900003";

    /// <summary>الحالة الحالية للجهاز، أو null إن لم يُعدّ جهاز بعد.</summary>
    public async Task<EInvoiceDeviceView?> GetDeviceAsync(CancellationToken ct = default)
    {
        // Either permission is enough to read the device.
        current.DemandAny("einvoicing.view", "einvoicing.manage");
        var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
        // A tenant with no device gets null here, not an exception; DeviceAsync is the variant
        // that throws.
        if (d is null) return null;
        // The tenant may be missing, so its VAT number reaches View as null, and VatProblemOf then
        // compares the certificate against null.
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        return View(d, tenant?.VatNumber);
    }

    /// <summary>بيئة المطورين: الختم والتحقق بشهادة الامتثال للجهاز.</summary>
    private static bool UsesComplianceChannel(EInvoiceDevice d) => d.Environment == (int)ZatcaEnvironment.Sandbox;

    /// <summary>
    /// Picks the certificate used for signing: the compliance token in the sandbox environment, the
    /// production token otherwise. It is null until the matching step has run.
    /// </summary>
    private static string? SigningToken(EInvoiceDevice d) => UsesComplianceChannel(d) ? d.ComplianceToken : d.ProductionToken;

    /// <summary>
    /// سبب توقف الربط إن لم يطابق الرقم الضريبي في شهادة الإنتاج رقم المنشأة.
    /// </summary>
    public static string? VatProblemOf(EInvoiceDevice d, string? tenantVat)
    {
        // In the sandbox the production certificate is a fixed sample with its own VAT number, so
        // a mismatch there is expected and not reported.
        if (UsesComplianceChannel(d)) return null;
        // Before activation there is no production certificate to compare, so no problem is
        // reported.
        if (d.ProductionToken is null) return null;
        // Describe may fail to read the token; certVat is then null and the message shows the
        // 'unreadable' text.
        var certVat = ZatcaCertificates.Describe(d.ProductionToken)?.Vat;
        // Plain string equality. If both values are null they count as matching, and a certificate
        // VAT differing only in form from the tenant's does not match.
        if (certVat == tenantVat) return null;
        return
            $"الرقم الضريبي في شهادة الإنتاج ({certVat ?? "غير مقروء"}) لا يطابق الرقم الضريبي للمنشأة ({tenantVat ?? "—"}). " +
            "سترفض الهيئة كل فاتورة (certificate-permissions). أوقف الجهاز وأعد التسجيل بالرقم الصحيح.";
    }

    /// <summary>
    /// Builds the read model from the device. It reads the VAT number from the CSR and describes
    /// both certificates. It adds a text naming the channel in use (compliance endpoint in the
    /// sandbox, reporting and clearance otherwise) and any VAT mismatch from VatProblemOf.
    /// </summary>
    private static EInvoiceDeviceView View(EInvoiceDevice d, string? tenantVat) => new(
        d.Id, (ZatcaEnvironment)d.Environment, d.Status, d.CommonName, d.SerialNumber, d.OrganizationUnit,
        d.InvoiceTypes, d.CompliancePassed, d.LastIcv, d.ActivatedAt, d.CertificateExpiresAt, d.CsrPem, tenantVat,
        ZatcaCertificates.VatOfCsr(d.CsrPem),
        ZatcaCertificates.Describe(d.ComplianceToken), ZatcaCertificates.Describe(d.ProductionToken),
        UsesComplianceChannel(d)
            ? "بيئة المطورين: الختم بشهادة الامتثال للجهاز، والتحقق عبر \u200E/compliance/invoices (شهادة الإنتاج هنا عينة ثابتة للرقم 399999999900003)."
            : "الختم بشهادة الإنتاج، والإرسال عبر \u200E/invoices/reporting/single (المبسطة) و\u200E/invoices/clearance/single (الضريبية).",
        VatProblemOf(d, tenantVat),
        d.HoldReason, d.HoldSince);

    /// <summary>بيانات المنشأة الناقصة لربط الجهاز (15 رقماً يبدأ وينتهي بـ 3 + العنوان الوطني).</summary>
    public static IReadOnlyList<string> TenantProblems(Tenant t)
    {
        // Collects every missing item instead of stopping at the first, so CreateDeviceAsync can
        // list them all in one message.
        var problems = new List<string>();
        // The VAT check needs the registered flag plus a 15-character number whose first and last
        // characters are '3'. The characters in between are not checked here.
        if (!(t.VatRegistered && t.VatNumber is { Length: 15 } v && v[0] == '3' && v[^1] == '3'))
            problems.Add("الرقم الضريبي للمنشأة (15 رقماً يبدأ وينتهي بـ 3).");
        // Only the commercial registration is tested for blank text; the address fields below are
        // tested for null or exact length and digits.
        if (string.IsNullOrWhiteSpace(t.CommercialRegistration)) problems.Add("رقم السجل التجاري.");
        var a = t.Address;
        if (a.StreetName is null) problems.Add("اسم الشارع في العنوان الوطني.");
        // Building number must be exactly four ASCII digits; null fails the pattern match, so it
        // is reported too.
        if (a.BuildingNumber is not { Length: 4 } || !a.BuildingNumber.All(char.IsAsciiDigit))
            problems.Add("رقم المبنى (4 أرقام).");
        if (a.District is null) problems.Add("الحي.");
        if (a.City is null) problems.Add("المدينة.");
        // Postal code must be exactly five ASCII digits; e.g. "1221" or "12a11" are both reported.
        if (a.PostalCode is not { Length: 5 } || !a.PostalCode.All(char.IsAsciiDigit))
            problems.Add("الرمز البريدي (5 أرقام).");
        return problems;
    }

    /// <summary>تسجيل الجهاز: يولّد المفتاح والـ CSR وينشئ رمز EGS ولا يصل إلى الهيئة بعد.</summary>
    public Task<EInvoiceDeviceView> CreateDeviceAsync(DeviceSetupInput input, CancellationToken ct = default)
    {
        // Demanded before the transaction, so a caller without the permission never reads tenant
        // or device data.
        current.Demand("einvoicing.manage");
        // At least one of standard or simplified must be chosen; this is what gives the type
        // string built below at least one '1'.
        if (!input.Standard && !input.Simplified)
            throw new ValidationException("einvoice.types", "اختر نوع فواتير واحداً على الأقل.");
        // Retiring the old device and adding the new one happen in one transaction, so a failure
        // while building the CSR leaves the old device as it was.
        return uow.ExecuteInTransactionAsync(async t =>
        {
            // The tenant is read inside the transaction through token t, unlike the other reads in
            // this class.
            var tenant = await tenants.GetAsync(current.TenantId, t)
                         ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
            var problems = TenantProblems(tenant);
            if (problems.Count > 0)
                throw new ValidationException("einvoice.tenant",
                    "أكمل بيانات المنشأة (الإدارة ← بيانات المنشأة) قبل الربط:\n• " + string.Join("\n• ", problems));

            // Only the tenant's current device matters here; older retired devices are left as
            // they are.
            var existing = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, t);
            if (existing is not null)
            {
                // An active device that has already issued documents (LastIcv above zero) cannot
                // be replaced here. An active device with no documents, or one in draft or
                // compliance state, is retired and replaced.
                if (existing.Status == EInvoiceDeviceStatus.Active && existing.LastIcv > 0)
                    throw new ConflictException("einvoice.active",
                        "الجهاز الحالي مفعّل ويصدر فواتير. إعادة التسجيل تتطلب إيقافه أولاً.");
                // The retirement is saved before the new device is added, within the same
                // transaction.
                existing.Retire();
                // Saved before the new device is added, so the retired state and the new device
                // are written in separate steps of the same transaction.
                await uow.SaveChangesAsync(t);
            }

            // Safe to dereference because TenantProblems has already rejected a null VAT number.
            var vat = tenant.VatNumber!;
            // Four-character type flags: the first is standard, the second is simplified, and the
            // last two are always '0'. Standard only gives "1000", both give "1100".
            // RunComplianceChecksAsync reads positions 0 and 1 back.
            var type = (input.Standard ? "1" : "0") + (input.Simplified ? "1" : "0") + "00";
            var serial = Guid.NewGuid();
            // The common name joins the VAT number with the first 8 characters of a fresh GUID.
            // For a 15-digit VAT number that is 4 + 15 + 1 + 8 = 28 characters.
            var crn = "EGS-" + vat + "-" + serial.ToString()[..8];
            // Serial value made of the system name, the Version constant and the full GUID, in
            // numbered parts separated by '|'.
            var customId = $"1-Ralrotix|2-{Version}|3-{serial}";
            // Parts are joined with spaces and trimmed. A missing part leaves a double space
            // inside the text but no space at either end.
            var location = $"{tenant.Address.City} {tenant.Address.District} {tenant.Address.StreetName} {tenant.Address.BuildingNumber}".Trim();
            // Generates the private key and the CSR locally; no request goes to the authority
            // until RequestComplianceAsync.
            var csr = ZatcaCsr.Create(new CsrInput(
                input.Environment, crn, customId,
                OrganizationName: tenant.LegalNameAr, OrganizationUnit: input.OrganizationUnit.Trim(),
                VatNumber: vat, InvoiceTypes: type, Location: location, Industry: input.Industry.Trim()));

            // The new device starts its hash chain at GenesisPreviousHash. It stores the private
            // key PEM, which every later signing step loads.
            var device = new EInvoiceDevice(
                current.TenantId, (int)input.Environment, crn, customId, input.OrganizationUnit.Trim(),
                type, location, input.Industry.Trim(), csr.PrivateKeyPem, csr.CsrPem, GenesisPreviousHash, clock.UtcNow);
            documents.Add(device);
            // The audit records the common name, serial value, type flags and environment, but not
            // the key.
            await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.device_create", "einvoice_device", device.Id,
                new { crn, customId, type, Environment = input.Environment.ToString() }, t);
            await uow.SaveChangesAsync(t);
            return View(device, tenant.VatNumber);
        }, ct);
    }

    /// <summary>
    /// Shared by the setup steps. Unlike GetDeviceAsync, a missing device is a validation error
    /// here.
    /// </summary>
    private async Task<EInvoiceDevice> DeviceAsync(CancellationToken ct)
        => await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct)
           ?? throw new ValidationException("einvoice.no_device", "لم يُعدّ جهاز الفوترة الإلكترونية بعد.");

    /// <summary>طلب شهادة الامتثال CSID بالـ OTP من بوابة «فاتورة».</summary>
    public async Task<EInvoiceDeviceView> RequestComplianceAsync(string otp, CancellationToken ct = default)
    {
        current.Demand("einvoicing.manage");
        // A null OTP becomes an empty string, which then fails the six-digit check below.
        otp = (otp ?? "").Trim();
        // The OTP must be exactly six ASCII digits after trimming.
        if (otp.Length != 6 || !otp.All(char.IsAsciiDigit))
            throw new ValidationException("einvoice.otp", "رمز OTP يتكون من 6 أرقام.");
        var device = await DeviceAsync(ct);
        // Allowed again while already in compliance state, so a new OTP can replace an earlier
        // compliance certificate before activation.
        if (device.Status is not (EInvoiceDeviceStatus.Draft or EInvoiceDeviceStatus.Compliance))
            throw new ConflictException("einvoice.state", "الجهاز مفعّل مسبقاً.");

        // The gateway receives the CSR PEM text, UTF-8 encoded and then base64-encoded.
        var csid = await gateway.ComplianceCsidAsync((ZatcaEnvironment)device.Environment,
            Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(device.CsrPem)), otp, ct);
        // The request id is kept because ActivateAsync sends it back to get the production
        // certificate.
        device.SetCompliance(csid.BinarySecurityToken, csid.Secret, csid.RequestId);
        await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.compliance_csid", "einvoice_device", device.Id,
            new { csid.RequestId, csid.Disposition }, ct);
        // Saves the device before the tenant is read, so the compliance certificate is kept even
        // if that read fails.
        await uow.SaveChangesAsync(ct);
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        return View(device, tenant?.VatNumber);
    }

    /// <summary>شهادة الامتثال مخزّنة كـ base64 لرمزها الثنائي الذي يعاد بالنص.</summary>
    public static string CertificateFromToken(string token) => System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token));

    /// <summary>
    /// تشغيل فحوص الامتثال: فاتورة وإشعارا دائن ومدين لكل نوع فواتير مفعّل. تُسجَّل النتيجة على
    /// الجهاز إن اجتازت الفحوص كلها.
    /// </summary>
    public async Task<IReadOnlyList<ComplianceCheckResult>> RunComplianceChecksAsync(CancellationToken ct = default)
    {
        // The checks sign with the device key and call the authority, so they need the manage
        // permission.
        current.Demand("einvoicing.manage");
        var device = await DeviceAsync(ct);
        // Both the status and the token are checked; the token is used below without further null
        // checks.
        if (device.Status != EInvoiceDeviceStatus.Compliance || device.ComplianceToken is null)
            throw new ConflictException("einvoice.state", "احصل على شهادة الامتثال أولاً (رمز OTP).");

        var tenant = await tenants.GetAsync(current.TenantId, ct)
                     ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // The stored token is base64 text; decoding it gives the certificate text the signer
        // expects.
        var cert = CertificateFromToken(device.ComplianceToken);
        // The key object is disposed when the method ends, after all sample documents are signed.
        using var key = ZatcaSigner.LoadPrivateKey(device.PrivateKeyPem);
        var env = (ZatcaEnvironment)device.Environment;

        // Each enabled type adds three cases (invoice, credit note, debit note), so a device with
        // both types runs six checks.
        var cases = new List<(string Name, bool Simplified, UblDocumentType Type)>();
        // Reads the flag string built in CreateDeviceAsync: position 0 is standard.
        if (device.InvoiceTypes[0] == '1')
            cases.AddRange(
            [
                ("فاتورة ضريبية", false, UblDocumentType.Invoice),
                ("إشعار دائن ضريبي", false, UblDocumentType.CreditNote),
                ("إشعار مدين ضريبي", false, UblDocumentType.DebitNote),
            ]);
        // Position 1 is the simplified flag.
        if (device.InvoiceTypes[1] == '1')
            cases.AddRange(
            [
                ("فاتورة مبسطة", true, UblDocumentType.Invoice),
                ("إشعار دائن مبسط", true, UblDocumentType.CreditNote),
                ("إشعار مدين مبسط", true, UblDocumentType.DebitNote),
            ]);

        var results = new List<ComplianceCheckResult>();
        // The samples form their own chain starting from the genesis hash and do not touch the
        // device's LastIcv or LastHash.
        var pih = GenesisPreviousHash;
        // The ICV starts at zero and is raised before each sample, so the first sample gets ICV 1.
        long icv = 0;
        // One instant is used for the whole run: signing uses it in UTC, and the sample dates use
        // it in local time.
        var now = clock.UtcNow;
        var local = now.ToOffset(Ksa);

        foreach (var (name, simplified, type) in cases)
        {
            // Raised before building, so the samples run 1, 2, 3 and so on, and their numbers
            // become CMP-001, CMP-002 and so on.
            icv++;
            // The issue date and time come from the local (UTC+3) clock time, not from UTC.
            var inv = SampleInvoice(tenant, simplified, type, icv, pih, DateOnly.FromDateTime(local.DateTime), TimeOnly.FromDateTime(local.DateTime));
            var template = UblInvoiceWriter.Write(inv);
            // Signs with the compliance certificate and device key; the result carries the XML,
            // its hash and a QR value.
            var signed = ZatcaSigner.Sign(template, inv, cert, key, now, tenant.LegalNameAr, tenant.VatNumber);
            try
            {
                // The signed XML is sent as base64 of its UTF-8 bytes, together with its hash and
                // UUID.
                var r = await gateway.ComplianceCheckAsync(env, device.ComplianceToken, device.ComplianceSecret, signed.InvoiceHash, inv.Uuid,
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(signed.Xml)), ct);
                // A case passes only if it is accepted and has no validation errors; a missing
                // validation block counts as zero errors.
                results.Add(new ComplianceCheckResult(name, r.Accepted && r.Validation?.Errors.Count is null or 0, r.Detail()));
            }
            catch (ZatcaRequestException ex)
            {
                // A request failure is recorded as a failed case and the loop goes on to the
                // remaining cases.
                results.Add(new ComplianceCheckResult(name, false, ex.Message));
            }
            // The next sample's previous hash is this sample's hash, even when this case failed.
            pih = signed.InvoiceHash;
        }

        // Nothing is recorded unless every case passed; a partial pass leaves CompliancePassed
        // unchanged.
        if (results.All(r => r.Passed))
        {
            // The passed case names are stored comma-separated. ActivateAsync only checks that
            // this value is not empty.
            device.MarkCompliancePassed(string.Join(",", cases.Select(c => c.Name)));
            await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.compliance_passed", "einvoice_device", device.Id,
                new { passed = results.Count }, ct);
            await uow.SaveChangesAsync(ct);
        }
        return results;
    }

    /// <summary>فاتورة عينة للفحص: بند واحد بضريبة 15%، وبلا مشترٍ للمبسطة.</summary>
    private static UblInvoice SampleInvoice(Tenant tenant, bool simplified, UblDocumentType type, long icv, string pih, DateOnly date, TimeOnly time)
    {
        // Simplified samples have no buyer; standard ones use a fixed test buyer with a full
        // address.
        var buyer = simplified ? null : new UblParty(
            "شركة العميل للاختبار", "399999999800003", null, null,
            new UblAddress("طريق الملك فهد", "1111", null, "العليا", "الرياض", "12211", "SA"));
        // Fixed test line: quantity 2, net 200, no discount, category "S" at 15%, tax 30 (200 × 15
        // / 100).
        var line = new UblLine(1, "صنف اختبار الامتثال", 2m, 200m, 200m, 0m, "S", 15m, 30m, null, null, "PCE");
        // For notes, the billing reference is always CMP-001, the first sample number. The
        // instruction note depends on whether the sample is a credit or a debit note.
        return new UblInvoice(
            Number: $"CMP-{icv:000}", Uuid: Guid.NewGuid(), IssueDate: date, IssueTime: time,
            Type: type, Simplified: simplified,
            BillingReference: type == UblDocumentType.Invoice ? null : "CMP-001",
            InstructionNote: type == UblDocumentType.Invoice ? null : (type == UblDocumentType.CreditNote ? "إرجاع بضاعة" : "تعديل سعر بالزيادة"),
            PaymentMeansCode: "10", Icv: icv, Pih: pih,
            Seller: Seller(tenant), Buyer: buyer,
            DeliveryDate: simplified ? null : date,
            Lines: [line], Subtotals: [new UblTaxSubtotal("S", 15m, 200m, 30m, null, null)], LineExtensionTotal: 200m, TaxTotal: 30m, Note: null);
    }

    /// <summary>
    /// The '!' assertions rely on TenantProblems having checked VAT number, building number,
    /// district, city and postal code. Street name and commercial registration are also asserted
    /// here.
    /// </summary>
    private static UblParty Seller(Tenant t) => new(
        t.LegalNameAr, t.VatNumber!, "CRN", t.CommercialRegistration!,
        new UblAddress(t.Address.StreetName!, t.Address.BuildingNumber!, t.Address.AdditionalNumber, t.Address.District!, t.Address.City!, t.Address.PostalCode!, t.Address.CountryCode));

    /// <summary>إصدار شهادة الإنتاج بعد اجتياز فحوص الامتثال.</summary>
    public async Task<EInvoiceDeviceView> ActivateAsync(CancellationToken ct = default)
    {
        // Activation needs the same permission as the other setup steps.
        current.Demand("einvoicing.manage");
        var device = await DeviceAsync(ct);
        // Activation needs compliance status and a compliance token, like the checks.
        if (device.Status != EInvoiceDeviceStatus.Compliance || device.ComplianceToken is null)
            throw new ConflictException("einvoice.state", "احصل على شهادة الامتثال أولاً.");
        // Any non-empty value counts as passed; RunComplianceChecksAsync writes one only when
        // every case passed.
        if (string.IsNullOrEmpty(device.CompliancePassed))
            throw new ConflictException("einvoice.checks", "شغّل فحوص الامتثال واجتزها كلها قبل طلب شهادة الإنتاج.");

        // Exchanges the compliance certificate, its secret and the request id saved by
        // RequestComplianceAsync for the production certificate.
        var csid = await gateway.ProductionCsidAsync((ZatcaEnvironment)device.Environment,
            device.ComplianceToken, device.ComplianceSecret, device.ComplianceRequestId, ct);

        // An unreadable certificate is treated as a failed request and nothing is saved.
        var info = ZatcaCertificates.Describe(csid.BinarySecurityToken)
                   ?? throw new ZatcaRequestException(200, "استجابة شهادة الإنتاج غير صالحة (تعذر قراءة الشهادة).");
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        var tenantVat = tenant?.VatNumber;
        // Outside the sandbox, the certificate's VAT must equal the tenant's. On a mismatch the
        // exception leaves the device unactivated and the production certificate is not stored.
        if (!UsesComplianceChannel(device) && info.Vat != tenantVat)
        {
            const string reason = "einvoice.cert_vat";
            var detail =
                $"شهادة الإنتاج المستلمة تحمل الرقم الضريبي {info.Vat ?? "غير مقروء"} بينما رقم المنشأة {tenantVat}. لم يُفعَّل الربط. " +
                "تأكد أن رمز OTP صادر من حساب المنشأة نفسها في بوابة «فاتورة» للبيئة المختارة، ثم أنشئ جهازاً جديداً.";
            throw new ConflictException(reason, detail);
        }

        // Stores the production certificate and secret, with the certificate's expiry date and the
        // activation time. IssuePendingAsync later uses ActivatedAt as its start point.
        device.Activate(csid.BinarySecurityToken, csid.Secret, info.NotAfter, clock.UtcNow);
        await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.activate", "einvoice_device", device.Id,
            new { csid.RequestId, info.NotAfter, info.Vat, tenantVat }, ct);
        await uow.SaveChangesAsync(ct);
        return View(device, tenantVat);
    }

    /// <summary>إيقاف الجهاز الحالي.</summary>
    public async Task RetireAsync(CancellationToken ct = default)
    {
        // Retires whatever the current device is, in any status; DeviceAsync throws if there is
        // none.
        current.Demand("einvoicing.manage");
        var device = await DeviceAsync(ct);
        // The audit keeps the last ICV, which shows how far the chain had got.
        device.Retire();
        await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.retire", "einvoice_device", device.Id,
            new { device.LastIcv }, ct);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// إصدار المستندات الناقصة ثم إرسال المعلّق إلى الهيئة، ما لم يكن الإصدار موقوفاً أو كانت
    /// شهادة الإنتاج لا تطابق المنشأة.
    /// </summary>
    public async Task<EInvoiceProcessResult> ProcessAsync(CancellationToken ct = default)
    {
        // Any sales, return, POS or manage permission can run processing.
        current.DemandAny("sales.post", "sales.return", "einvoicing.manage", "pos.sell");
        var device = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
        // With no active device this returns an empty result with no error message, so callers can
        // run it after every sale.
        if (device is null || device.Status != EInvoiceDeviceStatus.Active)
            return new EInvoiceProcessResult(0, 0, 0, 0, 0, null);

        // A held device issues nothing. It reports how many documents are still pending, with the
        // hold reason after HoldPrefix.
        if (device.IsHeld())
        {
            var paused = await documents.ListPendingEInvoicesAsync(current.TenantId, ct);
            return new EInvoiceProcessResult(0, 0, 0, 0, paused.Count, HoldPrefix + device.HoldReason);
        }
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        // A certificate VAT mismatch blocks issuing in the same way as a hold, since the authority
        // would reject each document.
        var problem = VatProblemOf(device, tenant?.VatNumber);
        if (problem is not null)
        {
            var paused = await documents.ListPendingEInvoicesAsync(current.TenantId, ct);
            return new EInvoiceProcessResult(0, 0, 0, 0, paused.Count, problem);
        }

        // Issuing comes first so that new documents join the pending list that SubmitPendingAsync
        // then sends.
        var issued = await IssuePendingAsync(device, ct);
        // The pending count comes from SubmitPendingAsync, which reads it again after sending.
        var (accepted, warnings, rejected, pending, error) = await SubmitPendingAsync(device, ct);
        return new EInvoiceProcessResult(issued, accepted, warnings, rejected, pending, error);
    }

    /// <summary>
    /// توليد XML وتوقيع كل مستند ما زال ناقصاً، بدون اتصال بالهيئة.
    /// </summary>
    public async Task<int> IssueAsync(CancellationToken ct = default)
    {
        // Same checks as ProcessAsync, but every blocked case just returns 0 with no message and
        // nothing is sent to the authority.
        current.DemandAny("sales.post", "sales.return", "einvoicing.manage", "pos.sell");
        var device = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
        // A held device issues nothing here either.
        if (device is null || device.Status != EInvoiceDeviceStatus.Active || device.IsHeld()) return 0;
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        if (VatProblemOf(device, tenant?.VatNumber) is not null) return 0;
        return await IssuePendingAsync(device, ct);
    }

    private async Task<int> IssuePendingAsync(EInvoiceDevice device, CancellationToken ct)
    {
        // ActivatedAt is set by Activate, and callers only reach this method with an active
        // device; the date is taken in local time.
        var since = DateOnly.FromDateTime(device.ActivatedAt!.Value.ToOffset(Ksa).DateTime);
        // Despite its name, this is tomorrow's local date, used as the upper bound of the document
        // lists.
        var today = DateOnly.FromDateTime(clock.UtcNow.ToOffset(Ksa).DateTime).AddDays(1);
        // Reads (kind, id) pairs already e-invoiced from 31 days before activation onward.
        // Documents in this set are not queued again.
        var done = (await documents.ListEInvoicedDocumentIdsAsync(current.TenantId, since.AddDays(-31), ct)).ToHashSet();

        var queue = new List<(DateTimeOffset At, EInvoiceKind Kind, Guid Id, Guid? Original)>();
        // Sales are queued if they were created after activation, are not cancelled and have no
        // e-invoice yet.
        foreach (var inv in await documents.ListSalesAsync(current.TenantId, since.AddDays(-31), today, ct))
            if (inv.CreatedAt > device.ActivatedAt && !inv.IsCancelled && !done.Contains((EInvoiceKind.SalesInvoice, inv.Id)))
                queue.Add((inv.CreatedAt, EInvoiceKind.SalesInvoice, inv.Id, null));
        // Returns must be posted. Each carries its original invoice id so it can be ordered after
        // that invoice.
        foreach (var ret in await documents.ListSalesReturnsAsync(current.TenantId, since.AddDays(-31), today, ct))
            if (ret.CreatedAt > device.ActivatedAt && ret.Status == DocumentStatus.Posted
                && !done.Contains((EInvoiceKind.SalesReturn, ret.Id)))
                queue.Add((ret.CreatedAt, EInvoiceKind.SalesReturn, ret.Id, ret.OriginalInvoiceId));
        // Debit notes follow the same rules as returns and also carry their original invoice id.
        foreach (var note in await documents.ListSalesDebitNotesAsync(current.TenantId, since.AddDays(-31), today, ct))
            if (note.CreatedAt > device.ActivatedAt && note.Status == DocumentStatus.Posted
                && !done.Contains((EInvoiceKind.SalesDebitNote, note.Id)))
                queue.Add((note.CreatedAt, EInvoiceKind.SalesDebitNote, note.Id, note.OriginalInvoiceId));

        // الفاتورة الأصلية قبل مرتجعها أو إشعارها دائماً.
        var ordered = queue.OrderBy(q => q.At).ThenBy(q => KindRank(q.Kind)).ToList();
        for (var i = 0; i < ordered.Count; i++)
        {
            // Invoices have no original and are skipped.
            if (ordered[i].Original is not { } orig) continue;
            // Searches only after i: an original already earlier in the list needs no move, and
            // one not in the queue leaves the note where it is.
            var sale = ordered.FindIndex(i + 1, q => q.Kind == EInvoiceKind.SalesInvoice && q.Id == orig);
            if (sale >= 0)
            {
                // The moved item is the original invoice, not the note; it is put at position i,
                // pushing the note one place later.
                var note = ordered[sale];
                ordered.RemoveAt(sale);
                ordered.Insert(i, note);
            }
        }

        var count = 0;
        foreach (var (_, kind, id, _) in ordered)
        {
            // Each document gets its own transaction, so a failure on one keeps the documents
            // already issued and their place in the chain.
            var added = await uow.ExecuteInTransactionAsync(async t =>
            {
                // The device is read again inside the transaction so that NextIcv and LastHash
                // reflect what earlier iterations saved.
                var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, t)
                        ?? throw new InvalidOperationException();
                // Skips a document that already has an e-invoice, e.g. one issued by another run
                // since the done set was read.
                if (await documents.GetEInvoiceAsync(current.TenantId, kind, id, t) is not null) return false;
                // BuildAndSignAsync returns null if the document was cancelled or unposted in the
                // meantime; nothing is added then.
                var doc = await BuildAndSignAsync(d, kind, id, t);
                if (doc is null) return false;
                documents.Add(doc);
                // Moves the device's chain forward to this document's ICV and hash, in the same
                // save as the document itself.
                d.Advance(doc.Icv, doc.InvoiceHash);
                await uow.SaveChangesAsync(t);
                return true;
            }, ct);
            // Only documents actually added are counted; skipped and vanished ones are not.
            if (added) count++;
        }
        return count;
    }

    /// <summary>بناء XML وتوقيع مستند واحد؛ يعيد null إن أُلغي المستند أو لم يُرحَّل.</summary>
    private async Task<EInvoiceDocument?> BuildAndSignAsync(EInvoiceDevice device, EInvoiceKind kind, Guid id, CancellationToken ct, Guid? resubmissionOf = null)
    {
        // Each call loads the tenant and the tax codes again; the codes are keyed by id for the
        // exemption lookups in Subtotals.
        var tenant = await tenants.GetAsync(current.TenantId, ct)
                     ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        // The tax codes are keyed by id; Subtotals takes exemption reasons from them.
        var codes = (await taxCodes.ListAsync(current.TenantId, ct)).ToDictionary(c => c.Id);
        // The new document takes the device's next ICV, and its previous hash is the device's
        // LastHash. The caller must then call Advance with this ICV and hash.
        var nextIcv = device.NextIcv();
        var uuid = Guid.NewGuid();

        UblInvoice ubl;
        string label;
        DateOnly issue;
        decimal total, tax;
        // Any kind other than invoice or debit note is handled as a sales return.
        if (kind == EInvoiceKind.SalesInvoice)
        {
            var inv = await documents.GetSalesAsync(current.TenantId, id, ct);
            // A cancelled or missing invoice gives null, which callers handle as nothing to issue.
            if (inv is null || inv.IsCancelled) return null;
            ubl = await FromSalesAsync(inv, tenant, codes, uuid, nextIcv, device.LastHash, ct);
            label = inv.Number; issue = inv.IssueDate; total = inv.GrandTotal; tax = inv.TotalTax;
        }
        else if (kind == EInvoiceKind.SalesDebitNote)
        {
            var note = await documents.GetSalesDebitNoteAsync(current.TenantId, id, ct);
            // Debit notes and returns must be posted, otherwise null is returned.
            if (note is null || note.Status != DocumentStatus.Posted) return null;
            // A missing original invoice throws instead of returning null, which rolls back the
            // caller's transaction.
            var original = await documents.GetSalesAsync(current.TenantId, note.OriginalInvoiceId, ct)
                           ?? throw new NotFoundException("sales.not_found", "الفاتورة الأصلية للإشعار غير موجودة.");
            ubl = await FromDebitNoteAsync(note, original, tenant, codes, uuid, nextIcv, device.LastHash, ct);
            label = note.Number; issue = note.IssueDate; total = note.GrandTotal; tax = note.TotalTax;
        }
        else
        {
            var ret = await documents.GetSalesReturnAsync(current.TenantId, id, ct);
            if (ret is null || ret.Status != DocumentStatus.Posted) return null;
            var original = await documents.GetSalesAsync(current.TenantId, ret.OriginalInvoiceId, ct)
                           ?? throw new NotFoundException("sales.not_found", "الفاتورة الأصلية للمرتجع غير موجودة.");
            ubl = await FromReturnAsync(ret, original, tenant, codes, uuid, nextIcv, device.LastHash, ct);
            label = ret.Number; issue = ret.IssueDate; total = ret.GrandTotal; tax = ret.TotalTax;
        }

        // زمن الإعادة هو فور إرسالها مجدداً لا زمن الفاتورة الأصلية.
        if (resubmissionOf is not null)
        {
            // Only resubmissions get the current local time; the issue date stays the document's
            // own.
            var t = clock.UtcNow.ToOffset(Ksa);
            // The record is copied with only the time changed, before it is written to XML and
            // signed.
            ubl = ubl with { IssueTime = TimeOnly.FromDateTime(t.DateTime) };
        }

        var template = UblInvoiceWriter.Write(ubl);
        // Loads the device key for this one document; it is disposed when the method returns.
        using var key = ZatcaSigner.LoadPrivateKey(device.PrivateKeyPem);
        // In the sandbox this signs with the compliance certificate, otherwise with the production
        // one; both are stored as base64 tokens and decoded first.
        var signed = ZatcaSigner.Sign(template, ubl, CertificateFromToken(SigningToken(device)!), key, clock.UtcNow, tenant.LegalNameAr, tenant.VatNumber);
        // Stores the device's LastHash as this document's previous hash. It also keeps the signed
        // hash, XML, QR, totals and, for resubmissions, the id of the rejected record.
        return new EInvoiceDocument(current.TenantId, device.Id, kind, id, label, issue, ubl.Simplified, uuid, nextIcv,
            device.LastHash, signed.InvoiceHash, signed.Xml, signed.Qr, total, tax, clock.UtcNow, resubmissionOf);
    }

    // ── بناء وثائق UBL من الفاتورة/المرتجع والأسطر ──

    private static string PaymentMeans(SettlementType s) => s switch
    {
        SettlementType.Bank => "30",
        SettlementType.Card => "48",
        _ => "10",
    };

    /// <summary>
    /// Maps the tax category to its UBL code; any category not listed becomes "O".
    /// </summary>
    private static string CategoryCode(TaxCategory c) => c switch
    {
        TaxCategory.Standard => "S",
        TaxCategory.ZeroRated => "Z",
        TaxCategory.Exempt => "E",
        _ => "O",
    };

    /// <summary>
    /// المشتري: من بطاقة العميل إن وُجدت (العنوان إن عُرفت مدينته أو شارعه، والسجل التجاري CRN
    /// إن لم يكن له رقم ضريبي)، وإلا من الاسم والرقم الضريبي في المستند.
    /// </summary>
    private async Task<UblParty?> BuyerAsync(Guid? customerId, string name, string? vat, CancellationToken ct)
    {
        // The customer card is used only if the id is set and the customer is found; otherwise it
        // falls through to the name-only party.
        if (customerId is { } cid && await parties.GetCustomerAsync(current.TenantId, cid, ct) is { } c)
        {
            var a = c.Address;
            // Gets an address if the card has a city or a street name; with neither, the address
            // is null.
            var addr = a.City is null && a.StreetName is null ? null
                : new UblAddress(a.StreetName, a.BuildingNumber, a.AdditionalNumber, a.District, a.City, a.PostalCode, a.CountryCode);
            // The commercial registration is sent only if the customer has no VAT number; a
            // customer with both is identified by VAT alone.
            var cr = string.IsNullOrWhiteSpace(c.VatNumber) && !string.IsNullOrWhiteSpace(c.CommercialRegistration)
                ? c.CommercialRegistration : null;
            // The name and VAT number on the document take precedence; the card's VAT is used only
            // if the document has none.
            return new UblParty(name, vat ?? c.VatNumber, cr is null ? null : "CRN", cr, addr);
        }
        // With no card, a blank name gives no buyer at all, and a named buyer has no address.
        return string.IsNullOrWhiteSpace(name) ? null : new UblParty(name, vat, null, null, null);
    }

    /// <summary>
    /// Simplified documents drop the address of a buyer with no VAT number. Standard documents, and
    /// buyers with VAT, are kept unchanged.
    /// </summary>
    private static UblParty? ForKind(UblParty? buyer, bool simplified)
        => simplified && buyer is not null && buyer.VatNumber is null ? buyer with { Address = null } : buyer;

    /// <summary>ملخص الضريبة لكل (فئة+نسبة) من أسطر المستند.</summary>
    private static List<UblTaxSubtotal> Subtotals(
        IEnumerable<(TaxCategory Category, decimal RateSnapshot, decimal NetAmount, decimal TaxAmount, bool WasInclusive, Guid TaxCodeId)> lines,
        decimal documentDiscount, decimal expectedTax, Dictionary<Guid, TaxCode> codes)
    {
        // Lines are grouped by category and by the rate saved on the line. The result is ordered
        // by category code, so "E" comes before "O", "S" and "Z".
        var result = lines.GroupBy(l => (l.Category, l.RateSnapshot))
            .Select(g =>
            {
                // The group's tax base is the sum of its line net amounts.
                var net = g.Sum(x => x.NetAmount);
                var taxLines = g.Sum(x => x.TaxAmount);
                // The tax recomputed from the group base, e.g. net 300 at 15 gives 45.
                var recomputed = MoneyMath.Round(net * g.Key.RateSnapshot / 100m);
                // أسطر شاملة الضريبة بلا خصم على المستند: يُبقى مجموع ضريبة الأسطر إن لم يبعد عن إعادة
                // الاحتساب أكثر من هللة لكل سطر، وإلا تُحتسب الضريبة من أساس المجموعة.
                var merged = g.All(x => x.WasInclusive) && documentDiscount == 0
                             && Math.Abs(taxLines - recomputed) <= 0.01m * g.Count();
                // The exemption reason comes from the first line's tax code; a code missing from
                // the dictionary leaves both reason fields null.
                codes.TryGetValue(g.First().TaxCodeId, out var code);
                return new UblTaxSubtotal(
                    CategoryCode(g.Key.Category), g.Key.RateSnapshot, net, merged ? taxLines : recomputed,
                    g.Key.Category == TaxCategory.Standard ? null : code?.ExemptionReasonCode,
                    g.Key.Category == TaxCategory.Standard ? null : code?.ExemptionReasonAr);
            })
            .OrderBy(s => s.Category)
            .ToList();

        // إن لم يطابق مجموع الملخصات ضريبة المستند يُعتمد مجموع ضريبة الأسطر لكل مجموعة.
        if (expectedTax - result.Sum(s => s.Tax) != 0 && result.Count > 0)
        {
            // Fallback when the summed subtotals differ from the document's total tax: each
            // group's tax becomes the plain sum of its line taxes. The key uses the category code,
            // matching s.Category.
            var byLines = lines.GroupBy(l => (CategoryCode(l.Category), l.RateSnapshot)).ToDictionary(g => g.Key, g => g.Sum(x => x.TaxAmount));
            // Every subtotal key comes from the same lines, so the dictionary lookup always finds
            // its group.
            result = result.Select(s => s with { Tax = byLines[(s.Category, s.Percent)] }).ToList();
        }
        return result;
    }

    /// <summary>
    /// ترتيب المستندات المتزامنة في الطابور: المرتجع ثم إشعار المدين ثم الفاتورة.
    /// </summary>
    internal static int KindRank(EInvoiceKind k) => k switch
    {
        EInvoiceKind.SalesReturn => 0,
        EInvoiceKind.SalesDebitNote => 1,
        _ => 2,
    };

    /// <summary>
    /// Builds the invoice from the stored sale; the caller supplies the UUID, ICV and previous
    /// hash.
    /// </summary>
    private async Task<UblInvoice> FromSalesAsync(SalesInvoice inv, Tenant tenant, Dictionary<Guid, TaxCode> codes,
        Guid uuid, long icv, string pih, CancellationToken ct)
    {
        // The sale's own kind decides standard or simplified; returns and notes take it from the
        // original invoice.
        var simplified = inv.Kind == SalesInvoiceKind.Simplified;
        // The discount sent for each line is its own discount plus its share of the document
        // discount.
        var lines = inv.Lines.Select((l, i) => new UblLine(
            i + 1, l.Description, l.Quantity, l.NetAmount, l.GrossAmount,
            l.LineDiscount + l.DocumentDiscountShare, CategoryCode(l.TaxCategory), l.TaxRate, l.TaxAmount,
            null, null, UnitCode: l.UnitCode ?? "PCE")).ToList();
        // Only sales pass the tax-inclusive flag and the document discount, so only sales can use
        // the kept line-tax sum in Subtotals.
        var subtotals = Subtotals(inv.Lines.Select(l => (l.TaxCategory, l.TaxRate, l.NetAmount, l.TaxAmount, l.PriceIncludesTax, l.TaxCodeId)),
            inv.DocumentDiscount, inv.TotalTax, codes);
        // The issue time comes from when the sale was created, in local time, while the issue date
        // is the sale's own date.
        var local = inv.CreatedAt.ToOffset(Ksa);
        // The buyer uses the customer card, the name and the VAT number on the sale.
        var buyer = await BuyerAsync(inv.CustomerId, inv.CustomerName, inv.CustomerVatNumber, ct);
        return new UblInvoice(
            Number: inv.Number, Uuid: uuid, IssueDate: inv.IssueDate, IssueTime: TimeOnly.FromDateTime(local.DateTime),
            Type: UblDocumentType.Invoice, Simplified: simplified, BillingReference: null, InstructionNote: null,
            PaymentMeansCode: PaymentMeans(inv.Settlement), Icv: icv, Pih: pih,
            Seller: Seller(tenant), Buyer: ForKind(buyer, simplified),
            DeliveryDate: simplified ? null : inv.IssueDate,
            Lines: lines, Subtotals: subtotals, LineExtensionTotal: inv.TotalNet, TaxTotal: subtotals.Sum(s => s.Tax), Note: inv.Notes);
    }

    /// <summary>
    /// Builds a credit note for a posted return, linked to its original invoice.
    /// </summary>
    private async Task<UblInvoice> FromReturnAsync(SalesReturn ret, SalesInvoice original, Tenant tenant,
        Dictionary<Guid, TaxCode> codes, Guid uuid, long icv, string pih, CancellationToken ct)
    {
        // Standard or simplified follows the original invoice, so a return is reported on the same
        // channel as its sale.
        var simplified = original.Kind == SalesInvoiceKind.Simplified;
        // Original lines by line number, used only to find each returned line's tax code.
        var originalLines = original.Lines.ToDictionary(l => l.LineNo);
        // Return lines are sent with gross equal to net and no discount.
        var lines = ret.Lines.Select((l, i) => new UblLine(
            i + 1, l.Description, l.Quantity, l.NetAmount, l.NetAmount, 0, CategoryCode(l.TaxCategory), l.TaxRate, l.TaxAmount,
            null, null, UnitCode: l.UnitCode ?? "PCE")).ToList();
        // Return lines are always treated as tax-exclusive with no document discount, so each
        // group's tax is recomputed from its base unless the fallback applies.
        var subtotals = Subtotals(ret.Lines.Select(l =>
        {
            // A returned line with no matching original line gets Guid.Empty, so no exemption
            // reason is found for it.
            var hasCode = originalLines.TryGetValue(l.OriginalLineNo, out var ol) ? ol.TaxCodeId : Guid.Empty;
            return (l.TaxCategory, l.TaxRate, l.NetAmount, l.TaxAmount, false, hasCode);
        }), 0m, ret.TotalTax, codes);
        var local = ret.CreatedAt.ToOffset(Ksa);
        var buyer = await BuyerAsync(ret.PartyId, ret.PartyName, ret.PartyVatNumber, ct);
        return new UblInvoice(
            Number: ret.Number, Uuid: uuid, IssueDate: ret.IssueDate, IssueTime: TimeOnly.FromDateTime(local.DateTime),
            Type: UblDocumentType.CreditNote, Simplified: simplified,
            BillingReference: original.Number,
            InstructionNote: string.IsNullOrWhiteSpace(ret.Reason) ? "مرتجع مبيعات" : ret.Reason,
            PaymentMeansCode: PaymentMeans(ret.Settlement), Icv: icv, Pih: pih,
            Seller: Seller(tenant), Buyer: ForKind(buyer, simplified),
            DeliveryDate: simplified ? null : ret.IssueDate,
            Lines: lines, Subtotals: subtotals, LineExtensionTotal: ret.TotalNet, TaxTotal: subtotals.Sum(s => s.Tax), Note: ret.Notes);
    }

    /// <summary>
    /// Builds a debit note linked to its original invoice.
    /// </summary>
    private async Task<UblInvoice> FromDebitNoteAsync(SalesDebitNote note, SalesInvoice original, Tenant tenant,
        Dictionary<Guid, TaxCode> codes, Guid uuid, long icv, string pih, CancellationToken ct)
    {
        // The simplified flag comes from the original invoice, as for returns.
        var simplified = original.Kind == SalesInvoiceKind.Simplified;
        // Unit codes of the original lines by line number, used for note lines that carry a
        // quantity.
        var noteUnits = original.Lines.ToDictionary(l => l.LineNo, l => l.UnitCode);
        // A note line with zero or negative quantity is sent as quantity 1 with unit "PCE", e.g. a
        // pure price adjustment. Lines with a quantity take the original line's unit, or "PCE".
        var lines = note.Lines.Select((l, i) => new UblLine(
            i + 1, l.Description, l.Quantity > 0 ? l.Quantity : 1m, l.NetAmount, l.NetAmount, 0,
            CategoryCode(l.TaxCategory), l.TaxRate, l.TaxAmount,
            null, null, UnitCode: l.Quantity > 0 ? noteUnits.GetValueOrDefault(l.OriginalLineNo) ?? "PCE" : "PCE")).ToList();
        // Debit note lines use their own tax code ids, unlike returns, which take them from the
        // original lines.
        var subtotals = Subtotals(note.Lines.Select(l => (l.TaxCategory, l.TaxRate, l.NetAmount, l.TaxAmount, false, l.TaxCodeId)),
            0m, note.TotalTax, codes);
        var local = note.CreatedAt.ToOffset(Ksa);
        var buyer = await BuyerAsync(note.PartyId, note.PartyName, note.PartyVatNumber, ct);
        return new UblInvoice(
            Number: note.Number, Uuid: uuid, IssueDate: note.IssueDate, IssueTime: TimeOnly.FromDateTime(local.DateTime),
            Type: UblDocumentType.DebitNote, Simplified: simplified,
            BillingReference: original.Number,
            InstructionNote: note.ZatcaReason,
            PaymentMeansCode: PaymentMeans(note.Settlement), Icv: icv, Pih: pih,
            Seller: Seller(tenant), Buyer: ForKind(buyer, simplified),
            DeliveryDate: simplified ? null : note.IssueDate,
            Lines: lines, Subtotals: subtotals, LineExtensionTotal: note.TotalNet, TaxTotal: subtotals.Sum(s => s.Tax), Note: note.Notes);
    }

    /// <summary>
    /// إرسال كل المعلّق بالترتيب؛ عند تعذر الاتصال يُسجَّل الخطأ على المستند ويتوقف الإرسال ليُستأنف لاحقاً.
    /// </summary>
    private async Task<(int Accepted, int Warnings, int Rejected, int Pending, string? Error)> SubmitPendingAsync(EInvoiceDevice device, CancellationToken ct)
    {
        // The accepted count includes both reported and cleared documents; warnings and rejections
        // are counted apart.
        int accepted = 0, rejected = 0, warnings = 0;
        string? error = null;
        var env = (ZatcaEnvironment)device.Environment;
        // Sends the pending list in the order the repository returns it; the chain order is
        // already fixed in each signed document.
        var pending = await documents.ListPendingEInvoicesAsync(current.TenantId, ct);
        foreach (var doc in pending)
        {
            // Each stored XML is sent as base64 of its UTF-8 bytes.
            var payload = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(doc.Xml));
            ZatcaSubmitResult r;
            try
            {
                // The sandbox sends live documents to the compliance check endpoint with the
                // compliance certificate, as the device view describes.
                if (UsesComplianceChannel(device))
                    r = await gateway.ComplianceCheckAsync(env,
                            device.ComplianceToken, device.ComplianceSecret, doc.InvoiceHash, doc.InvoiceUuid, payload, ct);
                else
                {
                    // In production, simplified documents are reported and standard ones are
                    // cleared.
                    r = doc.Simplified
                        ? await gateway.ReportAsync(env, device.ProductionToken, device.ProductionSecret, doc.InvoiceHash, doc.InvoiceUuid, payload, ct)
                        : await gateway.ClearAsync(env, device.ProductionToken, device.ProductionSecret, doc.InvoiceHash, doc.InvoiceUuid, payload, ct);

                    // ردّ 303 على التخليص: تُرسل الفاتورة عبر الإبلاغ.
                    if (!doc.Simplified && r.HttpStatus == 303)
                        r = await gateway.ReportAsync(env, device.ProductionToken, device.ProductionSecret, doc.InvoiceHash, doc.InvoiceUuid, payload, ct);
                }
            }
            catch (Exception ex) when (ex is ZatcaUnavailableException or ZatcaRequestException)
            {
                // After a failed request the document stays pending and the error message is
                // recorded on it before the loop stops.
                doc.RecordAttempt(EInvoiceStatus.Pending, ex.Message, null, clock.UtcNow);
                await uow.SaveChangesAsync(ct);
                error = ex.Message;
                // The break leaves the remaining documents pending; error carries the message back
                // to the caller.
                break; // الباقي يُرسل في المرة التالية
            }

            // A 200 counts only with REPORTED or CLEARED status; otherwise it falls to the last
            // arm, which trusts r.Accepted. A 200 with warnings becomes accepted-with-warnings. A
            // 409 counts as accepted, and a 400 as rejected.
            var status = r.HttpStatus switch
            {
                200 when r.ReportingStatus == "REPORTED" || r.ClearanceStatus == "CLEARED" =>
                    (r.Validation?.Warnings.Count ?? 0) > 0 ? EInvoiceStatus.AcceptedWithWarnings
                    : doc.Simplified ? EInvoiceStatus.Reported : EInvoiceStatus.Cleared,
                202 => EInvoiceStatus.AcceptedWithWarnings,
                409 => doc.Simplified ? EInvoiceStatus.Reported : EInvoiceStatus.Cleared,
                400 => EInvoiceStatus.Rejected,
                _ => r.Accepted ? (doc.Simplified ? EInvoiceStatus.Reported : EInvoiceStatus.Cleared) : EInvoiceStatus.Rejected,
            };
            // 409 = سبق قبول المستند؛ لا تحمل هذه الاستجابة نسخة الهيئة المعتمدة.
            var detail = r.HttpStatus == 409
                ? "سبق قبول هذا المستند لدى الهيئة (غالباً انقطع الاتصال بعد قبوله في محاولة سابقة)."
                  + (doc.Simplified ? "" : " لم تُستلم نسخة الهيئة المعتمدة في هذه الاستجابة؛ يمكن تنزيلها من بوابة «فاتورة».")
                  + "\n" + r.Detail()
                : r.Detail();
            // clearedInvoice يصل Base64؛ يُحفظ XML نصاً كما يقرؤه التصدير ورمز QR.
            doc.RecordAttempt(status, detail,
                r.ClearedInvoice is { } cleared ? System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(cleared)) : null, clock.UtcNow);
            // Each result is saved at once, so a later failure does not lose earlier results.
            await uow.SaveChangesAsync(ct);
            // Reported and cleared both fall to the default branch and count as accepted.
            switch (status)
            {
                case EInvoiceStatus.AcceptedWithWarnings: warnings++; break;
                case EInvoiceStatus.Rejected: rejected++; break;
                default: accepted++; break;
            }
        }
        // Read again after sending, so documents left by the break or added meanwhile are counted.
        var remaining = (await documents.ListPendingEInvoicesAsync(current.TenantId, ct)).Count;
        return (accepted, warnings, rejected, remaining, error);
    }

    /// <summary>
    /// إعادة إرسال مستند مرفوض: يولّد مستنداً إلكترونياً جديداً للمستند نفسه بالعداد والهاش التاليين
    /// ويُبقي الأصل مرفوضاً، ثم يرسل المعلّق. تُرفض العملية إن لم يكن المستند مرفوضاً، أو أُعيد
    /// إرساله مسبقاً، أو أُلغي المستند المحاسبي.
    /// </summary>
    public async Task<EInvoiceProcessResult> ResubmitAsync(Guid rejectedId, CancellationToken ct = default)
    {
        // Resubmission is allowed with the manage permission or the sales posting permission.
        current.DemandAny("einvoicing.manage", "sales.post");
        var device = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, ct);
        if (device is null || device.Status != EInvoiceDeviceStatus.Active)
            throw new ConflictException("einvoice.inactive", "الربط مع الهيئة غير مفعّل.");
        // Resubmission is blocked by a hold and by a certificate VAT mismatch, the same conditions
        // under which ProcessAsync does nothing.
        if (device.IsHeld())
            throw new ConflictException("einvoice.hold", HoldPrefix + device.HoldReason);
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        if (VatProblemOf(device, tenant?.VatNumber) is { } certProblem)
            throw new ConflictException("einvoice.cert_vat", certProblem);
        await uow.ExecuteInTransactionAsync(async t =>
        {
            // The target is the rejected e-invoice record by its own id, not the accounting
            // document.
            var rejected = await documents.GetEInvoiceByIdAsync(current.TenantId, rejectedId, t)
                           ?? throw new NotFoundException("einvoice.not_found", "المستند الإلكتروني غير موجود.");
            // Only rejected records can be resubmitted; any other status is a conflict.
            if (rejected.Status != EInvoiceStatus.Rejected)
                throw new ConflictException("einvoice.not_rejected",
                    $"المستند {rejected.DocumentNumber} غير مرفوض فلا يُعاد إرساله.");
            // If the lookup by kind and document id returns a record other than this one, a newer
            // attempt already exists and a second resubmission is refused.
            var newest = await documents.GetEInvoiceAsync(current.TenantId, rejected.Kind, rejected.DocumentId, t);
            if (newest is not null && newest.Id != rejected.Id)
                throw new ConflictException("einvoice.already_resubmitted",
                    $"أُعيد إرسال المستند {rejected.DocumentNumber} مسبقاً (ICV {newest.Icv}).");

            // The device is read again inside the transaction so the new document follows the
            // latest ICV and hash.
            var d = await documents.GetCurrentEInvoiceDeviceAsync(current.TenantId, t)
                    ?? throw new InvalidOperationException();
            // Passing the rejected id marks this as a resubmission, which stamps the current time
            // and links the new record to the rejected one. Null means the document was cancelled
            // or unposted.
            var doc = await BuildAndSignAsync(d, rejected.Kind, rejected.DocumentId, t, rejected.Id)
                      ?? throw new ConflictException("einvoice.document_gone",
                          $"المستند {rejected.DocumentNumber} أُلغي محاسبياً فلا يُعاد إرساله؛ أصدر المستند الصحيح بديلاً.");
            documents.Add(doc);
            // The chain moves forward just as for a first issue; the rejected record keeps its own
            // ICV and stays rejected.
            d.Advance(doc.Icv, doc.InvoiceHash);
            await audit.WriteAsync(current.TenantId, current.UserId, "einvoice.resubmit", "einvoice_document", doc.Id,
                new { rejected.DocumentNumber, original = rejected.Icv, originalUuid = rejected.InvoiceUuid, resubmission = doc.Icv, doc.InvoiceUuid }, t);
            await uow.SaveChangesAsync(t);
            return true;
        }, ct);

        // Sends all pending documents, not just this one, so the counts may include other
        // documents.
        var (accepted, warn, rej, pending, error) = await SubmitPendingAsync(device, ct);
        return new EInvoiceProcessResult(1, accepted, warn, rej, pending, error);
    }

    /// <summary>سجل المستندات الإلكترونية في الفترة.</summary>
    public async Task<IReadOnlyList<EInvoiceView>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Listing needs a view or manage permission.
        current.DemandAny("einvoicing.view", "einvoicing.manage");
        var docs = await documents.ListEInvoicesAsync(current.TenantId, from, to, ct);
        // Rejected records that have a non-rejected resubmission are marked as superseded. A
        // resubmission that was itself rejected does not supersede its predecessor.
        var superseded = docs.Where(d => d.Status != EInvoiceStatus.Rejected && d.ResubmissionOf is not null)
            .Select(d => d.ResubmissionOf!.Value).ToHashSet();
        var views = new List<EInvoiceView>(docs.Count);
        foreach (var d in docs)
        {
            // رقم الفاتورة الأصلية للمرتجع وإشعار المدين.
            var original = d.Kind switch
            {
                EInvoiceKind.SalesReturn => (await documents.GetSalesReturnAsync(current.TenantId, d.DocumentId, ct))?.OriginalNumber,
                EInvoiceKind.SalesDebitNote => (await documents.GetSalesDebitNoteAsync(current.TenantId, d.DocumentId, ct))?.OriginalNumber,
                _ => null,
            };
            // Reads the type code and billing reference back from the stored XML. Mismatch
            // compares them with the kind, the simplified flag and the original number.
            var ubl = UblInspector.Read(d.Xml);
            // Original numbers are looked up one row at a time for returns and debit notes;
            // invoices get null.
            views.Add(new EInvoiceView(d.Id, d.Kind, d.DocumentId, d.DocumentNumber, d.IssueDate, d.Simplified, d.Icv,
                d.Total, d.Tax, d.Status, d.Messages, d.Attempts, d.SubmittedAt, d.InvoiceUuid,
                d.ResubmissionOf, superseded.Contains(d.Id), EInvoiceKinds.Label(d.Kind, d.Simplified),
                ubl.TypeCode, ubl.BillingReference, original, UblInspector.Mismatch(ubl, d.Kind, d.Simplified, original)));
        }
        return views;
    }

    /// <summary>XML النهائي للتنزيل (نسخة الهيئة إن وُجدت).</summary>
    public async Task<(string FileName, string Xml)> GetXmlAsync(Guid id, CancellationToken ct = default)
    {
        // A view or manage permission is needed to download.
        current.DemandAny("einvoicing.view", "einvoicing.manage");
        var doc = await documents.GetEInvoiceByIdAsync(current.TenantId, id, ct)
                  ?? throw new NotFoundException("einvoice.not_found", "غير موجودة.");
        var tenant = await tenants.GetAsync(current.TenantId, ct);
        // The file name is VAT number, issue date as yyyyMMdd, a fixed T000000 and the document
        // number, with '/' replaced by '-'. The authority's cleared XML is returned if there is
        // one, otherwise the signed XML.
        return ($"{tenant?.VatNumber}_{doc.IssueDate:yyyyMMdd}T000000_{doc.DocumentNumber}.xml".Replace('/', '-'),
            doc.ClearedXml ?? doc.Xml);
    }

    /// <summary>رمز QR للطباعة.</summary>
    public async Task<string?> GetQrAsync(EInvoiceKind kind, Guid documentId, CancellationToken ct = default)
    {
        // Returns the QR of the latest e-invoice for this document, or null if the document has
        // none yet.
        var doc = await documents.GetEInvoiceAsync(current.TenantId, kind, documentId, ct);
        return doc?.PrintQr;
    }
}
