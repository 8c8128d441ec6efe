using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using Dramenex.ControlPlane;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Dramenex.Wire;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Result from an extension-state recovery operation.
/// </summary>
public sealed record ExtensionStateRecoveryRestoreResult(
    bool LocalRestoreSucceeded,
    string Code,
    int RestoredFileCount,
    int RemainingExternalStateCount,
    IReadOnlyList<string> ReadinessBlockers)
{
    /// <summary>True when restore is complete and readiness can be finalized.</summary>
    public bool RecoveryReady => LocalRestoreSucceeded && ReadinessBlockers.Count == 0;
    /// <summary>Stable readiness status code.</summary>
    public string ReadinessStatus => RecoveryReady
        ? "ready"
        : LocalRestoreSucceeded ? "blocked" : "unverified";
}
