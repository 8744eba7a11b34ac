using System.Security.Cryptography;
using System.Text;

namespace Ralrotix.Application.Backup;

/// <summary>
/// مفتاح الاسترداد الذي تُشفَّر به النسخ الاحتياطية: MGLR- ثم 25 حرفاً لاتينياً كبيراً أو رقماً
/// في خمس مجموعات (MGLR-XXXXX-XXXXX-XXXXX-XXXXX-XXXXX). الإدخال لا يتأثر بحالة الأحرف
/// ولا بالمسافات والشرطات.
/// </summary>
public static class RecoveryKey
{
    private const string Prefix = "MGLR";
    private const int Length = 25;

    /// <summary>الأحرف الـ25 بلا البادئة ولا الفواصل، بأحرف كبيرة.</summary>
    private static string Normalize(string key)
    {
        // Whitespace and hyphens are removed and letters upper-cased. KeyId and Derive both use
        // this form, so differently typed copies of one key give the same id and the same derived
        // key.
        var s = new string(key.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray()).ToUpperInvariant();
        // The prefix is stripped only when the total is exactly 29 characters starting with MGLR.
        // Any other input, such as a bare 25-character key, is returned as is.
        return s.Length == Prefix.Length + Length && s.StartsWith(Prefix, StringComparison.Ordinal) ? s[Prefix.Length..] : s;
    }

    /// <summary>
    /// Valid only when 25 ASCII letters or digits remain after normalization.
    /// </summary>
    public static bool IsValid(string? key) =>
        key is not null && Normalize(key) is { Length: Length } s && s.All(char.IsAsciiLetterOrDigit);

    /// <summary>الصيغة المعيارية للعرض والحفظ.</summary>
    public static string Format(string key) => Prefix + "-" + string.Join("-", Normalize(key).Chunk(5).Select(g => new string(g)));

    /// <summary>معرّف المفتاح (8 بايت) في ترويسة النسخة: يميّز المفتاح دون أن يكشفه.</summary>
    public static byte[] KeyId(string key) =>
        SHA256.HashData(Encoding.UTF8.GetBytes("ralrotix-recovery-key-id:" + Normalize(key)))[..8];

    /// <summary>
    /// Eight bytes give 16 lowercase hex characters.
    /// </summary>
    public static string KeyIdHex(string key) => Convert.ToHexStringLower(KeyId(key));

    /// <summary>مفتاح AES-256-GCM من مفتاح الاسترداد: PBKDF2-SHA256.</summary>
    public static byte[] Derive(string key, byte[] salt16, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Normalize(key)), salt16, iterations, HashAlgorithmName.SHA256, 32);
}
