using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Ralrotix.Application;
using Ralrotix.Application.Abstractions;
using Ralrotix.Application.EInvoicing;
using Ralrotix.Application.FoodService;
using Ralrotix.Application.Licensing;
using Ralrotix.Application.Operations;
using Ralrotix.Application.Workstations;
using Ralrotix.Persistence;

namespace Ralrotix.Desktop.Infrastructure;

/// <summary>
/// جذر التركيب: يفتح القاعدة (SQLCipher على هذا الجهاز أو PostgreSQL على الجهاز الرئيسي)، يرحّلها،
/// ويبني الخدمات؛ كل استدعاء Run في نطاق مستقل (سياق قاعدة واحد لخدماته).
/// </summary>
public static class AppHost
{
    private static ServiceProvider? _provider;

    public static DesktopSession Session { get; } = new();
    public static bool IsServerMode => ConnectionSettings.Current.IsServer;
    /// <summary>أول تشغيل: لا إعداد اتصال ولا قاعدة محلية بعد.</summary>
    public static bool MustConnect { get; private set; }
    public static Guid? InstanceId { get; private set; }
    public static WorkstationAccess? Workstation { get; set; }

    public static bool Start(out Exception? error)
    {
        error = null;
        try
        {
            AppPaths.Ensure();
            // Runs before any service touches the database, because the staged file swap needs the
            // database file free of open connections.
            if (BackupManager.ApplyPendingRestore() is { } restoreNote)
                ErrorPresenter.Info(restoreNote, "استعادة نسخة احتياطية");
            var connection = ConnectionSettings.Load();
            // True only when neither a connection file nor a local database exists. It is checked
            // before the provider is built, which may create the database.
            MustConnect = !File.Exists(ConnectionSettings.FilePath) && !File.Exists(AppPaths.Database);

            var services = new ServiceCollection();
            if (connection.IsServer)
                services.AddRalrotixPostgres(connection.Endpoint().ConnectionString);
            else
                services.AddRalrotixSqlite(AppPaths.Database, DatabaseKeyStore.GetOrCreate());
            services.AddRalrotixApplication();
            services.AddSingleton<ICurrentUser>(Session);
            services.AddSingleton<ILicenseGate>(LicenseManager.Instance);
            // zatca-server.txt (beside license-server.txt) points every ZATCA environment at another host, e.g. the stand-in
            var zatcaOverride = Path.Combine(AppPaths.Root, "zatca-server.txt");
            services.AddSingleton<IZatcaGateway>(new ZatcaHttpGateway(new HttpClient(),
                File.Exists(zatcaOverride) ? File.ReadAllText(zatcaOverride).Trim() : null));
            // Start must succeed before Run or OpenAsync is called; until then _provider is null.
            _provider = services.BuildServiceProvider();

            // Off the UI thread: the migrator's awaits must not wait for the dispatcher this call blocks.
            Task.Run(OpenAsync).GetAwaiter().GetResult();
            FileLog.Info($"Database opened ({connection.Describe()}), instance {InstanceId}");
            return true;
        }
        catch (Exception ex)
        {
            FileLog.Error("Startup", ex);
            // The unwrapped exception goes to App, which shows a message and offers a restore.
            error = ErrorPresenter.Unwrap(ex);
            return false;
        }
    }

    private static async Task OpenAsync()
    {
        // Migration and the e-invoice hold share this scope, and so share one database context.
        await using var scope = _provider!.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<RalrotixDbContext>();
        await scope.ServiceProvider.GetRequiredService<SchemaMigrator>().MigrateAsync(AppPaths.Backups);
        if (File.Exists(AppPaths.EInvoiceHoldPending))
        {
            // Written by a restore or a move to the main machine: hold e-invoicing until the operator confirms the chain.
            var text = (await File.ReadAllTextAsync(AppPaths.EInvoiceHoldPending)).Trim();
            // Server restores write a "reason:" prefix followed by the text to show. A file
            // restore writes only a timestamp, which falls back to the default text.
            var reason = text.StartsWith("reason:", StringComparison.Ordinal) ? text["reason:".Length..].Trim()
                : "استُعيدت نسخة احتياطية على هذا الجهاز. تأكد أن لا جهاز آخر يُصدر فواتير بهذه الهوية، ثم اختر المتابعة أو تسجيل جهاز فوترة جديد.";
            await SqliteBackupTools.AfterRestoreAsync(db, reason);
            // The marker is deleted only after AfterRestoreAsync succeeds. If that step fails, the
            // marker stays and is applied again on the next launch.
            File.Delete(AppPaths.EInvoiceHoldPending);
            FileLog.Info("E-invoicing put on hold after restore");
        }
        // Read after migration, from the same connection the migrator used.
        InstanceId = await SchemaMigrator.InstanceIdAsync(db.Database.GetDbConnection());
    }

    /// <summary>نافذة الدخول؛ ترجع الجلسة بعد دخول ناجح، أو null إن أُغلقت.</summary>
    public static DesktopSession? ShowLogin() => new Windows.LoginWindow().ShowDialog() == true ? Session : null;

    /// <summary>
    /// Null-safe because Start may have failed before the provider was built.
    /// </summary>
    public static void Dispose() => _provider?.Dispose();

    /// <summary>
    /// Each call gets a fresh scope, which is disposed when the action completes. The resolved
    /// service and its database context must not be kept beyond the action.
    /// </summary>
    public static async Task Run<TService>(Func<TService, Task> action) where TService : notnull
    {
        await using var scope = _provider!.CreateAsyncScope();
        await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public static async Task<TResult> Run<TService, TResult>(Func<TService, Task<TResult>> action) where TService : notnull
    {
        await using var scope = _provider!.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    // Untyped calls (AppHost.Run(s => s.M())) cannot infer the service: one overload per service they use.
    public static Task<T> Run<T>(Func<CatalogService, Task<T>> action) => Run<CatalogService, T>(action);
    public static Task Run(Func<CatalogService, Task> action) => Run<CatalogService>(action);
    public static Task<T> Run<T>(Func<InventoryService, Task<T>> action) => Run<InventoryService, T>(action);
    public static Task<T> Run<T>(Func<ReturnsService, Task<T>> action) => Run<ReturnsService, T>(action);
    public static Task<T> Run<T>(Func<FoodReportService, Task<T>> action) => Run<FoodReportService, T>(action);
    public static Task<T> Run<T>(Func<FoodMenuService, Task<T>> action) => Run<FoodMenuService, T>(action);
    public static Task Run(Func<FoodMenuService, Task> action) => Run<FoodMenuService>(action);
    public static Task<T> Run<T>(Func<FoodProductionService, Task<T>> action) => Run<FoodProductionService, T>(action);
    public static Task<T> Run<T>(Func<FoodOrderService, Task<T>> action) => Run<FoodOrderService, T>(action);
}
