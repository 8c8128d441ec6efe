/*
 * Immutable records describing a prepared native source tree and the toolchain proof attached to
 * it.
 */
namespace Dramenex.Contracts.Execution;

/// <summary>
/// SourceTrust defaults to "untrusted" when omitted; equality covers every member, including the
/// nested Toolchain record.
/// </summary>
public sealed record ExecutionNativeSourcePreparationReceipt(
    ExecutionNativeSourcePreparationScope Scope,
    string ReceiptId,
    long PreparedAtUnixMilliseconds,
    string CanonicalRepositoryUrl,
    string MaterializedWorkspaceRoot,
    string SourceRoot,
    string TreeSha40,
    string PinnedTreeDigest,
    string SourceClosureDigest,
    string MaterializationDigest,
    ExecutionNativeSourcePreparationToolchainProof Toolchain,
    string SourceTrust = "untrusted");

/// <summary>
/// Equality compares Capabilities by list reference, not contents.
/// </summary>
public sealed record ExecutionNativeSourcePreparationToolchainProof(
    string Id,
    string Version,
    string LogicalExecutable,
    string OperatingSystem,
    string Architecture,
    string Executable,
    string ToolchainDirectory,
    string ObservedVersion,
    string ExpectedContentDigest,
    string MeasuredContentDigest,
    string VersionProbeDigest,
    string ExecutableDigest,
    string InventoryDigest,
    System.Collections.Generic.IReadOnlyList<string> Capabilities)
{
    /// <summary>
    /// These optional fields are set only through initializers, stay null otherwise, and are
    /// excluded from deconstruction but included in equality.
    /// </summary>
    public string? ContainerImageDigest { get; init; }

    public string? IsolationProfile { get; init; }

    public string? IsolationCapabilityDigest { get; init; }

    public string? ContainerRuntimeId { get; init; }
}
