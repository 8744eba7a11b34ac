namespace Ralrotix.Domain.Tenancy;

/// <summary>
/// Lifecycle of a tenant tenancy. Stored values match the upstream
/// `TenantStatus` enum in `Ralrotix.Trading` so cutover does not require
/// renumbering rows.
/// </summary>
/// <remarks>
/// Numbering is preserved verbatim from upstream — re-numbering a status
/// would be a breaking schema change requiring a coordinated migration.
/// </remarks>
public enum TenantStatus
{
    /// <summary>Tenant is fully operational.</summary>
    Active = 1,

    /// <summary>Tenant access suspended (e.g. non-payment). Recoverable.</summary>
    Suspended = 2,

    /// <summary>Tenant is closed. Data retained per retention policy.</summary>
    Closed = 3,
}
