using System.Text.Json;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>تفضيلات هذا الجهاز (settings.json في مجلد البرنامج).</summary>
public sealed class UserSettings
{
    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    public string? Theme { get; set; }
    public string? BackupMirrorFolder { get; set; }
    public string? CloudPendingFile { get; set; }
    public string? CloudPendingManifest { get; set; }
    public string? LastBackupError { get; set; }
    public string? LastUserName { get; set; }
    public string? LastTenantCode { get; set; }
    public string? InvoicePrintFormat { get; set; }
    public string? LabelLayout { get; set; }
    public bool AutoBackup { get; set; } = true;
    public bool CloudBackup { get; set; }
    public bool RecoveryKeyConfirmed { get; set; }
    public bool FsPrintTickets { get; set; }
    public bool PosAutoPrint { get; set; }
    public int BackupKeep { get; set; } = 14;
    public DateTimeOffset? LastBackupAt { get; set; }
    public DateTimeOffset? LastCloudBackupAt { get; set; }
    public Guid? FsBranchId { get; set; }
    public Guid? FsStationId { get; set; }

    public static UserSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex) when (ex is JsonException or IOException)
        {
            FileLog.Error("User settings", ex);
        }
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            FileLog.Error("User settings save", ex);
        }
    }
}
