/*
 * Immutable record of strings, lists and a timestamp describing one module component placed on a
 * machine; copies change through with-expressions, and record equality compares every property.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>
/// Target-local deployment manifest:
/// it describes a materialized module component.
/// </summary>
public sealed record ModuleTargetDeploymentDescriptor
{
    /// <summary>
    /// Each string defaults to empty rather than null unless an initializer assigns null.
    /// </summary>
    public string ModuleId { get; init; } = "";
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string PackageDigest { get; init; } = "";
    public string ComponentDigest { get; init; } = "";
    public string MaterializedDigest { get; init; } = "";
    public string ComponentId { get; init; } = "";
    public string MachineId { get; init; } = "";
    public string Runtime { get; init; } = "";
    public string Command { get; init; } = "";
    /// <summary>
    /// Record equality compares these lists by reference, so equal contents in separate list
    /// instances make descriptors unequal.
    /// </summary>
    public IReadOnlyList<string> Args { get; init; } = Array.Empty<string>();
    public string PackageDirectory { get; init; } = "";
    public string WorkingDirectory { get; init; } = "";
    public string HealthPath { get; init; } = "";
    public IReadOnlyList<string> Requires { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> Capabilities { get; init; } = Array.Empty<string>();
    public string SourceInstallDirectory { get; init; } = "";
    public string SourceDescriptorPath { get; init; } = "";
    public string TargetHomeDirectory { get; init; } = "";
    /// <summary>
    /// Left unset, this holds default(DateTimeOffset).
    /// </summary>
    public DateTimeOffset MaterializedAt { get; init; }
}
