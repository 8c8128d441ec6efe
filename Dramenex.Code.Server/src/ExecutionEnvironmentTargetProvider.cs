using Dramenex.Auth;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

/// <summary>
/// Serves the targets of one stored execution-environment kind: they are the account's
/// execution-environment rows of that kind, described with the provider's capabilities and
/// transport, and their executions are the durable executions of DurableExecutionStore.
/// </summary>
internal abstract class ExecutionEnvironmentTargetProvider(ExecutionEnvironmentStore environments, DurableExecutionStore executions) : IExecutionTargetProvider
{
    public abstract string Kind { get; }
    public abstract string TransportProtocol { get; }
    public abstract IReadOnlySet<string> Capabilities { get; }
    public abstract bool RequiresMachine { get; }
    /// <summary>The grant operations a target of this kind allows.</summary>
    protected abstract IReadOnlySet<string> Operations { get; }

    public async Task<IReadOnlyList<ExecutionTargetDescriptor>> DiscoverAsync(string accountId, CancellationToken cancellationToken = default)
    {
        // No machine ids and no browser: lists the stored rows without seeding built-ins.
        var rows = await environments.ListAsync(accountId, [], false, cancellationToken).ConfigureAwait(false);
        // Only rows whose stored kind equals this provider's Kind exactly are listed.
        return [.. rows.Where(row => row.Kind == Kind).Select(row => ExecutionTargetMapping.From(accountId, row, Capabilities, TransportProtocol))];
    }

    /// <summary>Null when the account has no environment of this kind under the id.</summary>
    public async Task<ExecutionTargetDescriptor> GetAsync(string accountId, string targetId, CancellationToken cancellationToken = default)
    {
        var row = await environments.FindAsync(accountId, targetId, cancellationToken).ConfigureAwait(false);
        // A row of another kind under the same id is treated as not found.
        return row is not null && row.Kind == Kind ? ExecutionTargetMapping.From(accountId, row, Capabilities, TransportProtocol) : null!;
    }

    /// <summary>
    /// Health is the stored descriptor itself. A missing target becomes a 404
    /// ExecutionTargetException rather than null.
    /// </summary>
    public async Task<ExecutionTargetDescriptor> GetHealthAsync(string accountId, string targetId, CancellationToken cancellationToken = default) =>
        await GetAsync(accountId, targetId, cancellationToken).ConfigureAwait(false) is { } target
            ? target
            : throw new ExecutionTargetException("target_not_found", "No execution target matches the supplied id.", StatusCodes.Status404NotFound);

    public ExecutionTargetGrantBinding BindGrant(ExecutionTargetDescriptor target) =>
        new(target.TargetId, target.Kind, target.MachineId, target.ExecutionEnvironmentId ?? target.TargetId, RequiresWriterFence: true, Operations);

    public Task<IExecutionTargetSession> OpenSessionAsync(ExecutionTargetDescriptor target, CancellationToken cancellationToken = default) =>
        Task.FromResult<IExecutionTargetSession>(new Session(executions, target.AccountId, target.TargetId, TransportProtocol));

    public async Task CancelAsync(string accountId, string targetId, string executionId, CancellationToken cancellationToken = default)
    {
        var execution = await executions.GetAsync(accountId, executionId, cancellationToken).ConfigureAwait(false);
        // An execution that belongs to another target gets the same 404 as a missing one, so other
        // targets' ids are not confirmed.
        if (execution is null || execution.TargetId != targetId)
            throw new ExecutionTargetException("execution_not_found", "No execution of this target matches the supplied id.", StatusCodes.Status404NotFound);
        await executions.RequestCancelAsync(accountId, executionId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Ordinal set, so duplicate names collapse and operation names are case-sensitive.
    /// </summary>
    protected static IReadOnlySet<string> OperationSet(params string[] operations) => new HashSet<string>(operations, StringComparer.Ordinal);

    private sealed class Session(DurableExecutionStore executions, string accountId, string targetId, string protocol) : IExecutionTargetSession
    {
        public string Protocol => protocol;
        public string TargetId => targetId;
        public Task CancelAsync(string executionId, CancellationToken cancellationToken = default) => executions.RequestCancelAsync(accountId, executionId, cancellationToken);
        public Task<DurableExecutionOutputPage> ReadOutputAsync(string executionId, int cursor = 0, CancellationToken cancellationToken = default) => executions.ReadOutputAsync(accountId, executionId, cursor, cancellationToken);
        /// <summary>
        /// The session holds no resources of its own, so disposing it does nothing.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }
}
