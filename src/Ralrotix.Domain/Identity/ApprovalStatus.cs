/*
 * Pending is 0, so an unset ApprovalStatus defaults to Pending.
 */
namespace Ralrotix.Domain.Identity;

public enum ApprovalStatus { Pending = 0, Approved = 1, Rejected = 2, Consumed = 3, Expired = 4 }
