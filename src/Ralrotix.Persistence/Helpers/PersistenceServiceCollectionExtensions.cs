/*
 * Registers the persistence layer in the dependency-injection container for one of two database
 * back ends. Each public method sets up RalrotixDbContext for its provider: PostgreSQL with
 * retries on failure, or an SQLite file opened with a password. Both then pass to a shared private
 * helper. That helper registers the repository interfaces, the unit of work and the schema
 * migrator, all with scoped lifetime. The two paths differ only in how the context is configured
 * and which DatabaseProvider value reaches the migrator.
 */
using Ralrotix.Application.Abstractions;
using Ralrotix.Persistence.Repositories;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Ralrotix.Persistence;

public static class PersistenceServiceCollectionExtensions
{
    public static IServiceCollection AddRalrotixPostgres(this IServiceCollection services, string connectionString)
    {
        // Failed database operations are retried up to 3 times before the error reaches the
        // caller.
        services.AddDbContext<RalrotixDbContext>(o =>
            o.UseNpgsql(connectionString, n => n.EnableRetryOnFailure(3)));
        return AddRalrotixRepositories(services, DatabaseProvider.Postgres);
    }

    public static IServiceCollection AddRalrotixSqlite(this IServiceCollection services, string databasePath, string encryptionKey)
    {
        // Initializes the SQLitePCL native provider, which must happen before any SQLite
        // connection is opened.
        SQLitePCL.Batteries_V2.Init();
        // Password applies the given key when the connection opens, and ForeignKeys turns on
        // foreign-key enforcement for every connection.
        var builder = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Password = encryptionKey,
            ForeignKeys = true,
            Pooling = true
        };
        // The connection string is built once here and captured by the options lambda below, so
        // each context instance reuses it.
        var cs = builder.ToString();
        services.AddDbContext<RalrotixDbContext>(o => o.UseSqlite(cs));
        return AddRalrotixRepositories(services, DatabaseProvider.Sqlite);
    }

    private static IServiceCollection AddRalrotixRepositories(this IServiceCollection services, DatabaseProvider provider)
    {
        // One RalrotixRepositories instance is created per scope, and every repository interface
        // below resolves to that same instance within the scope.
        services.AddScoped<RalrotixRepositories>();
        services.AddScoped<ITenantRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IUserRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IAccountRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IFiscalRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IJournalRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<ITaxCodeRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IAuditLogRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<INumberSequenceRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IApprovalRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IPartyRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<ICatalogRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IInventoryRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IDocumentRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IWorkstationRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IPrintSettingsRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IWorkshopRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IGroceryRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IFoodServiceRepository>(sp => sp.GetRequiredService<RalrotixRepositories>());
        services.AddScoped<IUnitOfWork, EfUnitOfWork>();
        // A factory is used because the provider value is not a registered service and must be
        // captured from this call.
        services.AddScoped(sp => new SchemaMigrator(sp.GetRequiredService<RalrotixDbContext>(), provider));
        return services;
    }
}
