namespace Ralrotix.Application.EInvoicing;

/// <summary>
/// The boundary with the ZATCA e-invoicing service: onboarding (compliance and
/// production CSIDs), compliance checks, reporting and clearance.
/// </summary>
public interface IZatcaGateway
{
    /// <summary>
    /// Submits a CSR under a portal-issued OTP and returns the compliance CSID.
    /// </summary>
    Task<ZatcaCsid> ComplianceCsidAsync(
        ZatcaEnvironment env,
        string csrBase64,
        string otp,
        CancellationToken ct = default);

    /// <summary>
    /// Submits a document for the compliance checks run under a compliance CSID.
    /// </summary>
    Task<ZatcaSubmitResult> ComplianceCheckAsync(
        ZatcaEnvironment env,
        string token,
        string secret,
        string hash,
        Guid uuid,
        string invoiceBase64,
        CancellationToken ct = default);

    /// <summary>
    /// Exchanges the compliance credentials for a production CSID.
    /// </summary>
    Task<ZatcaCsid> ProductionCsidAsync(
        ZatcaEnvironment env,
        string token,
        string secret,
        string complianceRequestId,
        CancellationToken ct = default);

    /// <summary>
    /// Same argument list as ClearAsync and ComplianceCheckAsync, so calling the wrong one still
    /// compiles; choose reporting or clearance deliberately.
    /// </summary>
    Task<ZatcaSubmitResult> ReportAsync(
        ZatcaEnvironment env,
        string token,
        string secret,
        string hash,
        Guid uuid,
        string invoiceBase64,
        CancellationToken ct = default);

    Task<ZatcaSubmitResult> ClearAsync(
        ZatcaEnvironment env,
        string token,
        string secret,
        string hash,
        Guid uuid,
        string invoiceBase64,
        CancellationToken ct = default);
}
