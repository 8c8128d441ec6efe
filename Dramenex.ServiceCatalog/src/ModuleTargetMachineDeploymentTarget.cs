/*
 * Identifies a deployment target machine and how to reach its daemon. The credential and
 * HasBrokeredTransport are left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

public sealed record ModuleTargetMachineDeploymentTarget(
    string MachineId,
    string? DramenexHomeDir = null,
    string? DescriptorPath = null,
    int? ControlPort = null,
    bool? DaemonResponsive = null,
    int? DaemonLoopbackApiPort = null,
    [property: JsonIgnore] ModuleTargetDaemonLoopbackCredential? DaemonLoopbackCredential = null,
    [property: JsonIgnore] bool HasBrokeredTransport = false);

public sealed class ModuleTargetDaemonLoopbackCredential
{
    public ModuleTargetDaemonLoopbackCredential(string bearerToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bearerToken);
        // Null or whitespace-only tokens throw first; surrounding whitespace is dropped.
        BearerToken = bearerToken.Trim();
    }

    [JsonIgnore]
    public string BearerToken { get; }

    /// <summary>
    /// Returns fixed text so the token does not appear in logs or interpolated strings.
    /// </summary>
    public override string ToString() => "[REDACTED]";
}
