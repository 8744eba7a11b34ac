/*
 * A link pairing a user id with a role id, with no checks of its own; User creates these through
 * AssignRole.
 */
namespace Ralrotix.Domain.Identity;

/// <summary>ربط مستخدم بدور (UserId, RoleId).</summary>
public sealed class UserRole
{
    private UserRole()
    {
    }

    public UserRole(Guid userId, Guid roleId)
    {
        UserId = userId;
        RoleId = roleId;
    }

    public Guid UserId { get; private set; }
    public Guid RoleId { get; private set; }
}
