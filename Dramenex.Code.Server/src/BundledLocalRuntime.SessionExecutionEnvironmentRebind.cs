using Dramenex.Cell.Db;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Data.Sqlite;

namespace Dramenex.Code.Server;

/// <summary>Where sessions reconciled onto an execution environment are bound, and the control context a client then sends for them.</summary>
internal sealed record CellSessionExecutionEnvironmentRebindPlan(
    string EffectiveDeviceId,
    string EffectiveExecutionEnvironmentId,
    string ControlContextMachineId,
    string ControlContextExecutionEnvironmentId,
    string ControlContextDeviceMode);

internal static class CellSessionExecutionEnvironmentRebindPlanner
{
    /// <summary>
    /// Sessions rebound to an environment run on the environment's machine, whichever device asks. The
    /// control context names that machine and environment; the device mode is "machine" when the
    /// requesting device is that machine itself, else "client".
    /// </summary>
    public static CellSessionExecutionEnvironmentRebindPlan Plan(string? requestDeviceId, string machineId, string executionEnvironmentId)
    {
        var deviceMode = string.Equals(requestDeviceId?.Trim(), machineId, StringComparison.Ordinal) ? "machine" : "client";
        return new(machineId, executionEnvironmentId, machineId, executionEnvironmentId, deviceMode);
    }
}

/// <summary>
/// Held while a write must not interleave with the coordination store's own (AcquireAsync); a writer
/// that only needs the store not to be mid-write waits for it (WaitIfActiveAsync).
/// </summary>
internal sealed class CoordinationStoreActivityGate
{
    private readonly SemaphoreSlim _active = new(1, 1);

    public async Task<IAsyncDisposable> AcquireAsync(CancellationToken cancellationToken)
    {
        await _active.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new Lease(_active);
    }

    public async Task WaitIfActiveAsync(CancellationToken cancellationToken)
    {
        await _active.WaitAsync(cancellationToken).ConfigureAwait(false);
        _active.Release();
    }

    private sealed class Lease(SemaphoreSlim active) : IAsyncDisposable
    {
        private int _released;

        public ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) active.Release();
            return ValueTask.CompletedTask;
        }
    }
}

/// <summary>The session rows of the cell's own database, written directly when the cell runs without a listening server (in-process hosts).</summary>
internal sealed class LocalSessionMetadataDb(SqliteConnection connection) : IDisposable
{
    public Task UpdateSessionExecutionEnvironmentAsync(string accountId, string sessionId, string deviceId, string executionEnvironmentId, CancellationToken cancellationToken) =>
        ExecuteAsync("UPDATE sessions SET ExecutionEnvironmentId = $environment, UpdatedAt = $now WHERE AccountId = $account AND Id = $session",
            accountId, sessionId, executionEnvironmentId, null, cancellationToken);

    public Task SetSessionProjectAsync(string accountId, string sessionId, string projectId, string deviceId, string executionEnvironmentId, CancellationToken cancellationToken) =>
        ExecuteAsync("UPDATE sessions SET ProjectId = $project, ExecutionEnvironmentId = $environment, UpdatedAt = $now WHERE AccountId = $account AND Id = $session",
            accountId, sessionId, executionEnvironmentId, projectId, cancellationToken);

    private async Task ExecuteAsync(string sql, string accountId, string sessionId, string executionEnvironmentId, string? projectId, CancellationToken cancellationToken)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$account", accountId);
        command.Parameters.AddWithValue("$session", sessionId);
        command.Parameters.AddWithValue("$environment", executionEnvironmentId);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        if (projectId is not null) command.Parameters.AddWithValue("$project", projectId);
        await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public void Dispose() => connection.Dispose();
}

internal static partial class BundledLocalRuntime
{
    internal static LocalSessionMetadataDb OpenLocalSessionMetadataDb(string homeDir)
    {
        var connection = new SqliteConnection($"Data Source={CellDatabaseOptions.Resolve(homeDir).DatabasePath}");
        connection.Open();
        return new LocalSessionMetadataDb(connection);
    }

    /// <summary>The port the cell's server listens on, or null when it has no listening address (an in-process host).</summary>
    private static int? GetKestrelListenPortOrDefault(this WebApplication app)
    {
        var address = app.Services.GetService<Microsoft.AspNetCore.Hosting.Server.IServer>()?.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault();
        return address is not null && Uri.TryCreate(address.Replace("*", "localhost").Replace("+", "localhost"), UriKind.Absolute, out var uri) ? uri.Port : null;
    }

    /// <summary>An environment the store does not hold yet, as the control context names it: on the device's machine, not yet reported.</summary>
    private static object CreateControlExecutionEnvironmentProjection(AccountActor actor, string deviceId, string executionEnvironmentId) => new
    {
        id = executionEnvironmentId,
        accountId = actor.AccountId,
        machineId = deviceId,
        kind = "host",
        lifecycleState = "pending",
        healthStatus = "unknown",
    };
}
