/*
 * Reads and updates the current tenant's company profile: legal names, trade name, commercial
 * registration, VAT registration and number, national address, and the dual-approval setting for
 * sensitive operations. GetAsync loads the tenant through the repository and copies its fields
 * into a CompanyProfile. SaveAsync first checks the caller's permission, then loads the same
 * tenant and applies the profile to it. It writes an audit record and commits everything with a
 * single unit-of-work save.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Setup;

/// <summary>البيانات الإلزامية للمنشأة — تظهر في الفواتير والتقارير والبيان الضريبي.</summary>
public sealed record CompanyProfile(
    string LegalNameAr,
    string? LegalNameEn,
    string? TradeName,
    string? CommercialRegistration,
    bool VatRegistered,
    string? VatNumber,
    AddressInput Address,
    bool DualApprovalForSensitiveOperations);

/// <summary>
/// بيانات المنشأة — الاسم الذي يظهر على الفاتورة والرقم الضريبي والعنوان الوطني.
/// </summary>
public sealed class CompanyService
{
    private readonly ITenantRepository tenants;
    private readonly IUnitOfWork uow;
    private readonly AuditService audit;
    private readonly ICurrentUser current;

    public CompanyService(ITenantRepository tenants, IUnitOfWork uow, AuditService audit, ICurrentUser current)
    {
        this.tenants = tenants;
        this.uow = uow;
        this.audit = audit;
        this.current = current;
    }

    public async Task<CompanyProfile> GetAsync(CancellationToken ct = default)
    {
        // The tenant is always the one returned by current.TenantId, so a caller can never read
        // another tenant's profile; a missing tenant becomes a NotFoundException rather than a
        // null result.
        var t = await tenants.GetAsync(current.TenantId, ct) ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        var a = t.Address;
        return new CompanyProfile(t.LegalNameAr, t.LegalNameEn, t.TradeName,
            t.CommercialRegistration, t.VatRegistered, t.VatNumber,
            new AddressInput(a.BuildingNumber, a.StreetName, a.District, a.City, a.PostalCode, a.AdditionalNumber),
            t.DualApprovalForSensitiveOperations);
    }

    public async Task SaveAsync(CompanyProfile p, CancellationToken ct = default)
    {
        // The permission check comes before any repository access, so a caller without
        // "settings.manage" gets neither a load nor a change.
        current.Demand("settings.manage");
        var t = await tenants.GetAsync(current.TenantId, ct) ?? throw new NotFoundException("tenant.not_found", "المنشأة غير موجودة.");
        var b = p.Address;
        // Optional fields are normalised with Clean, but LegalNameAr and TradeName are passed
        // through as given. The VAT number is kept only while VatRegistered is true, so switching
        // registration off stores null. The address country is always fixed to "SA".
        t.UpdateProfile(p.LegalNameAr, Clean(p.LegalNameEn), p.TradeName, Clean(p.CommercialRegistration),
            p.VatRegistered, p.VatRegistered ? Clean(p.VatNumber) : null,
            Ralrotix.Domain.Tenancy.NationalAddress.Create(Clean(b.BuildingNumber), Clean(b.StreetName),
                Clean(b.District), Clean(b.City), Clean(b.PostalCode), Clean(b.AdditionalNumber), "SA"));
        t.SetDualApproval(p.DualApprovalForSensitiveOperations);
        // The audit payload carries only four fields of the new profile, not the address or the
        // English and trade names.
        await audit.WriteAsync(current.TenantId, current.UserId, "tenant.profile_update", "tenant",
            t.Id, new { p.LegalNameAr, p.CommercialRegistration, p.VatNumber, p.DualApprovalForSensitiveOperations }, ct);
        // Changes made to the tenant object above are persisted only by this final call.
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Turns blank input into null and trims everything else, e.g. "  1010 " gives "1010", while "
    /// " and "" give null.
    /// </summary>
    internal static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
