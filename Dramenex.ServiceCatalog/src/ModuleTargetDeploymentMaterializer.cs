using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Puts one target-cell component of an installed package onto a target machine and runs its
/// lifecycle there: the component's files and a descriptor are staged under the deployment root,
/// handed to the transport (moved locally or pushed to the machine's daemon), then installed and
/// started, or stopped when the deployment is disabled. Every call answers the component's new
/// per-machine state; transport failures end up in its status and message, not in exceptions.
/// </summary>
public sealed class ModuleTargetDeploymentMaterializer(
    string deploymentRoot,
    Func<DateTimeOffset>? clock = null,
    HttpClient? httpClient = null,
    IModuleTargetDeploymentTransport? transport = null)
{
    private const string DescriptorFileName = "deployment.json";
    /// <summary>
    /// The root is made absolute once, so every staged and published path derived from it is
    /// absolute.
    /// </summary>
    private readonly string _root = Path.GetFullPath(deploymentRoot);
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly IModuleTargetDeploymentTransport _transport = transport ?? new HttpModuleTargetDeploymentTransport(httpClient);

    public async Task<ModuleComponentTargetMachineState> SetTargetAsync(
        ModuleInstallDetails details,
        ModuleComponentInstallState component,
        ModuleTargetMachineDeploymentTarget target,
        bool enabled,
        CancellationToken ct = default)
    {
        // This is the recorded state for the machine, or a fresh one holding only its id.
        var current = Current(component, target);
        if (!enabled)
        {
            // Disabling stops what runs there and keeps the deployed files for a later enable.
            var stopped = File.Exists(DescriptorPath(details, component, target))
                ? await _transport.StopAsync(target, DescriptorPath(details, component, target), ct).ConfigureAwait(false)
                : null;
            // Apply marks a null result as failed. The status is overridden so that nothing
            // deployed (null) or a successful stop both read as Disabled.
            return Apply(current, target, ModuleTargetDeploymentOperations.Stop, stopped, enabled: false) with
            {
                Status = stopped is null || stopped.Ok ? ModuleComponentTargetDeploymentStatuses.Disabled : ModuleComponentTargetDeploymentStatuses.Failed,
            };
        }

        // Every enable stages a fresh copy into a new staging directory before pushing.
        var package = Stage(details, component, target);
        var pushed = await _transport.PushPackageAsync(package, target, ct).ConfigureAwait(false);
        if (!pushed.Ok)
            return Failed(current, target, ModuleTargetDeploymentOperations.Push, pushed.Message ?? "The package could not be transported.");
        // A descriptor path reported by the transport takes precedence over the locally published
        // one.
        var descriptorPath = pushed.DescriptorPath ?? package.PublishedDescriptorPath;
        var installed = await _transport.InstallAsync(target, descriptorPath, ct).ConfigureAwait(false);
        // A failed or unanswered install stops here, so start is never tried on it.
        if (installed is null || !installed.Ok)
            return Apply(current, target, ModuleTargetDeploymentOperations.Install, installed, enabled: true);
        var started = await _transport.StartAsync(target, descriptorPath, ct).ConfigureAwait(false);
        // Deployment paths are recorded only once a start has been attempted.
        return Apply(current, target, ModuleTargetDeploymentOperations.Start, started, enabled: true) with
        {
            DeploymentDirectory = package.TargetRoot,
            PackageDirectory = pushed.PackageDirectory ?? package.PublishedPackageDirectory,
            DescriptorPath = descriptorPath,
        };
    }

    public async Task<ModuleComponentTargetMachineState> RunTargetOperationAsync(
        ModuleInstallDetails details,
        ModuleComponentInstallState component,
        ModuleTargetMachineDeploymentTarget target,
        string operation,
        CancellationToken ct = default)
    {
        var current = Current(component, target);
        // When no descriptor path was recorded, the computed published path is used.
        var descriptorPath = current.DescriptorPath ?? DescriptorPath(details, component, target);
        switch (operation)
        {
            case ModuleTargetDeploymentOperations.Logs:
                var logs = await _transport.FetchLogsAsync(target, descriptorPath, current.LogPath ?? "", ct).ConfigureAwait(false);
                // Logs bypasses Apply, so status, error and retry count stay as they were. The
                // fetch time falls back to the clock.
                return current with { LogTail = logs?.Text, LogFetchedAt = logs?.FetchedAt ?? _clock(), LastOperation = operation };
            case ModuleTargetDeploymentOperations.Restart:
                var stopped = await _transport.StopAsync(target, descriptorPath, ct).ConfigureAwait(false);
                // Restart starts again only after a successful stop.
                if (stopped is null || !stopped.Ok)
                    return Apply(current, target, operation, stopped, current.Enabled);
                return Apply(current, target, operation, await _transport.StartAsync(target, descriptorPath, ct).ConfigureAwait(false), current.Enabled);
            case ModuleTargetDeploymentOperations.Install:
                return Apply(current, target, operation, await _transport.InstallAsync(target, descriptorPath, ct).ConfigureAwait(false), current.Enabled);
            case ModuleTargetDeploymentOperations.Start:
                // Start enables the deployment and Uninstall disables it. Every other operation
                // keeps the current Enabled value.
                return Apply(current, target, operation, await _transport.StartAsync(target, descriptorPath, ct).ConfigureAwait(false), true);
            case ModuleTargetDeploymentOperations.Stop:
                return Apply(current, target, operation, await _transport.StopAsync(target, descriptorPath, ct).ConfigureAwait(false), current.Enabled);
            case ModuleTargetDeploymentOperations.Health:
                return Apply(current, target, operation, await _transport.HealthAsync(target, descriptorPath, ct).ConfigureAwait(false), current.Enabled);
            case ModuleTargetDeploymentOperations.Uninstall:
                return Apply(current, target, operation, await _transport.UninstallAsync(target, descriptorPath, ct).ConfigureAwait(false), enabled: false);
            default:
                // An unknown operation counts as a failure and increments the retry count.
                return Failed(current, target, operation, $"Unknown target deployment operation '{operation}'.");
        }
    }

    private static ModuleComponentTargetMachineState Current(ModuleComponentInstallState component, ModuleTargetMachineDeploymentTarget target) =>
        component.TargetMachines.FirstOrDefault(machine => string.Equals(machine.MachineId, target.MachineId, StringComparison.OrdinalIgnoreCase))
        ?? new ModuleComponentTargetMachineState { MachineId = target.MachineId };

    private string DeploymentDirectory(ModuleInstallDetails details, ModuleComponentInstallState component, ModuleTargetMachineDeploymentTarget target) =>
        Path.Combine(_root, target.MachineId, details.State.ModuleId, details.State.Version, component.ComponentId);

    private string DescriptorPath(ModuleInstallDetails details, ModuleComponentInstallState component, ModuleTargetMachineDeploymentTarget target) =>
        Path.Combine(DeploymentDirectory(details, component, target), DescriptorFileName);

    /// <summary>Copies the component's installed files and writes the descriptor the target daemon reads.</summary>
    private ModuleTargetDeploymentPackage Stage(ModuleInstallDetails details, ModuleComponentInstallState component, ModuleTargetMachineDeploymentTarget target)
    {
        var targetRoot = DeploymentDirectory(details, component, target);
        // A new GUID per call keeps concurrent stagings apart.
        var stagingRoot = Path.Combine(_root, ".staging", Guid.NewGuid().ToString("N"));
        var stagedPackage = Path.Combine(stagingRoot, "package");
        // A blank subdirectory stages the whole install directory.
        var source = string.IsNullOrWhiteSpace(component.InstallSubdirectory)
            ? details.InstallDirectory
            : Path.Combine(details.InstallDirectory, component.InstallSubdirectory);
        CopyDirectory(source, stagedPackage);
        var publishedPackage = Path.Combine(targetRoot, "package");
        // The descriptor holds the published paths under targetRoot, not the staging paths.
        var descriptor = new ModuleTargetDeploymentDescriptor
        {
            ModuleId = details.State.ModuleId,
            Name = details.State.Name,
            Version = details.State.Version,
            PackageDigest = details.State.ActiveDigest,
            ComponentDigest = component.Digest,
            ComponentId = component.ComponentId,
            MachineId = target.MachineId,
            Runtime = component.Runtime,
            Command = component.Command,
            Args = component.Args,
            PackageDirectory = publishedPackage,
            WorkingDirectory = string.IsNullOrWhiteSpace(component.WorkingDirectory) ? publishedPackage : Path.Combine(publishedPackage, component.WorkingDirectory),
            HealthPath = component.HealthPath ?? "",
            Requires = component.Requires,
            Capabilities = component.Capabilities,
            SourceInstallDirectory = details.InstallDirectory,
            SourceDescriptorPath = details.StatePath,
            TargetHomeDirectory = target.DramenexHomeDir ?? "",
            MaterializedAt = _clock(),
        };
        var stagedDescriptor = Path.Combine(stagingRoot, DescriptorFileName);
        File.WriteAllText(stagedDescriptor, JsonSerializer.Serialize(descriptor, ControlPlaneJson.Options));
        var publishedDescriptor = Path.Combine(targetRoot, DescriptorFileName);
        return new ModuleTargetDeploymentPackage(
            stagingRoot, targetRoot, _root, stagedDescriptor, publishedDescriptor, stagedPackage, publishedPackage,
            Path.Combine(stagingRoot, "status.json"), Path.Combine(targetRoot, "status.json"));
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // A missing source yields an empty package directory instead of an exception.
        if (!Directory.Exists(source)) return;
        // Directories are created first, so empty ones are copied too.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), overwrite: true);
    }

    private ModuleComponentTargetMachineState Failed(ModuleComponentTargetMachineState current, ModuleTargetMachineDeploymentTarget target, string operation, string message) =>
        current with
        {
            MachineId = target.MachineId,
            Status = ModuleComponentTargetDeploymentStatuses.Failed,
            Message = message,
            LastOperation = operation,
            LastError = message,
            LastAttemptAt = _clock(),
            UpdatedAt = _clock(),
            RetryCount = current.RetryCount + 1,
        };

    private ModuleComponentTargetMachineState Apply(
        ModuleComponentTargetMachineState current,
        ModuleTargetMachineDeploymentTarget target,
        string operation,
        ModuleTargetDeploymentDaemonResult? result,
        bool enabled)
    {
        if (result is null)
            return Failed(current, target, operation, "The target daemon did not answer.") with { Enabled = enabled };
        var now = _clock();
        return current with
        {
            MachineId = target.MachineId,
            Enabled = enabled,
            Status = result.Ok ? result.Status : ModuleComponentTargetDeploymentStatuses.Failed,
            Message = result.Message,
            ControlPort = target.ControlPort ?? current.ControlPort,
            DaemonLoopbackApiPort = target.DaemonLoopbackApiPort ?? current.DaemonLoopbackApiPort,
            DaemonResponsive = target.DaemonResponsive ?? current.DaemonResponsive,
            ProcessId = result.ProcessId ?? current.ProcessId,
            StartedAt = result.StartedAt ?? current.StartedAt,
            LogPath = result.LogPath ?? current.LogPath,
            HealthStatus = result.HealthStatus ?? current.HealthStatus,
            LastHealthCheckAt = result.LastHealthCheckAt ?? current.LastHealthCheckAt,
            DescriptorPath = result.DescriptorPath ?? current.DescriptorPath,
            PackageDirectory = result.PackageDirectory ?? current.PackageDirectory,
            LastOperation = operation,
            LastError = result.Ok ? null : result.Message,
            LastAttemptAt = now,
            UpdatedAt = now,
            RetryCount = result.Ok ? 0 : current.RetryCount + 1,
        };
    }
}
