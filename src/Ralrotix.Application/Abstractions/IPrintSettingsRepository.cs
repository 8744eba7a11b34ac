using Ralrotix.Domain.Printing;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Tenant-scoped access to printing configuration.
/// </summary>
public interface IPrintSettingsRepository
{
    /// <summary>
    /// The result is non-nullable, unlike the Get methods elsewhere, so callers have no null to
    /// test for.
    /// </summary>
    Task<PrintSettings> GetPrintSettingsAsync(Guid tenantId, CancellationToken ct = default);

    void Add(PrintSettings settings);
}
