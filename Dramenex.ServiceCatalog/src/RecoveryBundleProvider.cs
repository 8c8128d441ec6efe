using System.Collections.Concurrent;
using System.Security.Cryptography;
using Dramenex.ControlPlane;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Dramenex.Wire;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Additional recovery files that passed validation.
/// </summary>
internal sealed record ValidatedAdditionalFiles(
    RecoverySourceEntry[] Entries,
    bool VerifiedPgliteOwnerFence);

/// <summary>
/// Inventory of extension state found during a recovery scan.
/// </summary>
public sealed record ExtensionStateRecoveryInventory(
    IReadOnlyList<string> RootsScanned,
    IReadOnlyList<ExtensionStateRecoveryEntry> Entries,
    IReadOnlyList<string> Issues,
    IReadOnlyList<string> ExternalStateNotIncluded)
{
    /// <summary>Memory roots registered for recovery.</summary>
    public IReadOnlyList<ExtensionStateRecoveryRegisteredMemoryRoot> RegisteredMemoryRoots { get; init; } =
        Array.Empty<ExtensionStateRecoveryRegisteredMemoryRoot>();
}

/// <summary>
/// A memory root registered for extension-state recovery.
/// </summary>
public sealed record ExtensionStateRecoveryRegisteredMemoryRoot(string RootId);

/// <summary>
/// Result of creating a local extension-state recovery backup.
/// </summary>
public sealed record ExtensionStateRecoveryBackupResult(
    string OperationId,
    bool LocalSnapshotComplete,
    int CopiedFileCount,
    int RecoveryItemCount,
    string LocalSnapshotStatus,
    IReadOnlyList<string> ExternalStateNotIncluded,
    IReadOnlyList<string> IssueCodes,
    IReadOnlyList<string> ReadinessBlockers)
{
    /// <summary>True only when local files are complete and no readiness blockers remain.</summary>
    public bool RecoveryReady => LocalSnapshotComplete && ReadinessBlockers.Count == 0;
    /// <summary>Stable recovery readiness status.</summary>
    public string ReadinessStatus => RecoveryReady ? "ready" : "blocked";
}
