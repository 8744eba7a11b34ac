using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Identity;

/// <summary>
/// Dual control for sensitive actions — a void, a return or a large discount needs a second person:
/// a manager raises the request, someone else decides it, and the original action then carries the approved
/// request's id and is refused unless that decision stands (the refuse list's "bypassing approval").
/// </summary>
public sealed class ApprovalRequest : TenantEntity
{
    /// <summary>Which operation this covers.</summary>
    public string Operation { get; private set; } = default!;
    public string EntityType { get; private set; } = default!;
    public Guid EntityId { get; private set; }
    public string Reason { get; private set; } = default!;
    public Guid RequestedBy { get; private set; }
    public DateTimeOffset RequestedAt { get; private set; }
    /// <summary>Past this the request lapses — a stale approval cannot be resurrected for a later attempt.</summary>
    public DateTimeOffset ExpiresAt { get; private set; }
    public ApprovalStatus Status { get; private set; }
    public Guid? DecidedBy { get; private set; }
    public DateTimeOffset? DecidedAt { get; private set; }
    public string? DecisionNote { get; private set; }

    private ApprovalRequest() { }

    /// <summary>Opens a request for an action the requester cannot complete alone; the actor may not be the approver.</summary>
    public ApprovalRequest(Guid tenantId, string operation, string entityType, Guid entityId, string reason,
        Guid requestedBy, DateTimeOffset now, TimeSpan validity) : base(tenantId)
    {
        Operation = Guard.Required(operation, "العملية", 100);
        EntityType = Guard.Required(entityType, "نوع الكيان", 100);
        EntityId = entityId;
        Reason = Guard.Required(reason, "سبب الطلب", 500);
        RequestedBy = requestedBy;
        RequestedAt = now;
        // The expiry is fixed at creation, and both Decide and Consume compare against it.
        ExpiresAt = now + validity;
        Status = ApprovalStatus.Pending;
    }

    /// <summary>
    /// Records the decision. The decider may not be the requester (that is the whole point of the rule), and a
    /// pending request whose clock has run out cannot be decided.
    /// </summary>
    public void Decide(Guid approverId, bool approve, string? note, DateTimeOffset now)
    {
        // Only a pending request can be decided. Approved, rejected, expired and consumed requests
        // cannot be reopened.
        if (Status != ApprovalStatus.Pending)
            throw new DomainException("approval.not_pending", "تم البت في هذا الطلب مسبقاً.");
        // The status changes to Expired before the throw, so the lapse is recorded only if the
        // caller saves this instance after catching the exception.
        if (now > ExpiresAt)
        {
            Status = ApprovalStatus.Expired;
            Touch();
            throw new DomainException("approval.expired", "انتهت صلاحية طلب الاعتماد.");
        }
        // This runs after the expiry check, so an expired request is marked Expired even when its
        // own requester attempts the decision.
        if (approverId == RequestedBy)
            throw new DomainException("approval.self", "لا يمكن لمقدم الطلب اعتماد طلبه بنفسه.");

        Status = approve ? ApprovalStatus.Approved : ApprovalStatus.Rejected;
        DecidedBy = approverId;
        DecidedAt = now;
        DecisionNote = note;
        Touch();
    }

    /// <summary>
    /// Spends an approved request on its action — one use only, and only by the actual caller, against the same
    /// entity and operation it was raised for. A request that does not line up is refused.
    /// </summary>
    public void Consume(string operation, string entityType, Guid entityId, Guid actingUser, DateTimeOffset now)
    {
        if (Status != ApprovalStatus.Approved)
            throw new DomainException("approval.not_approved", "العملية تتطلب اعتماداً مزدوجاً معتمداً.");
        // Ordinal, case-sensitive comparison: the operation and entity type must match exactly as
        // they were raised.
        if (Operation != operation || EntityType != entityType || EntityId != entityId)
            throw new DomainException("approval.mismatch", "الاعتماد لا يخص هذه العملية.");
        // The requester carries out the action; the approver only decides.
        if (actingUser != RequestedBy)
            throw new DomainException("approval.actor", "يجب أن ينفذ العملية مقدم الطلب نفسه.");
        // A lapsed approval is refused here but keeps the status Approved.
        if (now > ExpiresAt)
            throw new DomainException("approval.expired", "انتهت صلاحية الاعتماد.");

        // Once consumed, any later Consume fails the Approved check, which makes the approval
        // single use.
        Status = ApprovalStatus.Consumed;
        Touch();
    }
}
