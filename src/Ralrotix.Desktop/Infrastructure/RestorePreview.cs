/*
 * Holds the result of creating a backup and a preview of an unpacked, checked backup ready to
 * restore. The preview's Summary combines manifest fields with values probed from the staged
 * database.
 */
using Ralrotix.Application.Backup;
using Ralrotix.Persistence;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>نتيجة إنشاء نسخة.</summary>
public sealed record BackupResult(string Path, BackupManifest Manifest, string? MirrorError,
                                  string CloudMessage, bool CloudOk);

/// <summary>نسخة مفكوكة ومُتحقَّق منها، جاهزة للاسترداد.</summary>
public sealed record RestorePreview(string StagingDir, BackupManifest Manifest, SqliteProbe Probe,
                                    string RecoveryKey)
{
    /// <summary>
    /// Tenant names are joined with an Arabic comma. The entry count uses N0 grouping under the
    /// current culture, so 12345 might show as 12,345.
    /// </summary>
    public string Summary =>
        $"المنشأة: {string.Join("، ", Probe.Tenants)}\n" +
        $"تاريخ النسخة: {Manifest.CreatedAt.ToLocalTime():yyyy/MM/dd HH:mm}  —  من جهاز: {Manifest.Device}\n" +
        $"إصدار البرنامج: {Manifest.AppVersion}  —  إصدار قاعدة البيانات: {Probe.SchemaVersion}\n" +
        $"عدد القيود: {Probe.JournalEntries:N0}  —  الحجم: {BackupManager.SizeText(Manifest.DbSize)}";
}
