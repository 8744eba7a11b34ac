namespace Ralrotix.Desktop.Infrastructure;

/// <summary>ملفات البرنامج على هذا الجهاز (تحت LocalAppData\Ralrotix).</summary>
public static class AppPaths
{
    /// <summary>
    /// Evaluated once at type initialization; every other path here is built under it.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralrotix");

    /// <summary>قاعدة SQLCipher المحلية (معها ‎-wal و‎-shm).</summary>
    public static string Database => Path.Combine(Root, "ralrotix.db");
    /// <summary>مفتاح القاعدة محمياً بـ DPAPI.</summary>
    public static string DatabaseKey => Path.Combine(Root, "db.key");
    public static string Backups => Path.Combine(Root, "Backups");
    /// <summary>
    /// InspectAsync deletes this whole folder before extracting, so at most one extracted backup
    /// exists at a time.
    /// </summary>
    public static string RestoreStaging => Path.Combine(Root, "restore-staging");
    public static string RestorePending => Path.Combine(Root, "restore-pending.json");
    /// <summary>علامة: يُوقف إصدار الفواتير الإلكترونية عند الإقلاع التالي (بعد استعادة أو نقل).</summary>
    public static string EInvoiceHoldPending => Path.Combine(Root, "einvoice-hold.pending");
    public static string Logs => Path.Combine(Root, "Logs");

    /// <summary>
    /// CreateDirectory does nothing for folders that already exist, so this can run before every
    /// backup.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(Backups);
    }
}
