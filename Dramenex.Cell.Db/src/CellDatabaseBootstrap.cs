using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;

namespace Dramenex.Cell.Db;

/// <summary>
/// Brings a cell database to the expected schema at startup, in a fixed order. It takes the file
/// lock, then rejects histories without the baseline and non-empty databases without history. Next
/// it adds the one column older baselines lack, clears a stale SQLite migration lock, migrates,
/// applies SQLite settings and verifies the result. Failures throw InvalidOperationException. The
/// message starts with cell_database_reset_required when the database must be replaced, and with
/// cell_schema_invalid when migration or verification failed.
/// </summary>
public static class CellDatabaseBootstrap
{
    /// <summary>
    /// Must equal the ID recorded in __EFMigrationsHistory exactly. See IsBaseline.
    /// </summary>
    internal const string BaselineMigrationId =
        "20260801020216_InitialManagedExecutionEnvironments";

    /// <summary>
    /// Returns every table in the file, including SQLite's sqlite_sequence and EF's
    /// __EFMigrationsHistory. Callers only test membership, so the extra names do not matter.
    /// </summary>
    private const string SqliteTablesSql = "SELECT name FROM sqlite_master WHERE type = 'table';";

    /// <summary>
    /// Limited to ordinary tables in the connection's current schema. Views and tables in other
    /// schemas are not returned.
    /// </summary>
    private const string PostgresTablesSql =
        "SELECT table_name FROM information_schema.tables WHERE table_schema = current_schema() AND table_type = 'BASE TABLE';";

    /// <summary>
    /// options must not be null. The cancellation token reaches the queries and migrations but not
    /// the opening of the lock file.
    /// </summary>
    public static async Task EnsureAsync(CellDatabaseOptions options, CancellationToken cancellationToken = default)
    {
        // A null options value throws ArgumentNullException here, before any directory, file or
        // connection is touched. Because EnsureAsync is async, the exception is stored in the
        // returned task rather than thrown at the call site, and it surfaces when the task is
        // awaited or when Ensure calls GetResult on it.
        ArgumentNullException.ThrowIfNull(options);
        // The lock file lives in HomeDirectory whichever provider is configured, so it serializes
        // bootstrap only among processes sharing this directory on one file system.
        // CreateDirectory does nothing when the directory already exists.
        Directory.CreateDirectory(options.HomeDirectory);
        // The file name is fixed and depends only on HomeDirectory. Two processes configured with
        // the same HomeDirectory contend for one lock file. Two with different HomeDirectory
        // values take different files and are not serialized against each other, because the lock
        // has no link to the database the connection options point at.
        var lockPath = Path.Combine(options.HomeDirectory, ".cell-schema-bootstrap.lock");
        // This stream serves only as a cross-process lock. Because of FileShare.None, a second
        // process opening the file gets an IOException at once instead of waiting, and nothing
        // here retries. Nothing is read or written, and a bufferSize of 1 turns off FileStream
        // buffering. The file stays on disk afterwards; only the open handle matters. It is
        // declared first, so it is disposed last, and the lock is held until the context below is
        // disposed, also when a step throws.
        await using var bootstrapLock = new FileStream(
            lockPath,
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            1,
            FileOptions.Asynchronous);
        // Declared after the lock, so it is disposed first and every schema step finishes while
        // the lock is held.
        await using var context = new CellDbContext(CellDbContextFactory.CreateOptions(options));

        // Yields an empty list when the database has no history table yet.
        var applied = await context.Database.GetAppliedMigrationsAsync(cancellationToken).ConfigureAwait(false);
        // Computed once and reused for the three decisions below: rejecting a history without the
        // baseline, rejecting a non-empty database without history, and choosing whether to
        // reconcile. All three therefore see the history as it was read here. The list is not read
        // again after reconciliation or before migration.
        var hasApplied = applied.Any();

        // A history without the baseline entry is rejected before anything is altered. The
        // baseline may sit anywhere in the history, not only first. Renaming BaselineMigrationId
        // would make every existing database fail here.
        if (hasApplied && !applied.Any(IsBaseline))
        {
            // Example: a history whose entries all differ from BaselineMigrationId, such as one
            // holding only migrations written before it, reaches this throw with hasApplied true
            // and no ordinal match. Startup stops with cell_database_reset_required. The using
            // declarations then unwind, disposing the context first and then the lock stream, so
            // the next process can take the lock.
            throw new InvalidOperationException(
                "cell_database_reset_required: this database predates managed execution environments; provision an empty database.");
        }

        // This query runs only when the history is empty, because && short-circuits. Tables
        // without any migration history cannot be placed on the migration path, so the database is
        // rejected rather than migrated over. Together with the check above, the only accepted
        // starting points are an empty database or one whose history contains the baseline.
        if (!hasApplied && await HasUserTablesAsync(context, cancellationToken).ConfigureAwait(false))
        {
            // Reached, for example, by a SQLite file holding a table created outside EF
            // migrations, or by a PostgreSQL schema that already contains base tables but no
            // history rows. A database whose only table is an empty __EFMigrationsHistory passes,
            // because GetAppliedMigrationsAsync reports no rows and HasUserTablesAsync leaves that
            // table out. Such a database then goes on to a full migration.
            throw new InvalidOperationException(
                "cell_database_reset_required: the database is non-empty but has no recognized schema baseline.");
        }

        // Only databases whose history contains the baseline get here, because the first throw
        // removed histories without it. A fresh database skips this step, so its accounts table
        // must receive ProviderFallbackEnabled from the migrations themselves. Otherwise
        // validation reports that column, since RequiredColumns lists it for accounts.
        if (hasApplied)
        {
            // This runs before MigrateAsync, so migrations see an accounts table that already has
            // ProviderFallbackEnabled. It is skipped for databases without history, where
            // ReconcileMutableBaselineAsync would find no accounts table anyway.
            await ReconcileMutableBaselineAsync(context, cancellationToken).ConfigureAwait(false);
        }

        if (context.Database.IsSqlite())
        {
            // EF Core's SQLite migrator takes its migration lock through this table. A row left
            // behind by a process that stopped mid-migration would make MigrateAsync wait for a
            // lock nobody holds. Bootstrap already runs under the file lock above, so the table is
            // dropped before migrating.
            await context.Database
                .ExecuteSqlRawAsync("DROP TABLE IF EXISTS \"__EFMigrationsLock\";", cancellationToken)
                .ConfigureAwait(false);
        }

        // Only DbException is wrapped with the cell_schema_invalid prefix. Cancellation and any
        // other exception from MigrateAsync pass through unchanged.
        try
        {
            // EF applies, in migration ID order, every migration known to this context that is not
            // yet recorded in __EFMigrationsHistory. On a database that passed the checks above,
            // that is either the whole chain starting from an empty database or the steps after
            // those already recorded. Because reconciliation ran first on the same open
            // connection, the migrations see the reconciled accounts table.
            await context.Database.MigrateAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbException exception)
        {
            // The DbException is kept as the inner exception, so the provider's own error text
            // stays available to logging, while the outer message carries the cell_schema_invalid
            // prefix that callers can match on. A later startup repeats the whole sequence against
            // whatever state the failed attempt left, history checks included.
            throw new InvalidOperationException(
                "cell_schema_invalid: checked-in migrations could not advance the recognized schema baseline.",
                exception);
        }

        // Both settings are applied only after MigrateAsync has completed. SQLite ignores a
        // foreign_keys change made inside an open transaction.
        if (context.Database.IsSqlite())
        {
            // foreign_keys applies only to the connection it runs on. That is this context's
            // connection, which one of the helpers above has already opened, so it covers the
            // validation below and ends when the context is disposed.
            await context.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON;", cancellationToken).ConfigureAwait(false);
            // Unlike foreign_keys, journal_mode=WAL is stored in the database file and stays in
            // effect for later connections.
            await context.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;", cancellationToken).ConfigureAwait(false);
        }

        // Runs last, so it checks the schema left behind by reconciliation and migrations. Any gap
        // throws cell_schema_invalid.
        await ValidateSchemaAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Blocks the calling thread until EnsureAsync finishes and passes no cancellation token, so
    /// the call cannot be aborted once started. GetAwaiter().GetResult() rethrows the original
    /// exception instead of wrapping it in an AggregateException.
    /// </summary>
    public static void Ensure(CellDatabaseOptions options)
    {
        // Any exception stored in the task is rethrown here with its type and message unchanged.
        // That covers the ArgumentNullException for null options and the InvalidOperationException
        // carrying cell_database_reset_required or cell_schema_invalid, so callers of either entry
        // point can match on the same prefixes. The lock file is released before the exception
        // reaches this line, because disposal runs inside EnsureAsync.
        EnsureAsync(options).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Exact, case-sensitive match on the full migration ID. There is no prefix or timestamp
    /// comparison.
    /// </summary>
    private static bool IsBaseline(string migrationId) =>
        string.Equals(migrationId, BaselineMigrationId, StringComparison.Ordinal);

    /// <summary>
    /// Adds accounts.ProviderFallbackEnabled to databases that have the baseline but lack the
    /// column, and existing rows get true. Nothing changes when accounts is absent or already has
    /// the column, so repeated startups make no alteration.
    /// </summary>
    private static async Task ReconcileMutableBaselineAsync(CellDbContext context, CancellationToken cancellationToken)
    {
        // GetDbConnection returns the context's own connection object without opening it.
        // CreateCommand on it can run queries only after the OpenConnectionAsync call below, which
        // is why that call comes before the first ReadStringSetAsync.
        var connection = context.Database.GetDbConnection();
        // EF keeps a connection opened this way open until the context is disposed. The raw
        // commands here therefore share one connection with the EF calls that follow.
        await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Read once and used to choose the dialect of all three statements below. There is no
        // third branch, so any provider other than SQLite gets the PostgreSQL forms:
        // information_schema queries and the quoted, IF NOT EXISTS variant of ALTER TABLE.
        var sqlite = context.Database.IsSqlite();

        // Reads every table name instead of probing accounts directly, using the same catalog
        // query that validation uses later. Example: a database that has the baseline in its
        // history but no accounts table yields a set without accounts, and the method returns at
        // the check below without issuing any further query.
        var tables = await ReadStringSetAsync(
                connection,
                sqlite ? SqliteTablesSql : PostgresTablesSql,
                cancellationToken)
            .ConfigureAwait(false);
        // No accounts table means there is nothing to alter. If it is still absent after
        // migrations, validation reports it.
        if (!tables.Contains("accounts"))
        {
            // This return and the one after the column check both come before any statement that
            // changes the schema. The ALTER TABLE at the end is therefore the only write this
            // method can perform, and it runs only when accounts exists without the column.
            return;
        }

        var accountColumns = await ReadStringSetAsync(
                connection,
                sqlite
                    ? "SELECT name FROM pragma_table_info('accounts');"
                    : "SELECT column_name FROM information_schema.columns WHERE table_schema = current_schema() AND table_name = 'accounts';",
                cancellationToken)
            .ConfigureAwait(false);
        // Ordinal, case-sensitive comparison with the name the catalog returns.
        if (accountColumns.Contains("ProviderFallbackEnabled"))
        {
            // Only the name is compared. A column with exactly this name but a different type,
            // default or nullability also takes this exit and is left as it is. Example: a second
            // startup after the column was added returns here, so in the normal sequence the ALTER
            // below runs at most once per database.
            return;
        }

        // Built directly on the DbConnection, like the reads above, rather than through
        // ExecuteSqlRawAsync. The using declaration disposes it when the method returns, before
        // EnsureAsync goes on to drop the SQLite lock table and call MigrateAsync on the same
        // connection.
        await using var command = connection.CreateCommand();
        // SQLite refuses ADD COLUMN with NOT NULL unless the default is non-null, so DEFAULT 1 is
        // required, and every existing row gets 1 (true). PostgreSQL folds unquoted identifiers to
        // lower case, so the name is quoted to keep the PascalCase that the RequiredColumns check
        // matches. SQLite stores the name as written. IF NOT EXISTS turns the PostgreSQL statement
        // into a no-op if the column appeared after the check above.
        command.CommandText = sqlite
            ? "ALTER TABLE accounts ADD COLUMN ProviderFallbackEnabled INTEGER NOT NULL DEFAULT 1;"
            : "ALTER TABLE accounts ADD COLUMN IF NOT EXISTS \"ProviderFallbackEnabled\" boolean NOT NULL DEFAULT TRUE;";
        // Runs outside any transaction and is not recorded in the migrations history.
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True when any table other than the EF history table exists. An empty history table on its
    /// own does not count as user content.
    /// </summary>
    private static async Task<bool> HasUserTablesAsync(CellDbContext context, CancellationToken cancellationToken)
    {
        // The same connection object that ReconcileMutableBaselineAsync uses. The two never both
        // run in one bootstrap, because EnsureAsync calls this method only when the history is
        // empty and calls reconciliation only when it is not.
        var connection = context.Database.GetDbConnection();
        await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // Unlike the membership checks elsewhere, this asks the database a single yes-or-no
        // question through EXISTS. No table names are read into memory, and on SQLite tables of
        // every name except the history table count, internal ones included.
        await using var command = connection.CreateCommand();
        // PostgreSQL branch: only base tables in the current schema count, not views or other
        // schemas.
        command.CommandText = context.Database.IsSqlite()
            ? "SELECT EXISTS (SELECT 1 FROM sqlite_master WHERE type = 'table' AND name <> '__EFMigrationsHistory');"
            : """
              SELECT EXISTS (
                  SELECT 1 FROM information_schema.tables
                  WHERE table_schema = current_schema()
                    AND table_type = 'BASE TABLE'
                    AND table_name <> '__EFMigrationsHistory'
              );
              """;
        // ExecuteScalarAsync returns the first column of the first row, and a SELECT EXISTS query
        // yields exactly one row. Example: a SQLite file holding only __EFMigrationsHistory yields
        // 0, so the method returns false. The same file with an accounts table added yields 1, so
        // it returns true.
        var result = await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false);
        // SQLite returns EXISTS as an integer 0 or 1, while PostgreSQL returns a boolean.
        // Convert.ToInt32 maps both (true to 1, false to 0), and a null result would give 0.
        return Convert.ToInt32(result) != 0;
    }

    /// <summary>
    /// Collects every gap before throwing, so one startup failure lists all of them. Example tail:
    /// "tables=signing_keys; indexes=IX_projects_AccountId_UpdatedAt".
    /// </summary>
    private static async Task ValidateSchemaAsync(CellDbContext context, CancellationToken cancellationToken)
    {
        // This is the connection MigrateAsync ran on. On SQLite it also carries the
        // foreign_keys=ON set just before, so the catalog queries below read the schema exactly as
        // migrations and reconciliation left it.
        var connection = context.Database.GetDbConnection();
        // Repeats the open so this method does not depend on which earlier helper ran. By this
        // point one of them has already opened the connection, and EF keeps it open until the
        // context is disposed.
        await context.Database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);

        // The provider is passed as a bool, so DescribeMissingSchemaAsync works on the raw
        // DbConnection alone and never touches the context or EF metadata. The expected schema
        // comes only from the static lists in this class.
        var missing = await DescribeMissingSchemaAsync(connection, context.Database.IsSqlite(), cancellationToken)
            .ConfigureAwait(false);
        // An empty list is the only success path. Any entry, from any of the four categories,
        // fails the startup, so one missing index is treated as seriously as a missing table.
        if (missing.Count > 0)
        {
            // No inner exception is attached, because the gaps come from catalog reads rather than
            // a failing command. The fixed prefix names columns, constraints and indexes even when
            // only a tables= entry follows it, so readers should rely on the entries after the
            // prefix.
            throw new InvalidOperationException(
                "cell_schema_invalid: required columns, constraints, or indexes are missing. " +
                string.Join("; ", missing));
        }
    }

    /// <summary>
    /// Returns at most one entry per category, in the order tables, columns, constraints, indexes.
    /// An empty list means every check passed.
    /// </summary>
    private static async Task<List<string>> DescribeMissingSchemaAsync(
        DbConnection connection,
        bool sqlite,
        CancellationToken cancellationToken)
    {
        // Each category adds at most one entry, a string listing that category's missing names
        // separated by commas. ValidateSchemaAsync joins the entries with semicolons, which keeps
        // the two separator levels distinct in the final message.
        var missing = new List<string>();

        // Read once and reused three times: to find missing tables, to choose which tables get
        // their columns read on SQLite, and to suppress column entries for tables that do not
        // exist.
        var tables = await ReadStringSetAsync(
                connection,
                sqlite ? SqliteTablesSql : PostgresTablesSql,
                cancellationToken)
            .ConfigureAwait(false);
        // Ordinal comparison against catalog names, so case must match exactly.
        var missingTables = RequiredTables.Where(table => !tables.Contains(table)).ToArray();
        // Where keeps the array order, so missing tables are reported in the order they appear in
        // RequiredTables, not sorted or in catalog order.
        if (missingTables.Length != 0)
        {
            // Example: with signing_keys and projects both absent, the entry is
            // tables=signing_keys,projects, because signing_keys comes first in RequiredTables.
            // Their required columns add nothing under columns=, since those tables are missing.
            missing.Add("tables=" + string.Join(",", missingTables));
        }

        // Holds table.column keys on both branches, so the missing-column check below is the same
        // for each provider and compares plain strings.
        HashSet<string> columns;
        if (sqlite)
        {
            // Entries take the form "table.column", the same shape the PostgreSQL query builds,
            // e.g. "accounts.Id".
            columns = new HashSet<string>(StringComparer.Ordinal);
            foreach (var table in RequiredColumns.Keys)
            {
                // Tables that do not exist are skipped here; they are already reported under
                // tables=.
                if (!tables.Contains(table))
                {
                    // The check further down already ignores columns of absent tables, so skipping
                    // here changes no result. It only avoids issuing a query for a table that is
                    // known not to exist.
                    continue;
                }

                // The table name is written into the SQL text rather than bound as a parameter.
                // The names come from the RequiredColumns keys, which are string literals in this
                // class.
                var tableColumns = await ReadStringSetAsync(
                        connection,
                        "SELECT name FROM pragma_table_info('" + table + "');",
                        cancellationToken)
                    .ConfigureAwait(false);
                // Every column of the table is added, not only the required ones. Extra columns
                // have no effect, because the lookups below go only by required names.
                foreach (var column in tableColumns)
                {
                    // Example: reading accounts on a reconciled database adds entries such as
                    // accounts.Id and accounts.ProviderFallbackEnabled. These match the keys built
                    // from RequiredColumns by exact, case-sensitive comparison.
                    columns.Add(table + "." + column);
                }
            }
        }
        else
        {
            // One query returns every column in the current schema, including tables not in
            // RequiredColumns. Those extra entries are never looked up.
            columns = await ReadStringSetAsync(
                    connection,
                    "SELECT table_name || '.' || column_name FROM information_schema.columns WHERE table_schema = current_schema();",
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // A column counts as missing only when its table exists, so a missing table is reported
        // once under tables= rather than again for each of its columns. Split('.')[0] relies on
        // table names containing no dots. Example: accounts present without the new column yields
        // "columns=accounts.ProviderFallbackEnabled".
        var missingColumns = RequiredColumns
            .SelectMany(table => table.Value.Select(column => table.Key + "." + column))
            .Where(column => !columns.Contains(column) && tables.Contains(column.Split('.')[0]))
            .ToArray();
        // Within a table, missing columns follow that table's array order in RequiredColumns, each
        // written as table.column.
        if (missingColumns.Length != 0)
        {
            // Example: if sessions exists but lacks Archived, this entry includes
            // sessions.Archived. If sessions is absent altogether, no sessions entries appear
            // here, and the table shows up only under tables=.
            missing.Add("columns=" + string.Join(",", missingColumns));
        }

        // SQLite keeps no catalog of named constraints, so the names are searched for as text
        // inside the CREATE TABLE statements.
        if (sqlite)
        {
            // The query excludes rows whose sql is null, and ReadStringSetAsync would drop them
            // anyway. Because the result is a set, two identical definitions collapse into one,
            // which makes no difference to a substring search.
            var definitions = await ReadStringSetAsync(
                    connection,
                    "SELECT sql FROM sqlite_master WHERE type = 'table' AND sql IS NOT NULL;",
                    cancellationToken)
                .ConfigureAwait(false);
            // Example: if the accounts definition contains the text CK_accounts_versions, that
            // required name is found. The newline between definitions keeps the end of one
            // definition and the start of the next from joining into a match that neither contains
            // alone.
            var combined = string.Join('\n', definitions);
            // This is an ordinal substring match over all table definitions joined together. A
            // name counts as present if it appears anywhere in any table's SQL, including inside a
            // longer name that begins with it.
            var missingConstraints = RequiredConstraints
                .Where(constraint => !combined.Contains(constraint, StringComparison.Ordinal))
                .ToArray();
            // Missing names are reported in RequiredConstraints order, the same order the
            // PostgreSQL branch uses, so equal gaps produce equal text on either provider.
            if (missingConstraints.Length != 0)
            {
                // Uses the same entry shape as the PostgreSQL branch, so someone reading the
                // startup error does not need to know which provider produced it.
                missing.Add("constraints=" + string.Join(",", missingConstraints));
            }
        }
        else
        {
            // Names must match exactly and belong to a constraint in the current schema.
            var constraints = await ReadStringSetAsync(
                    connection,
                    "SELECT c.conname FROM pg_constraint c JOIN pg_namespace n ON n.oid = c.connamespace WHERE n.nspname = current_schema();",
                    cancellationToken)
                .ConfigureAwait(false);
            // Example: a schema holding CK_accounts_versions_extra but not CK_accounts_versions
            // reports CK_accounts_versions as missing here. The SQLite branch would count it as
            // present, because there it is found as a substring.
            var missingConstraints = RequiredConstraints
                .Where(constraint => !constraints.Contains(constraint))
                .ToArray();
            // Empty when every listed name exists in pg_constraint for the current schema.
            // Constraints in other schemas do not count.
            if (missingConstraints.Length != 0)
            {
                // Same entry text as the SQLite branch, prefixed with constraints= and separated
                // by commas.
                missing.Add("constraints=" + string.Join(",", missingConstraints));
            }
        }

        // Exact name match for both providers. SQLite's list also holds sqlite_autoindex_*
        // entries, and PostgreSQL's holds indexes backing primary keys and unique constraints.
        // Only names in RequiredIndexes are looked up.
        var indexes = await ReadStringSetAsync(
                connection,
                sqlite
                    ? "SELECT name FROM sqlite_master WHERE type = 'index';"
                    : "SELECT indexname FROM pg_indexes WHERE schemaname = current_schema();",
                cancellationToken)
            .ConfigureAwait(false);
        // PostgreSQL holds a name longer than it admits as the migrations shortened it.
        var missingIndexes = RequiredIndexes
            .Where(index => !indexes.Contains(sqlite ? index : CellNpgsqlMigrationsSqlGenerator.Fit(index)))
            .ToArray();
        // Missing indexes keep RequiredIndexes order. The set lookup is exact for both providers,
        // so no prefix or substring match is made as it is for SQLite constraints.
        if (missingIndexes.Length != 0)
        {
            // The report lists names as written in RequiredIndexes, not the value passed to the
            // PostgreSQL lookup. A PostgreSQL failure therefore shows the same spelling as a
            // SQLite one.
            missing.Add("indexes=" + string.Join(",", missingIndexes));
        }

        // Returned even when empty. ValidateSchemaAsync alone decides whether to throw, and it
        // does so only when at least one entry was added.
        return missing;
    }

    /// <summary>
    /// Reads the first column of each row into an ordinal, case-sensitive set, so duplicates
    /// collapse. Every query passed here selects a text value first. The reader is disposed on
    /// return, before the caller issues its next command on the same connection.
    /// </summary>
    private static async Task<HashSet<string>> ReadStringSetAsync(
        DbConnection connection,
        string sql,
        CancellationToken cancellationToken)
    {
        // Each call creates and disposes its own command on the shared connection. Callers await
        // every call before starting the next, so only one reader is open on the connection at a
        // time.
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        // With the ordinal comparer, "Accounts" and "accounts" are different entries, and Contains
        // on the result matches only the exact case the catalog returned.
        var values = new HashSet<string>(StringComparer.Ordinal);
        // Declared after the command, so the reader is disposed first when the method returns, and
        // then the command.
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        // Reads until the result is exhausted. An empty result gives an empty set, which callers
        // treat as every required name in that category being missing.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // NULL values are dropped rather than added, so they never count as a name.
            if (!reader.IsDBNull(0))
            {
                // HashSet.Add ignores a value already present, so a name returned by two catalog
                // rows is held once. For the SQLite definition query, identical CREATE TABLE texts
                // also collapse.
                values.Add(reader.GetString(0));
            }
        }

        // The caller owns the returned set. In this class callers only test membership on it, loop
        // over it, or join it into one string.
        return values;
    }

    /// <summary>
    /// Each name must exist as a table after migrations, or startup fails. Names are compared
    /// ordinally.
    /// </summary>
    private static readonly string[] RequiredTables =
    {
        "accounts",
        "auth_signature_nonces",
        "auth_principals",
        "client_devices",
        "machine_memberships",
        "execution_environments",
        "refresh_sessions",
        "browser_sessions",
        "device_pairings",
        "machine_pairings",
        "recovery_credentials",
        "recovery_challenges",
        "security_audit_events",
        "signing_keys",
        "projects",
        "workspaces",
        "sessions",
        "session_messages",
        "user_kv_store",
        "integration_accounts",
        "integration_preferences",
        "integration_auto_models",
        "background_tasks",
        "project_writer_leases",
        "launch_witnesses",
        "execution_grants",
        "provider_credential_leases",
        "command_executions",
        "execution_native_at_start_cleanup_receipts",
        "execution_native_live_scope_challenges",
        "command_execution_outputs",
        "execution_artifact_collection_receipts",
        "execution_result_references",
        "execution_source_repositories",
        "execution_source_closures",
        "domain_events",
        "domain_event_watermarks",
        "workflows",
        "workflow_revisions",
        "workflow_runs",
        "workflow_run_nodes",
        "workflow_triggers",
        "workflow_trigger_deliveries",
        "workflow_state_namespaces",
        "workflow_state_items",
        "workflow_action_receipts",
        "workflow_event_types",
        "extension_event_consumers",
        "extension_event_dead_letters",
        "extension_account_grants",
        "installed_applications",
        "extension_service_checkpoints",
        "extension_service_outbox",
        "app_entitlements",
        "user_mcp_servers",
        "user_mcp_server_audit",
        "user_mcp_approval_tickets",
        "contribution_configurations",
        "contribution_configuration_revisions",
        "provider_application_grants",
        "product_install_receipts",
        "product_install_operations",
        "suite_host_leases",
        "suite_resource_references",
        "suite_resource_grants",
        "suite_resource_audit",
        "suite_setup_steps",
        "suite_slots",
        "suite_launch_tickets",
        "workflow_creator_activations",
        "workflow_vnext_definitions",
        "workflow_vnext_drafts",
        "workflow_vnext_draft_revisions",
        "workflow_vnext_published_versions",
        "workflow_vnext_instances",
        "workflow_vnext_instance_version_bindings",
        "workflow_vnext_instance_triggers",
        "workflow_vnext_state_namespaces",
        "workflow_vnext_state_items",
        "workflow_vnext_draft_state_namespaces",
        "workflow_vnext_draft_state_items",
        "workflow_vnext_runs",
        "workflow_vnext_node_attempts",
        "workflow_vnext_retry_schedules",
        "workflow_vnext_waits",
        "workflow_vnext_graph_wait_sets",
        "workflow_run_execution_grants",
        "workflow_run_provider_credential_leases",
        "workflow_vnext_maf_checkpoints",
        "workflow_vnext_service_activations",
        "workflow_vnext_service_events",
        "workflow_vnext_event_deliveries",
        "workflow_vnext_log_records",
        "workflow_vnext_log_windows",
        "workflow_vnext_lifecycle_transitions",
        "workflow_vnext_lifecycle_holds",
        "workflow_vnext_human_tasks",
        "workflow_vnext_human_task_admissions",
        "workflow_vnext_notification_actions",
        "workflow_vnext_notification_action_grants",
        "session_digest_candidate_claims",
        "memory_write_receipts",
        "project_intelligence_revisions",
        "project_intelligence_idempotency_receipts",
        "workflow_vnext_agent_event_subscriptions",
        "workflow_vnext_agent_event_deliveries"
    };

    /// <summary>
    /// On SQLite these are matched as substrings of the CREATE TABLE text; on PostgreSQL they are
    /// matched as exact names in pg_constraint. The CK_ and FK_ prefixes are not interpreted, so
    /// what kind of constraint carries a name is not checked.
    /// </summary>
    private static readonly string[] RequiredConstraints =
    {
        "CK_accounts_versions",
        "CK_recovery_credentials_keys",
        "CK_recovery_credentials_lifecycle",
        "CK_auth_principals_keys",
        "CK_auth_principals_kind",
        "FK_client_device_principal_kind",
        "CK_client_devices_push",
        "FK_machine_membership_principal_kind",
        "CK_machine_memberships_host_instance",
        "FK_execution_environment_machine",
        "CK_execution_environments_kind_format",
        "CK_execution_environments_owner",
        "FK_refresh_session_principal",
        "FK_refresh_session_replacement",
        "CK_refresh_sessions_dpop",
        "CK_refresh_sessions_replacement",
        "FK_browser_session_principal",
        "FK_browser_session_device",
        "CK_browser_sessions_expiry",
        "CK_browser_sessions_revocation",
        "FK_device_pairing_approver",
        "CK_device_pairings_content_key",
        "FK_machine_pairing_approver",
        "FK_machine_pairing_enrolled_machine",
        "CK_machine_pairings_consumed",
        "CK_machine_pairings_content_key",
        "CK_machine_pairings_host_instance",
        "FK_recovery_challenge_credential",
        "FK_security_audit_actor",
        "CK_security_audit_events_actor",
        "FK_workspace_project",
        "FK_workspace_execution_environment",
        "CK_workspaces_execution_environment",
        "FK_session_workspace_project",
        "FK_session_execution_environment",
        "CK_sessions_execution_environment",
        "CK_sessions_boolean",
        "FK_session_message_session",
        "FK_integration_preference_account",
        "FK_integration_auto_model_account",
        "CK_integration_accounts_lifecycle",
        "CK_background_tasks_state",
        "CK_background_tasks_finished_state",
        "FK_writer_lease_project",
        "FK_writer_lease_execution_environment",
        "FK_launch_witness_session",
        "FK_launch_witness_workspace",
        "CK_signing_keys_material",
        "FK_execution_grant_client_principal",
        "FK_execution_grant_execution_environment",
        "FK_execution_grant_workspace",
        "FK_execution_grant_session",
        "CK_execution_grants_hashes",
        "FK_provider_lease_provider_account",
        "FK_provider_lease_client_principal",
        "FK_provider_lease_session",
        "FK_provider_lease_execution_environment",
        "CK_provider_credential_leases_hashes",
        "CK_provider_credential_leases_versions",
        "CK_command_executions_state",
        "CK_command_executions_finished_state",
        "CK_command_executions_at_start_cleanup_pin",
        "CK_command_executions_native_started_isolation_proof",
        "CK_execution_collection_native_isolation_evidence",
        "CK_workflow_run_execution_grants_declared_workspace_root",
        "CK_execution_native_start_cleanup_receipt_state",
        "CK_execution_native_start_cleanup_receipt_fields",
        "CK_command_execution_outputs_stream",
        "CK_domain_events_identity",
        "CK_domain_events_cursor",
        "CK_domain_event_watermarks_cursors",
        "CK_workflows_identity",
        "CK_workflows_trigger",
        "CK_workflow_runs_state",
        "CK_workflow_runs_finished_state",
        "CK_workflow_triggers_identity",
        "CK_workflow_triggers_kind",
        "CK_workflow_state_namespaces_identity",
        "CK_workflow_action_receipts_status",
        "FK_workflow_state_items_namespace",
        "FK_workflow_action_receipts_run",
        "FK_workflow_event_types_owner",
        "CK_extension_event_consumers_identity",
        "CK_extension_event_consumers_cursor",
        "CK_extension_event_consumers_flags",
        "FK_extension_event_consumers_account",
        "CK_extension_event_dead_letters_identity",
        "CK_extension_event_dead_letters_cursor",
        "FK_extension_event_dead_letters_account",
        "FK_extension_event_dead_letters_consumer",
        "CK_extension_account_grants_identity",
        "CK_extension_account_grants_event",
        "CK_extension_account_grants_scope",
        "CK_extension_account_grants_flags",
        "CK_extension_account_grants_audit",
        "FK_extension_account_grants_account",
        "CK_installed_applications_identity",
        "CK_installed_applications_origin",
        "CK_installed_applications_lifecycle",
        "CK_installed_applications_payload",
        "CK_installed_applications_timestamps",
        "CK_extension_service_checkpoints_identity",
        "CK_extension_service_checkpoints_state",
        "FK_extension_service_checkpoints_account",
        "CK_extension_service_outbox_identity",
        "CK_extension_service_outbox_state",
        "FK_extension_service_outbox_account",
        "CK_app_entitlements_identity",
        "CK_app_entitlements_flags",
        "CK_user_mcp_servers_identity",
        "CK_user_mcp_servers_source",
        "CK_user_mcp_servers_proposal",
        "CK_user_mcp_servers_transport",
        "CK_user_mcp_servers_flags",
        "FK_user_mcp_servers_account",
        "CK_user_mcp_server_audit_identity",
        "CK_user_mcp_server_audit_action",
        "FK_user_mcp_server_audit_account",
        "CK_user_mcp_approval_tickets_identity",
        "CK_user_mcp_approval_tickets_digest",
        "CK_user_mcp_approval_tickets_lifetime",
        "FK_user_mcp_approval_tickets_account",
        "FK_app_entitlements_account",
        "CK_contribution_configurations_identity",
        "CK_contribution_configurations_scope",
        "CK_contribution_configurations_origin",
        "CK_contribution_configurations_state",
        "FK_contribution_configurations_account",
        "CK_contribution_configuration_revisions_identity",
        "CK_contribution_configuration_revisions_state",
        "FK_contribution_configuration_revisions_configuration",
        "FK_contribution_configuration_revisions_account",
        "CK_provider_application_grants_identity",
        "CK_provider_application_grants_timestamps",
        "FK_provider_application_grants_account",
        "CK_product_install_receipts_identity",
        "CK_product_install_receipts_digest",
        "CK_product_install_operations_state",
        "CK_suite_host_leases_identity",
        "CK_suite_resource_references_identity",
        "CK_suite_resource_grants_identity",
        "CK_suite_resource_audit_identity",
        "CK_suite_setup_steps_identity",
        "CK_suite_slots_identity",
        "CK_suite_launch_tickets_identity",
        "CK_workflow_creator_activations_identity",
        "CK_workflow_creator_activations_expiry",
        "CK_workflow_creator_activations_nonce_expiry",
        "FK_suite_resource_references_account",
        "FK_suite_resource_grants_account",
        "FK_suite_resource_audit_account",
        "CK_workflow_vnext_definitions_identity",
        "CK_workflow_vnext_definitions_lifecycle",
        "CK_workflow_vnext_drafts_identity",
        "CK_workflow_vnext_published_versions_identity",
        "CK_workflow_vnext_published_versions_immutable",
        "CK_workflow_vnext_instances_identity",
        "CK_workflow_vnext_instances_lifecycle",
        "CK_workflow_vnext_triggers_kind",
        "CK_workflow_vnext_runs_identity",
        "CK_workflow_vnext_node_attempts_identity",
        "FK_workflow_vnext_definitions_workspace",
        "FK_workflow_vnext_drafts_definition",
        "FK_workflow_vnext_versions_definition",
        "FK_workflow_vnext_instances_definition",
        "FK_workflow_vnext_instances_version",
        "FK_workflow_vnext_bindings_instance",
        "FK_workflow_vnext_bindings_version",
        "FK_workflow_vnext_triggers_instance",
        "FK_workflow_vnext_state_namespaces_instance",
        "FK_workflow_vnext_state_items_namespace",
        "CK_workflow_vnext_draft_state_namespaces_identity",
        "CK_workflow_vnext_draft_state_items_identity",
        "FK_workflow_vnext_draft_state_namespaces_run_source",
        "FK_workflow_vnext_draft_state_items_namespace",
        "FK_workflow_vnext_runs_instance",
        "FK_workflow_vnext_runs_version",
        "FK_workflow_vnext_attempts_run",
        "CK_workflow_vnext_retry_schedules_identity",
        "CK_workflow_vnext_retry_schedules_status",
        "FK_workflow_vnext_retry_schedules_run",
        "CK_workflow_vnext_service_activations_identity",
        "CK_workflow_vnext_service_activations_health",
        "FK_workflow_vnext_service_activations_instance",
        "FK_workflow_vnext_service_activations_version",
        "CK_workflow_vnext_service_events_identity",
        "FK_workflow_vnext_service_events_activation",
        "CK_workflow_vnext_log_records_identity",
        "CK_workflow_vnext_log_records_level",
        "FK_workflow_vnext_log_records_run",
        "CK_workflow_vnext_log_windows_identity",
        "CK_workflow_vnext_lifecycle_transitions_identity",
        "CK_workflow_vnext_lifecycle_transitions_command",
        "FK_workflow_vnext_lifecycle_transitions_instance",
        "CK_workflow_vnext_lifecycle_holds_identity",
        "CK_workflow_vnext_lifecycle_holds_kind",
        "FK_workflow_vnext_lifecycle_holds_instance",
        "CK_workflow_vnext_human_tasks_identity",
        "CK_workflow_vnext_waits_identity",
        "CK_workflow_vnext_waits_state",
        "CK_workflow_vnext_waits_execution_source",
        "FK_workflow_vnext_waits_run_source",
        "CK_wf_vnext_graph_wait_sets_execution_source",
        "FK_wf_vnext_graph_wait_run_source",
        "CK_workflow_vnext_maf_checkpoints_identity",
        "FK_workflow_vnext_maf_checkpoints_run",
        "CK_workflow_vnext_human_tasks_status",
        "FK_workflow_vnext_human_tasks_account",
        "FK_workflow_vnext_human_tasks_run",
        "CK_workflow_vnext_human_task_admissions_identity",
        "FK_workflow_vnext_human_task_admissions_instance",
        "CK_workflow_vnext_notification_actions_identity",
        "CK_workflow_vnext_notification_actions_state",
        "FK_workflow_vnext_notification_actions_account",
        "FK_workflow_vnext_notification_actions_task",
        "CK_workflow_vnext_notification_action_grants_identity",
        "CK_workflow_vnext_notification_action_grants_state",
        "FK_workflow_vnext_notification_action_grants_action",
        "FK_workflow_vnext_notification_action_grants_account",
        "FK_workflow_vnext_notification_action_grants_task",
        "CK_workflow_vnext_agent_event_subscriptions_identity",
        "CK_workflow_vnext_agent_event_subscriptions_status",
        "CK_workflow_vnext_agent_event_subscriptions_lease",
        "FK_workflow_vnext_agent_event_subscriptions_session",
        "FK_workflow_vnext_agent_event_subscriptions_source_version",
        "CK_workflow_vnext_agent_event_deliveries_identity",
        "CK_workflow_vnext_agent_event_deliveries_status",
        "FK_workflow_vnext_agent_event_deliveries_subscription",
        "CK_wf_vnext_graph_wait_sets_identity",
        "CK_wf_vnext_graph_wait_sets_state",
        "FK_wf_vnext_waits_graphset"
    };

    /// <summary>
    /// Matched by exact name only. UX_ and IX_ entries are treated alike, so whether an index is
    /// unique is not checked here.
    /// </summary>
    private static readonly string[] RequiredIndexes =
    {
        "IX_auth_principals_AccountId_Kind_RevokedAt",
        "IX_auth_principals_SigningPublicKey",
        "IX_machine_memberships_AccountId_HostInstanceId",
        "IX_client_devices_AccountId_PushProvider_PushToken",
        "IX_refresh_sessions_AccountId_PrincipalId_RevokedAt",
        "IX_refresh_sessions_AccountId_FamilyId",
        "IX_browser_sessions_AccountId_PrincipalId_RevokedAt",
        "IX_browser_sessions_AccountId_ClientDeviceId_RevokedAt",
        "IX_device_pairings_AccountId_State_ExpiresAt",
        "IX_device_pairings_State_ExpiresAt",
        "IX_device_pairings_SigningPublicKey",
        "IX_device_pairings_KeyExchangePublicKey",
        "IX_machine_pairings_AccountId_State_ExpiresAt",
        "IX_machine_pairings_AccountId_EnrolledMachineId",
        "IX_recovery_credentials_AccountId_RevokedAt",
        "IX_security_audit_events_AccountId_EventType_CreatedAt",
        "IX_projects_AccountId_UpdatedAt",
        "IX_projects_AccountId_ImportSourceKey",
        "IX_execution_environments_AccountId_MachineId_Kind_Name",
        "IX_workspaces_AccountId_ProjectId_ExecutionEnvironmentId",
        "IX_sessions_AccountId_Archived_LastActiveAt",
        "IX_sessions_AccountId_ExecutionEnvironmentId_LastActiveAt",
        "IX_sessions_AccountId_UpdatedAt",
        "IX_session_messages_AccountId_SessionId_Seq",
        "IX_integration_accounts_AccountId_Provider_UpdatedAt",
        "IX_integration_preferences_AccountId_Position",
        "IX_background_tasks_AccountId_State_UpdatedAt",
        "IX_background_tasks_AccountId_SessionId_UpdatedAt",
        "IX_project_writer_leases_AccountId_FencingToken",
        "IX_launch_witnesses_AccountId_SessionId",
        "IX_signing_keys_ServerIdentity_State",
        "IX_execution_grants_TokenHash",
        "IX_execution_native_start_cleanup_receipts_ExecutionClaim",
        "UX_execution_native_start_cleanup_receipts_RequestNonce",
        "IX_execution_grants_AccountId_ExecutionEnvironmentId_ExpiresAt",
        "IX_provider_credential_leases_TokenHash",
        "IX_provider_credential_leases_AccountId_SessionId_ExpiresAt",
        "IX_provider_credential_leases_AccountId_ExecutionEnvironmentId_ExpiresAt",
        "IX_provider_credential_leases_AccountId_ClientPrincipalId_ExpiresAt",
        "IX_command_executions_AccountId_IdempotencyKey",
        "IX_command_executions_AccountId_State_UpdatedAt",
        "IX_domain_events_AccountId_Cursor",
        "IX_domain_events_AccountId_OccurredAt",
        "IX_workflows_AccountId_WorkspaceId_Slug",
        "IX_workflow_revisions_AccountId_WorkflowId_Revision",
        "IX_workflow_runs_AccountId_WorkspaceId_Slug_UpdatedAt",
        "IX_workflow_triggers_AccountId_WorkspaceId_WorkflowId",
        "IX_workflow_triggers_AccountId_WorkflowId",
        "IX_workflow_triggers_AccountId_Enabled_NextFireAt",
        "IX_workflow_trigger_deliveries_AccountId_TriggerId_CreatedAt",
        "IX_workflow_state_namespaces_AccountId_WorkspaceId_WorkflowId_SchemaVersion",
        "IX_workflow_runs_AccountId_State_ClaimLeaseExpiresAt",
        "IX_extension_event_consumers_AccountId_Digest_Contribution_Type_App",
        "IX_extension_event_consumers_AccountId_Enabled_BackoffUntil",
        "IX_extension_event_dead_letters_AccountId_ConsumerId_CreatedAt",
        "IX_extension_account_grants_Account_Package_Capability_App",
        "IX_extension_account_grants_Account_Package_Capability_NoEvent",
        "IX_extension_account_grants_Package_Enabled_ExpiresAt",
        "IX_installed_applications_Host_Application",
        "IX_installed_applications_Host_Lifecycle_UpdatedAt",
        "IX_extension_service_checkpoints_due",
        "IX_extension_service_outbox_idempotency",
        "IX_extension_service_outbox_pending",
        "IX_app_entitlements_Account_App_Package_Capability",
        "IX_user_mcp_servers_Account_Name",
        "IX_user_mcp_server_audit_Account_At",
        "IX_user_mcp_approval_tickets_ProofNonce",
        "IX_user_mcp_approval_tickets_Account_ExpiresAt",
        "IX_contribution_configurations_Account_Scope_Binding",
        "IX_contribution_configurations_Account_UpdatedAt",
        "IX_contribution_configuration_revisions_Row_Revision",
        "IX_provider_application_grants_Account_Provider_App",
        "IX_product_install_receipts_Host_App_Generation",
        "IX_product_install_operations_Host_App_State",
        "IX_suite_host_leases_Host",
        "IX_suite_resource_references_Account_Kind_Id",
        "IX_suite_resource_grants_Account_App_Kind_Id",
        "IX_suite_resource_audit_Account_CreatedAt",
        "IX_suite_setup_steps_Scope_Account_App_Step",
        "IX_suite_setup_steps_Account_Scope_Step",
        "IX_suite_slots_Host_Slot",
        "IX_suite_launch_tickets_Nonce",
        "IX_suite_launch_tickets_Account_CreatedAt",
        "IX_workflow_creator_activations_NonceHash",
        "IX_workflow_creator_activations_Principal_State",
        "UX_domain_events_suite_notification_idempotency",
        "IX_workflow_vnext_definitions_AccountId_WorkspaceId_Slug",
        "IX_workflow_vnext_drafts_AccountId_DefinitionId",
        "IX_workflow_vnext_versions_AccountId_DefinitionId_VersionNumber",
        "IX_workflow_vnext_instances_AccountId_WorkspaceId_Slug",
        "IX_workflow_vnext_instances_AccountId_VersionId",
        "IX_workflow_vnext_bindings_AccountId_InstanceId_BoundAt",
        "IX_workflow_vnext_triggers_AccountId_InstanceId",
        "IX_workflow_vnext_state_namespaces_AccountId_InstanceId",
        "IX_workflow_vnext_draft_state_namespaces_AccountId_RunId",
        "IX_workflow_vnext_draft_state_namespaces_run_source",
        "IX_workflow_vnext_runs_AccountId_InstanceId_UpdatedAt",
        "IX_workflow_vnext_attempts_AccountId_RunId_NodeId_AttemptNumber",
        "IX_workflow_vnext_retry_schedules_AccountId_RunId_NodeId_AttemptNumber",
        "IX_workflow_vnext_retry_schedules_AccountId_IdempotencyKey",
        "IX_workflow_vnext_retry_schedules_AccountId_Status_DueAt",
        "IX_workflow_vnext_service_activations_AccountId_InstanceId",
        "IX_workflow_vnext_service_events_AccountId_ActivationId_CreatedAt",
        "IX_workflow_vnext_service_events_AccountId_ActivationId_DeliveryKey",
        "IX_workflow_vnext_log_records_AccountId_RunId_Sequence",
        "IX_workflow_vnext_log_records_AccountId_InstanceId_CreatedAt",
        "IX_workflow_vnext_log_records_AccountId_ExpiresAt",
        "IX_workflow_vnext_log_records_AccountId_Level_CreatedAt",
        "IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CreatedAt",
        "IX_workflow_vnext_lifecycle_transitions_AccountId_InstanceId_CommandId",
        "IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Work",
        "IX_workflow_vnext_lifecycle_holds_AccountId_InstanceId_Status",
        "IX_workflow_vnext_human_tasks_AccountId_CreateKey",
        "IX_workflow_vnext_waits_AccountId_RunId_NodeId",
        "IX_workflow_vnext_waits_run_source",
        "IX_wf_vnext_graph_wait_run_source",
        "IX_workflow_vnext_maf_checkpoints_RunOrder",
        "IX_workflow_vnext_waits_AccountId_IdempotencyKey",
        "IX_workflow_vnext_waits_AccountId_Status_DueAt",
        "IX_workflow_vnext_waits_AccountId_RunId_Status_ContinuationRunRevision",
        "IX_workflow_vnext_human_tasks_AccountId_RunId_Status_ContinuationRunRevision",
        "IX_workflow_vnext_human_tasks_AccountId_RunId_NodeId_CreatedAt",
        "IX_workflow_vnext_human_tasks_AccountId_Status_ExpiresAt",
        "IX_workflow_vnext_notification_actions_AccountId_NotificationId_ChoiceId",
        "IX_workflow_vnext_notification_actions_AccountId_Source_Idempotency_Choice",
        "UX_workflow_vnext_notification_actions_TokenHash",
        "IX_workflow_vnext_notification_actions_AccountId_TaskId_State",
        "UX_workflow_vnext_notification_action_grants_TokenHash",
        "IX_workflow_vnext_notification_action_grants_AccountId_ActionId_State",
        "IX_workflow_vnext_notification_action_grants_AccountId_TaskId_State",
        "IX_wf_vnext_aes_acct_sess_status",
        "IX_wf_vnext_aes_acct_status_updated",
        "IX_wf_vnext_agent_event_subscription_active_identity",
        "IX_wf_vnext_aed_acct_sub_cursor",
        "IX_wf_vnext_aed_acct_status_updated",
        "IX_wf_vnext_waits_graphset_status",
        "IX_wf_vnext_graph_wait_active",
        "IX_wf_vnext_graph_wait_retention"
    };

    /// <summary>
    /// Keys are table names and values are column names as the catalog reports them, compared
    /// case-sensitively. Only the listed columns are checked, and extra columns pass.
    /// ProviderFallbackEnabled under accounts is the column ReconcileMutableBaselineAsync adds to
    /// older baselines.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RequiredColumns =
        new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["accounts"] = new[]
            {
                "Id", "SecurityVersion", "PolicyVersion", "NextWriterFencingToken", "ProviderFallbackEnabled"
            },
            ["auth_principals"] = new[]
            {
                "Id", "AccountId", "Kind", "SigningPublicKey", "KeyExchangePublicKey", "CredentialVersion",
                "RevokedAt"
            },
            ["client_devices"] = new[]
            {
                "Id", "AccountId", "PrincipalId", "PrincipalKind", "Product"
            },
            ["machine_memberships"] = new[]
            {
                "Id", "AccountId", "PrincipalId", "PrincipalKind", "HostInstanceId", "ProjectRoot"
            },
            ["execution_environments"] = new[]
            {
                "Id", "AccountId", "MachineId", "Kind", "Name", "IsDefault", "Backend", "LifecycleState",
                "HealthStatus", "PersistentStorageId", "CapabilitiesJson"
            },
            ["refresh_sessions"] = new[]
            {
                "TokenHash", "AccountId", "PrincipalId", "FamilyId", "DpopJkt", "ExpiresAt",
                "ReplacedByTokenHash"
            },
            ["browser_sessions"] = new[]
            {
                "SessionIdHash", "AccountId", "PrincipalId", "ClientDeviceId", "ProofPublicKey",
                "IdleExpiresAt", "AbsoluteExpiresAt", "RevokedAt"
            },
            ["device_pairings"] = new[]
            {
                "Id", "AccountId", "ApprovingDeviceId", "ClaimSecretHash", "State", "ExpiresAt"
            },
            ["machine_pairings"] = new[]
            {
                "Id", "AccountId", "ApprovingDeviceId", "ClaimSecretHash", "State", "SigningPublicKey",
                "KeyExchangePublicKey", "HostInstanceId", "ExpiresAt"
            },
            ["recovery_credentials"] = new[]
            {
                "Id", "AccountId", "Version", "SigningPublicKey", "EncryptionPublicKey", "RevokedAt"
            },
            ["recovery_challenges"] = new[]
            {
                "Id", "AccountId", "RecoveryCredentialId", "Value", "ExpiresAt"
            },
            ["security_audit_events"] = new[]
            {
                "Id", "AccountId", "ActorPrincipalId", "ActorKind", "EventType", "Outcome",
                "ResourceIdHash", "CreatedAt"
            },
            ["signing_keys"] = new[]
            {
                "Id", "ServerIdentity", "Algorithm", "PublicKey", "ProtectedPrivateKey", "State", "NotBefore"
            },
            ["projects"] = new[] { "Id", "AccountId", "Title", "ImportSourceKey" },
            ["workspaces"] = new[]
            {
                "Id", "AccountId", "ProjectId", "ExecutionEnvironmentId", "State", "SyncRevision"
            },
            ["sessions"] = new[]
            {
                "Id", "AccountId", "ProjectId", "WorkspaceId", "ExecutionEnvironmentId", "Active", "Archived"
            },
            ["session_messages"] = new[]
            {
                "Id", "AccountId", "SessionId", "Seq", "ContentCiphertext"
            },
            ["user_kv_store"] = new[] { "AccountId", "Key", "Version" },
            ["integration_accounts"] = new[]
            {
                "Id", "AccountId", "Provider", "MachineId", "AuthMethodId", "ScopesProviderObserved"
            },
            ["integration_preferences"] =
                new[] { "AccountId", "IntegrationAccountId", "Position" },
            ["integration_auto_models"] =
                new[] { "AccountId", "IntegrationAccountId", "Model" },
            ["background_tasks"] = new[]
            {
                "Id", "AccountId", "Kind", "ExecutionEnvironmentId", "State", "Title", "ProducerVersion",
                "ProducerKind", "CreatedAt", "UpdatedAt"
            },
            ["project_writer_leases"] = new[]
            {
                "AccountId", "ProjectId", "ExecutionEnvironmentId", "FencingToken", "ExpiresAt"
            },
            ["launch_witnesses"] = new[]
            {
                "EventId", "AccountId", "SessionId", "MachineId", "WorkspaceId", "ProjectId"
            },
            ["execution_grants"] = new[]
            {
                "Id", "AccountId", "ClientPrincipalId", "ExecutionEnvironmentId", "ProjectId", "WorkspaceId",
                "SessionId", "TokenHash", "WriterFencingToken", "AccountSecurityVersion", "PolicyVersion",
                "ExpiresAt", "RevokedAt"
            },
            ["provider_credential_leases"] = new[]
            {
                "Id", "AccountId", "ClientPrincipalId", "ClientPrincipalKind", "ProviderAccountId",
                "SessionId", "ExecutionEnvironmentId", "TokenHash", "NonceHash", "SealedCredential",
                "WriterFencingToken", "AccountSecurityVersion", "PolicyVersion", "ClientCredentialVersion",
                "MachineCredentialVersion", "ExpiresAt", "ClaimedAt", "RevokedAt"
            },
            ["workflow_run_execution_grants"] = new[]
            {
                "Id", "AccountId", "WorkflowPrincipalId", "WorkflowId", "RunId", "InstanceId",
                "ExecutionSourceKind", "ExecutionSourceId", "VersionId", "ProjectId", "WorkspaceId",
                "MachineId", "ExecutionEnvironmentId", "SessionId", "NodeId", "AttemptNumber",
                "OperationKey", "ExecutionOwner", "WorkspaceRoot", "DeclaredWorkspaceRoot", "TokenHash",
                "NonceHash", "AllowedOperationsJson", "AllowedRootsJson", "ProviderLeaseIdsJson",
                "WriterFencingToken", "AccountSecurityVersion", "PolicyVersion", "MachineCredentialVersion",
                "IssuedAt", "ExpiresAt", "RevokedAt", "RevocationReason", "Purpose", "TargetId",
                "DraftExecutionSourceId", "ExecutionId", "WorkId", "AttemptId", "ResultId",
                "InvocationDigest", "WorkIdentityDigest", "PlanDigest", "ResultOperationIntentId",
                "ResultOperation", "ProducerIntentId", "ProducerExecutionId", "ProducerResultId",
                "ProducerAttemptId", "ProducerManifestDigest", "ResultConsumptionPolicyDigest",
                "PublishedResultIntentDigest", "PublishedPermissionsDigest", "ReferenceKind", "ReferenceId",
                "ReferenceIntentId"
            },
            ["workflow_run_provider_credential_leases"] = new[]
            {
                "Id", "AccountId", "WorkflowPrincipalId", "WorkflowId", "RunId", "InstanceId",
                "ExecutionSourceKind", "ExecutionSourceId", "VersionId", "ProjectId", "WorkspaceId",
                "MachineId", "ExecutionEnvironmentId", "SessionId", "NodeId", "AttemptNumber",
                "OperationKey", "ExecutionOwner", "ProviderAccountId",
                "ProviderAccountCredentialFingerprint", "BootstrapApplicationId", "TokenHash", "NonceHash",
                "SealedCredential", "Model", "Capability", "WriterFencingToken", "AccountSecurityVersion",
                "PolicyVersion", "MachineCredentialVersion", "IssuedAt", "ExpiresAt", "ClaimedAt",
                "RevokedAt", "RevocationReason"
            },
            ["command_executions"] = new[]
            {
                "Id", "AccountId", "MachineId", "TargetId", "State", "IdempotencyKey", "PayloadHash",
                "Command", "Cwd", "TimeoutMs", "AttemptCount", "CreatedAt", "UpdatedAt",
                "WorkIdentityJson", "InvocationDigest", "CanonicalInvocationJson",
                "CanonicalWorkPlanJson", "CanonicalWorkPlanDigest", "OriginalExecutionOwner",
                "NativeAdmissionLeaseId", "NativeAdmissionClaimId", "ExecutionProfile",
                "AtStartCleanupPinJson", "AtStartCleanupPinDigest", "NativeStartedIsolationProofJson"
            },
            ["execution_native_at_start_cleanup_receipts"] = new[]
            {
                "EvidenceDigest", "PinDigest", "PinJson", "AccountId", "MachineId", "TargetId",
                "ExecutionId", "ClaimId", "AdmissionLeaseId", "AdmissionReservationDigest",
                "CommandState", "CommandFinishedAtUnixMilliseconds", "CommandUpdatedAtUnixMilliseconds",
                "MachinePrincipalId", "MachineCredentialVersion", "MachineAccountSecurityVersion",
                "RequestNonce", "IssuedAtUnixMilliseconds", "ExpiresAtUnixMilliseconds", "RequestDigest",
                "State", "ProofKind", "ObservedAtUnixMilliseconds", "ConsumedAtUnixMilliseconds",
                "OwnerGeneration", "AdmissionReleasedAtUnixMilliseconds",
                "AcknowledgedAtUnixMilliseconds", "CreatedAtUnixMilliseconds"
            },
            ["execution_native_live_scope_challenges"] = new[]
            {
                "Nonce", "Purpose", "RequestDigest", "AccountId", "MachineId", "TargetId",
                "ExecutionId", "RunId", "NodeId", "AttemptNumber", "AttemptId", "OperationKey",
                "ObservedRunOwner", "ObservedRunLeaseExpiresAtUnixMilliseconds",
                "ObservedRunRevision", "ClaimLeaseExpiresAtUnixMilliseconds", "ClaimId",
                "AdmissionLeaseId", "AdmissionClaimId", "AdmissionReservationDigest",
                "MachinePrincipalId", "MachineCredentialVersion", "AccountSecurityVersion",
                "PolicyVersion", "MachineBindingGeneration", "GrantId", "GrantGeneration",
                "WriterFencingToken", "WorkIdentityDigest", "PayloadHash",
                "CanonicalWorkPlanDigest", "InvocationDigest", "PlanVersion", "NativeOperationId",
                "PinJson", "PinDigest", "ProposedControllerOwner", "IssuedAtUnixMilliseconds",
                "ExpiresAtUnixMilliseconds", "State", "ProofKind", "ObservedAtUnixMilliseconds",
                "KernelScopeProcessCount", "OwnerGeneration", "ConsumedAtUnixMilliseconds",
                "CreatedAtUnixMilliseconds"
            },
            ["execution_artifact_collection_receipts"] = new[]
            {
                "Id", "AccountId", "ExecutionId", "AuthenticatedPrincipalId", "MachineId", "TargetId",
                "ClaimId", "WorkIdentityDigest", "InvocationDigest", "InputDigest", "ContentDigest",
                "InputSizeBytes", "ContentSizeBytes", "IssuedAtUnixMilliseconds",
                "ExpiresAtUnixMilliseconds", "ConsumedAtUnixMilliseconds",
                "NativeIsolationEvidenceJson"
            },
            ["execution_result_references"] = new[]
            {
                "ReferenceId", "AccountId", "ResultId", "ProducerAttemptId", "ProducerManifestDigest",
                "ConsumerRunId", "ConsumerNodeId", "ConsumerAttemptId", "ConsumerWorkIdentityDigest",
                "ConsumerInvocationDigest", "ConsumerOperationKey", "ConsumerGrantId",
                "ConsumerGrantGeneration", "ConsumerWriterFencingToken", "ReferenceKind",
                "ReferenceIntentId", "ProducerIntentId", "PublishedVersionId",
                "PublishedPermissionsDigest", "CreatedAtUnixMilliseconds", "RevokedAtUnixMilliseconds",
                "RevokedByOperationKey", "RevokedByGrantId", "RevokedByGrantGeneration",
                "RevokedByIntentId"
            },
            ["execution_source_repositories"] = new[]
            {
                "Id", "AccountId", "ProjectId", "RepositoryId", "CanonicalRepositoryUrl", "CredentialMode",
                "CredentialHandle", "CredentialRevision", "State", "CreatedAt", "UpdatedAt"
            },
            ["execution_source_closures"] = new[]
            {
                "AccountId", "ProjectId", "RepositoryId", "CommitSha", "TreeSha", "SourceClosureDigest",
                "RepositoryUrl", "CredentialRevision", "SubmodulePolicy", "LfsPolicy", "SubmodulesJson",
                "LfsObjectsJson", "MaterializerContractVersion", "VerifiedAt"
            },
            ["command_execution_outputs"] = new[]
            {
                "ExecutionId", "AccountId", "Stream", "Sequence", "Text", "Truncated", "CreatedAt"
            },
            ["domain_events"] =
                new[]
                {
                    "Id", "AccountId", "Cursor", "Type", "SchemaVersion", "OccurredAt",
                    "SubjectKind", "SubjectId", "Producer", "IdempotencyKey", "DataJson",
                    "ProvenanceJson", "CreatedAt"
                },
            ["domain_event_watermarks"] =
                new[] { "AccountId", "NextCursor", "OldestCursor", "UpdatedAt" },
            ["workflows"] =
                new[]
                {
                    "Id", "AccountId", "ProjectId", "WorkspaceId", "Slug", "Name", "Revision",
                    "ContentHash", "DocumentJson", "TriggerKind", "Enabled", "CreatedAt", "UpdatedAt"
                },
            ["workflow_revisions"] =
                new[]
                {
                    "Id", "AccountId", "WorkflowId", "Revision", "ContentHash", "DocumentJson",
                    "CreatedAt"
                },
            ["workflow_runs"] =
                new[]
                {
                    "Id", "AccountId", "WorkspaceId", "WorkflowId", "Slug", "Revision", "State",
                    "TriggerKind", "InputJson", "CreatedAt", "UpdatedAt"
                },
            ["workflow_run_nodes"] =
                new[] { "RunId", "AccountId", "NodeId", "State", "UpdatedAt" },
            ["workflow_triggers"] =
                new[]
                {
                    "Id", "AccountId", "WorkspaceId", "WorkflowId", "Slug", "Kind", "Enabled",
                    "CreatedAt", "UpdatedAt"
                },
            ["workflow_trigger_deliveries"] =
                new[] { "AccountId", "DeliveryKey", "TriggerId", "RunId", "CreatedAt" },
            ["workflow_state_namespaces"] =
                new[]
                {
                    "Id", "AccountId", "WorkspaceId", "WorkflowId", "SchemaVersion", "SchemaJson",
                    "MigratedAt"
                },
            ["workflow_state_items"] =
                new[] { "AccountId", "NamespaceId", "Key", "ValueJson", "Version", "UpdatedAt" },
            ["workflow_action_receipts"] =
                new[]
                {
                    "AccountId", "IdempotencyKey", "RunId", "NodeId", "Action", "Status", "OutcomeJson"
                },
            ["workflow_event_types"] =
                new[] { "AccountId", "Type", "SchemaVersion", "SchemaJson", "OwnerWorkflowId", "Scope", "CreatedAt" },
            ["extension_event_consumers"] = new[]
            {
                "Id", "AccountId", "PackageId", "PackageDigest", "ContributionId", "ApplicationId",
                "ComponentId", "ExportIdentity", "EventType", "SchemaVersion", "SchemaVersions",
                "Enabled", "Cursor", "AttemptCount", "DeadLetterCount", "Quarantined",
                "CausationDepthLimit", "PublisherPackageId", "PublisherKinds", "CreatedAt", "UpdatedAt"
            },
            ["extension_event_dead_letters"] = new[]
            {
                "Id", "AccountId", "ConsumerId", "PackageId", "PackageDigest", "ContributionId",
                "EventCursor", "ReasonCode", "AttemptCount", "CreatedAt"
            },
            ["extension_account_grants"] = new[]
            {
                "Id", "AccountId", "PackageId", "PackageDigest", "Capability", "ContributionId",
                "ApplicationId", "ComponentId", "ExportIdentity", "EventType", "SchemaVersions",
                "PublisherPackageId", "PublisherKinds", "ScopeJson", "Enabled", "Temporary",
                "ExpiresAt", "CreatedAt", "UpdatedAt", "GrantedBy", "GrantedAt", "RevokedAt",
                "RevokedBy", "RevocationReason"
            },
            ["installed_applications"] = new[]
            {
                "Id", "HostInstanceId", "ApplicationId", "Origin", "PackageId", "PackageDigest",
                "ProductVersion", "Lifecycle", "CreatedAt", "UpdatedAt"
            },
            ["extension_service_checkpoints"] = new[]
            {
                "AccountId", "PackageId", "PackageDigest", "ContributionId", "IntervalMs",
                "CheckpointJson", "Status", "Generation", "LeaseId", "LeaseExpiresAt", "NextRunAt",
                "InitializedAt", "LastStartedAt", "LastSucceededAt", "ConsecutiveFailures",
                "LastErrorCode", "CreatedAt", "UpdatedAt"
            },
            ["extension_service_outbox"] = new[]
            {
                "Id", "AccountId", "PackageId", "PackageDigest", "ContributionId",
                "RequiresServiceActivation", "Producer", "EventType", "SchemaVersion", "SubjectKind",
                "SubjectId", "DataJson", "IdempotencyKey", "Status", "DomainEventId",
                "DomainEventCursor", "Attempts", "RetryAt", "CreatedAt", "UpdatedAt"
            },
            ["user_mcp_servers"] = new[]
            {
                "Id", "AccountId", "Name", "Source", "SourceName", "SourceVersion", "SourceDigest",
                "ProposalDigest", "ProposalJson", "Transport", "Command", "ArgsJson", "Url",
                "ConfiguredEnvJson", "Enabled", "Revision", "ConsentedBy", "ConsentedAt", "CreatedAt",
                "UpdatedAt", "DisabledAt"
            },
            ["user_mcp_server_audit"] = new[]
            {
                "Id", "AccountId", "ServerId", "ServerName", "Action", "ActorPrincipalId",
                "ProposalDigest", "Detail", "At"
            },
            ["user_mcp_approval_tickets"] = new[]
            {
                "Id", "AccountId", "PrincipalId", "ApplicationId", "HostInstanceId", "ProposalDigest",
                "ProofNonce", "IssuedAt", "ExpiresAt", "ConsumedAt", "ConsumedServerId"
            },
            ["app_entitlements"] = new[]
            {
                "Id", "AccountId", "ApplicationId", "PackageId", "PackageDigest", "Capability",
                "ContributionId", "Enabled", "ExpiresAt", "CreatedAt", "UpdatedAt"
            },
            ["contribution_configurations"] = new[]
            {
                "Id", "AccountId", "Scope", "ResourceId", "PackageId", "PackageDigest",
                "ContributionId", "ConfigurationId", "SchemaVersion", "SchemaJson", "NormalizedJson",
                "SecretSlotsJson", "Origin", "Revision", "ETag", "ValidationState", "CreatedAt",
                "UpdatedAt"
            },
            ["contribution_configuration_revisions"] = new[]
            {
                "Id", "ConfigurationRowId", "AccountId", "Revision", "SchemaVersion", "SchemaJson",
                "NormalizedJson", "SecretSlotsJson", "Origin", "ValidationState", "CreatedAt"
            },
            ["provider_application_grants"] = new[]
            {
                "Id", "AccountId", "ProviderAccountId", "ApplicationId", "CreatedByApplicationId",
                "Enabled", "ExpiresAt", "CreatedAt"
            },
            ["product_install_receipts"] = new[]
            {
                "Id", "HostInstanceId", "ApplicationId", "Origin", "ArtifactDigest", "TrustedSigner",
                "AttestationIdentityDigest", "AttestationCanonicalizationVersion", "VerifiedAt",
                "InstalledRoot", "SignedAttestationJson", "InstallationGeneration", "Lifecycle",
                "CreatedAt"
            },
            ["product_install_operations"] = new[]
            {
                "Id", "HostInstanceId", "ApplicationId", "Operation", "State", "FromGeneration",
                "ToGeneration", "CreatedAt", "UpdatedAt"
            },
            ["suite_host_leases"] = new[]
            {
                "Id", "HostInstanceId", "ProcessGraphId", "Generation", "CreatedAt", "UpdatedAt"
            },
            ["suite_resource_references"] = new[]
            {
                "Id", "AccountId", "Kind", "ResourceId", "CreatedAt", "UpdatedAt"
            },
            ["suite_resource_grants"] = new[]
            {
                "Id", "AccountId", "ApplicationId", "PrincipalId", "Kind", "ResourceId", "Enabled",
                "CreatedAt", "UpdatedAt"
            },
            ["suite_resource_audit"] = new[] { "Id", "AccountId", "Action", "Kind", "ResourceId", "CreatedAt" },
            ["suite_setup_steps"] = new[]
            {
                "Id", "Scope", "StepId", "Version", "Required", "Retryable", "State",
                "CompletionGeneration", "CreatedAt", "UpdatedAt"
            },
            ["suite_slots"] = new[] { "Id", "HostInstanceId", "SlotId", "Owner", "CreatedAt", "UpdatedAt" },
            ["suite_launch_tickets"] = new[]
            {
                "Id", "AccountId", "CallerApplicationId", "TargetApplicationId", "PrincipalId", "Action",
                "Route", "HostInstanceId", "Nonce", "ExpiresAt", "CreatedAt", "TargetOrigin",
                "TargetPackageId", "TargetArtifactDigest", "TargetProductVersion",
                "TargetLaunchEntryPointId", "TargetHandoffProtocol", "TargetIdentityDigest",
                "RejectedAt", "RejectionCode", "SupersededAt"
            },
            ["workflow_vnext_definitions"] = new[]
            {
                "Id", "AccountId", "ProjectId", "WorkspaceId", "Slug", "Name", "Revision",
                "LifecycleStatus", "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_drafts"] = new[]
            {
                "Id", "AccountId", "DefinitionId", "Revision", "GraphJson", "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_draft_revisions"] = new[]
            {
                "Id", "AccountId", "DraftId", "DefinitionId", "Revision", "GraphJson", "CreatedAt"
            },
            ["workflow_vnext_published_versions"] = new[]
            {
                "Id", "AccountId", "DefinitionId", "VersionNumber", "ContentHash", "Immutable",
                "GraphJson", "RuntimeJson", "PermissionsJson", "InstanceInputSchemaJson",
                "RunInputSchemaJson", "OutputSchemaJson", "CreatedAt"
            },
            ["workflow_vnext_instances"] = new[]
            {
                "Id", "AccountId", "ProjectId", "WorkspaceId", "DefinitionId", "VersionId", "Slug",
                "Revision", "LifecycleStatus", "DesiredState", "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_instance_version_bindings"] = new[]
            {
                "Id", "AccountId", "InstanceId", "VersionId", "BindingKind", "BoundAt"
            },
            ["workflow_vnext_instance_triggers"] = new[]
            {
                "Id", "AccountId", "InstanceId", "Kind", "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_state_namespaces"] = new[]
            {
                "Id", "AccountId", "WorkspaceId", "InstanceId", "SchemaVersion", "SchemaJson",
                "MigratedAt"
            },
            ["workflow_vnext_state_items"] = new[]
            {
                "AccountId", "NamespaceId", "Key", "ValueJson", "Version", "UpdatedAt"
            },
            ["workflow_vnext_draft_state_namespaces"] = new[]
            {
                "Id", "AccountId", "RunId", "WorkspaceId", "ExecutionSourceKind",
                "ExecutionSourceId", "SchemaVersion", "SchemaJson", "MigratedAt"
            },
            ["workflow_vnext_draft_state_items"] = new[]
            {
                "AccountId", "NamespaceId", "Key", "ValueJson", "Version", "UpdatedAt"
            },
            ["workflow_vnext_runs"] = new[]
            {
                "Id", "AccountId", "WorkspaceId", "InstanceId", "VersionId", "State", "TriggerKind",
                "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_node_attempts"] = new[]
            {
                "Id", "AccountId", "RunId", "NodeId", "AttemptNumber", "State", "CreatedAt"
            },
            ["workflow_vnext_retry_schedules"] = new[]
            {
                "Id", "AccountId", "RunId", "NodeId", "TargetNodeId", "AttemptNumber", "MaxAttempts",
                "DueAt", "Status", "Released", "IdempotencyKey", "EffectStatus", "CreatedAt",
                "UpdatedAt"
            },
            ["workflow_vnext_service_activations"] = new[]
            {
                "Id", "AccountId", "InstanceId", "VersionId", "DesiredState", "ObservedState",
                "Health", "CheckpointJson", "CursorJson", "CreatedAt", "UpdatedAt"
            },
            ["workflow_creator_activations"] = new[]
            {
                "Id", "AccountId", "CodePrincipalId", "LaunchTicketId", "ApplicationId",
                "HostInstanceId", "LifecycleGeneration", "WorkflowSigningPublicKey",
                "WorkflowKeyExchangePublicKey", "WorkflowDpopPublicKey", "NonceHash",
                "WorkflowPrincipalId", "WorkflowDeviceId", "State", "ExpiresAt", "NonceExpiresAt",
                "CreatedAt", "ConsumedAt", "RevokedAt"
            },
            ["workflow_vnext_service_events"] = new[]
            {
                "Id", "AccountId", "ActivationId", "InstanceId", "EventType", "CreatedAt"
            },
            ["workflow_vnext_log_records"] = new[]
            {
                "Id", "AccountId", "ApplicationId", "DefinitionId", "VersionId", "InstanceId", "RunId",
                "Level", "Source", "EventKind", "Message", "Sequence", "CreatedAt", "ExpiresAt"
            },
            ["workflow_vnext_log_windows"] =
                new[] { "AccountId", "RunId", "WindowStart", "Count" },
            ["workflow_vnext_lifecycle_transitions"] = new[]
            {
                "Id", "AccountId", "InstanceId", "Command", "FromDesired", "ToDesired", "FromObserved",
                "ToObserved", "CreatedAt"
            },
            ["workflow_vnext_lifecycle_holds"] = new[]
            {
                "Id", "AccountId", "InstanceId", "WorkKind", "WorkId", "HoldKind", "Status", "Action",
                "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_waits"] = new[]
            {
                "Id", "AccountId", "ProjectId", "WorkspaceId", "RunId", "InstanceId", "VersionId",
                "ExecutionSourceKind", "ExecutionSourceId", "NodeId", "AttemptId", "IsGraphWait",
                "GraphWaitSetId", "WaitKind", "DueAt", "Status", "ResumeToken", "LeaseOwner",
                "LeaseExpiresAt", "FenceGeneration", "ContinuationNodeId",
                "ContinuationInputJson", "ContinuationRunRevision"
            },
            ["workflow_vnext_graph_wait_sets"] = new[]
            {
                "Id", "AccountId", "RunId", "InstanceId", "VersionId", "ExecutionSourceKind",
                "ExecutionSourceId", "ExpectedWaitCount", "Status", "CreatedAt", "UpdatedAt",
                "RetentionExpiresAt"
            },
            ["workflow_vnext_maf_checkpoints"] = new[]
            {
                "AccountId", "RunId", "SessionId", "CheckpointId", "ParentCheckpointId",
                "CheckpointJson", "CreatedAt"
            },
            ["workflow_vnext_human_tasks"] = new[]
            {
                "Id", "AccountId", "InstanceId", "RunId", "NodeId", "CreateKey", "Status",
                "Version", "ExpiresAt", "CreatedAt", "UpdatedAt", "RecordJson",
                "ContinuationNodeId", "ContinuationInputJson", "ContinuationRunRevision"
            },
            ["workflow_vnext_human_task_admissions"] = new[]
            {
                "AccountId", "InstanceId", "Paused", "UpdatedAt"
            },
            ["workflow_vnext_notification_actions"] = new[]
            {
                "Id", "AccountId", "NotificationId", "TaskId", "ChoiceId", "TokenHash",
                "SourceApplicationId", "SourcePrincipalId", "IdempotencyKey", "DeepLink",
                "State", "TaskVersion", "BindingVersion", "ExpiresAt", "CreatedAt",
                "UpdatedAt", "ResolvedAt"
            },
            ["workflow_vnext_notification_action_grants"] = new[]
            {
                "Id", "AccountId", "ActionId", "NotificationId", "TaskId", "ChoiceId", "TokenHash",
                "State", "TaskVersion", "IssuedAt", "ExpiresAt", "UpdatedAt", "RevokedAt"
            },
            ["session_digest_candidate_claims"] = new[]
            {
                "Id", "AccountId", "WorkspaceId", "SessionId", "CandidateId", "Status",
                "RequestDigest", "MemoryWriteOperationId", "Attempt", "ClaimedAt", "UpdatedAt"
            },
            ["memory_write_receipts"] = new[]
            {
                "AccountId", "OperationId", "WorkspaceId", "Provider", "EntityType", "Status",
                "ProviderEventId", "ProviderMemoryId", "AttemptCount", "NextPollAt", "CreatedAt",
                "UpdatedAt", "ResolvedAt"
            },
            ["project_intelligence_revisions"] = new[]
            {
                "Id", "AccountId", "ProjectId", "RecordKind", "RecordId", "Revision",
                "PredecessorRevision", "IsCurrent", "ScopeJson", "PayloadJson", "CreatedAt",
                "CreatedBy", "IdempotencyKey"
            },
            ["project_intelligence_idempotency_receipts"] = new[]
            {
                "Id", "AccountId", "ProjectId", "IdempotencyKey", "RequestDigest", "Status",
                "ResultJson", "CreatedAt", "UpdatedAt"
            },
            ["workflow_vnext_agent_event_subscriptions"] = new[]
            {
                "AccountId", "Id", "SourceVersionId", "SourceDefinitionId", "SourceEventType",
                "SourceSchemaVersion", "SessionId", "ProjectId", "WorkspaceId",
                "ExecutionEnvironmentId", "TargetId", "MachineId", "AgentId", "GrantPrincipalId",
                "GrantClientDeviceId", "GrantApplicationId", "InstructionTemplate",
                "PayloadMappingJson", "Cursor", "Status", "GrantedAt", "RevokedAt", "CreatedAt",
                "UpdatedAt"
            },
            ["workflow_vnext_agent_event_deliveries"] = new[]
            {
                "AccountId", "Id", "SubscriptionId", "EventId", "Cursor", "EventEnvelopeJson",
                "TurnId", "Status", "MessageId", "Sequence", "LastError", "CreatedAt",
                "UpdatedAt", "LastStatusAt"
            }
        };

}
