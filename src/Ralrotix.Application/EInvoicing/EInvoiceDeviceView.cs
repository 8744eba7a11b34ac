/*
 * Immutable records for reading e-invoicing device state: one record gathers a device's status,
 * certificates, CSR, VAT values and hold details, and a second names a compliance check with its
 * pass flag and messages.
 */
using Ralrotix.Domain.EInvoicing;

namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// HoldReason and HoldSince default to null, so callers may leave them out.
/// </summary>
public sealed record EInvoiceDeviceView(
    Guid Id,
    ZatcaEnvironment Environment,
    EInvoiceDeviceStatus Status,
    string CommonName,
    string SerialNumber,
    string OrganizationUnit,
    string InvoiceTypes,
    string CompliancePassed,
    long LastIcv,
    DateTimeOffset? ActivatedAt,
    DateTimeOffset? CertificateExpiresAt,
    string CsrPem,
    string TenantVat,
    string CsrVat,
    CertificateSummary ComplianceCertificate,
    CertificateSummary ProductionCertificate,
    string SubmissionPath,
    string VatProblem,
    string? HoldReason = null,
    DateTimeOffset? HoldSince = null);

public sealed record ComplianceCheckResult(string Name, bool Passed, string Messages);
