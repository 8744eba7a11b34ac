/*
 * A tenant user account holding the login name, profile, password hash, activation flag, lockout
 * state and role links. Login outcomes go to RecordFailedLogin or RecordSuccessfulLogin, which
 * between them maintain FailedLoginCount and LockoutEndUtc, and IsLockedOut checks that state
 * against a caller-supplied time. Role links live in a private list that is exposed read-only and
 * changed only through AssignRole and RemoveRole.
 */
using Ralrotix.Domain.Common;

namespace Ralrotix.Domain.Identity;

public sealed class User : TenantEntity
{
    private readonly List<UserRole> _roles = new();

    private User()
    {
    }

    public User(Guid tenantId, string userName, string displayName, string? email, string? phone,
        string passwordHash, DateTimeOffset now)
        : base(tenantId)
    {
        // The stored UserName is always the normalized form, so a lookup matches only if its input
        // is normalized the same way.
        UserName = NormalizeUserName(userName);
        DisplayName = Guard.Required(displayName, "الاسم", 150);
        // Email is lower-cased and checked only for containing '@'.
        Email = Guard.Optional(email, "البريد الإلكتروني", 254)?.ToLowerInvariant();
        if (Email is not null && !Email.Contains('@'))
            throw new DomainException("user.email", "البريد الإلكتروني غير صالح.");
        Phone = Guard.Optional(phone, "الجوال", 20);
        PasswordHash = Guard.Required(passwordHash, "كلمة المرور", 512);
        CreatedAt = now;
    }

    /// <summary>اسم الدخول: حرف lowercase + أرقام و . _ - @، بدون مسافات.</summary>
    public static string NormalizeUserName(string userName)
    {
        // Lower-casing happens before the character check, so "Admin_01" becomes "admin_01";
        // spaces and non-ASCII letters such as Arabic are rejected.
        var value = Guard.Required(userName, "اسم المستخدم", 64).ToLowerInvariant();
        if (!value.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' or '-' or '@'))
            throw new DomainException("user.username", "اسم المستخدم يقبل الحروف اللاتينية والأرقام و . _ - @ فقط.");
        return value;
    }

    public string UserName { get; private set; } = null!;
    public string DisplayName { get; private set; } = null!;
    public string? Email { get; private set; }
    public string? Phone { get; private set; }
    public string PasswordHash { get; private set; } = null!;
    public bool IsActive { get; private set; } = true;
    public int FailedLoginCount { get; private set; }
    public DateTimeOffset? LockoutEndUtc { get; private set; }
    public DateTimeOffset? LastLoginUtc { get; private set; }
    public bool MfaEnabled { get; private set; }
    public DateTimeOffset CreatedAt { get; private set; }

    public IReadOnlyCollection<UserRole> Roles => _roles;

    /// <summary>
    /// The user is locked only while the end time is strictly after now; at the exact end moment
    /// the lock no longer applies.
    /// </summary>
    public bool IsLockedOut(DateTimeOffset now) => LockoutEndUtc is { } end && end > now;

    public void RecordFailedLogin(DateTimeOffset now, int maxAttempts, TimeSpan lockoutDuration)
    {
        // Reaching maxAttempts sets a lockout lasting lockoutDuration from now and resets the
        // counter, so each lockout needs a fresh run of failures. With maxAttempts 5, the fifth
        // failure since the last reset locks; with maxAttempts of 1 or less, every failure locks.
        FailedLoginCount++;
        if (FailedLoginCount >= maxAttempts)
        {
            LockoutEndUtc = now + lockoutDuration;
            FailedLoginCount = 0;
        }
        Touch();
    }

    public void RecordSuccessfulLogin(DateTimeOffset now)
    {
        // A successful login clears both the counter and any lockout end.
        FailedLoginCount = 0;
        LockoutEndUtc = null;
        LastLoginUtc = now;
        Touch();
    }

    public void UpdateProfile(string displayName, string? email, string? phone)
    {
        DisplayName = Guard.Required(displayName, "الاسم", 150);
        // Applies the same lower-casing and '@' check as the constructor.
        var normalizedEmail = Guard.Optional(email, "البريد الإلكتروني", 254)?.ToLowerInvariant();
        if (normalizedEmail is not null && !normalizedEmail.Contains('@'))
            throw new DomainException("user.email", "البريد الإلكتروني غير صالح.");
        Email = normalizedEmail;
        Phone = Guard.Optional(phone, "الجوال", 20);
        Touch();
    }

    public void Unlock()
    {
        FailedLoginCount = 0;
        LockoutEndUtc = null;
        Touch();
    }

    public void ChangePasswordHash(string newHash)
    {
        PasswordHash = Guard.Required(newHash, "كلمة المرور", 512);
        Touch();
    }

    public void AssignRole(Guid roleId)
    {
        // Assigning a role that is already linked does nothing and does not Touch; a new link
        // records this user's Id.
        if (_roles.Any(r => r.RoleId == roleId)) return;
        _roles.Add(new UserRole(Id, roleId));
        Touch();
    }

    public void RemoveRole(Guid roleId)
    {
        // Removes every link with that role id, and touches even when none existed.
        _roles.RemoveAll(r => r.RoleId == roleId);
        Touch();
    }

    public void Deactivate()
    {
        IsActive = false;
        Touch();
    }

    public void Activate()
    {
        IsActive = true;
        Touch();
    }
}
