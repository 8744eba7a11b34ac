using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using Ralrotix.Application;
using Ralrotix.Application.Identity;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.Setup;
using Ralrotix.Desktop.Infrastructure;
using Ralrotix.Persistence;

namespace Ralrotix.Tests;

/// <summary>The program as AppHost joins it: a new SQLCipher file (or a PostgreSQL database), the shared
/// registration, DesktopSession as ICurrentUser, one DI scope per call.</summary>
public sealed class TestApp : IAsyncDisposable
{
    public const string Password = "Ralrotix#2026";
    /// <summary>
    /// Read once when the type is first used, so a run that crosses midnight keeps the earlier date
    /// for every test.
    /// </summary>
    public static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);
    /// <summary>The first of last month: a fiscal year from then holds today and the days just before it on any date.</summary>
    public static readonly DateOnly LastMonth = new DateOnly(Today.Year, Today.Month, 1).AddMonths(-1);
    /// <summary>
    /// A new value on each call, so no two requests in a run share a key.
    /// </summary>
    public static string Key() => $"test:{Guid.NewGuid():N}";
    public DesktopSession Session { get; } = new();
    public ServiceProvider Services { get; }
    public string? DatabasePath { get; }
    public TenantSetupResult Company { get; private set; } = null!;

    private TestApp(Action<IServiceCollection> database, string? path)
    {
        DatabasePath = path;
        var services = new ServiceCollection();
        database(services);
        services.AddRalrotixApplication();
        // The one Session instance is registered, so signing in on it is seen by every scope that
        // Run opens.
        services.AddSingleton<ICurrentUser>(Session);
        Services = services.BuildServiceProvider();
    }

    /// <param name="fiscalStart">The first fiscal year's start; by default 1 January of this year, as the wizard offers.</param>
    public static Task<TestApp> NewAsync(bool company = true, Action<IServiceCollection>? extra = null, DateOnly? fiscalStart = null)
    {
        var path = Path.Combine(Path.GetTempPath(), $"ralrotix-{Guid.NewGuid():N}.db");
        // Each app gets its own temp file and a random key, so tests never share a database.
        return StartAsync(new TestApp(s => { s.AddRalrotixSqlite(path, "key-" + Guid.NewGuid().ToString("N")); extra?.Invoke(s); }, path), company, fiscalStart);
    }

    public static Task<TestApp> NewPostgresAsync(string connectionString, bool company = true) =>
        StartAsync(new TestApp(s => s.AddRalrotixPostgres(connectionString), null), company, null);

    /// <summary>A new PostgreSQL database with a random name on the server of RALROTIX_TEST_PG, dropped afterwards;
    /// without that variable the test returns at once.</summary>
    public static async Task WithPostgresAsync(Func<string, Task> test)
    {
        var server = Environment.GetEnvironmentVariable("RALROTIX_TEST_PG");
        // Without the variable the test body never runs and the test passes.
        if (string.IsNullOrEmpty(server)) return;
        // Only lowercase letters, digits and underscores, so the name stays a valid unquoted
        // identifier when spliced into the SQL below.
        var name = "ralrotix_t_" + Guid.NewGuid().ToString("N")[..12];
        await using (var admin = new NpgsqlConnection(server))
        {
            await admin.OpenAsync();
            await new NpgsqlCommand($"CREATE DATABASE {name}", admin).ExecuteNonQueryAsync();
        }
        try { await test(new NpgsqlConnectionStringBuilder(server) { Database = name }.ConnectionString); }
        finally
        {
            // Pooled connections to the test database would otherwise stay open. WITH (FORCE) ends
            // any sessions that still remain, so the drop can go through.
            NpgsqlConnection.ClearAllPools();
            await using var admin = new NpgsqlConnection(server);
            await admin.OpenAsync();
            await new NpgsqlCommand($"DROP DATABASE IF EXISTS {name} WITH (FORCE)", admin).ExecuteNonQueryAsync();
        }
    }

    private static async Task<TestApp> StartAsync(TestApp app, bool company, DateOnly? fiscalStart)
    {
        // The schema comes first, because the company setup below writes to its tables.
        await app.Run<SchemaMigrator>(m => m.MigrateAsync(Path.GetTempPath()));
        if (company) app.Company = await app.SetupCompanyAsync("شركة الاختبار", "owner", fiscalStart: fiscalStart);
        return app;
    }

    /// <summary>A new company with its owner, then the owner signs in.</summary>
    public async Task<TenantSetupResult> SetupCompanyAsync(string name, string owner, string password = Password, DateOnly? fiscalStart = null)
    {
        var result = await Run<TenantSetupService, TenantSetupResult>(s => s.SetupAsync(new TenantSetupRequest(
            name, "Test Co", name, "1010123456", true, "300000000000003",
            new AddressInput("1234", "طريق الملك فهد", "العليا", "الرياض", "12211", "5678"),
            "الفرع الرئيسي", fiscalStart ?? new DateOnly(Today.Year, 1, 1), owner, "المالك", owner + "@example.com", null,
            password)));
        // Later calls run as this owner through Session.
        await LoginAsync(result.TenantCode, owner, password);
        return result;
    }

    public async Task LoginAsync(string tenantCode, string user, string password) =>
        Session.SignIn(await Run<AuthService, LoginResult>(s => s.LoginAsync(new LoginRequest(tenantCode, user, password))));

    /// <summary>A customer or supplier with the suggested code, as the parties screen saves one.</summary>
    public async Task<Guid> PartyAsync(PartyKind kind, string name)
    {
        var code = await Run<PartyService, string>(s => s.SuggestCodeAsync(kind));
        return await Run<PartyService, Guid>(s => s.SaveAsync(kind, null, new PartyInput(code, name, null, null, null, null, null,
            new AddressInput(null, null, null, "الرياض", null, null), 30, null)));
    }

    /// <summary>
    /// One scope per call, so scoped services carry no state from one call to the next.
    /// </summary>
    public async Task<T> Run<TService, T>(Func<TService, Task<T>> call) where TService : notnull
    {
        await using var scope = Services.CreateAsyncScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async Task Run<TService>(Func<TService, Task> call) where TService : notnull
    {
        await using var scope = Services.CreateAsyncScope();
        await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public async ValueTask DisposeAsync()
    {
        // The provider goes first, then the pools are cleared, since pooled connections can keep
        // the file open and make File.Delete fail.
        await Services.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (DatabasePath is not null) File.Delete(DatabasePath);
    }
}
