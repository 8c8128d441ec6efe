/*
 * Brings the analytics store to schema version 3 at startup, on SQLite or PostgreSQL depending on
 * the configured provider. For SQLite, EnsureAsync first adds newer columns and an index to an
 * existing version-3 file. It then probes the file read-only and moves any file lacking the
 * version marker, columns, constraints or indexes, with its -wal and -shm siblings, into a
 * quarantine directory, so EF Core's EnsureCreatedAsync can build a fresh one. For PostgreSQL, the
 * analytics schema is inspected through the catalog, upgraded in place when only newer columns or
 * one index are missing, and otherwise dropped and regenerated from the EF model. Both providers
 * then apply numbered one-time corrections to CostKnown, each guarded by a marker row in
 * analytics_cost_semantics that is inserted in the same transaction as its update.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Analytics.Db;

/// <summary>Creates or upgrades the analytics schema on SQLite or PostgreSQL.</summary>
public static class AnalyticsDatabaseBootstrap
{
    /// <summary>
    /// Version stamped into and checked from analytics_schema. The SQL strings below write and test
    /// the literal 3 on their own, so changing this number means changing them as well.
    /// </summary>
    internal const int AuthV2SchemaVersion = 3;

    /// <summary>
    /// On SQLite the upgrade and quarantine steps work on options.DatabasePath directly and finish
    /// before the EF context below is created.
    /// </summary>
    public static async Task EnsureAsync(AnalyticsDatabaseOptions options, CancellationToken cancellationToken = default)
    {
        if (options.Provider == AnalyticsDatabaseProviderKind.Sqlite)
        {
            // Must run before the quarantine probe: a version-3 file that only lacks the newer
            // columns or the Kind/AtUnixMs index gets them here, and then passes
            // HasRequiredSqliteShapeAsync instead of being moved away. A file without the version
            // row is left untouched by this call.
            await UpgradeSqliteAttributionColumnsAsync(options, cancellationToken).ConfigureAwait(false);
            // After this returns, the database path holds a fully shaped version-3 file, a
            // zero-length file, or nothing.
            await QuarantinePreV2SqliteAsync(options, cancellationToken).ConfigureAwait(false);
        }
        await using var context = new AnalyticsDbContext(AnalyticsDbContextFactory.CreateOptions(options));
        // The Postgres path never calls EnsureCreatedAsync, because EnsurePostgresAsync drops and
        // regenerates the schema itself when the shape is wrong.
        if (context.Database.IsNpgsql())
        {
            // Shape repair must precede the cost corrections: a recreation drops the whole
            // analytics schema, marker table included, so the corrections then run against an
            // empty events table and only re-insert their markers.
            await EnsurePostgresAsync(context, cancellationToken).ConfigureAwait(false);
            await EnsurePostgresCostSemanticsAsync(context, cancellationToken).ConfigureAwait(false);
            return;
        }
        // Creates the database and its tables when the file has none, as after a quarantine or on
        // first start; a file that already has tables is left as it is.
        await context.Database.EnsureCreatedAsync(cancellationToken).ConfigureAwait(false);
        if (context.Database.IsSqlite())
        {
            // CHECK(Version = 3) lets the table hold only this one version, and INSERT OR IGNORE
            // makes the statement a no-op on later starts when the row already exists.
            await context.Database.ExecuteSqlRawAsync("""
                CREATE TABLE IF NOT EXISTS analytics_schema (
                    Version INTEGER NOT NULL PRIMARY KEY CHECK(Version = 3)
                );
                INSERT OR IGNORE INTO analytics_schema (Version) VALUES (3);
                """, cancellationToken).ConfigureAwait(false);
            // WAL journaling is stored in the database file itself and produces the -wal and -shm
            // siblings that QuarantinePreV2SqliteAsync moves together with the main file.
            await context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken).ConfigureAwait(false);
            // Runs last, on its own connection, once the events table exists and carries the Known
            // columns its updates read.
            await EnsureSqliteCostSemanticsAsync(options, cancellationToken).ConfigureAwait(false);
        }
    }

    // The one-way marker is committed with the denormalisation so existing local telemetry is corrected exactly once.
    private static async Task EnsureSqliteCostSemanticsAsync(
        AnalyticsDatabaseOptions options, CancellationToken cancellationToken)
    {
        // Drops pooled SQLite connections before opening a dedicated one; with Pooling = false,
        // disposing this connection closes the file instead of returning it to a pool.
        SqliteConnection.ClearAllPools();
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = options.DatabasePath,
            Pooling = false,
        }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        // Both markers and both updates share this transaction, so a failure before commit rolls
        // back the marker rows too and the next start repeats the correction.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        await ExecuteSqliteAsync(connection, transaction, """
            CREATE TABLE IF NOT EXISTS analytics_cost_semantics (Version INTEGER NOT NULL PRIMARY KEY CHECK(Version > 0));
            """, cancellationToken).ConfigureAwait(false);
        // ExecuteSqliteAsync returns the affected row count: 1 when marker 1 was newly inserted, 0
        // when a previous start already committed it, so the update below runs once per database.
        if (await ExecuteSqliteAsync(connection, transaction,
            "INSERT OR IGNORE INTO analytics_cost_semantics (Version) VALUES (1);", cancellationToken).ConfigureAwait(false) > 0)
        {
            // Example: a Usage row with CostMicros 1500 and CacheReadTokens 10, which the column
            // upgrade set to CostKnown = 1, is reset to 0 here; a row whose three token counts are
            // all 0 keeps its flag.
            await ExecuteSqliteAsync(connection, transaction, """
                UPDATE analytics_events
                SET CostKnown = 0
                WHERE Kind = 'Usage'
                    AND CostKnown <> 0
                    AND (ReasoningTokens > 0 OR CacheReadTokens > 0 OR CacheWriteTokens > 0);
                """, cancellationToken).ConfigureAwait(false);
        }
        // Marker 2 is independent of marker 1: on a database that already has marker 1, only this
        // block runs.
        if (await ExecuteSqliteAsync(connection, transaction,
            "INSERT OR IGNORE INTO analytics_cost_semantics (Version) VALUES (2);", cancellationToken).ConfigureAwait(false) > 0)
        {
            // Clears CostKnown wherever either cache count is not known. The column upgrade
            // backfills CacheReadTokensKnown = 0 when CacheReadTokens was 0, so such Usage rows
            // lose CostKnown here as well.
            await ExecuteSqliteAsync(connection, transaction, """
                UPDATE analytics_events
                SET CostKnown = 0
                WHERE Kind = 'Usage'
                    AND CostKnown <> 0
                    AND (CacheReadTokensKnown = 0 OR CacheWriteTokensKnown = 0);
                """, cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Postgres counterpart of the SQLite cost corrections, run through the EF context's connection
    /// with quoted column names and boolean literals.
    /// </summary>
    private static async Task EnsurePostgresCostSemanticsAsync(
        AnalyticsDbContext context, CancellationToken cancellationToken)
    {
        // The marker table is created before the transaction opens and is not rolled back with it;
        // only the marker rows and updates below are transactional.
        await context.Database.ExecuteSqlRawAsync("""
            CREATE TABLE IF NOT EXISTS analytics.analytics_cost_semantics (
                "Version" INTEGER NOT NULL PRIMARY KEY CHECK ("Version" > 0)
            );
            """, cancellationToken).ConfigureAwait(false);
        // Raw SQL sent through context.Database joins this current transaction, so each marker row
        // commits or rolls back with its update.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        // ON CONFLICT DO NOTHING reports 0 affected rows when the marker is already present, so
        // the update runs only on the start that first inserts marker 1.
        if (await context.Database.ExecuteSqlRawAsync(
            "INSERT INTO analytics.analytics_cost_semantics (\"Version\") VALUES (1) ON CONFLICT (\"Version\") DO NOTHING;",
            cancellationToken).ConfigureAwait(false) > 0)
        {
            await context.Database.ExecuteSqlRawAsync("""
                UPDATE analytics.analytics_events
                SET "CostKnown" = FALSE
                WHERE "Kind" = 'Usage'
                    AND "CostKnown" = TRUE
                    AND ("ReasoningTokens" > 0 OR "CacheReadTokens" > 0 OR "CacheWriteTokens" > 0);
                """, cancellationToken).ConfigureAwait(false);
        }
        // Checked separately from marker 1 with the same insert-then-update pattern; the update
        // clears CostKnown where either cache count is not known.
        if (await context.Database.ExecuteSqlRawAsync(
            "INSERT INTO analytics.analytics_cost_semantics (\"Version\") VALUES (2) ON CONFLICT (\"Version\") DO NOTHING;",
            cancellationToken).ConfigureAwait(false) > 0)
        {
            await context.Database.ExecuteSqlRawAsync("""
                UPDATE analytics.analytics_events
                SET "CostKnown" = FALSE
                WHERE "Kind" = 'Usage'
                    AND "CostKnown" = TRUE
                    AND ("CacheReadTokensKnown" = FALSE OR "CacheWriteTokensKnown" = FALSE);
                """, cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A database without the auth-v2 marker and shape is moved, together with its WAL and
    /// shared-memory siblings, into a timestamped quarantine directory. A genuine auth-v2
    /// generation leaves its DB and WAL siblings untouched at the original path.
    /// </summary>
    private static async Task QuarantinePreV2SqliteAsync(AnalyticsDatabaseOptions options, CancellationToken cancellationToken)
    {
        // A missing or zero-length file holds no analytics data, so there is nothing to quarantine
        // and EnsureCreatedAsync builds the schema later.
        if (!File.Exists(options.DatabasePath) || new FileInfo(options.DatabasePath).Length == 0)
            return;

        // Clears pooled connections so no pooled handle keeps the file or its siblings open when
        // they are moved below.
        SqliteConnection.ClearAllPools();
        // Stays false on any SqliteException, so an unreadable file, a file without
        // analytics_schema, or one without the version row is quarantined.
        bool isAuthV2 = false;
        try
        {
            // Opened read-only and unpooled so the probe does not change the file and releases it
            // on disposal, before any move.
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = options.DatabasePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
            await using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT Version FROM analytics_schema WHERE Version = 3 LIMIT 1;";
                var version = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
                // ExecuteScalarAsync yields null when no row matches, and Convert.ToInt32(null) is
                // 0, so a missing version row compares unequal to AuthV2SchemaVersion.
                isAuthV2 = Convert.ToInt32(version) == AuthV2SchemaVersion;
                // A version row alone is not enough; the columns, constraints and indexes must all
                // be present too.
                if (isAuthV2) isAuthV2 = await HasRequiredSqliteShapeAsync(connection, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (SqliteException) { }
        if (isAuthV2) return;

        // The UTC timestamp with milliseconds plus a GUID gives each quarantine its own directory,
        // so earlier quarantined files are not overwritten.
        var quarantineDirectory = Path.Combine(options.HomeDirectory, "quarantine",
            $"analytics-v1-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffZ}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(quarantineDirectory);
        // The main file is moved together with its -wal and -shm files, each keeping its own name,
        // so none of them stays at the original path next to the new database.
        foreach (var file in new[] { options.DatabasePath, options.DatabasePath + "-wal", options.DatabasePath + "-shm" })
        {
            // Siblings are optional: a -wal or -shm file that does not exist is skipped.
            if (File.Exists(file))
                File.Move(file, Path.Combine(quarantineDirectory, Path.GetFileName(file)));
        }
    }
    /// <summary>
    /// Full version-3 column set that HasRequiredSqliteShapeAsync and EnsurePostgresAsync require;
    /// names are compared case-sensitively.
    /// </summary>
    private static readonly string[] RequiredColumns = ["Id", "AccountId", "SessionId", "ProjectId", "WorkspaceId", "MachineId", "TurnId", "AgentId", "WorkItemId", "Kind", "Model", "Provider", "ProviderIdentityKnown", "ToolName", "MessageType", "IsError", "PromptTokens", "CompletionTokens", "TotalTokens", "ReasoningTokens", "CacheReadTokens", "CacheWriteTokens", "ReasoningTokensKnown", "CacheReadTokensKnown", "CacheWriteTokensKnown", "SystemTokens", "ToolsTokens", "HistoryTokens", "UserTokens", "ToolResultTokens", "CostMicros", "CostKnown", "DurationMs", "ProviderDurationMs", "AtUnixMs", "Day"];
    /// <summary>
    /// The version-3 column set without the seven newer columns; when all of these exist, the table
    /// qualifies for in-place column upgrades instead of quarantine or recreation.
    /// </summary>
    private static readonly string[] LegacyRequiredColumns = ["Id", "AccountId", "SessionId", "ProjectId", "WorkspaceId", "MachineId", "TurnId", "AgentId", "Kind", "Model", "Provider", "ToolName", "MessageType", "IsError", "PromptTokens", "CompletionTokens", "TotalTokens", "ReasoningTokens", "CacheReadTokens", "CacheWriteTokens", "SystemTokens", "ToolsTokens", "HistoryTokens", "UserTokens", "ToolResultTokens", "CostMicros", "DurationMs", "AtUnixMs", "Day"];
    /// <summary>
    /// Constraint names, matched by substring against the SQLite CREATE TABLE text and by exact
    /// name against pg_constraint on Postgres. Neither upgrade path adds constraints, so a table
    /// missing one is quarantined or recreated.
    /// </summary>
    private static readonly string[] RequiredConstraints = ["CK_analytics_events_identity", "CK_analytics_events_tokens", "CK_analytics_events_cost_duration", "CK_analytics_events_time"];
    /// <summary>
    /// Indexes the full shape needs; the upgrade paths create only the
    /// AccountId/ProjectId/Kind/AtUnixMs one, so any other missing index leads to quarantine or
    /// recreation.
    /// </summary>
    private static readonly string[] RequiredIndexes = ["IX_analytics_events_AccountId_Day", "IX_analytics_events_AccountId_ProjectId_Day", "IX_analytics_events_AccountId_ProjectId_Kind_AtUnixMs", "IX_analytics_events_AccountId_WorkspaceId_Day", "IX_analytics_events_AccountId_MachineId_Day", "IX_analytics_events_AccountId_SessionId"];

    /// <summary>
    /// Existing host SQLite storage is migrated instead of recreated.
    /// </summary>
    private static async Task UpgradeSqliteAttributionColumnsAsync(
        AnalyticsDatabaseOptions options, CancellationToken cancellationToken)
    {
        // A missing or empty file has nothing to upgrade.
        if (!File.Exists(options.DatabasePath) || new FileInfo(options.DatabasePath).Length == 0)
            return;
        SqliteConnection.ClearAllPools();
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = options.DatabasePath,
            Pooling = false,
        }.ToString());
        // Opened read-write and unpooled, because the ALTER and UPDATE statements below write to
        // the file.
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        object? version;
        try
        {
            // A SqliteException here, for example when analytics_schema does not exist, ends the
            // upgrade and leaves the decision to QuarantinePreV2SqliteAsync.
            version = await ScalarAsync(connection, "SELECT Version FROM analytics_schema WHERE Version = 3 LIMIT 1;", cancellationToken).ConfigureAwait(false);
        }
        catch (SqliteException)
        {
            return;
        }
        // Null, meaning no version-3 row, becomes 0 and ends the upgrade, so only version-3 files
        // are altered.
        if (Convert.ToInt32(version ?? 0) != AuthV2SchemaVersion)
            return;
        var columns = await ReadSqliteColumnsAsync(connection, cancellationToken).ConfigureAwait(false);
        if (!LegacyRequiredColumns.All(columns.Contains))
            return;
        // All column additions, backfills and the index share one transaction, so a failure leaves
        // the file in its previous shape for the next start.
        await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        if (!columns.Contains("WorkItemId"))
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN WorkItemId TEXT NULL;", cancellationToken).ConfigureAwait(false);
        if (!columns.Contains("CostKnown"))
        {
            // SQLite rejects adding a NOT NULL column without a default, so each new flag column
            // is added with DEFAULT 0 and, where old data allows, backfilled right after.
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN CostKnown INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
            // Backfill: CostMicros 1500 gives CostKnown = 1, CostMicros 0 keeps 0; the
            // cost-semantics corrections later narrow this for Usage rows with reasoning or cache
            // tokens.
            await ExecuteSqliteAsync(connection, transaction, "UPDATE analytics_events SET CostKnown = 1 WHERE CostMicros > 0;", cancellationToken).ConfigureAwait(false);
        }
        if (!columns.Contains("ProviderDurationMs"))
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN ProviderDurationMs INTEGER NULL;", cancellationToken).ConfigureAwait(false);
        if (!columns.Contains("ProviderIdentityKnown"))
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN ProviderIdentityKnown INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
        if (!columns.Contains("ReasoningTokensKnown"))
        {
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN ReasoningTokensKnown INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
            // A stored count above zero is taken as known: ReasoningTokens 42 gives 1, 0 gives 0.
            // The two cache flags below follow the same rule.
            await ExecuteSqliteAsync(connection, transaction, "UPDATE analytics_events SET ReasoningTokensKnown = CASE WHEN ReasoningTokens > 0 THEN 1 ELSE 0 END;", cancellationToken).ConfigureAwait(false);
        }
        if (!columns.Contains("CacheReadTokensKnown"))
        {
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN CacheReadTokensKnown INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
            await ExecuteSqliteAsync(connection, transaction, "UPDATE analytics_events SET CacheReadTokensKnown = CASE WHEN CacheReadTokens > 0 THEN 1 ELSE 0 END;", cancellationToken).ConfigureAwait(false);
        }
        if (!columns.Contains("CacheWriteTokensKnown"))
        {
            await ExecuteSqliteAsync(connection, transaction, "ALTER TABLE analytics_events ADD COLUMN CacheWriteTokensKnown INTEGER NOT NULL DEFAULT 0;", cancellationToken).ConfigureAwait(false);
            await ExecuteSqliteAsync(connection, transaction, "UPDATE analytics_events SET CacheWriteTokensKnown = CASE WHEN CacheWriteTokens > 0 THEN 1 ELSE 0 END;", cancellationToken).ConfigureAwait(false);
        }
        // IF NOT EXISTS lets this run on every upgrade without failing when the index is already
        // there.
        await ExecuteSqliteAsync(connection, transaction, "CREATE INDEX IF NOT EXISTS IX_analytics_events_AccountId_ProjectId_Kind_AtUnixMs ON analytics_events (AccountId, ProjectId, Kind, AtUnixMs);", cancellationToken).ConfigureAwait(false);
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the column names of analytics_events; a missing table yields an empty set rather
    /// than an error.
    /// </summary>
    private static async Task<HashSet<string>> ReadSqliteColumnsAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var columns = new HashSet<string>(StringComparer.Ordinal);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info('analytics_events');";
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) columns.Add(reader.GetString(0));
        return columns;
    }

    /// <summary>
    /// Returns the first column of the first result row, or null when the query returns no row.
    /// </summary>
    private static async Task<object?> ScalarAsync(SqliteConnection connection, string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        return await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the affected row count, which the cost-semantics code uses to tell a newly inserted
    /// marker from an existing one. The transaction must come from BeginTransactionAsync on the
    /// same SqliteConnection, since it is cast to SqliteTransaction.
    /// </summary>
    private static async Task<int> ExecuteSqliteAsync(
        SqliteConnection connection,
        System.Data.Common.DbTransaction transaction,
        string sql, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.Transaction = (SqliteTransaction)transaction;
        command.CommandText = sql;
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks columns, then constraint names, then index names, returning false at the first group
    /// missing any required entry.
    /// </summary>
    private static async Task<bool> HasRequiredSqliteShapeAsync(SqliteConnection connection, CancellationToken cancellationToken)
    {
        var columns = new HashSet<string>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM pragma_table_info('analytics_events');";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) columns.Add(reader.GetString(0));
        }
        if (!RequiredColumns.All(columns.Contains)) return false;

        string? tableSql;
        await using (var command = connection.CreateCommand())
        {
            // SQLite has no constraint catalog, so constraint names are searched in the stored
            // CREATE TABLE statement; a null result means the table is absent.
            command.CommandText = "SELECT sql FROM sqlite_master WHERE type='table' AND name='analytics_events';";
            tableSql = (string?)await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        }
        if (tableSql is null || !RequiredConstraints.All(name => tableSql.Contains(name, StringComparison.Ordinal))) return false;

        var indexes = new HashSet<string>(StringComparer.Ordinal);
        await using (var command = connection.CreateCommand())
        {
            command.CommandText = "SELECT name FROM sqlite_master WHERE type='index' AND tbl_name='analytics_events';";
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) indexes.Add(reader.GetString(0));
        }
        return RequiredIndexes.All(indexes.Contains);
    }

    /// <summary>
    /// Reads the version and the table's columns, constraints and indexes, upgrades a version-3
    /// schema that only lacks newer columns or the Kind index, and drops and regenerates the
    /// analytics schema for anything else.
    /// </summary>
    private static async Task EnsurePostgresAsync(AnalyticsDbContext context, CancellationToken cancellationToken)
    {
        // Counts 1 only when analytics_schema exists, which keeps the version query from running
        // against a missing table.
        var schemaExists = await context.Database.SqlQueryRaw<int>(
            """
            SELECT COUNT(*)::int AS "Value"
            FROM information_schema.tables
            WHERE table_schema = 'analytics' AND table_name = 'analytics_schema'
            """).SingleAsync(cancellationToken).ConfigureAwait(false) == 1;
        // COALESCE turns an empty marker table into version 0, which then leads to recreation.
        var version = schemaExists
            ? await context.Database.SqlQueryRaw<int>(
                "SELECT COALESCE(MAX(\"Version\"), 0)::int AS \"Value\" FROM analytics.analytics_schema").SingleAsync(cancellationToken).ConfigureAwait(false)
            : 0;
        // Catalog lookups run only for version 3; any other version uses empty sets and falls
        // straight to recreation.
        var columns = version == AuthV2SchemaVersion
            ? (await context.Database.SqlQueryRaw<string>(
                """
                SELECT column_name AS "Value"
                FROM information_schema.columns
                WHERE table_schema = 'analytics' AND table_name = 'analytics_events'
                """).ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal)
            : [];
        var constraints = version == AuthV2SchemaVersion
            ? (await context.Database.SqlQueryRaw<string>(
                """
                SELECT c.conname AS "Value"
                FROM pg_constraint c
                JOIN pg_class t ON t.oid = c.conrelid
                JOIN pg_namespace n ON n.oid = t.relnamespace
                WHERE n.nspname = 'analytics' AND t.relname = 'analytics_events'
                """).ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal)
            : [];
        var indexes = version == AuthV2SchemaVersion
            ? (await context.Database.SqlQueryRaw<string>(
                """
                SELECT indexname AS "Value"
                FROM pg_indexes
                WHERE schemaname = 'analytics' AND tablename = 'analytics_events'
                """).ToListAsync(cancellationToken).ConfigureAwait(false)).ToHashSet(StringComparer.Ordinal)
            : [];
        // A v2 schema that lacks the newer columns or index is upgraded in place instead of being recreated.
        if (version == AuthV2SchemaVersion
            && LegacyRequiredColumns.All(columns.Contains)
            && (!columns.Contains("WorkItemId") || !columns.Contains("CostKnown")
                || !columns.Contains("ProviderDurationMs") || !columns.Contains("ProviderIdentityKnown")
                || !columns.Contains("ReasoningTokensKnown") || !columns.Contains("CacheReadTokensKnown")
                || !columns.Contains("CacheWriteTokensKnown") || !indexes.Contains("IX_analytics_events_AccountId_ProjectId_Kind_AtUnixMs")))
        {
            // The four columns without a backfill are added unconditionally; IF NOT EXISTS makes
            // each a no-op when the column is already there.
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"WorkItemId\" character varying(200);",
                cancellationToken).ConfigureAwait(false);
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"CostKnown\" boolean NOT NULL DEFAULT FALSE;",
                cancellationToken).ConfigureAwait(false);
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"ProviderDurationMs\" bigint NULL;",
                cancellationToken).ConfigureAwait(false);
            await context.Database.ExecuteSqlRawAsync(
                "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"ProviderIdentityKnown\" boolean NOT NULL DEFAULT FALSE;",
                cancellationToken).ConfigureAwait(false);
            // The three Known flags are added and backfilled only when absent, so existing flag
            // values are not recomputed; a count above zero marks the value known.
            if (!columns.Contains("ReasoningTokensKnown"))
            {
                await context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"ReasoningTokensKnown\" boolean NOT NULL DEFAULT FALSE;",
                    cancellationToken).ConfigureAwait(false);
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE analytics.analytics_events SET \"ReasoningTokensKnown\" = (\"ReasoningTokens\" > 0);",
                    cancellationToken).ConfigureAwait(false);
            }
            if (!columns.Contains("CacheReadTokensKnown"))
            {
                await context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"CacheReadTokensKnown\" boolean NOT NULL DEFAULT FALSE;",
                    cancellationToken).ConfigureAwait(false);
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE analytics.analytics_events SET \"CacheReadTokensKnown\" = (\"CacheReadTokens\" > 0);",
                    cancellationToken).ConfigureAwait(false);
            }
            if (!columns.Contains("CacheWriteTokensKnown"))
            {
                await context.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE analytics.analytics_events ADD COLUMN IF NOT EXISTS \"CacheWriteTokensKnown\" boolean NOT NULL DEFAULT FALSE;",
                    cancellationToken).ConfigureAwait(false);
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE analytics.analytics_events SET \"CacheWriteTokensKnown\" = (\"CacheWriteTokens\" > 0);",
                    cancellationToken).ConfigureAwait(false);
            }
            // Runs after all columns exist and only when CostKnown was just added: CostMicros 1500
            // gives TRUE, 0 keeps FALSE.
            if (!columns.Contains("CostKnown"))
                await context.Database.ExecuteSqlRawAsync(
                    "UPDATE analytics.analytics_events SET \"CostKnown\" = TRUE WHERE \"CostMicros\" > 0;",
                    cancellationToken).ConfigureAwait(false);
            await context.Database.ExecuteSqlRawAsync(
                "CREATE INDEX IF NOT EXISTS \"IX_analytics_events_AccountId_ProjectId_Kind_AtUnixMs\" ON analytics.analytics_events (\"AccountId\", \"ProjectId\", \"Kind\", \"AtUnixMs\");",
                cancellationToken).ConfigureAwait(false);
            // The in-memory sets are updated to match the ALTERs instead of reading the catalog
            // again, so the completeness check below can pass; constraints are not changed, so a
            // missing constraint still leads to recreation.
            columns.Add("WorkItemId");
            columns.Add("CostKnown");
            columns.Add("ProviderDurationMs");
            columns.Add("ProviderIdentityKnown");
            columns.Add("ReasoningTokensKnown");
            columns.Add("CacheReadTokensKnown");
            columns.Add("CacheWriteTokensKnown");
            indexes.Add("IX_analytics_events_AccountId_ProjectId_Kind_AtUnixMs");
        }
        // A complete version-3 schema returns here without changes.
        if (version == AuthV2SchemaVersion
            && RequiredColumns.All(columns.Contains)
            && RequiredConstraints.All(constraints.Contains)
            && RequiredIndexes.All(indexes.Contains))
            return;
        // Any other shape is dropped and recreated; the version marker is written only after recreation succeeds.
        await context.Database.ExecuteSqlRawAsync(
            "DROP SCHEMA IF EXISTS analytics CASCADE;",
            cancellationToken).ConfigureAwait(false);
        // The create script is generated from the EF model, so the recreated tables, constraints
        // and indexes follow the model rather than the name lists above.
        var script = context.Database.GenerateCreateScript();
        await context.Database.ExecuteSqlRawAsync(script, cancellationToken).ConfigureAwait(false);
        // The CHECK constraint lets analytics_schema hold only version 3.
        await context.Database.ExecuteSqlRawAsync(
            """
            CREATE TABLE analytics.analytics_schema (
                "Version" INTEGER NOT NULL PRIMARY KEY CHECK ("Version" = 3)
            );
            INSERT INTO analytics.analytics_schema ("Version") VALUES (3);
            """,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Synchronous shim for current startup call site; new code should await the async API.</summary>
    public static void Ensure(AnalyticsDatabaseOptions options) => EnsureAsync(options).GetAwaiter().GetResult();
}
