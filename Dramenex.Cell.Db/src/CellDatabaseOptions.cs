using Npgsql;

namespace Dramenex.Cell.Db;

public enum CellDatabaseProviderKind
{
    Sqlite,
    Postgres,
}

/// <summary>
/// Where the cell database lives. SQLite at HomeDirectory/dramenex.db unless DATABASE_URL names
/// PostgreSQL (a postgres:// URL or an Npgsql connection string).
/// </summary>
public sealed class CellDatabaseOptions
{
    public string HomeDirectory { get; init; } = string.Empty;
    public string DatabasePath { get; init; } = string.Empty;
    public CellDatabaseProviderKind Provider { get; init; } = CellDatabaseProviderKind.Sqlite;
    public string? PostgresConnectionString { get; init; }

    public static CellDatabaseOptions Resolve(string homeDirectory)
    {
        // A relative home is resolved against the current directory, so DatabasePath is always
        // absolute.
        var home = Path.GetFullPath(homeDirectory);
        var databaseUrl = Environment.GetEnvironmentVariable("DATABASE_URL");
        var postgres = ToPostgresConnectionString(databaseUrl);
        return new CellDatabaseOptions
        {
            HomeDirectory = home,
            DatabasePath = Path.Combine(home, "dramenex.db"),
            Provider = postgres is null ? CellDatabaseProviderKind.Sqlite : CellDatabaseProviderKind.Postgres,
            PostgresConnectionString = postgres,
        };
    }

    private static string? ToPostgresConnectionString(string? databaseUrl)
    {
        // An unset or blank DATABASE_URL means SQLite.
        if (string.IsNullOrWhiteSpace(databaseUrl)) return null;
        if (!Uri.TryCreate(databaseUrl, UriKind.Absolute, out var uri)
            || (uri.Scheme != "postgres" && uri.Scheme != "postgresql"))
        {
            // A value that is not a postgres or postgresql URL is used as an Npgsql connection
            // string only if it contains '='. Anything else keeps SQLite.
            return databaseUrl.Contains('=') ? databaseUrl : null;
        }

        // Splits at the first colon only, so a password may itself contain colons.
        var userInfo = uri.UserInfo.Split(':', 2);
        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = uri.Host,
            Port = uri.IsDefaultPort || uri.Port <= 0 ? 5432 : uri.Port,
            Database = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')),
        };
        if (userInfo[0].Length > 0) builder.Username = Uri.UnescapeDataString(userInfo[0]);
        if (userInfo.Length > 1) builder.Password = Uri.UnescapeDataString(userInfo[1]);
        return builder.ToString();
    }
}
