/*
 * Runs approval requests inside the current user's tenant. RequestAsync and DecideAsync each
 * change an ApprovalRequest, append an audit row through AuditService, and then commit both with a
 * single SaveChangesAsync, so the audit call must come before the save. ListPendingAsync only
 * reads. ConsumeAsync changes the request but never saves, so the consumed state is stored only
 * when the calling operation commits its own unit of work.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Identity;

namespace Ralrotix.Application.Approvals;

/// <summary>Approvals are <see cref="ApprovalRequest"/> rows, not an account type: the requester
/// calls <see cref="RequestAsync"/>, an approver decides, and the operation runs under
/// <see cref="ConsumeAsync"/> which binds the approval to one operation+entity+approver.
/// The whole trail stays in the hash chain.</summary>
public sealed class ApprovalService
{
    /// <summary>
    /// Lifetime handed to every request created in RequestAsync; it is shared and read-only.
    /// </summary>
    public static readonly TimeSpan Validity = TimeSpan.FromHours(24);

    private readonly IApprovalRepository _approvals;
    private readonly IUnitOfWork _uow;
    private readonly AuditService _audit;
    private readonly ICurrentUser _current;
    private readonly IClock _clock;

    public ApprovalService(
        IApprovalRepository approvals, IUnitOfWork uow, AuditService audit,
        ICurrentUser current, IClock clock)
    {
        _approvals = approvals;
        _uow = uow;
        _audit = audit;
        _current = current;
        _clock = clock;
    }

    public async Task<Guid> RequestAsync(
        string operation, string entityType, Guid entityId, string reason,
        CancellationToken ct = default)
    {
        // Only sign-in is checked here, not the "approvals.decide" permission, so any
        // authenticated user may ask for an approval.
        if (!_current.IsAuthenticated)
        {
            throw new UnauthenticatedException();
        }

        var request = new ApprovalRequest(
            _current.TenantId, operation, entityType, entityId, reason,
            _current.UserId, _clock.UtcNow, Validity);
        // The request is only tracked at this point; its Id is already set, so it can go into the
        // audit data before anything is saved.
        _approvals.Add(request);
        await _audit.WriteAsync(
            _current.TenantId, _current.UserId, "approval.request", entityType, entityId,
            new { operation, reason, requestId = request.Id }, ct);
        // One save commits the new request and its audit row together.
        await _uow.SaveChangesAsync(ct);
        return request.Id;
    }

    public async Task DecideAsync(Guid requestId, bool approve, string note, CancellationToken ct = default)
    {
        // The permission check comes before the lookup, so a caller without it gets the demand's
        // failure rather than a not-found error.
        _current.Demand("approvals.decide");
        // The lookup is scoped to the current tenant, so an id that belongs to another tenant
        // resolves to null and raises the not-found error.
        var request = await _approvals.GetAsync(_current.TenantId, requestId, ct)
                      ?? throw new NotFoundException("approval.not_found", "طلب الاعتماد غير موجود.");
        // If Decide throws, nothing below runs: no audit row is added and nothing is saved.
        request.Decide(_current.UserId, approve, note, _clock.UtcNow);
        // The flag picks the action name: true writes "approval.approve" and false writes
        // "approval.reject".
        await _audit.WriteAsync(
            _current.TenantId, _current.UserId,
            approve ? "approval.approve" : "approval.reject",
            request.EntityType, request.EntityId,
            new { request.Operation, requestId, note }, ct);
        await _uow.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<ApprovalRequestView>> ListPendingAsync(CancellationToken ct = default)
    {
        _current.Demand("approvals.decide");
        var pending = await _approvals.ListPendingAsync(_current.TenantId, ct);
        // Results are ordered oldest first, and the caller's own requests stay in the list with
        // IsMine set to true.
        return pending
            .OrderBy(a => a.RequestedAt)
            .Select(a => new ApprovalRequestView(
                a.Id, a.Operation, a.EntityType, a.EntityId, a.Reason,
                a.RequestedBy, a.RequestedAt, a.ExpiresAt, a.RequestedBy == _current.UserId))
            .ToList();
    }

    /// <summary>Marks the approval consumed for this exact operation/entity/approver, throws when
    /// it is missing. A null id resolves a matching approved approval of the current user
    /// (the common case: approve once, retry).</summary>
    internal async Task ConsumeAsync(
        Guid? approvalId, string operation, string entityType, Guid entityId, CancellationToken ct)
    {
        // An explicit id is looked up directly in the tenant. Without one, the lookup searches for
        // an approved request that matches this operation, entity and current user.
        var request = approvalId is { } id
            ? await _approvals.GetAsync(_current.TenantId, id, ct)
            : await _approvals.FindApprovedAsync(
                _current.TenantId, operation, entityType, entityId, _current.UserId, ct);
        if (request is null)
        {
            // Both a missing id and a failed search end here, and the exception names the blocked
            // operation.
            throw new ApprovalRequiredException(operation);
        }

        // Consume is given the operation, entity, user and time so it can refuse a mismatch. The
        // change is persisted only by the caller's later save.
        request.Consume(operation, entityType, entityId, _current.UserId, _clock.UtcNow);
    }
}
