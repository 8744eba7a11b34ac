/*
 * Read-only shape of one approval request, with IsMine marking requests the current user made.
 */
namespace Ralrotix.Application.Approvals;

public sealed record ApprovalRequestView(
    Guid Id,
    string Operation,
    string EntityType,
    Guid EntityId, string Reason,
    Guid RequestedBy,
    DateTimeOffset RequestedAt,
    DateTimeOffset ExpiresAt,
    bool IsMine);
