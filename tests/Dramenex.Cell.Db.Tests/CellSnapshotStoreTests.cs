using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Cell.Db.Snapshot;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

/// <summary>
/// Each test uses its own temp home, removed on dispose.
/// </summary>
public sealed class CellSnapshotStoreTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "cell-db-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    [Fact]
    public void SnapshotSavesAndLoadsThroughTheRegisteredStore()
    {
        var options = new CellDatabaseOptions
        {
            HomeDirectory = _home,
            DatabasePath = Path.Combine(_home, "dramenex.db"),
            Provider = CellDatabaseProviderKind.Sqlite,
        };
        // The factory and the snapshot store both come from this one registration, so the store
        // reads and writes the database the test seeds.
        using var services = new ServiceCollection().AddDramenexCellDatabase(options).BuildServiceProvider();
        var factory = services.GetRequiredService<IDbContextFactory<CellDbContext>>();
        using (var context = factory.CreateDbContext())
        {
            // The schema comes from the model here; the bootstrap's migrations are tested apart.
            context.Database.EnsureCreated();
            // Every row saved below names acct_1, so the account is written first.
            context.Accounts.Add(new CellAccount { Id = "acct_1", DisplayName = "One", CreatedAt = DateTimeOffset.UnixEpoch });
            context.SaveChanges();
        }
        var store = services.GetRequiredService<CellSnapshotStore>();

        var snapshot = store.Load();
        snapshot.Projects.Add(new CellProjectRow { Id = "proj_1", AccountId = "acct_1", Title = "Project", CreatedAt = 1, UpdatedAt = 2 });
        snapshot.KvEntries.Add(new CellKvRow { AccountId = "acct_1", Key = "theme", Value = "dark", Version = 1 });
        snapshot.AccountDefaults["acct_1"] = new CellAccountDefaultsRow { Model = "m1", ProviderFallbackEnabled = false };
        store.Save(snapshot);

        var reloaded = store.Load();
        var project = Assert.Single(reloaded.Projects);
        Assert.Equal(("proj_1", "Project", 2L), (project.Id, project.Title, project.UpdatedAt));
        Assert.Equal("dark", Assert.Single(reloaded.KvEntries).Value);
        var defaults = reloaded.AccountDefaults["acct_1"];
        Assert.Equal(("m1", false), (defaults.Model, defaults.ProviderFallbackEnabled));
        // A plain Load does not report sessions as loaded.
        Assert.False(reloaded.SessionsLoaded);

        // Save writes the snapshot as a whole. A project left out of it is deleted, not kept.
        reloaded.Projects.Clear();
        store.Save(reloaded);
        Assert.Empty(store.Load().Projects);
    }
}
