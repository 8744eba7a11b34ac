/*
 * Tests persistence against an encrypted SQLite file and a throwaway PostgreSQL database. It
 * covers schema migration and checksum checking, refusal of a wrong key, and encrypted snapshots
 * probed with their own key. It also covers upload of a local company to the server and a snapshot
 * back. Services builds a container with a shared test user plus one database registration, and
 * CompanyAsync uses it to migrate, set up a company and import one opening entry. Tests clear
 * SQLite connection pools before deleting their temporary files.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Ralrotix.Application;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Accounting;
using Ralrotix.Application.Backup;
using Ralrotix.Application.Setup;
using Ralrotix.Persistence;

namespace Ralrotix.Tests;

public class PersistenceTests
{
    /// <summary>
    /// Mutable so CompanyAsync can sign the same instance in after setup; it is registered as a
    /// singleton, so every scope sees the change.
    /// </summary>
    sealed class TestUser : ICurrentUser
    {
        public bool IsAuthenticated { get; set; }
        public Guid TenantId { get; set; }
        public Guid UserId { get; set; }
        public IReadOnlySet<string> Permissions { get; set; } = new HashSet<string>();
    }

    static ServiceProvider Services(Func<IServiceCollection, IServiceCollection> db, TestUser? user = null) =>
        db(new ServiceCollection().AddSingleton<ICurrentUser>(user ?? new TestUser())).AddRalrotixApplication().BuildServiceProvider();

    static ServiceProvider Services(string path, string key) => Services(s => s.AddRalrotixSqlite(path, key));

    /// <summary>
    /// A fresh random name per call keeps tests from sharing database files.
    /// </summary>
    static string TempFile() => Path.Combine(Path.GetTempPath(), "rx-" + Guid.NewGuid().ToString("N") + ".db");

    // قاعدة مرحَّلة فيها منشأة وقيد افتتاحي واحد
    static async Task<string> CompanyAsync(Func<IServiceCollection, IServiceCollection> db)
    {
        var user = new TestUser();
        await using var sp = Services(db, user);
        await using var scope = sp.CreateAsyncScope();
        await scope.ServiceProvider.GetRequiredService<SchemaMigrator>().MigrateAsync();
        var setup = await scope.ServiceProvider.GetRequiredService<TenantSetupService>().SetupAsync(new TenantSetupRequest(
            "مؤسسة الاختبار", null, "متجر الاختبار", "1010000000", false, null, new AddressInput(null, null, null, "الرياض", null, null),
            "الفرع الرئيسي", new DateOnly(2025, 1, 1), "owner", "المالك", "owner@example.com", null, "Str0ng!Pass#2025"));
        (user.IsAuthenticated, user.TenantId, user.UserId, user.Permissions) = (true, setup.TenantId, setup.OwnerUserId, new HashSet<string> { "opening_balances.import" });
        await ActivatorUtilities.CreateInstance<OpeningBalanceService>(scope.ServiceProvider)
            .ImportAsync(new DateOnly(2025, 1, 1), [new("110101", 1500m, 0m)], "opening-1");
        return "متجر الاختبار";
    }

    [Fact]
    public async Task SqlCipherFile_Migrates_RefusesChangedScriptAndWrongKey()
    {
        var path = TempFile();
        await using (var sp = Services(path, "key-1"))
        {
            var db = sp.CreateScope().ServiceProvider.GetRequiredService<RalrotixDbContext>();
            var migrator = new SchemaMigrator(db, DatabaseProvider.Sqlite);
            Assert.Equal(["V001__initial"], (await migrator.MigrateAsync()).Applied);
            Assert.NotNull(await SchemaMigrator.InstanceIdAsync(db.Database.GetDbConnection()));
            // Once the recorded checksum of an applied script no longer matches, the next
            // MigrateAsync throws.
            await db.Database.ExecuteSqlRawAsync("UPDATE schema_migrations SET checksum = 'changed'");
            await Assert.ThrowsAsync<InvalidOperationException>(() => migrator.MigrateAsync());
        }
        await using (var wrong = Services(path, "key-2"))
            await Assert.ThrowsAsync<SqliteException>(() => wrong.GetRequiredService<RalrotixDbContext>().Database.OpenConnectionAsync());
        // Pooled connections keep the file open; clearing them lets File.Delete succeed.
        SqliteConnection.ClearAllPools();
        File.Delete(path);
    }

    [Fact]
    public async Task SqlCipherSnapshot_OpensWithBackupKey()
    {
        var (path, backup) = (TempFile(), TempFile());
        var name = await CompanyAsync(s => s.AddRalrotixSqlite(path, "key-1"));
        await using (var sp = Services(path, "key-1"))
            Assert.Equal(1, await SqliteBackupTools.SnapshotAsync(sp.GetRequiredService<RalrotixDbContext>(), backup, "backup-key"));
        // Probe opens the snapshot with the backup key, while the source's key-1 is refused with
        // BackupException.
        var probe = SqliteBackupTools.Probe(backup, "backup-key");
        Assert.Equal([name], probe.Tenants);
        Assert.Equal(1, probe.JournalEntries);
        Assert.Throws<BackupException>(() => SqliteBackupTools.Probe(backup, "key-1"));
        SqliteConnection.ClearAllPools();
        File.Delete(path);
        File.Delete(backup);
    }

    // قاعدة PostgreSQL جديدة باسم عشوائي لكل اختبار، تُحذف بعده
    static Task WithServerAsync(Func<ServerEndpoint, Task> test) => TestApp.WithPostgresAsync(cs =>
    {
        // ServerEndpoint takes the parts separately, so the connection string is split; the
        // null-forgiving operators rely on the test string naming host, database, user and
        // password.
        var b = new NpgsqlConnectionStringBuilder(cs);
        return test(new ServerEndpoint(b.Host!, b.Port, b.Database!, b.Username!, b.Password!));
    });

    [Fact]
    public Task ServerDatabase_ProbeMigrateUploadSnapshot() => WithServerAsync(async server =>
    {
        var probe = await ServerDatabase.ProbeAsync(server);
        // A new database reports empty, with schema version 0, before any migration.
        Assert.True(probe.IsEmpty);
        Assert.Equal(0, probe.SchemaVersion);
        Assert.Equal(["V001__initial"], (await ServerDatabase.MigrateAsync(server)).Applied);
        // After migrating, the server schema is not newer than the one this code knows.
        Assert.False((await ServerDatabase.ProbeAsync(server)).IsNewer);
        await using (var conn = new NpgsqlConnection(server.ConnectionString))
            Assert.NotNull(await SchemaMigrator.InstanceIdAsync(conn));   // a uuid column here, text in SQLite

        var (local, back) = (TempFile(), TempFile());
        var name = await CompanyAsync(s => s.AddRalrotixSqlite(local, "key-1"));
        // The target is the empty, freshly migrated server; the report's totals come from the
        // single opening entry.
        var report = await ServerDatabase.UploadAsync(local, "key-1", server, replaceExisting: false);
        Assert.Equal(1500m, report.Debit);
        Assert.Equal(report.Debit, report.Credit);
        await using (var pg = new NpgsqlConnection(server.ConnectionString))
        {
            await pg.OpenAsync();
            // Every table count in the report must equal that table's row count on the server.
            foreach (var (table, rows) in report.Tables)
                Assert.Equal(rows, (long)(await new NpgsqlCommand($"SELECT COUNT(*) FROM {table}", pg).ExecuteScalarAsync())!);
        }
        Assert.Equal([name], (await ServerDatabase.ProbeAsync(server)).Tenants);

        // The server data is written to a new SQLite file under key-2 and then probed with the
        // same key.
        Assert.Equal(1, await ServerDatabase.SnapshotToSqliteAsync(server, back, "key-2"));
        var copy = SqliteBackupTools.Probe(back, "key-2");
        Assert.Equal([name], copy.Tenants);
        Assert.Equal(1, copy.JournalEntries);
        SqliteConnection.ClearAllPools();
        File.Delete(local);
        File.Delete(back);
    });
}
