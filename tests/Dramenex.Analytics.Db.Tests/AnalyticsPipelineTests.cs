using Dramenex.Analytics.Db;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

public sealed class AnalyticsPipelineTests : IDisposable
{
    private readonly string home = Directory.CreateTempSubdirectory("analytics-test-").FullName;

    public void Dispose()
    {
        // Pooled SQLite connections keep the database file open, so the delete below can fail
        // unless the pools are cleared first.
        SqliteConnection.ClearAllPools();
        Directory.Delete(home, recursive: true);
    }

    [Fact]
    public async Task EventsWrittenThroughTheQueueAreReadBackAndSurviveARestart()
    {
        var options = new AnalyticsDatabaseOptions
        {
            HomeDirectory = home,
            DatabasePath = Path.Combine(home, AnalyticsDatabaseOptions.DatabaseFileName),
            Provider = AnalyticsDatabaseProviderKind.Sqlite,
        };
        AnalyticsDatabaseBootstrap.Ensure(options);
        var services = new ServiceCollection().AddLogging().AddDramenexAnalyticsDatabase(options).BuildServiceProvider();
        var queue = services.GetRequiredService<AnalyticsWriteQueue>();
        var persisted = new TaskCompletionSource<IReadOnlySet<string>>();
        // TrySetResult keeps a later batch from throwing on a task that is already completed; only
        // the first batch is checked.
        queue.BatchPersisted += ids => persisted.TrySetResult(ids);
        var now = DateTimeOffset.UtcNow;
        queue.TryEnqueue(Usage(now, "claude-x", prompt: 100, completion: 20, cost: 500, costKnown: true));
        queue.TryEnqueue(Usage(now, "gpt-y", prompt: 10, completion: 5, cost: 0, costKnown: false));
        queue.TryEnqueue(new AnalyticsEventRow
        {
            AccountId = "acct", SessionId = "s1", ProjectId = "p1", Kind = "ToolCallEnded", ToolName = "bash",
            IsError = true, DurationMs = 40, AtUnixMs = now.ToUnixTimeMilliseconds(), Day = now.ToString("yyyy-MM-dd"),
        });
        // Queued before the writer starts, so one batch carries all three rows.
        var writer = services.GetServices<IHostedService>().Single();
        await writer.StartAsync(CancellationToken.None);
        // The timeout turns a batch that never persists into a failure instead of a hung test.
        Assert.Equal(["acct"], await persisted.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        await writer.StopAsync(CancellationToken.None);

        var reader = services.GetRequiredService<AnalyticsRollupReader>();
        var summary = await reader.SummaryAsync("acct", "project", "p1");
        // The two usage rows name different models and give two buckets; the tool row adds none.
        // Only the known-cost row adds cost (500), and the gpt-y row is the one unknown-cost call.
        Assert.Equal(2, summary.Count);
        Assert.Equal(500, summary.Sum(bucket => bucket.CostMicros));
        Assert.Equal(1, summary.Sum(bucket => bucket.UnknownCostCalls));
        var tool = Assert.Single(await reader.ToolsAsync("acct", "account", ""));
        Assert.Equal(("bash", 1L, 1L, 40L), (tool.ToolName, tool.CallCount, tool.ErrorCount, tool.TotalDurationMs));
        var overview = await reader.ProjectOverviewAsync("acct", "p1", 7);
        // Two usage rows, one failed bash call, and 100 + 20 + 10 + 5 = 135 tokens.
        Assert.Equal((2L, 1L, 135L), (overview.Totals.ModelCalls, overview.Totals.ToolErrors, overview.Totals.TotalTokens));
        // Rows are scoped by account, so another account sees none of them.
        Assert.Empty(await reader.SummaryAsync("other", "account", ""));

        // A second start must find the file in the current shape and keep it, not quarantine it.
        SqliteConnection.ClearAllPools();
        AnalyticsDatabaseBootstrap.Ensure(options);
        Assert.False(Directory.Exists(Path.Combine(home, "quarantine")));
        // The rows written before the second Ensure are still read back.
        Assert.Equal(2, (await reader.SummaryAsync("acct", "account", "")).Count);
    }

    private static AnalyticsEventRow Usage(DateTimeOffset at, string model, long prompt, long completion, long cost, bool costKnown) => new()
    {
        AccountId = "acct", SessionId = "s1", ProjectId = "p1", Kind = "Usage", Model = model, Provider = "prov",
        ProviderIdentityKnown = true, PromptTokens = prompt, CompletionTokens = completion, TotalTokens = prompt + completion,
        CostMicros = cost, CostKnown = costKnown, AtUnixMs = at.ToUnixTimeMilliseconds(), Day = at.ToString("yyyy-MM-dd"),
    };
}
