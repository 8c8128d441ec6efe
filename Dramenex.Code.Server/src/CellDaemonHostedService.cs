using Dramenex.Daemon.Configuration;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

/// <summary>
/// Runs the in-process machine runtime (InProcessMembershipDaemon) of every verified membership on
/// this host: all of them at start, one on demand when a request needs an account's machine, and
/// stops them with the host or when an account's membership is removed.
/// </summary>
internal sealed class CellDaemonHostedService(
    BundledLocalMachineCredentialRegistry memberships,
    IMessageMiddlewarePipelineFactory messageMiddlewarePipelines,
    DramenexPaths rootPaths,
    IServer server,
    ILogger<CellDaemonHostedService> logger) : BackgroundService, ICellDaemonRuntimeDemand
{
    /// <summary>The core memory MCP the cell supervises (CoreMcpMemoryHostedService).</summary>
    private const string LanvedorMcpMemoryUrl = "http://127.0.0.1:13050/lanvedor-mcp-memory";
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ReadyPoll = TimeSpan.FromMilliseconds(250);

    private readonly Dictionary<string, Runtime> _runtimes = new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationToken _stopping = CancellationToken.None;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _stopping = stoppingToken;
        try
        {
            foreach (var membership in await memberships.ListMembershipsAsync(stoppingToken).ConfigureAwait(false))
                await StartAsync(membership).ConfigureAwait(false);
            await Task.Delay(Timeout.Infinite, stoppingToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally
        {
            foreach (var accountId in _runtimes.Keys.ToArray())
                await StopRuntimeAsync(accountId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Starts the account's runtime when it is not running and waits until its machine answers on
    /// its loopback endpoint. False when the account has no membership here or the runtime did not
    /// become reachable in time.
    /// </summary>
    public async Task<bool> EnsureRuntimeAsync(string accountId, CancellationToken cancellationToken)
    {
        var membership = (await memberships.ListMembershipsAsync(cancellationToken).ConfigureAwait(false))
            .FirstOrDefault(candidate => string.Equals(candidate.AccountId, accountId, StringComparison.Ordinal));
        if (membership is null) return false;
        var runtime = await StartAsync(membership).ConfigureAwait(false);
        var deadline = DateTimeOffset.UtcNow + ReadyTimeout;
        while (!runtime.Task.IsCompleted)
        {
            if (BundledLocalRuntime.TryResolveLocalDaemonEndpoint(rootPaths.HomeDir, membership.MachineId, out _)) return true;
            if (DateTimeOffset.UtcNow >= deadline) return false;
            await Task.Delay(ReadyPoll, cancellationToken).ConfigureAwait(false);
        }
        return false;
    }

    public async Task StopRuntimeAsync(string accountId)
    {
        Runtime? runtime;
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (!_runtimes.Remove(accountId, out runtime)) return;
        }
        finally { _gate.Release(); }
        runtime.Cancellation.Cancel();
        try { await runtime.Task.ConfigureAwait(false); }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException) { }
        runtime.Cancellation.Dispose();
    }

    private async Task<Runtime> StartAsync(BundledMachineMembership membership)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (_runtimes.TryGetValue(membership.AccountId, out var running) && !running.Task.IsCompleted)
                return running;
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_stopping);
            var task = RunAsync(membership, cancellation.Token);
            var runtime = new Runtime(task, cancellation);
            _runtimes[membership.AccountId] = runtime;
            return runtime;
        }
        finally { _gate.Release(); }
    }

    private async Task RunAsync(BundledMachineMembership membership, CancellationToken cancellationToken)
    {
        await Task.Yield();
        try
        {
            await InProcessMembershipDaemon.RunAsync(
                membership,
                ServerUrl(),
                lanvedorMcpMemoryEnabled: true,
                LanvedorMcpMemoryUrl,
                messageMiddlewarePipelines,
                rootPaths.HomeDir,
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "The machine runtime of account {AccountId} stopped.", membership.AccountId);
        }
    }

    /// <summary>
    /// The runtime reaches the cell at its first listening address, with a wildcard host turned
    /// into loopback.
    /// </summary>
    private string ServerUrl()
        => LoopbackUrl(server.Features.Get<IServerAddressesFeature>()?.Addresses.FirstOrDefault() ?? "http://127.0.0.1:13040");

    internal static string LoopbackUrl(string address)
        => address.Replace("://+", "://127.0.0.1").Replace("://*", "://127.0.0.1").Replace("://0.0.0.0", "://127.0.0.1").Replace("://[::]", "://127.0.0.1");

    private sealed record Runtime(Task Task, CancellationTokenSource Cancellation);
}
