using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Code.Server;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

public sealed class ServerStartTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "code-server-start-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        if (Directory.Exists(_home)) Directory.Delete(_home, recursive: true);
    }

    private ServiceProvider CellServices()
    {
        var options = CellDatabaseOptions.Resolve(_home);
        CellDatabaseBootstrap.Ensure(options);
        return new ServiceCollection().AddDramenexCellDatabase(options).AddSingleton<DomainEventStore>().BuildServiceProvider();
    }

    // The domain event store (behind GET /v1/events) numbers each account's events from 1, replays
    // after an exclusive cursor, and once old events are purged a cursor below the floor expires.
    [Fact]
    public async Task DomainEvents_AreNumberedPerAccount_ReplayedAfterTheCursor_AndExpireAfterPurge()
    {
        using var services = CellServices();
        using (var context = services.GetRequiredService<IDbContextFactory<CellDbContext>>().CreateDbContext())
        {
            context.Accounts.AddRange(
                new CellAccount { Id = "acct_a", DisplayName = "A", CreatedAt = DateTimeOffset.UnixEpoch },
                new CellAccount { Id = "acct_b", DisplayName = "B", CreatedAt = DateTimeOffset.UnixEpoch });
            context.SaveChanges();
        }
        var store = services.GetRequiredService<DomainEventStore>();
        var old = DateTimeOffset.UtcNow.AddDays(-20).ToUnixTimeMilliseconds();
        var first = await store.AppendAsync(new("acct_a", "project.created", new("project", "p1"), "test", new { n = 1 }, OccurredAt: old));
        var second = await store.AppendAsync(new("acct_a", "project.updated", new("project", "p1"), "test", new { n = 2 }));
        var other = await store.AppendAsync(new("acct_b", "project.created", new("project", "p2"), "test", new { n = 3 }));
        Assert.Equal((1L, 2L, 1L), (first.Cursor, second.Cursor, other.Cursor));

        var page = await store.ReplayAsync("acct_a", cursor: 1);
        var replayed = Assert.Single(page.Events);
        Assert.Equal(("project.updated", 2, 2L), (replayed.Type, replayed.Data.GetProperty("n").GetInt32(), page.NextCursor));

        Assert.Equal(1, await store.PurgeExpiredAsync());
        Assert.Equal(2L, (await store.GetWatermarkAsync("acct_a")).OldestCursor);
        var expired = await Assert.ThrowsAsync<CursorExpiredException>(() => store.ReplayAsync("acct_a", cursor: 0));
        Assert.Equal("cursor_expired", expired.Code);
        Assert.Single((await store.ReplayAsync("acct_a", cursor: 1)).Events);
    }
}
