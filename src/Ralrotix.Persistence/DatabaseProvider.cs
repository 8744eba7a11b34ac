namespace Ralrotix.Persistence;

/// <summary>Which database provider an instance uses.</summary>
public enum DatabaseProvider
{
    /// <summary>Encrypted local database file.</summary>
    Sqlite,
    /// <summary>PostgreSQL on the shop's main PC server.</summary>
    Postgres,
}
