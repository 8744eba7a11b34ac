/*
 * Administers a tenant's user accounts: creating them, editing profile and roles, resetting or
 * changing passwords, switching them on or off, and listing them. Each mutating method checks
 * permissions through current.Demand, loads data scoped to current.TenantId, changes the domain
 * objects, writes an audit entry and only then calls uow.SaveChangesAsync. The owner role is
 * guarded more tightly. Granting, removing or otherwise touching an owner also demands
 * roles.manage. Removing owner or deactivating an owner first calls EnsureAnotherActiveOwnerAsync,
 * so the tenant never loses its last active owner.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Domain.Identity;

namespace Ralrotix.Application.Identity;

/// <summary>Creates and manages users with role assignment — owner/managers only.</summary>
public sealed class UserAdminService(
    IUserRepository users,
    IPasswordHasher hasher,
    IUnitOfWork uow,
    AuditService audit,
    ICurrentUser current,
    IClock clock)
{
    public async Task<Guid> CreateUserAsync(CreateUserCommand cmd, CancellationToken ct = default)
    {
        current.Demand("users.manage");

        // The name is normalized before the policy check and the duplicate lookup, so both work on
        // the same form that gets stored.
        var userName = User.NormalizeUserName(cmd.UserName);
        PasswordPolicy.Validate(cmd.Password, userName);

        // The duplicate check is per tenant, so the same user name may exist in another tenant.
        if (await users.FindByUserNameAsync(current.TenantId, userName, ct) is not null)
            throw new ConflictException("user.duplicate", "اسم المستخدم مستخدم مسبقاً في هذه المنشأة.");

        // Role ceiling: you can only hand out roles you can demand yourself (owner ⇒ roles.manage).
        var roles = new List<Role>();
        // Distinct runs on the raw codes, and each code is lowercased only when it is looked up.
        foreach (var code in cmd.RoleCodes.Distinct())
        {
            var role = await users.GetRoleByCodeAsync(current.TenantId, code.ToLowerInvariant(), ct)
                       ?? throw new NotFoundException("role.not_found", $"الدور «{code}» غير موجود.");
            // Assigning owner needs roles.manage on top of the users.manage demanded above. Any
            // other role needs only users.manage.
            if (role.Code == "owner") current.Demand("roles.manage");
            roles.Add(role);
        }
        // An empty RoleCodes list skips the loop and ends here.
        if (roles.Count == 0)
            throw new ValidationException("user.no_roles", "يجب إسناد دور واحد على الأقل للمستخدم.");

        // Only the hash from hasher.Hash reaches the User, never the plain password.
        var user = new User(current.TenantId, userName, cmd.DisplayName, cmd.Email, cmd.Phone,
            hasher.Hash(cmd.Password), clock.UtcNow);
        foreach (var role in roles) user.AssignRole(role.Id);

        users.Add(user);
        await audit.WriteAsync(current.TenantId, current.UserId, "user.create", "user",
            user.Id, new { user.UserName, user.DisplayName, Roles = roles.Select(r => r.Code) }, ct);
        // A throw at any earlier step means this save is never reached.
        await uow.SaveChangesAsync(ct);
        return user.Id;
    }

    /// <summary>Self-service password change: always requires the CURRENT password, even for the owner.</summary>
    public async Task ChangeOwnPasswordAsync(string currentPassword, string newPassword,
        CancellationToken ct = default)
    {
        // No permission is demanded here. Any signed-in user may change their own password.
        if (!current.IsAuthenticated) throw new UnauthenticatedException();

        var user = await users.GetAsync(current.TenantId, current.UserId, ct)
                   ?? throw new NotFoundException("user.not_found", "المستخدم غير موجود.");
        // Only a Failed result is rejected. Any other verification result is accepted as a match.
        if (hasher.Verify(user.PasswordHash, currentPassword) == PasswordVerificationResult.Failed)
            throw new ValidationException("password.current_wrong", "كلمة المرور الحالية غير صحيحة.");

        PasswordPolicy.Validate(newPassword, user.UserName);
        user.ChangePasswordHash(hasher.Hash(newPassword));
        await audit.WriteAsync(current.TenantId, current.UserId, "user.password_changed",
            "user", user.Id, ct: ct);
        await uow.SaveChangesAsync(ct);
    }

    public async Task UpdateUserAsync(UpdateUserCommand cmd, CancellationToken ct = default)
    {
        current.Demand("users.manage");

        var user = await users.GetAsync(current.TenantId, cmd.UserId, ct)
                   ?? throw new NotFoundException("user.not_found", "المستخدم غير موجود.");

        // All roles are loaded once. The list resolves the requested codes and also builds the
        // old-roles snapshot for the audit.
        var allRoles = await users.ListRolesAsync(current.TenantId, ct);
        var owner = allRoles.FirstOrDefault(r => r.Code == "owner");

        // Role ceiling (same rule as CreateUserAsync): you can only touch roles you can demand
        // yourself (owner ⇒ roles.manage).
        var newRoles = new List<Role>();
        // Here codes are lowercased before Distinct, so codes that differ only in case collapse
        // into one role.
        foreach (var code in cmd.RoleCodes.Select(c => c.ToLowerInvariant()).Distinct())
            newRoles.Add(allRoles.FirstOrDefault(r => r.Code == code)
                         ?? throw new NotFoundException("role.not_found", $"الدور «{code}» غير موجود."));
        if (newRoles.Count == 0)
            throw new ValidationException("user.no_roles", "يجب إسناد دور واحد على الأقل للمستخدم.");

        var oldIds = user.Roles.Select(r => r.RoleId).ToHashSet();
        var newIds = newRoles.Select(r => r.Id).ToHashSet();

        // This is true when owner is gained or lost. For example, old {cashier} and new {cashier,
        // owner} gives false != true, so roles.manage is demanded. No last-owner check runs in
        // that case, because nothing is being removed.
        if (owner is not null && oldIds.Contains(owner.Id) != newIds.Contains(owner.Id))
        {
            current.Demand("roles.manage");
            // Only removal of owner needs the check that another active owner remains.
            if (oldIds.Contains(owner.Id))
                await EnsureAnotherActiveOwnerAsync(user.Id, owner.Id, ct);
        }

        // Touching a user who currently holds owner is itself an owner mutation — require
        // roles.manage even when the role set is unchanged (e.g. editing only the name).
        if (owner is not null && oldIds.Contains(owner.Id)) current.Demand("roles.manage");

        // Capture the old values before the manager's own mutations.
        var oldSnapshot = new
        {
            user.DisplayName,
            user.Email,
            user.Phone,
            Roles = allRoles.Where(r => oldIds.Contains(r.Id)).Select(r => r.Code).ToList()
        };

        user.UpdateProfile(cmd.DisplayName, cmd.Email, cmd.Phone);

        // Only the difference between the two sets is applied. Roles held before and after are
        // left as they are.
        foreach (var roleId in oldIds.Except(newIds)) user.RemoveRole(roleId);
        foreach (var roleId in newIds.Except(oldIds)) user.AssignRole(roleId);

        // The audit payload pairs the snapshot taken before the changes with the values after
        // them.
        await audit.WriteAsync(current.TenantId, current.UserId, "user.update", "user",
            user.Id, new { Old = oldSnapshot, New = new
            {
                user.DisplayName, user.Email, user.Phone,
                Roles = newRoles.Select(r => r.Code).ToList()
            } }, ct);

        await uow.SaveChangesAsync(ct);
    }

    public async Task ResetPasswordAsync(Guid userId, string newPassword, CancellationToken ct = default)
    {
        current.Demand("users.manage");
        // Admins can't reset their own password. That path goes through ChangeOwnPasswordAsync,
        // which checks the current password.
        if (userId == current.UserId)
            throw new ValidationException("user.self_reset",
                "لتغيير كلمة مرورك استخدم «تغيير كلمة مروري» مع كلمة المرور الحالية.");

        var user = await users.GetAsync(current.TenantId, userId, ct)
                   ?? throw new NotFoundException("user.not_found", "المستخدم غير موجود.");

        // Resetting a user who holds owner grants them full control — owner influence requires
        // the escalation permission (mirrors CreateUserAsync's role ceiling).
        var owner = await users.GetRoleByCodeAsync(current.TenantId, "owner", ct);
        // If the tenant has no owner role, no extra demand applies.
        if (owner is not null && user.Roles.Any(r => r.RoleId == owner.Id)) current.Demand("roles.manage");

        // The policy check comes after all permission checks, so an unauthorized caller gets a
        // permission failure first.
        PasswordPolicy.Validate(newPassword, user.UserName);
        user.ChangePasswordHash(hasher.Hash(newPassword));
        user.Unlock(); // admin intervention: also clears any lockout
        await audit.WriteAsync(current.TenantId, current.UserId, "user.password_reset",
            "user", user.Id, ct: ct);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>Guard: the tenant must keep at least one active owner.</summary>
    private async Task EnsureAnotherActiveOwnerAsync(Guid exceptUserId, Guid ownerRoleId, CancellationToken ct)
    {
        // The scan loads every user of the tenant and checks them in memory.
        var all = await users.ListAsync(current.TenantId, ct);
        // The excluded user never counts. Inactive owners don't count either. For example, owners
        // A (active) and B (inactive): excluding A leaves no match, so the method throws.
        var anotherActiveOwner = all.Any(u =>
            u.Id != exceptUserId && u.IsActive && u.Roles.Any(r => r.RoleId == ownerRoleId));
        if (!anotherActiveOwner)
            throw new ValidationException("user.last_owner",
                "يجب أن يبقى للمنشأة مالك نشط واحد على الأقل.");
    }

    public async Task SetActiveAsync(Guid userId, bool active, CancellationToken ct = default)
    {
        current.Demand("users.manage");
        // Only deactivating yourself is blocked. Activating your own account passes this check.
        if (userId == current.UserId && !active)
            throw new ValidationException("user.self_deactivate", "لا يمكنك إيقاف حسابك بنفسك.");

        var user = await users.GetAsync(current.TenantId, userId, ct)
                   ?? throw new NotFoundException("user.not_found", "المستخدم غير موجود.");

        var owner = await users.GetRoleByCodeAsync(current.TenantId, "owner", ct);
        if (owner is not null && user.Roles.Any(r => r.RoleId == owner.Id))
        {
            current.Demand("roles.manage"); // touching an owner is itself owner-level influence
            // Activating an owner skips the remaining-owner check, because it can only add active
            // owners.
            if (!active) await EnsureAnotherActiveOwnerAsync(user.Id, owner.Id, ct);
        }

        if (active) user.Activate(); else user.Deactivate();
        await audit.WriteAsync(current.TenantId, current.UserId,
            active ? "user.activate" : "user.deactivate", "user", user.Id, ct: ct);
        await uow.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<UserSummary>> ListAsync(CancellationToken ct = default)
    {
        current.Demand("users.view");
        var all = await users.ListAsync(current.TenantId, ct);
        // Roles are keyed by Id so each user's role ids can be turned into codes.
        var roles = (await users.ListRolesAsync(current.TenantId, ct)).ToDictionary(r => r.Id);
        // Role ids with no matching role are skipped instead of throwing. Lockout is judged
        // against clock.UtcNow at call time, and the list is sorted by user name.
        return all.Select(u => new UserSummary(u.Id, u.UserName, u.DisplayName, u.Email, u.IsActive,
                u.Roles.Where(r => roles.ContainsKey(r.RoleId)).Select(r => roles[r.RoleId].Code).ToList(),
                u.LastLoginUtc, u.Phone, u.IsLockedOut(clock.UtcNow)))
            .OrderBy(u => u.UserName).ToList();
    }
}
