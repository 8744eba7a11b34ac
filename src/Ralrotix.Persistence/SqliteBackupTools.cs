using Ralrotix.Application.Backup;
using Ralrotix.Domain.EInvoicing;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

/// <summary>What a database file is, read the way the next bootstrap would read it.</summary>
public sealed record SqliteProbe(int SchemaVersion, IReadOnlyList<string> Tenants, long JournalEntries);

/// <summary>Backup and restore helpers for the SQLite database.</summary>
public static class SqliteBackupTools
{
    /// <summary>
    /// Hot snapshot of a live database into an encrypted file: the target is attached with its own KEY
    /// and filled by <c>sqlcipher_export</c>.
    /// </summary>
    public static async Task<int> SnapshotAsync(
        RalrotixDbContext db, string destinationPath, string encryptionKey, CancellationToken ct = default)
    {
        // sqlcipher_export and ATTACH … KEY exist only on the SQLite connection, so any other
        // provider is refused before anything is written.
        if (db.Database.GetDbConnection() is not SqliteConnection source)
            throw new BackupException("النسخ بهذه الطريقة لقاعدة SQLite فقط.");

        // ATTACH opens an existing file rather than creating a fresh one, so deleting first makes
        // the export start from an empty database.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);

        // Only a connection opened here is closed again; one the context already had open is left
        // open.
        var opened = source.State != System.Data.ConnectionState.Open;
        if (opened) await source.OpenAsync(ct);

        try
        {
            await using (var attach = source.CreateCommand())
            {
                attach.CommandText = "ATTACH DATABASE $path AS ralrotix_backup KEY $key";
                attach.Parameters.AddWithValue("$path", destinationPath);
                attach.Parameters.AddWithValue("$key", encryptionKey);
                await attach.ExecuteNonQueryAsync(ct);
            }
            try
            {
                await using var export = source.CreateCommand();
                export.CommandText = "SELECT sqlcipher_export('ralrotix_backup')";
                // Seconds. The export copies the whole database in one statement, which can run
                // well past the 30-second default on a large file.
                export.CommandTimeout = 600;
                await export.ExecuteNonQueryAsync(ct);
            }
            finally
            {
                // Detach even when the export fails, so the alias is not left on the context's
                // connection and a later snapshot can attach it again.
                await using var detach = source.CreateCommand();
                detach.CommandText = "DETACH DATABASE ralrotix_backup";
                // No token here, so a cancellation cannot skip the detach.
                await detach.ExecuteNonQueryAsync();
            }

            // Reading the new file back with the same key proves that it opens and passes the
            // integrity check. A bad snapshot throws here rather than at restore.
            return Probe(destinationPath, encryptionKey).SchemaVersion;
        }
        finally
        {
            if (opened) await source.CloseAsync();
        }
    }

    /// <summary>
    /// What is in a database <em>file</em>, without touching the context that owns the live one — the latter
    /// is exactly what a restore replaces underneath.
    /// </summary>
    public static SqliteProbe Probe(string path, string encryptionKey)
    {
        SqliteSupport.EnsureInitialized();
        try
        {
            // Read-only, so probing never changes the file.
            using var conn = new SqliteConnection(ConnectionString(path, encryptionKey, SqliteOpenMode.ReadOnly));
            conn.Open();

            // quick_check gives the single row ok when it finds nothing wrong. Anything else is
            // the problem it reports.
            var integrity = Scalar(conn, "PRAGMA quick_check")?.ToString();
            if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                throw new BackupException("فحص سلامة قاعدة البيانات في النسخة فشل: " + integrity);

            // An empty schema_migrations table gives version 0 rather than null.
            var version = Convert.ToInt32(
                Scalar(conn, "SELECT COALESCE(MAX(version), 0) FROM schema_migrations"),
                System.Globalization.CultureInfo.InvariantCulture);

            var tenants = new List<string>();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT trade_name FROM tenants ORDER BY trade_name";
                using var r = cmd.ExecuteReader();
                while (r.Read()) tenants.Add(r.GetString(0));
            }

            var rowCount = Convert.ToInt64(
                Scalar(conn, "SELECT COUNT(*) FROM journal_entries"),
                System.Globalization.CultureInfo.InvariantCulture);

            return new SqliteProbe(version, tenants, rowCount);
        }
        catch (SqliteException ex)
        {
            // The wrong key does not report as such — it reports as an unreadable file.
            throw new BackupException("تعذّر فتح قاعدة البيانات في النسخة (المفتاح لا يطابق أو الملف تالف): " + ex.Message);
        }
    }

    /// <summary>
    /// Puts every e-invoicing device that is not void and not already held on hold, with the given reason
    /// and time. <see cref="AfterRestoreAsync"/> bundles it with the instance reset.
    /// </summary>
    public static Task<int> HoldEInvoicingAsync(
        RalrotixDbContext db, string reason, DateTimeOffset now, CancellationToken ct = default) =>
        db.EInvoiceDevices.IgnoreQueryFilters()
            .Where(d => d.Status != EInvoiceDeviceStatus.Retired && d.HoldReason == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(d => d.HoldReason, reason)
                .SetProperty(d => d.HoldSince, now), ct);

    /// <summary>
    /// Every step a restored database needs before anything else touches it: the instance state is reset
    /// for its provider and e-invoicing is put on hold.
    /// </summary>
    public static async Task<int> AfterRestoreAsync(RalrotixDbContext db, string reason, CancellationToken ct = default)
    {
        var provider = db.Database.IsNpgsql() ? DatabaseProvider.Postgres : DatabaseProvider.Sqlite;
        await SchemaMigrator.ResetInstanceAsync(db.Database.GetDbConnection(), provider, ct);
        return await HoldEInvoicingAsync(db, reason, DateTimeOffset.UtcNow, ct);
    }

    private static object? Scalar(SqliteConnection c, string sql)
    {
        using var cmd = c.CreateCommand();
        cmd.CommandText = sql;
        return cmd.ExecuteScalar();
    }

    // The builder, not string concatenation: the encryption key travels through here, and a space or a
    // quote inside it must not be able to end the setting it belongs to.
    private static string ConnectionString(string path, string key, SqliteOpenMode mode) =>
        new SqliteConnectionStringBuilder { DataSource = path, Mode = mode, Password = key, Pooling = false }.ToString();
}
