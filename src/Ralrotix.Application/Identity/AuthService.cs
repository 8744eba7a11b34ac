/*
 * Checks a tenant code, user name and password and, on success, returns the tenant and user
 * identity, display names, a permission set and role codes. LoginAsync finds the tenant by
 * normalized code and then the user within that tenant. An unknown tenant and an unknown user end
 * in the same invalid-credentials error. It then rejects inactive tenants, inactive users and
 * locked-out accounts, verifies the password and records failures with the lockout limits. On
 * success it may rehash, runs tenant upgrades, gathers permissions and audits the login. Every
 * audit write is saved through the unit of work before the method returns or throws.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Auditing;
using Ralrotix.Application.Common;
using Ralrotix.Application.Operations;
using Ralrotix.Domain.Identity;

namespace Ralrotix.Application.Identity;

/// <summary>
/// ClientInfo is used only as the payload of audit entries.
/// </summary>
public sealed record LoginRequest(string TenantCode, string UserName, string Password, string? ClientInfo = null);

/// <summary>
/// Permissions is built with an ordinal comparer, so permission names match case-sensitively.
/// </summary>
public sealed record LoginResult(Guid TenantId, Guid UserId, string DisplayName, string TenantName, IReadOnlySet<string> Permissions, IReadOnlyList<string> RoleCodes);

/// <summary>
/// تحقق بيانات الدخول مع قفل حساب تدريجي (المعيار 8.5.1).
/// - يُطبّع كود المنشأة قبل البحث: فرق في الحالة لا يفشل الدخول.
/// - كود/حساب خاطئ: تجزئة وهمية للتحقق ثم رسالة واحدة لا تفصل الحقل الخطأ.
/// - منشأة غير نشطة تُرفض، والأذونات تُجمع من أدوار المستخدم.
/// </summary>
public sealed class AuthService(
    ITenantRepository tenants, IUserRepository users, IPasswordHasher hasher,
    IUnitOfWork uow, AuditService audit, TenantUpgradeService upgrades, IClock clock)
{
    /// <summary>
    /// Passed with LockoutDuration to RecordFailedLogin; this service keeps no attempt count
    /// itself.
    /// </summary>
    public const int MaxFailedAttempts = 5;
    public static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(15);
    private const string InvalidCredentialsMessage = "بيانات الدخول غير صحيحة.";

    // تجزئة وهمية لمسار "الحساب غير موجود" تساوي تكلفة التحقق الحقيقي (تسريب توقيتي).
    private static string? _dummyHash;

    public async Task<LoginResult> LoginAsync(LoginRequest request, CancellationToken ct = default)
    {
        // The time is read once, so the lockout check and the failed-login record use the same
        // instant.
        var now = clock.UtcNow;
        // A null code becomes empty; " ACME " is looked up as "acme".
        var code = (request.TenantCode ?? "").Trim().ToLowerInvariant();
        var tenant = await tenants.GetByCodeAsync(code, ct);
        User? user = null;
        if (tenant is not null && !string.IsNullOrWhiteSpace(request.UserName))
        {
            // A DomainException from normalizing or looking up the name is treated as an unknown
            // user, so it gets the generic credentials error.
            try { user = await users.FindByUserNameAsync(tenant.Id, User.NormalizeUserName(request.UserName), ct); }
            catch (Domain.Common.DomainException) { user = null; }
        }

        // كود منشأة خاطئ وحساب غير موجود مسار واحد: تجزئة وهمية ثم رسالة بيانات دخول غير صحيحة.
        if (tenant is null || user is null)
        {
            // Computed on first use and kept in the static field for later calls.
            _dummyHash ??= hasher.Hash("dummy-password-for-timing-1");
            hasher.Verify(_dummyHash, request.Password ?? "");
            throw new ValidationException("auth.invalid_credentials", InvalidCredentialsMessage);
        }

        if (tenant.Status != Domain.Tenancy.TenantStatus.Active)
            throw new ValidationException("auth.tenant_inactive", "حساب المنشأة غير نشط. تواصل مع الدعم.");
        if (!user.IsActive)
        {
            // The inactive user is audited, but the caller gets the same message as for a wrong
            // password.
            await audit.WriteAsync(tenant.Id, user.Id, "auth.login_inactive", "user", user.Id, new { request.ClientInfo }, ct);
            await uow.SaveChangesAsync(ct);
            throw new ValidationException("auth.invalid_credentials", InvalidCredentialsMessage);
        }
        // Checked before the password, so even a correct password is refused while locked and no
        // further failure is recorded.
        if (user.IsLockedOut(now))
            throw new ValidationException("auth.locked_out", "تم إيقاف الحساب مؤقتاً بسبب محاولات دخول فاشلة متكررة. حاول لاحقاً.");

        var result = hasher.Verify(user.PasswordHash, request.Password ?? "");
        if (result == PasswordVerificationResult.Failed)
        {
            user.RecordFailedLogin(now, MaxFailedAttempts, LockoutDuration);
            // Locked is read after RecordFailedLogin, so it reflects whether this attempt
            // triggered the lockout.
            await audit.WriteAsync(tenant.Id, user.Id, "auth.login_failed", "user", user.Id,
                new { request.ClientInfo, Locked = user.IsLockedOut(now) }, ct);
            await uow.SaveChangesAsync(ct);
            throw new ValidationException("auth.invalid_credentials", InvalidCredentialsMessage);
        }
        // The new hash is persisted by the SaveChangesAsync at the end of the success path.
        if (result == PasswordVerificationResult.SuccessRehashNeeded)
            user.ChangePasswordHash(hasher.Hash(request.Password));

        user.RecordSuccessfulLogin(now);
        await upgrades.EnsureAsync(tenant.Id, ct); // تهجير/تحقق عند الدخول (المعيار 9.6)
        var roles = await users.GetRolesAsync(tenant.Id, user.Roles.Select(r => r.RoleId).ToList(), ct);
        // Permissions from all roles are flattened into one set, so duplicates across roles
        // collapse.
        var permissions = roles.SelectMany(r => r.Permissions.Select(p => p.Permission)).ToHashSet(StringComparer.Ordinal);
        await audit.WriteAsync(tenant.Id, user.Id, "auth.login", "user", user.Id, new { request.ClientInfo }, ct);
        await uow.SaveChangesAsync(ct);

        return new LoginResult(tenant.Id, user.Id, user.DisplayName, tenant.TradeName, permissions,
            roles.Select(r => r.Code).ToList());
    }
}
