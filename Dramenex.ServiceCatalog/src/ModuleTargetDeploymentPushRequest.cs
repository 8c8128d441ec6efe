/*
 * Immutable request describing a module push: identity, target component and machine, launch
 * command, health path, dependencies, capabilities, and optional source locations or a
 * Base64-encoded package zip.
 */
namespace Dramenex.ServiceCatalog;

/// <summary>
/// Record equality compares the Args, Requires and Capabilities lists by reference, so requests
/// with equal list contents are unequal.
/// </summary>
internal sealed record ModuleTargetDeploymentPushRequest(
    string ModuleId,
    string Name,
    string Version,
    string ComponentId,
    string? MachineId,
    string Runtime,
    string Command,
    IReadOnlyList<string> Args,
    string? PackageRelativeWorkingDirectory,
    string? HealthPath,
    IReadOnlyList<string> Requires,
    IReadOnlyList<string> Capabilities,
    string? SourceInstallDirectory,
    string? SourceDescriptorPath,
    string? PackageZipBase64);
