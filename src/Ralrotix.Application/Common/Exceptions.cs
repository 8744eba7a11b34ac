namespace Ralrotix.Application.Common;

/// <summary>خطأ عمل متوقع من طبقة التطبيق، برمز ثابت ورسالة للمستخدم.</summary>
public class AppException(string code, string message) : Exception(message)
{
    /// <summary>
    /// Stable key for callers and clients to branch on; the message is only the user-facing text.
    /// </summary>
    public string Code { get; } = code;
}

/// <summary>
/// Subtypes only classify the error; the code and message come from whoever throws it.
/// </summary>
public sealed class ValidationException(string code, string message) : AppException(code, message);

public sealed class NotFoundException(string code, string message) : AppException(code, message);

public sealed class ConflictException(string code, string message) : AppException(code, message);

public sealed class BusinessRuleException(string code, string message) : AppException(code, message);

public sealed class UnauthenticatedException()
    : AppException("auth.unauthenticated", "يجب تسجيل الدخول أولاً.");

public sealed class ForbiddenException(string permission)
    : AppException("auth.forbidden", $"لا تملك الصلاحية المطلوبة لهذه العملية ({permission}).")
{
    /// <summary>
    /// Kept apart so callers need not parse the permission out of the message.
    /// </summary>
    public string Permission { get; } = permission;
}

public sealed class ApprovalRequiredException(string operation)
    : AppException("approval.required", $"هذه العملية ({operation}) تتطلب اعتماداً من مستخدم مخوّل.")
{
    public string Operation { get; } = operation;
}
