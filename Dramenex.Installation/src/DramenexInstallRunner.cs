using System.Diagnostics;
using System.Text.Json;
using Dramenex.HostSupervisor;
using Dramenex.Installation.Products;

namespace Dramenex.Installation;

/// <summary>One step's progress as the runner reports it.</summary>
public sealed record InstallProgressEvent(string StepId, InstallStepStatus Status, string Message, string? Detail = null);

/// <summary>How a run ended; RecoveryHint is the failed step's rollback hint.</summary>
public sealed record InstallRunResult(bool Success, string? Error = null, string? RecoveryHint = null);

/// <summary>
/// Carries out an install plan step by step. A dry-run plan reports every step as skipped and
/// changes nothing. A failed required step stops the run; a failed optional step is reported and
/// the run goes on.
/// </summary>
public sealed class DramenexInstallRunner
{
    private readonly IInstallFileSystem _fileSystem;
    private readonly IInstallProcessLauncher _launcher;

    public DramenexInstallRunner()
        : this(new PhysicalInstallFileSystem(), new InstallProcessLauncher()) { }

    public DramenexInstallRunner(IInstallFileSystem fileSystem, IInstallProcessLauncher launcher)
    {
        _fileSystem = fileSystem;
        _launcher = launcher;
    }

    /// <summary>
    /// Runs synchronously and returns a completed task. Cancellation is seen only between steps,
    /// never inside one.
    /// </summary>
    public Task<InstallRunResult> RunAsync(InstallPlan plan, IProgress<InstallProgressEvent>? progress = null, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        foreach (var step in plan.Steps)
        {
            ct.ThrowIfCancellationRequested();
            // Checked for each step, so a dry run reports every step and executes none.
            if (plan.Request.DryRun)
            {
                progress?.Report(new InstallProgressEvent(step.Id, InstallStepStatus.Skipped, "Dry run: " + step.Title));
                continue;
            }

            progress?.Report(new InstallProgressEvent(step.Id, InstallStepStatus.Running, step.Title));
            try
            {
                // A non-null reason reports the step as Skipped with that reason as detail.
                var skipped = Execute(plan, step);
                progress?.Report(skipped is null
                    ? new InstallProgressEvent(step.Id, InstallStepStatus.Succeeded, step.Title)
                    : new InstallProgressEvent(step.Id, InstallStepStatus.Skipped, step.Title, skipped));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded from this catch and propagates instead of being
                // reported as a failure. An optional step's failure is reported and the loop goes
                // on.
                progress?.Report(new InstallProgressEvent(step.Id, InstallStepStatus.Failed, step.Title, ex.Message));
                // Only the failed step's hint is returned; earlier successful steps are not undone
                // here.
                if (step.IsRequired)
                    return Task.FromResult(new InstallRunResult(false, $"{step.Title} failed: {ex.Message}", step.RollbackOnFailureHint));
            }
        }

        return Task.FromResult(new InstallRunResult(true));
    }

    /// <summary>Null when the step ran; otherwise why it was skipped.</summary>
    private string? Execute(InstallPlan plan, InstallStep step)
    {
        var request = plan.Request;
        switch (step.Kind)
        {
            // No-op in this runner.
            case InstallStepKind.DetectExistingInstall:
                return null;
            case InstallStepKind.CreateDirectory:
                _fileSystem.CreateDirectory(step.TargetPath!);
                return null;
            case InstallStepKind.BackupFile:
            case InstallStepKind.CopyFile:
                // Backup steps reach this too, with Path naming the currently installed copy. A
                // missing source fails a required step by throwing and skips an optional one.
                if (step.Path is null || !_fileSystem.FileExists(step.Path))
                    return step.IsRequired ? throw new FileNotFoundException("Source file not found.", step.Path) : "source not found";
                _fileSystem.CopyFile(step.Path, step.TargetPath!, overwrite: true);
                return null;
            case InstallStepKind.BackupDirectory:
            case InstallStepKind.CopyDirectory:
                if (step.Path is null || !_fileSystem.DirectoryExists(step.Path))
                    return step.IsRequired ? throw new DirectoryNotFoundException("Source folder not found: " + step.Path) : "source not found";
                _fileSystem.CopyDirectory(step.Path, step.TargetPath!, overwrite: true);
                return null;
            case InstallStepKind.WriteState:
                _fileSystem.WriteAllText(step.TargetPath!, JsonSerializer.Serialize(new
                {
                    mode = request.Mode.ToString(),
                    product = request.Product.ToString(),
                    version = request.ProductManifest?.Version,
                    installDirectory = request.InstallDirectory,
                    configureAutostart = request.ConfigureAutostart,
                    serverUrl = request.ServerUrl,
                    installedAtUtc = plan.GeneratedAt,
                }, new JsonSerializerOptions { WriteIndented = true }));
                return null;
            case InstallStepKind.SeedHomeConfig:
                DramenexHomeBootstrap.EnsureSimpleHome(step.TargetPath!, serverUrlOverride: request.ServerUrl);
                return null;
            case InstallStepKind.SeedBundledHomeConfig:
                DramenexHomeBootstrap.EnsureBundledLocalHome(step.TargetPath!,
                    request.ProductManifest?.Runtime.ServerUrl ?? request.ServerUrl ?? throw new InvalidDataException("No server URL for the bundled home."));
                return null;
            case InstallStepKind.ConfigureAutostart:
            {
                // The planner always adds this step, so the flag is honoured here as a skip.
                if (!request.ConfigureAutostart)
                    return "disabled for this plan";
                var registrar = DurableAutostartRegistrarFactory.ForCurrentOs();
                var result = registrar.Register(request.InstallDirectory, CellExecutable(request),
                    request.ProductManifest?.DisplayName ?? "Dramenex", request.HomeDirectory, request.ServerUrl);
                // An unsupported OS is a skip; a supported OS that fails to register is a step
                // failure.
                if (!result.Supported)
                    return result.Message;
                return result.Success ? null : throw new InvalidOperationException(result.Message + " " + result.Detail);
            }
            case InstallStepKind.LaunchCellHost:
                // The step's own path overrides the default executable. DRAMENEX_HOME_DIR is set
                // only when a home directory was given.
                _launcher.Launch(new InstallProcessLaunch(step.TargetPath ?? CellExecutable(request), ["cell"], request.InstallDirectory,
                    request.HomeDirectory is null ? null : new Dictionary<string, string> { ["DRAMENEX_HOME_DIR"] = request.HomeDirectory }));
                return null;
            case InstallStepKind.CreateDesktopShortcut:
                return ProductDesktopIntegration.TryCreateDesktopShortcut(CellExecutable(request), request.ProductManifest?.DisplayName ?? "Dramenex")
                    ? null : "desktop shortcuts are not available here";
            case InstallStepKind.RemoveFiles:
                _fileSystem.DeleteDirectory(step.TargetPath!, recursive: true);
                return null;
            // Kinds with no case here, such as database setup, protocol registration, bundled
            // stack start and desktop app launch, are reported as skipped.
            default:
                return "not carried out by the console installer";
        }
    }

    private static string CellExecutable(InstallRequest request) =>
        Path.Combine(request.InstallDirectory, DramenexInstallPlanner.BinaryName("dramenex"));
}

/// <summary>Starts installed programs detached from the installer.</summary>
public sealed class InstallProcessLauncher : IInstallProcessLauncher
{
    public void Launch(string executablePath, IReadOnlyDictionary<string, string>? environment = null) =>
        Launch(new InstallProcessLaunch(executablePath, Environment: environment));

    public void Launch(InstallProcessLaunch request)
    {
        var psi = new ProcessStartInfo(request.ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = request.WorkingDirectory ?? Path.GetDirectoryName(request.ExecutablePath) ?? string.Empty,
        };
        foreach (var argument in request.Arguments ?? [])
            psi.ArgumentList.Add(argument);
        foreach (var (name, value) in request.Environment ?? new Dictionary<string, string>())
            psi.Environment[name] = value;
        // Disposing the Process object releases only the handle and leaves the child running. A
        // null result is treated as a start failure.
        using var _ = Process.Start(psi) ?? throw new InvalidOperationException("Could not start " + request.ExecutablePath);
    }
}
