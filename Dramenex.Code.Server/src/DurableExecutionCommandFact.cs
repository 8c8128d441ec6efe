/*
 * Declares immutable records for an execution command's facts and its work binding; the last
 * record pairs one set of command facts with one work binding.
 */
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// StartedAt is null when the caller omits it; TimeoutMs is stored as given, with no range check
/// here.
/// </summary>
public sealed record DurableExecutionCommandFacts(
    string ExecutionId,
    string AccountId,
    string MachineId,
    string TargetId,
    string SessionId,
    string IdempotencyKey,
    string PayloadHash,
    string Command,
    string Cwd,
    int TimeoutMs,
    string State,
    long? StartedAt = null);

/// <summary>
/// Unlike DurableExecutionWorkBinding, this carries a raw ExecutionWorkIdentity and an
/// ExpectedSessionId.
/// </summary>
public sealed record CanonicalExecutionWorkPreflight(
    ExecutionWorkIdentity Identity,
    string InvocationDigest,
    string SourceTrust,
    string ExpectedSessionId);

public sealed record DurableExecutionWorkBinding(
    ValidatedExecutionWorkIdentitySnapshot Identity,
    string InvocationDigest,
    string SourceTrust);

/// <summary>
/// As records, two bindings are equal when their command facts and work bindings are equal.
/// </summary>
public sealed record DurableExecutionCurrentCommandBinding(
    DurableExecutionCommandFacts Command,
    DurableExecutionWorkBinding Work);
