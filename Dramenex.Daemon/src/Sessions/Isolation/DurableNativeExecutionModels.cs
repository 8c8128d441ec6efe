/*
 * String constants for the lifecycle states of a durable native execution, the subset of them that
 * are final, and immutable records for an execution's identity, its request and the account,
 * machine and target scope it is bound to.
 */
namespace Dramenex.Daemon.Sessions.Isolation;

public static class DurableNativeExecutionState
{
    public const string Queued = "queued";
    public const string Dispatched = "dispatched";
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string TimedOut = "timed_out";
    public const string Cancelled = "cancelled";
    public const string TransportLost = "transport_lost";

    /// <summary>
    /// Uses ordinal comparison, so a state only counts as terminal on an exact, case-sensitive
    /// match; queued, dispatched and running are left out.
    /// </summary>
    public static readonly IReadOnlySet<string> Terminal =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Succeeded,
            Failed,
            TimedOut,
            Cancelled,
            TransportLost
        };
}

public sealed record DurableNativeExecutionIdentity(
    string AccountId,
    string MachineId,
    string TargetId,
    string RunId,
    string AttemptId,
    string OperationId,
    string ExecutionId,
    string Fence);

/// <summary>
/// The optional environment, secret and grant members default to null, so callers may omit them.
/// </summary>
public sealed record DurableNativeExecutionRequest(
    DurableNativeExecutionIdentity Identity,
    string PayloadHash,
    string FileName,
    IReadOnlyList<string> Arguments,
    string WorkingDirectory,
    int TimeoutMs,
    IReadOnlyDictionary<string, string>? EphemeralEnvironment = null,
    IReadOnlyList<string>? SecretValues = null,
    IReadOnlyDictionary<string, string>? SecretEnvironmentHandles = null,
    string? GrantId = null);

/// <summary>
/// The account, machine and execution target that an authenticated native-execution request is
/// bound to.
/// </summary>
public sealed record DurableNativeExecutionTargetScope(
    string AccountId,
    string MachineId,
    string TargetId);
