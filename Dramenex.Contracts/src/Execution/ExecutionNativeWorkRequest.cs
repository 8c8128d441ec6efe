/*
 * Defines the wire shape of a native work request for a target, an assembly-only validated form of
 * it, and the fixed string values for work states, output streams and unavailability reasons.
 * ExecutionNativeWorkRequest holds the fields as received. ValidatedExecutionNativeWorkRequest
 * copies the route, grant, claim and run settings from it, but takes the invocation data, work
 * identity and toolchain directories from separate constructor arguments. Each vocabulary class
 * keeps an internal ordinal set of its constants, so membership checks inside the assembly are
 * case-sensitive.
 */
using System.Diagnostics.CodeAnalysis;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Carries a code string as both the exception message and Code. Because it derives from
/// ArgumentException, handlers that catch ArgumentException also catch it.
/// </summary>
public sealed class ExecutionNativeSourcePreparationProtocolException : ArgumentException
{
    public ExecutionNativeSourcePreparationProtocolException(
        string code,
        Exception? inner = null)
        : base(code, inner)
    {
        // Code repeats the message value, so callers can branch on it without reading Message.
        this.Code = code;
    }

    public string Code { get; }
}

/// <summary>
/// No content checks run here. required only forces each member to be assigned at initialization;
/// it does not reject null or empty values.
/// </summary>
public sealed record ExecutionNativeWorkRequest
{
    public required string ContractVersion { get; init; }

    public required string AccountId { get; init; }

    public required string MachineId { get; init; }

    public required string TargetId { get; init; }

    public required string ExecutionId { get; init; }

    /// <summary>
    /// Maquina Alvo-issued exact claim obligation for an authority-backed assignment. Null is not a retry mechanism.
    /// </summary>
    public string? GrantId { get; init; }

    /// <summary>
    /// GrantFence must always be assigned, while GrantId and ClaimId may be omitted.
    /// </summary>
    public required string GrantFence { get; init; }

    public string? ClaimId { get; init; }

    /// <summary>
    /// Expiry is a count of Unix epoch milliseconds. It is nullable, so a request may carry a claim
    /// without an expiry.
    /// </summary>
    public long? ClaimLeaseExpiresAtUnixMilliseconds { get; init; }

    /// <summary>
    /// The committed execution attempt key. The same identity must never be dispatched to another grant or target.
    /// </summary>
    public required ExecutionWorkIdentity WorkIdentity { get; init; }

    public required string InvocationDigest { get; init; }

    public required string Executable { get; init; }

    public required IReadOnlyList<string> Arguments { get; init; }

    public required IReadOnlyList<ExecutionParameter> Parameters { get; init; }

    public required string WorkingDirectory { get; init; }

    /// <summary>
    /// The timeout is in milliseconds, and this record places no range on it.
    /// </summary>
    public required int TimeoutMs { get; init; }

    public required IReadOnlyList<string> ToolchainDirectories { get; init; }

    /// <summary>
    /// Opaque runner handles only. Raw secret material never belongs on the bearer transport envelope.
    /// </summary>
    public required IReadOnlyList<ExecutionNativeWorkEnvironmentBinding> EnvironmentBindings { get; init; }

    /// <summary>
    /// Structured reference to the already accepted source material. The Target must bind the supplied route, grant,
    /// claim fences, profile, receipt, and content identity against its own operation-scoped workspace before running.
    /// </summary>
    public ExecutionNativeWorkSourceReference? SourceReference { get; init; }
}

/// <summary>
/// Kind is a free string here; nothing in this type limits it or ties it to how ValueOrHandle is
/// read.
/// </summary>
public sealed record ExecutionNativeWorkEnvironmentBinding
{
    public required string ContractVersion { get; init; }

    public required string Name { get; init; }

    public required string Kind { get; init; }

    public required string ValueOrHandle { get; init; }
}

public sealed record ExecutionNativeWorkSourceReference
{
    public required string ContractVersion { get; init; }

    public required string SourceProfileId { get; init; }

    public required string SourceReceiptId { get; init; }
}

/// <summary>
/// Positional record, so equality compares all four identifiers with ordinal string equality; two
/// bindings are equal only when every id matches exactly.
/// </summary>
public sealed record ExecutionNativeWorkRouteBinding(
    string AccountId,
    string MachineId,
    string TargetId,
    string ExecutionId);

public sealed class ValidatedExecutionNativeWorkRequest
{
    /// <summary>
    /// The constructor is internal, so only code in this assembly can create an instance.
    /// </summary>
    internal ValidatedExecutionNativeWorkRequest(
        ExecutionNativeWorkRequest request,
        ValidatedExecutionWorkIdentitySnapshot workIdentity,
        ValidatedExecutionInvocationInput inputs,
        IReadOnlyList<string> toolchainDirectories,
        ExecutionNativeWorkSourceReference? sourceReference)
    {
        AccountId = request.AccountId;
        MachineId = request.MachineId;
        TargetId = request.TargetId;
        ExecutionId = request.ExecutionId;
        GrantId = request.GrantId;
        GrantFence = request.GrantFence;
        ClaimId = request.ClaimId;
        ClaimLeaseExpiresAtUnixMilliseconds = request.ClaimLeaseExpiresAtUnixMilliseconds;
        WorkIdentity = workIdentity;
        // The digest, arguments and parameters come from inputs, not from the request, so the
        // request's own copies of these fields are ignored.
        InvocationDigest = inputs.InvocationDigest;
        Executable = request.Executable;
        Arguments = inputs.Arguments;
        Parameters = inputs.Parameters;
        WorkingDirectory = request.WorkingDirectory;
        TimeoutMs = request.TimeoutMs;
        // The toolchain directories come from the separate argument, not
        // request.ToolchainDirectories. EnvironmentBindings and ContractVersion are not carried
        // over at all.
        ToolchainDirectories = toolchainDirectories;
        Inputs = inputs;
        SourceReference = sourceReference;
    }

    public string AccountId { get; }

    public string MachineId { get; }

    public string TargetId { get; }

    public string ExecutionId { get; }

    public string? GrantId { get; }

    public string GrantFence { get; }

    public string? ClaimId { get; }

    public long? ClaimLeaseExpiresAtUnixMilliseconds { get; }

    public ValidatedExecutionWorkIdentitySnapshot WorkIdentity { get; }

    public string InvocationDigest { get; }

    public string Executable { get; }

    public IReadOnlyList<string> Arguments { get; }

    public IReadOnlyList<ExecutionParameter> Parameters { get; }

    public string WorkingDirectory { get; }

    public int TimeoutMs { get; }

    public IReadOnlyList<string> ToolchainDirectories { get; }

    /// <summary>
    /// Inputs is the same object that supplied InvocationDigest, Arguments and Parameters, so those
    /// properties and this one stay consistent.
    /// </summary>
    public ValidatedExecutionInvocationInput Inputs { get; }

    public ExecutionNativeWorkSourceReference? SourceReference { get; }
}

/// <summary>
/// These lowercase snake_case strings are the literal state values. Renaming one also changes what
/// All accepts.
/// </summary>
public static class ExecutionNativeWorkStates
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
    /// The ordinal comparer makes "Queued" and "queued" different entries; only the eight exact
    /// constants are members.
    /// </summary>
    internal static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Queued,
            Dispatched,
            Running,
            Succeeded,
            Failed,
            TimedOut,
            Cancelled,
            TransportLost,
        };
}

public static class ExecutionNativeWorkStreams
{
    public const string Stdout = "stdout";
    public const string Stderr = "stderr";

    /// <summary>
    /// Only the exact strings "stdout" and "stderr" are members.
    /// </summary>
    internal static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal) { Stdout, Stderr };
}

/// <summary>
/// These are the fixed reason strings for work that cannot be run. All below holds every constant,
/// and any new reason must be added there too.
/// </summary>
public static class ExecutionNativeWorkUnavailableReasons
{
    public const string AuthorityRejected = "authority_rejected";
    public const string ExecutionUnavailable = "execution_unavailable";
    public const string SourceUnavailable = "source_unavailable";
    public const string TargetOffline = "target_offline";
    public const string ToolchainUnavailable = "toolchain_unavailable";
    public const string UnsupportedExecution = "unsupported_execution";
    public const string WorkerUnavailable = "worker_unavailable";

    /// <summary>
    /// Seven reasons. A value with different casing or spacing is not a member under the ordinal
    /// comparer.
    /// </summary>
    internal static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            AuthorityRejected,
            ExecutionUnavailable,
            SourceUnavailable,
            TargetOffline,
            ToolchainUnavailable,
            UnsupportedExecution,
            WorkerUnavailable,
        };
}
