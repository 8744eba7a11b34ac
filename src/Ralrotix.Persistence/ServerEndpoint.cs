/*
 * Holds Postgres connection details and turns them into an Npgsql connection string.
 */
using Npgsql;

namespace Ralrotix.Persistence;

/// <summary>وجهة الربط بالخادم.</summary>
public sealed record ServerEndpoint(string Host, int Port, string Database, string Username, string Password)
{
    /// <summary>
    /// Connecting gives up after 8 seconds, commands may run 600 seconds, and connections are
    /// pooled.
    /// </summary>
    public string ConnectionString => new NpgsqlConnectionStringBuilder
    {
        Host = Host,
        Port = Port,
        Database = Database,
        Username = Username,
        Password = Password,
        Timeout = 8,
        CommandTimeout = 600,
        ApplicationName = "Ralrotix Accounting",
        Pooling = true
    }.ToString();
}
