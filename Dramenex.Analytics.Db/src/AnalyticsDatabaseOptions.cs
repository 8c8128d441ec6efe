using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Analytics.Db;

/// <summary>
/// Where the analytics log lives: &lt;home&gt;/analytics.db on SQLite, or the PostgreSQL database
/// that DATABASE_URL names (postgres:// or postgresql://).
/// </summary>
public sealed class AnalyticsDatabaseOptions
{
    public const string DatabaseFileName = "analytics.db";

    public required string HomeDirectory { get; init; }

    public required string DatabasePath { get; init; }

    public AnalyticsDatabaseProviderKind Provider { get; init; }

    public string? PostgresConnectionString { get; init; }

    /// <summary>
    /// PostgreSQL is chosen only when DATABASE_URL parses as an absolute URI with scheme postgres
    /// or postgresql. An unset or other value falls back to SQLite, and DatabasePath is set either
    /// way.
    /// </summary>
    public static AnalyticsDatabaseOptions Resolve(string homeDirectory)
    {
        var home = Path.GetFullPath(homeDirectory);
        var url = Environment.GetEnvironmentVariable("DATABASE_URL");
        var postgres = Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is "postgres" or "postgresql";
        return new AnalyticsDatabaseOptions
        {
            HomeDirectory = home,
            DatabasePath = Path.Combine(home, DatabaseFileName),
            Provider = postgres ? AnalyticsDatabaseProviderKind.Postgres : AnalyticsDatabaseProviderKind.Sqlite,
            PostgresConnectionString = postgres ? ToNpgsqlConnectionString(uri!) : null,
        };
    }

    private static string ToNpgsqlConnectionString(Uri uri)
    {
        // Splits on the first colon only, so a password may itself hold colons. An empty user name
        // sets no Username.
        var user = uri.UserInfo.Split(':', 2);
        var builder = new System.Data.Common.DbConnectionStringBuilder
        {
            ["Host"] = uri.Host,
            ["Port"] = uri.IsDefaultPort || uri.Port < 0 ? 5432 : uri.Port,
            ["Database"] = Uri.UnescapeDataString(uri.AbsolutePath.TrimStart('/')),
        };
        if (user[0].Length > 0) builder["Username"] = Uri.UnescapeDataString(user[0]);
        if (user.Length > 1) builder["Password"] = Uri.UnescapeDataString(user[1]);
        return builder.ConnectionString;
    }
}

public static class AnalyticsServiceCollectionExtensions
{
    /// <summary>
    /// Registers the context factory, the write queue with its background writer, and the rollup
    /// reader. The schema must already exist (AnalyticsDatabaseBootstrap.Ensure).
    /// </summary>
    public static IServiceCollection AddDramenexAnalyticsDatabase(this IServiceCollection services, AnalyticsDatabaseOptions options)
    {
        services.AddSingleton(options);
        services.AddDbContextFactory<AnalyticsDbContext>(builder => AnalyticsDbContextFactory.Configure(builder, options));
        // A singleton, so every producer and the hosted writer share one queue.
        services.AddSingleton<AnalyticsWriteQueue>();
        services.AddHostedService<AnalyticsWriterHostedService>();
        services.AddSingleton<AnalyticsRollupReader>();
        return services;
    }
}
