/*
 * Defines the string values stored for an execution's state, groups them into terminal and
 * claimable sets, and declares immutable records describing a stored execution and an incoming
 * submission.
 */
namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore {
}

internal static class DurableExecutionStates {
    public const string Queued = "queued";
    public const string Dispatched = "dispatched";
    public const string Running = "running";
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string TimedOut = "timed_out";
    public const string Cancelled = "cancelled";
    public const string TransportLost = "transport_lost";
    /// <summary>
    /// Terminal and Claimable are disjoint and together cover all eight states, so each state falls
    /// in exactly one set; lookups are ordinal, so a differently cased value such as "Queued"
    /// matches neither.
    /// </summary>
    public static readonly IReadOnlySet<string> Terminal = new HashSet<string>(StringComparer.Ordinal) { Succeeded, Failed, TimedOut, Cancelled, TransportLost };
    public static readonly IReadOnlySet<string> Claimable = new HashSet<string>(StringComparer.Ordinal) { Queued, Dispatched, Running };
}

/// <summary>
/// The last five parameters default to null, so a positional construction can stop after
/// FinishedAt.
/// </summary>
internal sealed record DurableExecutionSnapshot(
    string Id,
    string AccountId,
    string MachineId,
    string TargetId,
    string State,
    string IdempotencyKey,
    string Command,
    string Cwd,
    int TimeoutMs,
    string SessionId,
    bool CancelRequested,
    int AttemptCount,
    int? ExitCode,
    string? ErrorCode,
    bool OutputTruncated,
    long CreatedAt,
    long UpdatedAt,
    long? FinishedAt,
    string? ClaimId = null,
    long? ClaimLeaseExpiresAt = null,
    string? ExecutionProfile = null,
    string? PayloadHash = null,
    long? StartedAt = null);
/// <summary>
/// The trailing four parameters default to null when a caller omits them.
/// </summary>
internal sealed record DurableExecutionSubmit(
    string AccountId,
    string MachineId,
    string TargetId,
    string IdempotencyKey,
    string Command,
    string Cwd,
    int TimeoutMs,
    string SessionId,
    string PrincipalId,
    IReadOnlyList<string>? Argv = null,
    string? ShellDialect = null,
    string? ExecutionId = null,
    string? ExecutionProfile = null);
