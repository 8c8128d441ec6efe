using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>
/// One row of the analytics event log (table analytics_events); its columns are the
/// bootstrap's RequiredColumns.
/// </summary>
public sealed class AnalyticsEventRow
{
    public long Id { get; set; }
    public required string AccountId { get; set; }
    public required string SessionId { get; set; }
    public string? ProjectId { get; set; }
    public string? WorkspaceId { get; set; }
    public string? MachineId { get; set; }
    public string? TurnId { get; set; }
    public string? AgentId { get; set; }
    public string? WorkItemId { get; set; }
    public required string Kind { get; set; }
    public string? Model { get; set; }
    public string? Provider { get; set; }
    public bool ProviderIdentityKnown { get; set; }
    public string? ToolName { get; set; }
    public string? MessageType { get; set; }
    public bool IsError { get; set; }
    public long PromptTokens { get; set; }
    public long CompletionTokens { get; set; }
    public long TotalTokens { get; set; }
    public long ReasoningTokens { get; set; }
    public long CacheReadTokens { get; set; }
    public long CacheWriteTokens { get; set; }
    /// <summary>
    /// The flags tell a zero count apart from an unknown one, since the count columns themselves
    /// are never null.
    /// </summary>
    public bool ReasoningTokensKnown { get; set; }
    public bool CacheReadTokensKnown { get; set; }
    public bool CacheWriteTokensKnown { get; set; }
    public long SystemTokens { get; set; }
    public long ToolsTokens { get; set; }
    public long HistoryTokens { get; set; }
    public long UserTokens { get; set; }
    public long ToolResultTokens { get; set; }
    public long CostMicros { get; set; }
    public bool CostKnown { get; set; }
    /// <summary>
    /// Null means unknown. The check constraint allows null or a non-negative value.
    /// </summary>
    public long? DurationMs { get; set; }
    public long? ProviderDurationMs { get; set; }
    public long AtUnixMs { get; set; }
    /// <summary>UTC day of AtUnixMs as yyyy-MM-dd, so text order is date order.</summary>
    public required string Day { get; set; }
}

/// <summary>
/// The analytics store: analytics_events in a SQLite file, or in the "analytics" schema on
/// PostgreSQL. Constraint and index names are the ones the bootstrap's shape check requires.
/// </summary>
public sealed class AnalyticsDbContext(DbContextOptions<AnalyticsDbContext> options) : DbContext(options)
{
    public DbSet<AnalyticsEventRow> Events => Set<AnalyticsEventRow>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // SQLite has no schemas, so the "analytics" schema applies only on PostgreSQL.
        if (Database.IsNpgsql())
        {
            modelBuilder.HasDefaultSchema("analytics");
        }

        modelBuilder.Entity<AnalyticsEventRow>(entity =>
        {
            entity.ToTable("analytics_events", table =>
            {
                // Identifiers are double-quoted so the same constraint text works on SQLite and
                // PostgreSQL and keeps the PascalCase column names.
                table.HasCheckConstraint("CK_analytics_events_identity", "\"AccountId\" <> '' AND \"Kind\" <> ''");
                table.HasCheckConstraint("CK_analytics_events_tokens",
                    "\"PromptTokens\" >= 0 AND \"CompletionTokens\" >= 0 AND \"TotalTokens\" >= 0 AND \"ReasoningTokens\" >= 0"
                    + " AND \"CacheReadTokens\" >= 0 AND \"CacheWriteTokens\" >= 0 AND \"SystemTokens\" >= 0 AND \"ToolsTokens\" >= 0"
                    + " AND \"HistoryTokens\" >= 0 AND \"UserTokens\" >= 0 AND \"ToolResultTokens\" >= 0");
                table.HasCheckConstraint("CK_analytics_events_cost_duration",
                    "\"CostMicros\" >= 0 AND (\"DurationMs\" IS NULL OR \"DurationMs\" >= 0) AND (\"ProviderDurationMs\" IS NULL OR \"ProviderDurationMs\" >= 0)");
                // A yyyy-MM-dd day is always 10 characters (4+1+2+1+2). Day text of any other
                // length is rejected.
                table.HasCheckConstraint("CK_analytics_events_time", "\"AtUnixMs\" >= 0 AND length(\"Day\") = 10");
            });
            entity.HasKey(row => row.Id);
            // Rows with a longer WorkItemId are not accepted.
            entity.Property(row => row.WorkItemId).HasMaxLength(200);
            // Every index leads with AccountId, so they serve only queries that filter by account.
            // Because Day text sorts in date order, day ranges within an account can use them.
            entity.HasIndex(row => new { row.AccountId, row.Day }).HasDatabaseName("IX_analytics_events_AccountId_Day");
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.Day }).HasDatabaseName("IX_analytics_events_AccountId_ProjectId_Day");
            entity.HasIndex(row => new { row.AccountId, row.ProjectId, row.Kind, row.AtUnixMs }).HasDatabaseName("IX_analytics_events_AccountId_ProjectId_Kind_AtUnixMs");
            entity.HasIndex(row => new { row.AccountId, row.WorkspaceId, row.Day }).HasDatabaseName("IX_analytics_events_AccountId_WorkspaceId_Day");
            entity.HasIndex(row => new { row.AccountId, row.MachineId, row.Day }).HasDatabaseName("IX_analytics_events_AccountId_MachineId_Day");
            entity.HasIndex(row => new { row.AccountId, row.SessionId }).HasDatabaseName("IX_analytics_events_AccountId_SessionId");
        });
    }
}

public static class AnalyticsDbContextFactory
{
    /// <summary>
    /// For use outside dependency injection. It gives the same settings as the registered factory.
    /// </summary>
    public static DbContextOptions<AnalyticsDbContext> CreateOptions(AnalyticsDatabaseOptions options)
    {
        var builder = new DbContextOptionsBuilder<AnalyticsDbContext>();
        Configure(builder, options);
        return builder.Options;
    }

    public static void Configure(DbContextOptionsBuilder builder, AnalyticsDatabaseOptions options)
    {
        if (options.Provider == AnalyticsDatabaseProviderKind.Postgres)
        {
            // A Postgres provider without a connection string fails here instead of at the first
            // query.
            if (string.IsNullOrWhiteSpace(options.PostgresConnectionString))
            {
                throw new InvalidOperationException("Postgres provider requires DATABASE_URL.");
            }

            builder.UseNpgsql(options.PostgresConnectionString);
            return;
        }

        // SQLite does not create missing folders, so the directory is created first. A bare file
        // name has no directory and is skipped.
        var directory = Path.GetDirectoryName(options.DatabasePath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        builder.UseSqlite(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = options.DatabasePath }.ToString());
    }
}
