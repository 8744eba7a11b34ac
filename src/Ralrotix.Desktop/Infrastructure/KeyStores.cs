using System.Security.Cryptography;
using System.Text;
using Ralrotix.Application.Backup;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>مفتاح استرداد النسخ الاحتياطية لهذا التثبيت، محمياً بـ DPAPI (مستخدم ويندوز الحالي).</summary>
public static class RecoveryKeyStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ralrotix.RecoveryKey.v1");
    private static string FilePath => Path.Combine(AppPaths.Root, "recovery.key");

    public static string? Get()
    {
        try { return File.Exists(FilePath) ? Unprotect(File.ReadAllBytes(FilePath)) : null; }
        catch (CryptographicException ex) { FileLog.Error("Recovery key", ex); return null; }
    }

    public static string GetOrCreate()
    {
        if (Get() is { } key) return key;
        if (File.Exists(FilePath))
            File.Move(FilePath, FilePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".bak");
        key = RecoveryKey.Format(RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 25));
        Set(key);
        return key;
    }

    public static void Set(string key)
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllBytes(FilePath, Protect(RecoveryKey.Format(key)));
    }

    public static byte[] Protect(string value) =>
        ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);

    public static string Unprotect(byte[] data) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));
}

/// <summary>مفتاح تشفير القاعدة المحلية (سلسلة hex)، محمياً بـ DPAPI على مستوى الجهاز.</summary>
public static class DatabaseKeyStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Ralrotix.DatabaseKey.v1");

    public static string GetOrCreate()
    {
        if (File.Exists(AppPaths.DatabaseKey))
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                File.ReadAllBytes(AppPaths.DatabaseKey), Entropy, DataProtectionScope.LocalMachine));
        var hex = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Save(hex, AppPaths.DatabaseKey);
        return hex;
    }

    public static void Save(string hex, string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(hex.Trim()), Entropy, DataProtectionScope.LocalMachine));
    }
}

/// <summary>نسخة احتياطية في مجلد النسخ على هذا الجهاز.</summary>
public sealed record LocalBackup(string Path, DateTime CreatedAt, long Size, string Kind)
{
    public string FileName => System.IO.Path.GetFileName(Path);
    public string KindLabel => BackupManager.KindLabel(Kind);
    public string SizeText => BackupManager.SizeText(Size);
    public string DateText => CreatedAt.ToString("yyyy/MM/dd  HH:mm", System.Globalization.CultureInfo.InvariantCulture);
}
