/*
 * Brings a database schema up to date from SQL scripts embedded in the assembly, with one script
 * set per provider. MigrateConnectionAsync opens the connection and, on Postgres, takes an
 * advisory lock. MigrateCoreAsync then loads and hashes the scripts and checks the hashes of
 * versions already recorded in schema_migrations. It can back up a SQLite file, then applies each
 * pending script together with its record in one transaction. Afterwards a db_instance row is
 * inserted if that table exists and is empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Ralrotix.Persistence;

/// <summary>يطبّق سكربتات المخطط المضمّنة بالترتيب ويتحقق من بصماتها.</summary>
public sealed class SchemaMigrator
{
    private readonly RalrotixDbContext _db;
    private readonly DatabaseProvider _provider;

    public SchemaMigrator(RalrotixDbContext db, DatabaseProvider provider)
    {
        _db = db;
        _provider = provider;
    }

    public Task<MigrationReport> MigrateAsync(string sqliteBackupDirectory = null, CancellationToken ct = default)
        => MigrateConnectionAsync(_db.Database.GetDbConnection(), _provider, sqliteBackupDirectory, ct);

    /// <summary>
    /// Opens the connection if needed and leaves it open for the caller. On Postgres, a
    /// session-level advisory lock with a fixed key makes concurrent migrators wait, so only one
    /// applies scripts at a time.
    /// </summary>
    public static async Task<MigrationReport> MigrateConnectionAsync(DbConnection conn, DatabaseProvider provider, string sqliteBackupDirectory = null, CancellationToken ct = default)
    {
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync(ct);

        if (provider != DatabaseProvider.Postgres)
            return await MigrateCoreAsync(conn, provider, sqliteBackupDirectory, ct);

        await ExecAsync(conn, null, "SELECT pg_advisory_lock(727717001)", ct);
        try
        {
            return await MigrateCoreAsync(conn, provider, sqliteBackupDirectory, ct);
        }
        finally
        {
            // Released with CancellationToken.None so that a cancelled migration still frees the
            // lock on this same session.
            await ExecAsync(conn, null, "SELECT pg_advisory_unlock(727717001)", CancellationToken.None);
        }
    }

    private static async Task<MigrationReport> MigrateCoreAsync(DbConnection conn, DatabaseProvider provider, string sqliteBackupDirectory, CancellationToken ct)
    {
        var scripts = LoadScripts(provider);

        await ExecAsync(conn, null, provider == DatabaseProvider.Postgres
            ? "CREATE TABLE IF NOT EXISTS schema_migrations (version integer PRIMARY KEY, name varchar(200) NOT NULL, checksum char(64) NOT NULL, applied_at timestamptz NOT NULL DEFAULT now())"
            : "CREATE TABLE IF NOT EXISTS schema_migrations (version INTEGER PRIMARY KEY, name TEXT NOT NULL, checksum TEXT NOT NULL, applied_at TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP)", ct);

        // Maps each recorded version to its stored checksum; Trim drops any padding a fixed-width
        // char column may return.
        var applied = new Dictionary<int, string>();
        await using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = "SELECT version, checksum FROM schema_migrations";
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                applied[reader.GetInt32(0)] = reader.GetString(1).Trim();
        }

        // A recorded script whose embedded text now hashes differently stops the run before
        // anything is applied; recorded versions with no embedded script are not checked.
        foreach (var script in scripts.Where(s => applied.ContainsKey(s.Version)))
        {
            if (applied[script.Version] != script.Checksum)
                throw new InvalidOperationException($"بصمة الترحيل V{script.Version:D3} لا تطابق المطبَّق في القاعدة. لا تعدّل سكربتاً بعد تطبيقه؛ أضف سكربتاً جديداً.");
        }

        var pending = scripts.Where(s => !applied.ContainsKey(s.Version)).OrderBy(s => s.Version).ToList();
        // Even with nothing to apply, the instance row is ensured, so an up-to-date database still
        // gets one.
        if (pending.Count == 0)
        {
            await EnsureInstanceAsync(conn, provider, ct);
            return new MigrationReport(Array.Empty<string>(), null);
        }

        string backup = null;
        // Backs up only a SQLite database that already has migrations, and only when a directory
        // is given. The file name carries the first pending version, such as V012, and a UTC
        // timestamp.
        if (provider == DatabaseProvider.Sqlite && applied.Count > 0 && sqliteBackupDirectory != null)
        {
            Directory.CreateDirectory(sqliteBackupDirectory);
            backup = Path.Combine(sqliteBackupDirectory,
                $"ralrotix-before-V{pending[0].Version:D3}-{DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)}.db");
            // The truncating checkpoint moves write-ahead log contents into the main file, so the
            // copy holds all committed data; File.Copy with overwrite false throws if that name
            // already exists.
            await ExecAsync(conn, null, "PRAGMA wal_checkpoint(TRUNCATE)", ct);
            File.Copy(conn.DataSource, backup, false);
        }

        var done = new List<string>();
        foreach (var script in pending)
        {
            // Each script and its schema_migrations row commit together. If either fails,
            // disposing the uncommitted transaction rolls back that script, the exception ends the
            // loop, and earlier scripts stay applied.
            await using var tx = await conn.BeginTransactionAsync(ct);
            await ExecAsync(conn, tx, script.Sql, ct);
            await using (var cmd = conn.CreateCommand())
            {
                cmd.Transaction = tx;
                cmd.CommandText = "INSERT INTO schema_migrations (version, name, checksum) VALUES (@v, @n, @c)";
                AddParam(cmd, "@v", script.Version);
                AddParam(cmd, "@n", script.Name);
                AddParam(cmd, "@c", script.Checksum);
                await cmd.ExecuteNonQueryAsync(ct);
            }
            await tx.CommitAsync(ct);
            done.Add($"V{script.Version:D3}__{script.Name}");
        }

        await EnsureInstanceAsync(conn, provider, ct);
        return new MigrationReport(done, backup);
    }

    /// <summary>
    /// Postgres returns a Guid, while SQLite returns text that is parsed. A missing table or other
    /// DbException, an empty table, or unparsable text all yield null.
    /// </summary>
    public static async Task<Guid?> InstanceIdAsync(DbConnection conn, CancellationToken ct = default)
    {
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync(ct);

        try
        {
            await using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT id FROM db_instance LIMIT 1";
            var result = await cmd.ExecuteScalarAsync(ct);
            return result switch
            {
                Guid id => id,
                string text when Guid.TryParse(text, out var parsed) => parsed,
                _ => null
            };
        }
        catch (DbException)
        {
            return null;
        }
    }

    /// <summary>
    /// Deleting the row first lets EnsureInstanceAsync insert a fresh time-ordered version 7 id.
    /// </summary>
    public static async Task ResetInstanceAsync(DbConnection conn, DatabaseProvider provider, CancellationToken ct = default)
    {
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync(ct);

        await ExecAsync(conn, null, "DELETE FROM db_instance", ct);
        await EnsureInstanceAsync(conn, provider, ct);
    }

    private static async Task EnsureInstanceAsync(DbConnection conn, DatabaseProvider provider, CancellationToken ct)
    {
        await using (var check = conn.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM information_schema.tables WHERE table_name = 'db_instance'";
            if (provider == DatabaseProvider.Sqlite)
                check.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name = 'db_instance'";
            // Returns quietly when the db_instance table does not exist.
            if (Convert.ToInt64(await check.ExecuteScalarAsync(ct), CultureInfo.InvariantCulture) == 0)
                return;
        }

        await using var cmd = conn.CreateCommand();
        // The NOT EXISTS guard makes the insert do nothing when a row is present, so repeated runs
        // keep the first id.
        cmd.CommandText = "INSERT INTO db_instance (id, kind, created_at) SELECT @id, @kind, @at WHERE NOT EXISTS (SELECT 1 FROM db_instance)";
        var id = Guid.CreateVersion7();
        if (provider == DatabaseProvider.Postgres)
        {
            AddParam(cmd, "@id", id);
            AddParam(cmd, "@kind", "server");
            AddParam(cmd, "@at", DateTimeOffset.UtcNow);
        }
        else
        {
            // SQLite gets text: the GUID in uppercase hyphenated form and the time with fractional
            // seconds and its UTC offset.
            AddParam(cmd, "@id", id.ToString("D").ToUpperInvariant());
            AddParam(cmd, "@kind", "desktop");
            AddParam(cmd, "@at", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture));
        }
        await cmd.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// LoadScripts throws on an empty set, so Max never sees an empty sequence.
    /// </summary>
    public static int LatestVersion(DatabaseProvider provider)
        => LoadScripts(provider).Max(s => s.Version);

    /// <summary>
    /// Resource names must be prefix plus V&lt;digits&gt;__&lt;name&gt;.sql. For
    /// Ralrotix.Db.sqlite.V012__add_invoices.sql, fileName is V012__add_invoices.sql, separator is
    /// 4 and version is 12. nameStart is 6 and the name length is 22 - 4 - 6 = 12, giving
    /// add_invoices. A name without __ gives separator -1 and Substring throws.
    /// </summary>
    private static List<Script> LoadScripts(DatabaseProvider provider)
    {
        var prefix = "Ralrotix.Db." + (provider == DatabaseProvider.Postgres ? "postgres" : "sqlite") + ".";
        var assembly = Assembly.GetExecutingAssembly();
        var scripts = new List<Script>();

        foreach (var resource in assembly.GetManifestResourceNames().Where(n => n.StartsWith(prefix, StringComparison.Ordinal)))
        {
            var fileName = resource.Substring(prefix.Length);
            var separator = fileName.IndexOf("__", StringComparison.Ordinal);
            var version = int.Parse(fileName.Substring(1, separator - 1), CultureInfo.InvariantCulture);

            using var stream = assembly.GetManifestResourceStream(resource);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            // CRLF becomes LF before hashing so the checksum does not depend on line endings; the
            // lowercase hex SHA-256 is 64 characters, matching the checksum column.
            var sql = reader.ReadToEnd().Replace("\r\n", "\n", StringComparison.Ordinal);
            var checksum = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sql)));
            var nameStart = separator + 2;
            scripts.Add(new Script(version, fileName.Substring(nameStart, fileName.Length - 4 - nameStart), sql, checksum));
        }

        if (scripts.Count == 0)
            throw new InvalidOperationException("لم يتم العثور على سكربتات المخطط المضمّنة.");

        return scripts;
    }

    private static async Task ExecAsync(DbConnection conn, DbTransaction tx, string sql, CancellationToken ct)
    {
        await using var cmd = conn.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        // A five-minute limit for long scripts; a null tx runs the command outside any
        // transaction.
        cmd.CommandTimeout = 300;
        await cmd.ExecuteNonQueryAsync(ct);
    }

    private static void AddParam(DbCommand cmd, string name, object value)
    {
        var parameter = cmd.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        cmd.Parameters.Add(parameter);
    }

    private sealed record Script(int Version, string Name, string Sql, string Checksum);
}
