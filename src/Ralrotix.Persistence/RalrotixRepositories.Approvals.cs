/*
 * Tenant-scoped reads and staging for approval requests. Single-request lookups return tracked
 * entities, so status changes made on them are written when the context is saved, while the
 * pending list is read without tracking.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Domain.Identity;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

public sealed partial class RalrotixRepositories
{
    Task<ApprovalRequest?> IApprovalRepository.GetAsync(Guid tenantId, Guid id, CancellationToken ct)
        => _db.ApprovalRequests.FirstOrDefaultAsync(a => a.TenantId == tenantId && a.Id == id, ct);

    public async Task<IReadOnlyList<ApprovalRequest>> ListPendingAsync(Guid tenantId, CancellationToken ct = default)
        => await _db.ApprovalRequests.AsNoTracking()
            .Where(a => a.TenantId == tenantId && a.Status == ApprovalStatus.Pending)
            .ToListAsync(ct);

    /// <summary>
    /// Filters in the database, then sorts by RequestedAt in memory after loading, returning the
    /// newest matching approval or null when none matches.
    /// </summary>
    public async Task<ApprovalRequest?> FindApprovedAsync(Guid tenantId, string operation, string entityType, Guid entityId, Guid requestedBy, CancellationToken ct = default)
        => (await _db.ApprovalRequests
                .Where(a => a.TenantId == tenantId && a.Status == ApprovalStatus.Approved
                            && a.Operation == operation && a.EntityType == entityType
                            && a.EntityId == entityId && a.RequestedBy == requestedBy)
                .ToListAsync(ct))
            .OrderByDescending(a => a.RequestedAt).FirstOrDefault();

    public void Add(ApprovalRequest request) => _db.ApprovalRequests.Add(request);
}
