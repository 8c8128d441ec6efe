using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Dramenex.Cell.Db;
using Microsoft.Data.Sqlite;
using Xunit;

public sealed class CellDatabaseBootstrapTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cell-db-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private CellDatabaseOptions SqliteOptions() => new()
    {
        HomeDirectory = _home,
        DatabasePath = Path.Combine(_home, "dramenex.db"),
        Provider = CellDatabaseProviderKind.Sqlite,
    };

    private void Execute(CellDatabaseOptions options, string sql)
    {
        Directory.CreateDirectory(_home);
        using var connection = new SqliteConnection("Data Source=" + options.DatabasePath);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    [Theory]
    [InlineData("CREATE TABLE \"__EFMigrationsHistory\" (\"MigrationId\" TEXT PRIMARY KEY, \"ProductVersion\" TEXT NOT NULL); "
        + "INSERT INTO \"__EFMigrationsHistory\" VALUES ('20250101000000_SomethingOlder', '9.0.0');",
        "predates managed execution environments")]
    [InlineData("CREATE TABLE notes (id INTEGER PRIMARY KEY);", "no recognized schema baseline")]
    public void Ensure_RefusesDatabasesOffTheMigrationPath(string existingSchema, string reason)
    {
        var options = SqliteOptions();
        Execute(options, existingSchema);

        var error = Assert.Throws<InvalidOperationException>(() => CellDatabaseBootstrap.Ensure(options));

        Assert.StartsWith("cell_database_reset_required:", error.Message);
        Assert.Contains(reason, error.Message);
    }

    // Every column the EF model maps exists on a freshly migrated database, so queries and
    // inserts through the model do not fail on a missing column.
    [Fact]
    public void MigratedSchemaHoldsEveryModelColumn()
    {
        var options = SqliteOptions();
        CellDatabaseBootstrap.Ensure(options);
        using var db = new CellDbContext(new DbContextOptionsBuilder<CellDbContext>().UseSqlite("Data Source=" + options.DatabasePath).Options);
        using var connection = new SqliteConnection("Data Source=" + options.DatabasePath);
        connection.Open();
        var missing = new List<string>();
        foreach (var entity in db.Model.GetEntityTypes())
        {
            var table = entity.GetTableName();
            if (table is null) continue;
            var columns = new HashSet<string>();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT name FROM pragma_table_info($table)";
                command.Parameters.AddWithValue("$table", table);
                using var reader = command.ExecuteReader();
                while (reader.Read()) columns.Add(reader.GetString(0));
            }
            var store = Microsoft.EntityFrameworkCore.Metadata.StoreObjectIdentifier.Table(table, entity.GetSchema());
            foreach (var property in entity.GetProperties())
            {
                var column = property.GetColumnName(store);
                if (column is not null && !columns.Contains(column)) missing.Add(table + "." + column);
            }
        }
        Assert.Empty(missing);
    }
}

public sealed class CellDatabaseMigrationTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cell-db-mig-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    // The checked-in chain applies on an empty SQLite file, baseline first, including the
    // migrations whose table rebuilds SQLite performs from the live table; a second run has
    // nothing left to apply.
    [Fact]
    public void Migrations_ApplyOnAnEmptySqliteFile_BaselineFirst_AndASecondRunHasNothingPending()
    {
        var options = CellDbContextFactory.CreateOptions(new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        });

        using (var context = new CellDbContext(options))
        {
            context.Database.Migrate();
            Assert.Equal("20260801020216_InitialManagedExecutionEnvironments", context.Database.GetAppliedMigrations().First());
        }

        using (var context = new CellDbContext(options))
        {
            Assert.Empty(context.Database.GetPendingMigrations());
            context.Database.Migrate();
        }
    }

    // The artifact collection receipts that AddExecutionNativeAuthority creates take a content
    // digest of 64 hex characters, the length of its column.
    [Fact]
    public void ArtifactCollectionReceipt_AfterAddExecutionNativeAuthority_TakesA64HexContentDigest()
    {
        var database = new CellDatabaseOptions { HomeDirectory = _home, DatabasePath = Path.Combine(_home, "dramenex.db"), Provider = CellDatabaseProviderKind.Sqlite };
        using (var context = new CellDbContext(CellDbContextFactory.CreateOptions(database)))
        {
            context.GetService<Microsoft.EntityFrameworkCore.Migrations.IMigrator>().Migrate("20261010074454_AddExecutionNativeAuthority");
        }

        string[] text = ["Id", "AccountId", "ExecutionId", "TargetId", "WorkId", "AttemptId", "ResultId", "SourceId", "AdmissionLeaseId", "ClaimId", "GrantExecutionOwner", "OperationKey", "RegistrationId", "UploadReceiptId", "RelativePath", "StorageObjectId", "StoredSha256"];
        string[] numbers = ["ArtifactOrdinal", "ClaimFencingToken", "SizeBytes", "UploadEpoch", "CollectedAtUnixMilliseconds", "ConsumedAtUnixMilliseconds"];
        string[] digests = ["InvocationDigest", "WorkIdentityDigest", "PlanDigest", "CollectionDigest", "DigestManifestDigest", "UploadVisibilityCookieDigest"];
        var columns = text.Concat(numbers).Concat(digests).Append("ContentDigest").Append("DigestMode").Select(column => "\"" + column + "\"");
        var values = text.Select(_ => "'x1234'").Concat(numbers.Select(_ => "1")).Concat(digests.Select(_ => "$digest")).Append("$content").Append("'stored-sha256'");
        using var connection = new SqliteConnection("Data Source=" + database.DatabasePath + ";Foreign Keys=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"INSERT INTO execution_artifact_collection_receipts ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values)})";
        command.Parameters.AddWithValue("$digest", "sha256:" + new string('a', 64));
        command.Parameters.AddWithValue("$content", new string('a', 64));

        Assert.Equal(1, command.ExecuteNonQuery());
    }
}

public sealed class CellDatabaseEnsureTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cell-db-ensure-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    // Ensure on an empty home migrates a fresh SQLite file and passes its own schema check;
    // a second Ensure finds nothing to apply and leaves the history as it was.
    [Fact]
    public void Ensure_CreatesTheSchemaOnAFreshSqliteFile_AndASecondEnsureIsANoOp()
    {
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        };

        CellDatabaseBootstrap.Ensure(options);
        List<string> applied;
        using (var context = new CellDbContext(CellDbContextFactory.CreateOptions(options)))
        {
            applied = context.Database.GetAppliedMigrations().ToList();
        }

        CellDatabaseBootstrap.Ensure(options);
        using (var context = new CellDbContext(CellDbContextFactory.CreateOptions(options)))
        {
            Assert.Equal(applied, context.Database.GetAppliedMigrations());
            Assert.Empty(context.Database.GetPendingMigrations());
        }
    }

    // An entitlement without a package digest or contribution id is unique like any other, so a
    // second identical row is refused.
    [Fact]
    public void Ensure_KeepsAnEntitlementWithoutDigestOrContributionUnique()
    {
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        };
        CellDatabaseBootstrap.Ensure(options);
        using var context = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        context.Accounts.Add(new Dramenex.Cell.Db.Entities.CellAccount { Id = "acct_1", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch });
        foreach (var id in new[] { "aet_1", "aet_2" })
        {
            context.AppEntitlements.Add(new Dramenex.Cell.Db.Entities.CellAppEntitlement
            {
                Id = id, AccountId = "acct_1", ApplicationId = "app.a", PackageId = "pkg", Capability = "workflows.read",
            });
        }

        Assert.Throws<DbUpdateException>(() => context.SaveChanges());
    }

    // A promotion that lost the race on one context can be retried there with the current
    // revision; the lost attempt leaves nothing behind to save again.
    [Fact]
    public async Task PromotionRetriedAfterALostRace_IsApplied()
    {
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        };
        CellDatabaseBootstrap.Ensure(options);
        using var first = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        using var second = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        first.Accounts.Add(new Dramenex.Cell.Db.Entities.CellAccount { Id = "acct_1", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch });
        await first.SaveChangesAsync();
        var mine = new NativeDependencyGraphRepository(first);
        var theirs = new NativeDependencyGraphRepository(second);
        var generation = await theirs.CreateCandidateGenerationAsync("acct_1", "app", [], 1, 1);
        var revision = (await mine.GetOrCreatePointerAsync("acct_1", "app", 1)).Revision;

        Assert.Equal(NativeDependencyCasOutcome.Applied, (await theirs.TryPromoteGenerationAsync("acct_1", "app", generation.Id, revision, 2)).Outcome);
        Assert.Equal(NativeDependencyCasOutcome.Stale, (await mine.TryPromoteGenerationAsync("acct_1", "app", generation.Id, revision, 3)).Outcome);
        var retry = await mine.TryPromoteGenerationAsync("acct_1", "app", generation.Id, revision + 1, 4);

        Assert.Equal(NativeDependencyCasOutcome.Applied, retry.Outcome);
        Assert.Equal(2, await second.NativeDependencyGenerationBindings.CountAsync());
    }
}

public sealed class CellDatabasePostgresTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cell-db-pg-home-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    // With DATABASE_URL naming PostgreSQL, Ensure migrates an empty database through the same
    // chain and passes its own schema check there; a second Ensure applies nothing.
    [PostgresFact]
    public void Ensure_CreatesTheSchemaOnAnEmptyPostgresDatabase_AndASecondEnsureIsANoOp()
    {
        using var cluster = new PostgresCluster();
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Postgres,
            PostgresConnectionString = cluster.CreateDatabase(),
        };

        CellDatabaseBootstrap.Ensure(options);
        CellDatabaseBootstrap.Ensure(options);

        using var context = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        Assert.Equal("20260801020216_InitialManagedExecutionEnvironments", context.Database.GetAppliedMigrations().First());
        Assert.Empty(context.Database.GetPendingMigrations());
        Assert.False(File.Exists(options.DatabasePath));
    }

    // The migrations declare bool columns as SQLite's INTEGER; on PostgreSQL they must be boolean,
    // or the provider can neither write nor read a row that holds a bool.
    [PostgresFact]
    public void Ensure_OnPostgres_StoresABoolPropertyThatReadsBack_AndGivesLongTimeColumnsBigint()
    {
        using var cluster = new PostgresCluster();
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Postgres,
            PostgresConnectionString = cluster.CreateDatabase(),
        };
        CellDatabaseBootstrap.Ensure(options);

        using (var context = new CellDbContext(CellDbContextFactory.CreateOptions(options)))
        {
            context.Accounts.Add(new Dramenex.Cell.Db.Entities.CellAccount
            {
                Id = "acct_bool", DisplayName = "Ada", ProviderFallbackEnabled = false, CreatedAt = DateTimeOffset.UnixEpoch,
            });
            context.SaveChanges();
        }

        using var reader = new CellDbContext(CellDbContextFactory.CreateOptions(options));
        Assert.False(reader.Accounts.Single(account => account.Id == "acct_bool").ProviderFallbackEnabled);

        // Their long time columns, INTEGER too, must be bigint: a Unix-millisecond time overflows integer.
        var connection = reader.Database.GetDbConnection();
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT table_name || '.' || column_name FROM information_schema.columns WHERE table_schema = 'public' AND data_type = 'integer'";
        var integers = new HashSet<string>();
        using (var rows = command.ExecuteReader())
            while (rows.Read()) integers.Add(rows.GetString(0));
        Assert.Empty(reader.Model.GetRelationalModel().Tables.SelectMany(table => table.Columns
            .Where(column => column.ProviderClrType == typeof(long) && column.Name.EndsWith("At")).Select(column => table.Name + "." + column.Name)).Where(integers.Contains));
    }
}
