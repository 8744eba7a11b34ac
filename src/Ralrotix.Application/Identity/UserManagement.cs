/*
 * Immutable records for creating, updating and listing user accounts; updates are keyed by id and
 * carry neither user name nor password.
 */
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Identity;

public sealed record CreateUserCommand(
    string UserName,
    string DisplayName,
    string? Email,
    string? Phone,
    string Password,
    IReadOnlyList<string> RoleCodes);

public sealed record UpdateUserCommand(
    Guid UserId,
    string DisplayName,
    string? Email,
    string? Phone,
    IReadOnlyList<string> RoleCodes);

/// <summary>
/// Phone and IsLockedOut have defaults, so callers may omit them and get null and false.
/// </summary>
public sealed record UserSummary(
    Guid Id,
    string UserName,
    string DisplayName,
    string? Email,
    bool IsActive,
    IReadOnlyList<string> Roles,
    DateTimeOffset? LastLoginUtc,
    string? Phone = null,
    bool IsLockedOut = false);
