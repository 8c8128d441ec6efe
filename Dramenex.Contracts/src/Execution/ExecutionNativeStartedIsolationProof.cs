/*
 * Defines an immutable JSON contract record for a started native process: its identity, claim and
 * plan digests, isolation binding, optional per-scope evidence, process details and a proof
 * digest.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Deserialization throws on any JSON property with no matching member, so extra fields are
/// rejected rather than silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionNativeStartedIsolationProof
{
    public required string ContractVersion { get; init; }

    public required ExecutionNativeMachineIdentity Identity { get; init; }

    public required string ClaimId { get; init; }

    public required string MachineBindingGeneration { get; init; }

    public required string StartPinDigest { get; init; }

    public required string CanonicalWorkPlanDigest { get; init; }

    public required ExecutionNativeIsolationBinding IsolationBinding { get; init; }

    /// <summary>
    /// The three scope evidence properties may be omitted, unlike the required members.
    /// </summary>
    public ExecutionNativeStartedContainerScopeEvidence? ContainerScopeEvidence { get; init; }

    public ExecutionNativeStartedMxcScopeEvidence? MxcScopeEvidence { get; init; }

    public ExecutionNativeStartedWindowsLpacScopeEvidence? WindowsLpacScopeEvidence { get; init; }

    public required string ProcessScopeId { get; init; }

    public required int ProcessId { get; init; }

    public required long ProcessStartedAtUnixMilliseconds { get; init; }

    public required string ProofDigest { get; init; }
}
