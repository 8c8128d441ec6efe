using System.IO.Compression;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// Target deployment transport for a machine that is only reached through the daemon control
/// router (its local loopback endpoint or the remote broker): every call is a POST to the target
/// daemon's /extensions/deployments routes, and the package travels zipped in the push body, so
/// no local path, port or credential of the target is needed.
/// </summary>
internal sealed class BrokeredModuleTargetDeploymentTransport(
    DaemonControlRouter control,
    string homeDir,
    string accountId,
    string machineId) : IModuleTargetDeploymentTransport
{
    private const int TimeoutMs = 60_000;

    public async Task<ModuleTargetDeploymentTransportResult> PushPackageAsync(
        ModuleTargetDeploymentPackage package,
        ModuleTargetMachineDeploymentTarget target,
        CancellationToken ct = default)
    {
        ModuleTargetDeploymentDescriptor descriptor;
        await using (var stream = File.OpenRead(package.DescriptorPath))
        {
            descriptor = await JsonSerializer.DeserializeAsync<ModuleTargetDeploymentDescriptor>(stream, ControlPlaneJson.Options, ct).ConfigureAwait(false)
                ?? throw new InvalidOperationException("Target deployment descriptor could not be read.");
        }
        using var zip = new MemoryStream();
        ZipFile.CreateFromDirectory(package.PackageDirectory, zip, CompressionLevel.Fastest, includeBaseDirectory: false);
        var workingDirectory = Path.GetRelativePath(descriptor.PackageDirectory, descriptor.WorkingDirectory);
        var result = await PostAsync("push", new
        {
            descriptor.ModuleId,
            descriptor.Name,
            descriptor.Version,
            descriptor.ComponentId,
            MachineId = machineId,
            descriptor.Runtime,
            descriptor.Command,
            descriptor.Args,
            PackageRelativeWorkingDirectory = workingDirectory == "." ? "" : workingDirectory,
            descriptor.HealthPath,
            descriptor.Requires,
            descriptor.Capabilities,
            descriptor.SourceInstallDirectory,
            descriptor.SourceDescriptorPath,
            PackageZipBase64 = Convert.ToBase64String(zip.ToArray()),
        }, ct).ConfigureAwait(false);
        // The staged copy is only the upload's source; the target keeps its own.
        Directory.Delete(package.StagingRoot, recursive: true);
        return new(result.Ok, result.Message, result.DescriptorPath, result.PackageDirectory);
    }

    public Task<ModuleTargetDeploymentDaemonResult> InstallAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default) =>
        PostAsync("install", new { descriptorPath }, ct);

    public Task<ModuleTargetDeploymentDaemonResult> StartAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default) =>
        PostAsync("start", new { descriptorPath }, ct);

    public Task<ModuleTargetDeploymentDaemonResult> StopAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default) =>
        PostAsync("stop", new { descriptorPath }, ct);

    public Task<ModuleTargetDeploymentDaemonResult> UninstallAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default) =>
        PostAsync("uninstall", new { descriptorPath }, ct);

    public Task<ModuleTargetDeploymentDaemonResult> HealthAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default) =>
        PostAsync("health", new { descriptorPath }, ct);

    public async Task<ModuleTargetDeploymentLogs> FetchLogsAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, string logPath, CancellationToken ct = default)
    {
        var response = await control.PostJsonAsync(
            homeDir, accountId, machineId, "/extensions/deployments/logs", null,
            JsonSerializer.SerializeToElement(new { descriptorPath }), TimeoutMs, ct).ConfigureAwait(false);
        var json = response.Json;
        return new(
            json?.TryGetProperty("text", out var text) == true ? text.GetString() ?? "" : "",
            json?.TryGetProperty("truncated", out var truncated) == true && truncated.ValueKind == JsonValueKind.True,
            DateTimeOffset.UtcNow);
    }

    private async Task<ModuleTargetDeploymentDaemonResult> PostAsync(string operation, object body, CancellationToken ct)
    {
        var response = await control.PostJsonAsync(
            homeDir, accountId, machineId, "/extensions/deployments/" + operation, null,
            JsonSerializer.SerializeToElement(body, ControlPlaneJson.Options), TimeoutMs, ct).ConfigureAwait(false);
        if (!response.Success || response.Json is not { ValueKind: JsonValueKind.Object } json)
            return new(false, "failed", response.Text ?? $"Target daemon refused {operation} ({response.StatusCode}).");
        return json.Deserialize<ModuleTargetDeploymentDaemonResult>(ControlPlaneJson.Options)
            ?? new(false, "failed", "Target daemon returned an empty deployment response.");
    }
}
