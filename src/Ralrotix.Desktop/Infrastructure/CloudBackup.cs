/*
 * Describes one backup listed in the cloud and derives its display text, including whether the
 * recovery key stored on this device matches the backup's key id.
 */
using Ralrotix.Application.Backup;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>نسخة متاحة في السحابة (سطر في القائمة).</summary>
public sealed record CloudBackup(long Id, long Size, string Sha256, string KeyId, string Tenant,
    string AppVersion, int? SchemaVersion, string Kind, string DeviceName, DateTimeOffset UploadedAt)
{
    public string KindLabel => BackupManager.KindLabel(Kind);
    public string SizeText => BackupManager.SizeText(Size);

    /// <summary>
    /// Converts the upload time to local time and formats it with the invariant culture, so digits
    /// and separators don't follow the user's locale.
    /// </summary>
    public string DateText => UploadedAt.ToLocalTime().ToString("yyyy/MM/dd  HH:mm",
        System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>هل يفتح مفتاح هذا الجهاز هذه النسخة؟</summary>
    public bool SameKey
    {
        get
        {
            // The store is read on every access, with no caching. When no key is stored, the
            // result is false.
            var key = RecoveryKeyStore.Get();
            return key is not null && RecoveryKey.KeyIdHex(key) == KeyId;
        }
    }

    public string KeyNote => SameKey ? "مفتاح هذا الجهاز" : "مفتاح استرداد آخر";
}
