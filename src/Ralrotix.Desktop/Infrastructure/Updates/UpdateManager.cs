namespace Ralrotix.Desktop.Infrastructure.Updates;

/// <summary>
/// لا خادم تحديثات في البرنامج: يسجّل الإصدار العامل ويكتب في السجل حين يتغيّر عن التشغيل السابق (تحديث مُثبَّت).
/// </summary>
public sealed class UpdateManager
{
    public static UpdateManager Instance { get; } = new();

    private static string VersionFile => Path.Combine(AppPaths.Root, "version.txt");

    public void CheckInBackground() => _ = Task.Run(() =>
    {
        try
        {
            var current = LicenseManager.Instance.AppVersion;
            var previous = File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : null;
            if (previous == current) return;
            if (previous is not null) FileLog.Info($"Updated from {previous} to {current}");
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(VersionFile, current);
        }
        catch (Exception ex) { FileLog.Error("Update check", ex); }
    });
}
