using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Current native-execution authority. Holds the source-trust pairing that the work planner
/// applies to every plan: trusted-host-v1 runs trusted sources only, every sandboxed profile
/// runs untrusted sources only.
/// </summary>
internal sealed partial class ExecutionNativeCurrentAuthority
{
    internal static bool SourceTrustMatchesIsolation(
        string? sourceTrust,
        int planVersion,
        ExecutionNativeIsolationBinding? isolation) =>
        planVersion > 0
        && isolation is not null
        && isolation.IsolationProfile switch
        {
            "trusted-host-v1" => string.Equals(sourceTrust, "trusted", StringComparison.Ordinal),
            "windows-lpac-v1" or "linux-podman-v1" or "linux-mxc-bwrap-v1" =>
                string.Equals(sourceTrust, "untrusted", StringComparison.Ordinal),
            _ => false,
        };
}
