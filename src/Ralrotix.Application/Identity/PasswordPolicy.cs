/*
 * Validates a staff password against length, letter-and-digit and user-name rules. The rules are
 * checked in a fixed order, and the first one broken throws a ValidationException carrying a code
 * and an Arabic message, so only one failure is ever reported.
 */
using Ralrotix.Application.Common;

namespace Ralrotix.Application.Identity;

/// <summary>
/// سياسة كلمات المرور لحسابات الموظفين. تشترط طولاً أدنى وأقصى ومزيجاً من الحروف والأرقام وألا
/// تحتوي على اسم المستخدم. عند الانتهاك تُرمى <see cref="ValidationException"/>.
/// </summary>
public static class PasswordPolicy
{
    public const int MinLength = 10;
    public const int MaxLength = 128;

    public static void Validate(string password, string userName)
    {
        // A null or empty password is reported as too short rather than failing on a null
        // reference.
        if (string.IsNullOrEmpty(password) || password.Length < MinLength)
            throw new ValidationException(
                "password.too_short",
                $"كلمة المرور يجب ألا تقل عن {MinLength} أحرف.");

        if (password.Length > MaxLength)
            throw new ValidationException(
                "password.too_long",
                $"كلمة المرور يجب ألا تزيد عن {MaxLength} حرفاً.");

        // char.IsLetter and char.IsDigit are Unicode-aware, so Arabic letters and Arabic-Indic
        // digits also satisfy the mix.
        bool hasLetter = password.Any(char.IsLetter);
        bool hasDigit = password.Any(char.IsDigit);
        if (!hasLetter || !hasDigit)
            throw new ValidationException(
                "password.weak",
                "كلمة المرور يجب أن تحتوي على حروف وأرقام.");

        // The match is ordinal and ignores case, so user name "Ali" rejects "myALI12345".
        if (password.Contains(userName, StringComparison.OrdinalIgnoreCase))
            throw new ValidationException(
                "password.contains_username",
                "كلمة المرور يجب ألا تحتوي على اسم المستخدم.");
    }
}
