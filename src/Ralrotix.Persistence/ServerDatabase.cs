using Ralrotix.Application.Data;
using Microsoft.Data.Sqlite;
using Npgsql;

namespace Ralrotix.Persistence;

/// <summary>What a server holds, as seen before the app is connected to it.</summary>
public sealed record ServerProbe(
    string ServerVersion,
    int SchemaVersion,
    int AppSchemaVersion,
    IReadOnlyList<string> Tenants)
{
    /// <summary>True when the server holds no tenants at all.</summary>
    public bool IsEmpty => Tenants.Count == 0;

    /// <summary>True when this server carries a schema newer than the app — updating the app is the answer.</summary>
    public bool IsNewer => SchemaVersion > AppSchemaVersion;
}

/// <summary>
/// Works against the shop's main PC server: probing it, migrating its schema, and moving data
/// between it and a local database file.
/// </summary>
public static class ServerDatabase
{
    /// <summary>
    /// One Arabic sentence for the cashier, out of whatever the driver said — so a wrong password or a
    /// closed firewall never reaches her as a stack trace.
    /// </summary>
    public static string Explain(Exception e)
    {
        // PostgresException derives from NpgsqlException, so it must be matched first or
        // server-side errors would fall into the generic connection branch below. The three codes
        // are the standard SQLSTATEs for a bad password, a missing database and a rejected host.
        if (e is PostgresException pg) return pg.SqlState switch
        {
            "28P01" => "رمز الربط (كلمة مرور قاعدة الخادم) غير صحيح.",
            "3D000" => "قاعدة البيانات غير موجودة على الخادم. شغّل سكربت إعداد الجهاز الرئيسي.",
            "28000" => "الخادم رفض اتصال هذا الجهاز (إعداد pg_hba). شغّل سكربت إعداد الجهاز الرئيسي من جديد.",
            _ => "خطأ من قاعدة الخادم: " + pg.MessageText,
        };

        if (e is NpgsqlException n)
        {
            if (n.InnerException is TimeoutException || e.InnerException is TimeoutException)
                return "لا رد من الجهاز الرئيسي. تأكد أنه يعمل وعلى الشبكة نفسها، وأن جدار الحماية يسمح بالمنفذ.";
            if (n.InnerException is System.Net.Sockets.SocketException sock)
                return $"تعذّر الوصول إلى الجهاز الرئيسي ({sock.SocketErrorCode}). تأكد من العنوان وأن الجهاز يعمل وأن جدار الحماية يسمح بالمنفذ.";
            return "تعذّر الاتصال بقاعدة الخادم: " + n.Message;
        }

        // A timeout raised outside the driver still gets the same no-reply message as the one
        // wrapped by Npgsql.
        if (e is TimeoutException)
            return "لا رد من الجهاز الرئيسي. تأكد أنه يعمل وعلى الشبكة نفسها، وأن جدار الحماية يسمح بالمنفذ.";

        return e.Message;
    }

    /// <summary>
    /// Only reads the server. A fresh, empty database comes back as schema 0 with no tenants, and
    /// connection failures surface as exceptions for Explain.
    /// </summary>
    public static async Task<ServerProbe> ProbeAsync(ServerEndpoint endpoint, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(endpoint.ConnectionString);
        await conn.OpenAsync(ct);

        var version = conn.PostgreSqlVersion.ToString();
        var schema = 0;
        var tenants = new List<string>();

        // to_regclass yields NULL instead of failing when a table is absent, so a bare database
        // can be probed.
        await using (var cmd = new NpgsqlCommand(
            "SELECT to_regclass('schema_migrations') IS NOT NULL, to_regclass('tenants') IS NOT NULL", conn))
        await using (var r = await cmd.ExecuteReaderAsync(ct))
        {
            await r.ReadAsync(ct);
            var hasMigrations = r.GetBoolean(0);
            var hasTenants = r.GetBoolean(1);
            // The reader must be closed before the next command runs on the same connection.
            await r.CloseAsync();

            if (hasMigrations)
            {
                await using var v = new NpgsqlCommand("SELECT COALESCE(MAX(version), 0) FROM schema_migrations", conn);
                // Convert covers whatever integer type MAX returns. COALESCE turns an empty table
                // into 0.
                schema = Convert.ToInt32(await v.ExecuteScalarAsync(ct), System.Globalization.CultureInfo.InvariantCulture);
            }
            if (hasTenants)
            {
                await using var v = new NpgsqlCommand("SELECT trade_name FROM tenants ORDER BY trade_name", conn);
                await using var tr = await v.ExecuteReaderAsync(ct);
                while (await tr.ReadAsync(ct)) tenants.Add(tr.GetString(0));
            }
        }

        return new ServerProbe(version, schema, SchemaMigrator.LatestVersion(DatabaseProvider.Postgres), tenants);
    }

    public static async Task<MigrationReport> MigrateAsync(ServerEndpoint endpoint, CancellationToken ct = default)
    {
        await using var conn = new NpgsqlConnection(endpoint.ConnectionString);
        return await SchemaMigrator.MigrateConnectionAsync(conn, DatabaseProvider.Postgres, null, ct);
    }

    /// <summary>
    /// With pooling off, disposing really closes the file, so it can be reopened or probed right
    /// afterwards.
    /// </summary>
    private static SqliteConnection OpenSqlite(string path, string keyHex, SqliteOpenMode mode) =>
        new(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = mode,
            Password = keyHex,
            ForeignKeys = true,
            Pooling = false,
        }.ToString());

    #region uploading the local database to the server (the one-time move)

    /// <summary>
    /// Copies this device's SQLCipher database into the server, after bringing the server's schema and
    /// the local file's schema up to date.
    /// </summary>
    public static async Task<TransferReport> UploadAsync(
        string sqlitePath, string keyHex, ServerEndpoint endpoint, bool replaceExisting,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        SqliteSupport.EnsureInitialized();
        // The server is migrated before the local file so both sides sit at the same schema before
        // copying.
        await MigrateAsync(endpoint, ct);
        await using var sqlite = OpenSqlite(sqlitePath, keyHex, SqliteOpenMode.ReadWrite);
        await SchemaMigrator.MigrateConnectionAsync(sqlite, DatabaseProvider.Sqlite, null, ct);

        await using var pg = new NpgsqlConnection(endpoint.ConnectionString);
        return await DatabaseCopier.SqliteToPostgresAsync(sqlite, pg, replaceExisting, progress, ct);
    }

    #endregion

    #region taking a snapshot back off the server (client refresh)

    /// <summary>
    /// Builds a fresh SQLCipher file from the server's data and returns the schema version it ends up with.
    /// </summary>
    public static async Task<int> SnapshotToSqliteAsync(
        ServerEndpoint endpoint, string destinationPath, string keyHex,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        SqliteSupport.EnsureInitialized();
        // The snapshot is always built into a new file, never merged into an old one.
        if (File.Exists(destinationPath)) File.Delete(destinationPath);

        await using (var sqlite = OpenSqlite(destinationPath, keyHex, SqliteOpenMode.ReadWriteCreate))
        {
            await SchemaMigrator.MigrateConnectionAsync(sqlite, DatabaseProvider.Sqlite, null, ct);
            await using var pg = new NpgsqlConnection(endpoint.ConnectionString);
            await DatabaseCopier.PostgresToSqliteAsync(pg, sqlite, progress, ct);
        }

        // This reopens the file only after the using block above has closed it.
        return SqliteBackupTools.Probe(destinationPath, keyHex).SchemaVersion;
    }

    #endregion
}

internal static class SqliteSupport
{
    private static int _done;

    // Once per process, before the first SQLite connection opens.
    public static void EnsureInitialized()
    {
        // Exchange lets exactly one caller run Init even when threads race, and later calls see 1
        // and skip it.
        if (Interlocked.Exchange(ref _done, 1) == 0) SQLitePCL.Batteries_V2.Init();
    }
}
