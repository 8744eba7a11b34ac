using Ralrotix.Domain.Workstations;

namespace Ralrotix.Application.Abstractions;

/// <summary>
/// Tenant-scoped access to registered workstations.
/// </summary>
public interface IWorkstationRepository
{
    /// <summary>
    /// Looks up a workstation by its machine hash within the caller's tenant — a
    /// lookup without the tenant filter would let one tenant's device resolve
    /// another's registration.
    /// </summary>
    Task<Workstation?> GetByMachineAsync(Guid tenantId, string machineHash, CancellationToken ct = default);

    /// <summary>
    /// Lookup by record id still goes through the tenant filter, for the same reason as
    /// GetByMachineAsync.
    /// </summary>
    Task<Workstation?> GetWorkstationAsync(Guid tenantId, Guid id, CancellationToken ct = default);
    Task<IReadOnlyList<Workstation>> ListWorkstationsAsync(Guid tenantId, CancellationToken ct = default);

    void Add(Workstation workstation);
}
