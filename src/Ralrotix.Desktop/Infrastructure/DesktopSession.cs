using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Identity;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>
/// المستخدم الداخل على هذا الجهاز؛ هو ICurrentUser للخدمات. الأذونات هي ما رجع من الدخول
/// بعد تصفيتها بملف الجهاز.
/// </summary>
public sealed class DesktopSession : ICurrentUser
{
    /// <summary>
    /// A shared empty set keeps Permissions non-null while signed out, so Can returns false for
    /// every permission.
    /// </summary>
    private static readonly IReadOnlySet<string> None = new HashSet<string>();
    private LoginResult? _user;

    public bool IsAuthenticated => _user is not null;
    /// <summary>
    /// While signed out, ids are Guid.Empty and names are empty strings, never null.
    /// </summary>
    public Guid TenantId => _user?.TenantId ?? Guid.Empty;
    public Guid UserId => _user?.UserId ?? Guid.Empty;
    public string TenantName => _user?.TenantName ?? "";
    public string DisplayName => _user?.DisplayName ?? "";
    public IEnumerable<string> Roles => _user?.RoleCodes ?? [];
    public IReadOnlySet<string> Permissions => _user?.Permissions ?? None;

    public bool Can(string permission) => Permissions.Contains(permission);

    /// <summary>
    /// Replaces any previous user outright; nothing else is reset.
    /// </summary>
    public void SignIn(LoginResult result) => _user = result;

    /// <summary>بداية التشغيل: لا يُحفظ دخول بين تشغيلين، فيبدأ البرنامج دائماً بلا مستخدم.</summary>
    public void Restore() => _user = null;
}
