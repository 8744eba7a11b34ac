/*
 * Creates, schedules, prunes, mirrors, uploads and restores encrypted backup archives. One
 * semaphore serialises CreateAsync and RetryCloudUploadAsync, so an archive is never written while
 * an upload runs. Each outcome is recorded in App.Settings and announced through Changed. A
 * restore runs in stages: InspectAsync decrypts and validates into a staging folder. StageAsync
 * then writes a pending record that ApplyPendingRestore carries out at the next launch, with
 * rollback on failure; in server mode, RestoreToServerAsync uploads the staged database instead.
 * An hourly loop drives the daily automatic backups and retries failed uploads.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Ralrotix.Application.Backup;
using Ralrotix.Application.Data;
using Ralrotix.Application.Licensing;
using Ralrotix.Persistence;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>Backup and restore operations for the desktop application.</summary>
public static class BackupManager
{
    /// <summary>
    /// Used to build output names, to filter the backups folder in ListLocal and to match the
    /// mirror pruning pattern.
    /// </summary>
    public const string Extension = ".megalbak";

    public static string AppVersion => LicenseManager.Instance.AppVersion;

    /// <summary>Single coordinator for file backups and cloud uploads.</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Matched against the name without its extension: a tail of eight digits, dash, six digits,
    /// dash, "auto" yields the date, the time and the kind "auto"; without the final part, group 3
    /// fails and ListLocal treats the file as manual.
    /// </summary>
    private static readonly Regex BackupNamePattern = new(@"-(\d{8})-(\d{6})(?:-(.+))?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Raised after a successful creation, after a failed creation and after a successful cloud
    /// retry, so listeners can refresh status.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Any kind not listed is shown as its raw text.
    /// </summary>
    public static string KindLabel(string kind) => kind switch
    {
        "auto"        => "تلقائية",
        "manual"      => "يدوية",
        "pre-restore" => "قبل الاستعادة",
        "pre-update"  => "قبل التحديث",
        "cloud"       => "من الخادم",
        _             => kind
    };

    /// <summary>1234567 → "1.2 م.ب" / 4096 → "4 ك.ب".</summary>
    public static string SizeText(long bytes) => bytes < 1_048_576
        ? Math.Max(1, bytes / 1024).ToString(CultureInfo.InvariantCulture) + " ك.ب"
        : (bytes / 1_048_576.0).ToString("0.0", CultureInfo.InvariantCulture) + " م.ب";

    /// <summary>Creates and stores one encrypted backup.</summary>
    public static async Task<BackupResult> CreateAsync(string kind, bool uploadToCloud = true)
    {
        // Held until the finally clause at the end, so the snapshot, the archive, pruning, the
        // mirror copy and the upload all run inside one critical section.
        await Gate.WaitAsync();
        try
        {
        AppPaths.Ensure();
        // The archive is encrypted for this recovery key, and InspectAsync later demands the same
        // key.
        var recovery = RecoveryKeyStore.GetOrCreate();
        // Server mode has no local at-rest key: snapshot with a fresh random key, immediately
        // re-encrypted into the backup archive below, so no long-lived plaintext copy exists.
        var dbKey = AppHost.IsServerMode
            ? Convert.ToHexString(RandomNumberGenerator.GetBytes(32))
            : DatabaseKeyStore.GetOrCreate();
        // Local time to the second; ListLocal parses this stamp back out of the name to sort
        // backups.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // A random temporary snapshot name inside the backups folder; the inner finally deletes
        // the file whether archiving succeeds or fails.
        var snapshot = Path.Combine(AppPaths.Backups, ".snapshot-" + Guid.NewGuid().ToString("N") + ".db");
        var output = Path.Combine(AppPaths.Backups, $"ralrotix-{stamp}-{kind}{Extension}");
        BackupManifest manifest;
        try
        {
            if (AppHost.IsServerMode)
                await ServerDatabase.SnapshotToSqliteAsync(ConnectionSettings.Current.Endpoint(), snapshot, dbKey);
            else
                await AppHost.Run<RalrotixDbContext, int>(db => SqliteBackupTools.SnapshotAsync(db, snapshot, dbKey));
            // Probing and encryption run on a worker thread so the caller's thread is not blocked
            // by the file work.
            manifest = await Task.Run(() =>
            {
                // The probe reads the snapshot's schema version and tenant names, which the
                // manifest records and which a later inspection checks again.
                var probe = SqliteBackupTools.Probe(snapshot, dbKey);
                return BackupArchive.Create(output, recovery, new BackupManifest
                {
                    Product = "accounting",
                    AppVersion = AppVersion,
                    SchemaVersion = probe.SchemaVersion,
                    CreatedAt = DateTimeOffset.Now,
                    Device = Environment.MachineName + (AppHost.IsServerMode ? $" (الجهاز الرئيسي: {ConnectionSettings.Current.Host})" : ""),
                    Tenant = string.Join("، ", probe.Tenants),
                    Kind = kind
                }, snapshot, dbKey);
            });
        }
        finally
        {
            TryDelete(snapshot);
        }
        FileLog.Info($"Backup created: {Path.GetFileName(output)} ({kind})");
        // Pruning runs after every successful creation, whatever its kind, but it removes only
        // automatic backups.
        Prune();
        // A non-null result is a user-facing message; a mirror error takes precedence over the
        // cloud note when the last error is recorded below.
        var mirrorError = Mirror(output);
        string? cloudNote = null;
        var cloudOk = false;
        // An upload runs only when the caller asks for it, the user setting is on and the client
        // reports itself available.
        if (uploadToCloud && App.Settings.CloudBackup && CloudBackupClient.Available)
        {
            try
            {
                await CloudBackupClient.UploadAsync(output, manifest);
                cloudOk = true;
                cloudNote = "رُفعت النسخة إلى خادم ميجال (مشفّرة).";
                App.Settings.LastCloudBackupAt = DateTimeOffset.Now;
                App.Settings.CloudPendingFile = null;
                App.Settings.CloudPendingManifest = null;
            }
            catch (Exception ex)
            {
                FileLog.Error("Cloud backup upload", ex);
                cloudNote = "لم تُرفع للخادم: " + ErrorPresenter.Unwrap(ex).Message + " — سيُعاد رفعها تلقائياً خلال ساعة.";
                // The failed file and its serialised manifest are saved so that
                // RetryCloudUploadAsync can resend them on a later tick. A later failure
                // overwrites them, so only the newest failed backup stays pending.
                App.Settings.CloudPendingFile = output;
                App.Settings.CloudPendingManifest = JsonSerializer.Serialize(manifest);
            }
        }
        App.Settings.LastBackupAt = DateTimeOffset.Now;
        // The mirror error comes first. Otherwise a successful upload clears the error, and in
        // every other case the cloud note is stored, which is null when no upload was attempted.
        App.Settings.LastBackupError = mirrorError is not null ? mirrorError : cloudOk ? null : cloudNote;
        App.Settings.Save();
        Changed?.Invoke();
        return new BackupResult(output, manifest, mirrorError, cloudNote, cloudOk);
        }
        catch (Exception ex)
        {
            // A failed creation still records its message and notifies listeners before the
            // exception is rethrown to the caller.
            App.Settings.LastBackupError = ErrorPresenter.Unwrap(ex).Message;
            App.Settings.Save();
            Changed?.Invoke();
            throw;
        }
        finally
        {
            Gate.Release();
        }
    }

    // ---------------------------------------------------------------- scheduler

    private static int _schedulerStarted;

    /// <summary>Starts the daily auto-backup loop once; cloud retries also ride the same loop.</summary>
    public static void ScheduleAutoBackup()
    {
        // Exchange returns the previous value, so only the first call sees 0 and starts the loop;
        // later calls return at once.
        if (Interlocked.Exchange(ref _schedulerStarted, 1) == 1)
            return;
        _ = Task.Run(async () =>
        {
            // After a 20-second delay the first tick runs at once, because the do-while checks the
            // hourly timer only after each tick.
            await Task.Delay(TimeSpan.FromSeconds(20));
            using var timer = new PeriodicTimer(TimeSpan.FromHours(1));
            do
            {
                try
                {
                    // Exceptions are logged and swallowed, so one failed tick does not end the
                    // loop.
                    await TickAsync();
                }
                catch (Exception ex)
                {
                    FileLog.Error("Auto backup", ex);
                }
            } while (await timer.WaitForNextTickAsync());
        });
    }

    private static async Task TickAsync()
    {
        if (!AppHost.Session.IsAuthenticated)
            return;                             // never prompts at the login screen
        // A backup is due when none has been recorded or 24 hours have passed. Because the check
        // runs hourly, a backup 23.5 hours old waits for the next tick, when it is 24.5 hours old.
        if (App.Settings.AutoBackup
            && (App.Settings.LastBackupAt is not { } lastBackup
                || DateTimeOffset.Now - lastBackup >= TimeSpan.FromHours(24)))
        {
            // A successful upload here clears any older pending file, and a failed one replaces it
            // with this backup.
            await CreateAsync("auto", true);
            return;                             // the cloud retry rides on from CreateAsync
        }
        await RetryCloudUploadAsync();
    }

    /// <summary>Re-uploads a backup the cloud upload of which failed last time (e.g. were offline).</summary>
    public static async Task RetryCloudUploadAsync()
    {
        // These checks run before the gate is taken, so a tick with nothing pending never waits
        // behind a running backup.
        var file = App.Settings.CloudPendingFile;
        if (string.IsNullOrEmpty(file) || !App.Settings.CloudBackup || !CloudBackupClient.Available)
            return;
        await Gate.WaitAsync();
        try
        {
            BackupManifest? manifest = null;
            // A malformed manifest is treated like a missing one.
            try
            {
                if (App.Settings.CloudPendingManifest is { } json)
                    manifest = JsonSerializer.Deserialize<BackupManifest>(json);
            }
            catch (JsonException)
            {
            }
            // With no manifest or no file, nothing can be resent, so the pending record is dropped
            // rather than retried forever.
            if (manifest is null || !File.Exists(file))
            {
                App.Settings.CloudPendingFile = null;
                App.Settings.CloudPendingManifest = null;
                App.Settings.Save();
                return;
            }
            // If this throws, the pending fields stay set and the next hourly tick retries.
            await CloudBackupClient.UploadAsync(file, manifest);
            FileLog.Info("Cloud backup retry uploaded: " + Path.GetFileName(file));
            App.Settings.LastCloudBackupAt = DateTimeOffset.Now;
            App.Settings.CloudPendingFile = null;
            App.Settings.CloudPendingManifest = null;
            // Only the error text written by CreateAsync for a failed upload, recognised by its
            // prefix, is cleared; mirror errors stay.
            if (App.Settings.LastBackupError?.StartsWith("لم تُرفع للخادم", StringComparison.Ordinal) == true)
                App.Settings.LastBackupError = null;
            App.Settings.Save();
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            FileLog.Error("Cloud backup retry", ex); // stays pending for the next tick
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Deletes <c>auto</c> backups beyond the keep count; manual ones are never pruned.</summary>
    private static void Prune()
    {
        // The setting is clamped to 1 through 365, so 0 keeps one backup and 1000 keeps 365.
        var keep = Math.Clamp(App.Settings.BackupKeep, 1, 365);
        // ListLocal is sorted newest first, so Skip leaves the newest automatic backups and
        // deletes the older ones.
        foreach (var stale in ListLocal().Where(b => b.Kind == "auto").Skip(keep))
        {
            TryDelete(stale.Path);
            FileLog.Info("Backup pruned: " + stale.FileName);
        }
    }

    private static string? Mirror(string file)
    {
        var folder = App.Settings.BackupMirrorFolder;
        // Mirroring is off when no folder is set, and no error is reported.
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        try
        {
            // A configured folder that is missing, such as an unplugged drive, is reported, not
            // created.
            if (!Directory.Exists(folder))
                return "مجلد النسخة الإضافية غير متاح: " + folder;
            File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), overwrite: true);
            var keep = Math.Clamp(App.Settings.BackupKeep, 1, 365);
            // The pattern matches only automatic backups in the mirror folder and excludes names
            // beginning with any listed other prefix. The yyyyMMdd-HHmmss stamp makes a descending
            // ordinal sort newest first, so Skip keeps the newest copies.
            foreach (var stale in Directory.GetFiles(folder, "ralrotix-*-auto" + Extension)
                         .Where(f => !ProductEdition.OtherBackupPrefixes.Any(o =>
                             Path.GetFileName(f).StartsWith(o, StringComparison.OrdinalIgnoreCase)))
                         .OrderByDescending(f => f, StringComparer.Ordinal).Skip(keep))
                TryDelete(stale);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            FileLog.Error("Backup mirror", ex);
            return "تعذّر النسخ إلى المجلد الإضافي: " + ex.Message;
        }
    }

    // ---------------------------------------------------------------- restore

    public static IReadOnlyList<LocalBackup> ListLocal()
    {
        if (!Directory.Exists(AppPaths.Backups))
            return [];
        var list = new List<LocalBackup>();
        foreach (var path in Directory.GetFiles(AppPaths.Backups, "*" + Extension))
        {
            var info = new FileInfo(path);
            var name = Path.GetFileNameWithoutExtension(path);
            var match = BackupNamePattern.Match(name);
            // The date comes from the name's stamp when the name matches and parses; otherwise the
            // file's last write time is used.
            var date = match.Success && DateTime.TryParseExact(match.Groups[1].Value + match.Groups[2].Value,
                "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
                ? parsed : info.LastWriteTime;
            // Names beginning with "cloud-" always get the kind "cloud" and the file's write time,
            // whatever their name contains.
            var isCloud = name.StartsWith("cloud-", StringComparison.OrdinalIgnoreCase);
            // A name without a kind suffix is listed as manual.
            var kind = isCloud ? "cloud" : match.Success && match.Groups[3].Success ? match.Groups[3].Value! : "manual";
            if (isCloud)
                date = info.LastWriteTime;
            list.Add(new LocalBackup(path, date, info.Length, kind));
        }
        return list.OrderByDescending(b => b.CreatedAt).ToList();
    }

    /// <summary>
    /// Decrypts and extracts <paramref name="backupFile"/> into the staging folder and
    /// returns what it contains. Does NOT touch the live database.
    /// </summary>
    public static Task<RestorePreview> InspectAsync(string backupFile, string recoveryKey)
        => Task.Run(() =>
        {
            // The key's format is checked before the archive is opened at all.
            if (!RecoveryKey.IsValid(recoveryKey))
                throw new BackupException("مفتاح الاسترداد غير صالح. الصيغة: MGLR- ثم 25 حرفاً/رقماً.");
            // The key id stored in the archive is compared with the one derived from the entered
            // key, so a wrong key is rejected before any extraction.
            if (BackupArchive.ReadKeyId(backupFile) != RecoveryKey.KeyIdHex(recoveryKey))
                throw new BackupException(
                    "هذه النسخة مأخوذة بمفتاح استرداد آخر. أدخل المفتاح الذي كان مستخدماً على الجهاز الذي أُخذت منه النسخة.");
            var staging = Path.Combine(AppPaths.RestoreStaging, DateTime.Now.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            // The whole staging root is cleared first, so only the backup extracted by this call
            // stays staged.
            if (Directory.Exists(AppPaths.RestoreStaging))
                TryDeleteDir(AppPaths.RestoreStaging);
            try
            {
                var (manifest, dbFile, dbKey) = BackupArchive.Extract(backupFile, recoveryKey, staging);
                if (manifest.ProductCode != "accounting")
                    throw new BackupException(
                        $"هذه نسخة احتياطية من برنامج «{RalrotixProducts.Name(manifest.ProductCode)}» ولا تُستعاد في «ميجال المحاسبي». " +
                        "لكل برنامج قاعدة بياناته المستقلة.");
                var probe = SqliteBackupTools.Probe(dbFile, dbKey);
                var latest = SchemaMigrator.LatestVersion(DatabaseProvider.Sqlite);
                // Only a newer schema is rejected; an older backup passes this check.
                if (probe.SchemaVersion > latest)
                    throw new BackupException(
                        $"النسخة من إصدار أحدث من هذا البرنامج (قاعدة بيانات V{probe.SchemaVersion}، والبرنامج يدعم حتى V{latest}). حدّث البرنامج ثم أعد الاستعادة.");
                if (probe.Tenants.Count == 0)
                    throw new BackupException("النسخة لا تحتوي بيانات منشأة.");
                // The database key is written as hex text, because StageAsync's later apply step
                // and RestoreToServerAsync read db.key.hex.
                File.WriteAllText(Path.Combine(staging, "db.key.hex"), dbKey);
                TryDelete(Path.Combine(staging, "db.key")); // restore re-creates its own key file
                return new RestorePreview(staging, manifest, probe, RecoveryKey.Format(recoveryKey));
            }
            catch
            {
                // Any failure, including the validation errors above, removes the half-extracted
                // staging folder before rethrowing.
                TryDeleteDir(staging);
                throw;
            }
        });

    /// <summary>
    /// Marks a previously inspected backup for restore. The file swap happens ON THE NEXT
    /// LAUNCH, before the database is ever opened, so no connection locks it.
    /// </summary>
    public static async Task StageAsync(RestorePreview preview, bool currentDatabaseOpen)
    {
        // A pre-restore backup is attempted only when a database is open. A failed attempt is
        // logged, and the restore is still staged.
        if (currentDatabaseOpen)
        {
            try
            {
                await CreateAsync("pre-restore", uploadToCloud: false);
            }
            catch (Exception ex)
            {
                FileLog.Error("Pre-restore backup", ex);
            }
        }
        // The recovery key is protected and base64-encoded before it goes into the pending JSON
        // file.
        var pending = new PendingRestore(preview.StagingDir,
            Convert.ToBase64String(RecoveryKeyStore.Protect(preview.RecoveryKey)),
            preview.Summary, DateTimeOffset.Now);
        await File.WriteAllTextAsync(AppPaths.RestorePending,
            JsonSerializer.Serialize(pending));
        FileLog.Info("Restore staged: " + preview.StagingDir);
    }

    /// <summary>
    /// Server mode's restore: upload the decrypted snapshot to the main machine, replacing
    /// everything. Always preceded by a fresh backup of the current server contents.
    /// </summary>
    public static async Task<TransferReport> RestoreToServerAsync(RestorePreview preview)
    {
        try
        {
            // Unlike StageAsync, a failed pre-restore backup here aborts the restore, so the
            // server's data is not replaced.
            await CreateAsync("pre-restore", uploadToCloud: false);
        }
        catch (Exception ex)
        {
            FileLog.Error("Pre-restore backup (server)", ex);
            throw new BackupException("تعذّر أخذ نسخة من بيانات الخادم الحالية قبل الاستعادة، فلم تُستبدل:\n"
                                      + ErrorPresenter.Unwrap(ex).Message);
        }
        // The key file written by InspectAsync is trimmed before being passed to the upload.
        var dbKeyHex = (await File.ReadAllTextAsync(Path.Combine(preview.StagingDir, "db.key.hex"))).Trim();
        var report = await ServerDatabase.UploadAsync(Path.Combine(preview.StagingDir, "ralrotix.db"),
            dbKeyHex, ConnectionSettings.Current.Endpoint(), replaceExisting: true);

        // The backup came from another installation: adopt its recovery key, and hold e-invoice
        // issuing until the operator confirms the serial chain — exactly as a file restore does.
        RecoveryKeyStore.Set(preview.RecoveryKey);
        // The restored data's recovery key is adopted as this installation's key and marked
        // confirmed.
        App.Settings.RecoveryKeyConfirmed = true;
        App.Settings.Save();
        await File.WriteAllTextAsync(AppPaths.EInvoiceHoldPending,
            $"reason: استُعيدت نسخة احتياطية إلى الجهاز الرئيسي بتاريخ {DateTime.Now.ToString("yyyy/MM/dd HH:mm", CultureInfo.InvariantCulture)}. " +
            "تأكد أن لا جهاز آخر يُصدر فواتير بهذه الهوية، ثم اختر المتابعة هنا أو تسجيل جهاز فوترة جديد.");
        // The whole staging root is removed once the upload has finished.
        TryDeleteDir(AppPaths.RestoreStaging);
        FileLog.Info("Restored to server: " + report.Summary);
        return report;
    }

    /// <summary>
    /// Called at startup BEFORE the database is opened. Performs a staged restore by moving
    /// files around. On any failure the previous database is put back untouched.
    /// Returns a message describing the outcome, or null when nothing was pending.
    /// </summary>
    public static string? ApplyPendingRestore()
    {
        if (!File.Exists(AppPaths.RestorePending))
            return null;
        PendingRestore? pending;
        try
        {
            pending = JsonSerializer.Deserialize<PendingRestore>(File.ReadAllText(AppPaths.RestorePending));
        }
        catch (JsonException)
        {
            pending = null;
        }
        // A missing record, unreadable JSON or a missing staged file drops the record and leaves
        // the current database untouched.
        if (pending is null
            || !File.Exists(Path.Combine(pending.Staging, "ralrotix.db"))
            || !File.Exists(Path.Combine(pending.Staging, "db.key.hex")))
        {
            TryDelete(AppPaths.RestorePending);
            return "تعذّر إكمال الاستعادة المجدولة: ملفات النسخة المفكوكة غير موجودة. بياناتك الحالية لم تتغير؛ أعد الاستعادة.";
        }

        // A time-stamped folder inside the backups folder receives the current files, so they can
        // be put back.
        var backupOf = Path.Combine(AppPaths.Backups, "pre-restore-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture));
        var moved = new List<(string From, string To)>();
        var swapped = false;
        try
        {
            Directory.CreateDirectory(backupOf);
            // The database, its WAL and shared-memory files and the key file are moved aside;
            // files that are absent are skipped. Each move is recorded for rollback.
            foreach (var current in new[] { AppPaths.Database, AppPaths.Database + "-wal", AppPaths.Database + "-shm", AppPaths.DatabaseKey })
            {
                if (!File.Exists(current))
                    continue;
                var to = Path.Combine(backupOf, Path.GetFileName(current));
                Retry(() => File.Move(current, to));
                moved.Add((current, to));
            }
            // Set before the staged database is moved in, so any failure from here on deletes
            // whatever new database or key files were written.
            swapped = true;
            // Plain Move does not overwrite; the destination was emptied by the loop above.
            File.Move(Path.Combine(pending.Staging, "ralrotix.db"), AppPaths.Database);
            DatabaseKeyStore.Save(File.ReadAllText(Path.Combine(pending.Staging, "db.key.hex")), AppPaths.DatabaseKey);
            RecoveryKeyStore.Set(RecoveryKeyStore.Unprotect(Convert.FromBase64String(pending.RecoveryProtected)));
            // The backup may come from another installation, so its recovery key becomes
            // this installation's key.
            App.Settings.RecoveryKeyConfirmed = true;
            App.Settings.Save();
            // The backup may be from an earlier point, or from another installation: hold the
            // e-invoice chain until the operator re-confirms the device identity, or
            // issuing would re-use serials already assigned under the newer identity.
            File.WriteAllText(AppPaths.EInvoiceHoldPending, DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture));
        }
        catch (Exception ex)
        {
            FileLog.Error("Apply restore", ex);
            // The rollback deletes the new files, then moves each saved file back with overwrite;
            // a file that cannot be moved back is skipped so the rest are still restored.
            if (swapped)
            {
                TryDelete(AppPaths.Database);
                TryDelete(AppPaths.DatabaseKey);
            }
            foreach (var entry in moved)
            {
                try
                {
                    File.Move(entry.To, entry.From, overwrite: true);
                }
                catch (IOException)
                {
                }
            }
            // The pending record is deleted on failure as well as on success, so the restore is
            // attempted only once.
            TryDelete(AppPaths.RestorePending);
            return "فشلت الاستعادة وأُعيدت بياناتك السابقة كما كانت:\n" + ex.Message;
        }
        TryDelete(AppPaths.RestorePending);
        TryDeleteDir(AppPaths.RestoreStaging);
        // The empty safety folder is removed when there were no current files to move aside.
        if (moved.Count == 0)
            TryDeleteDir(backupOf);
        FileLog.Info("Restore applied; previous files kept in " + backupOf);
        return $"تمت استعادة النسخة الاحتياطية ✓\n\n{pending.Summary}\n\n"
               + "إن كانت الفوترة الإلكترونية مفعّلة فسيتوقف إصدار فواتير المبيعات مؤقتاً "
               + "حتى تؤكد من «الإدارة ← الفوترة الإلكترونية» متابعة السلسلة على هذا الجهاز أو تسجيل جهاز فوترة جديد "
               + "(لمنع تكرار أرقام أُرسلت للهيئة)."
               + (moved.Count > 0 ? $"\n\nالبيانات السابقة محفوظة في:\n{backupOf}" : "");
    }

    /// <summary>
    /// Starts a new process from this executable when its path is known, then shuts down the
    /// current application; without a path it only shuts down.
    /// </summary>
    public static void Restart()
    {
        var exe = Environment.ProcessPath;
        if (exe is not null)
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// An IOException is retried up to 30 times, 500 ms apart, so 31 attempts in about 15 seconds;
    /// the 31st failure, or any other exception, propagates.
    /// </summary>
    private static void Retry(Action action)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (IOException) when (attempt < 30)
            {
                // File locked for a moment; back off and retry.
                Thread.Sleep(500);
            }
        }
    }

    /// <summary>
    /// Both helpers ignore IO and access errors, so cleanup never throws; internal visibility lets
    /// other code in the assembly use TryDelete.
    /// </summary>
    internal static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    private static void TryDeleteDir(string p) { try { if (Directory.Exists(p)) Directory.Delete(p, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }

    /// <summary>
    /// The JSON property names are fixed, and ApplyPendingRestore relies on them to read what
    /// StageAsync wrote.
    /// </summary>
    private sealed record PendingRestore(
        [property: JsonPropertyName("staging")] string Staging,
        [property: JsonPropertyName("recovery")] string RecoveryProtected,
        [property: JsonPropertyName("summary")] string Summary,
        [property: JsonPropertyName("requested_at")] DateTimeOffset RequestedAt);
}
