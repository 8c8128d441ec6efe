/*
 * Builds an ordered list of install steps and warnings for a Dramenex install, update or uninstall
 * request. It does not copy or delete anything; it only probes the disk through
 * IInstallFileSystem. Plan checks for an existing install and picks a timestamped backup folder
 * only if the install directory already exists. Uninstall returns after a single removal step, and
 * a product manifest hands step building to ProductInstallPlanner. Otherwise, discovered artifacts
 * become backup and copy steps, followed by state, home config, startup and optional launch steps.
 */
using Dramenex.HostSupervisor;
using Dramenex.Installation.Products;

namespace Dramenex.Installation;

public sealed class DramenexInstallPlanner
{
    private readonly IInstallFileSystem _fileSystem;
    /// <summary>
    /// Clock source for the detection time and the backup folder name; it can be supplied so plans
    /// are repeatable.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    /// <summary>
    /// Default wiring: the real file system and the current UTC time.
    /// </summary>
    public DramenexInstallPlanner()
        : this(new PhysicalInstallFileSystem(), () => DateTimeOffset.UtcNow) { }

    public DramenexInstallPlanner(
        IInstallFileSystem fileSystem,
        Func<DateTimeOffset>? clock = null)
    {
        _fileSystem = fileSystem;
        // A null clock falls back to UTC now, so callers only need to supply a file system.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public InstallPlan Plan(InstallRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the install directory must be non-blank; a blank or missing source directory merely
        // adds a warning further down.
        ArgumentException.ThrowIfNullOrWhiteSpace(request.InstallDirectory);

        // Read once, so the backup folder name and the plan's DetectedAt come from the same
        // instant.
        var detectedAt = _clock();
        var warnings = new List<string>();
        var steps = new List<InstallStep>();

        var existing = _fileSystem.DirectoryExists(request.InstallDirectory);
        // The "yyyyMMdd-HHmmss" pattern gives one folder per second under <install>/.backups. It
        // stays null when nothing is installed, which later suppresses every backup step and
        // switches the copy rollback hints to "Remove".
        var backupDirectory = existing
            ? Path.Combine(
                request.InstallDirectory,
                ".backups",
                detectedAt.ToString("yyyyMMdd-HHmmss"))
            : null;

        // Source problems are reported as warnings, not exceptions, so planning still finishes and
        // the plan can be shown to the user.
        if (string.IsNullOrWhiteSpace(request.SourceDirectory))
            warnings.Add("Source directory is empty; copy steps will be skipped until artifacts are selected.");
        else if (!_fileSystem.DirectoryExists(request.SourceDirectory))
            warnings.Add($"Source directory does not exist: {request.SourceDirectory}");

        steps.Add(new InstallStep(
            "detect-existing-install",
            InstallStepKind.DetectExistingInstall,
            "Check current install",
            existing
                ? "Existing Dramenex install detected."
                : "No existing Dramenex install detected.",
            TargetPath: request.InstallDirectory,
            IsRequired: true));

        // Uninstall ends here with just the detect and remove steps; no manifest is read and no
        // copy steps are planned.
        if (request.Mode == InstallMode.Uninstall)
        {
            steps.Add(new InstallStep(
                "remove-install-files",
                InstallStepKind.RemoveFiles,
                "Remove install files",
                "Remove Dramenex binaries from the selected install folder, and any per-user protocol handler this install owns (proven from its verified local product record).",
                TargetPath: request.InstallDirectory,
                IsRequired: true,
                IsReviewRequired: true,
                RollbackOnFailureHint: "Re-run installer repair or install to restore files."));

            return new InstallPlan(
                request,
                steps,
                warnings,
                existing,
                backupDirectory,
                detectedAt);
        }

        steps.Add(new InstallStep(
            "create-install-directory",
            InstallStepKind.CreateDirectory,
            "Create install folder",
            "Prepare the selected folder for Dramenex binaries.",
            TargetPath: request.InstallDirectory,
            IsRequired: true,
            RollbackOnFailureHint: "Remove the folder if it was created by this installer."));

        // A manifest passed in the request wins; only when it is absent is one read from the
        // source directory.
        var productManifest = request.ProductManifest
            ?? ProductInstallManifestReader.TryReadFromDirectory(request.SourceDirectory);
        // Dramenex Code cannot be planned without a product manifest. Other products fall through
        // to artifact discovery.
        if (productManifest is null && request.Product == InstallProduct.DramenexCode)
            throw new InvalidDataException("signed_code_product_manifest_missing");

        IReadOnlyList<DiscoveredInstallArtifact> artifacts;
        if (productManifest is not null)
        {
            // Only Update mode runs update admission, and its pin is returned on the plan. Install
            // and other modes carry a null pin.
            var pin = request.Mode == InstallMode.Update
                ? ProductUpdateAdmission.Admit(request.InstallDirectory, request.SourceDirectory, productManifest)
                : null;
            // ProductInstallPlanner appends to the same steps and warnings lists built above. The
            // manifest it returns replaces the request's manifest in the returned plan.
            productManifest = ProductInstallPlanner.AppendProductSteps(
                request with { ProductManifest = productManifest },
                productManifest,
                _fileSystem,
                steps,
                warnings,
                backupDirectory);
            return new InstallPlan(
                request with { ProductManifest = productManifest },
                steps,
                warnings,
                existing,
                backupDirectory,
                detectedAt,
                UpdatePin: pin);
        }

        // Non-manifest path: binaries are found by scanning the source directory.
        artifacts = new DramenexArtifactDiscovery(_fileSystem).Discover(request.SourceDirectory);
        // When discovery finds nothing, the expected artifact list is used with a null SourcePath.
        // The plan still shows one copy step per binary, and each one raises a "not found" warning
        // in the loop below.
        if (artifacts.Count == 0)
        {
            // Preserve legacy expectation for plan-only callers with a missing source dir.
            artifacts = DramenexArtifactDiscovery.Expected()
                .Select(expected => new DiscoveredInstallArtifact(
                    expected.Id,
                    expected.DisplayName,
                    expected.BinaryName,
                    expected.Required,
                    null))
                .ToArray();
        }

        foreach (var artifact in artifacts)
        {
            var target = Path.Combine(request.InstallDirectory, artifact.BinaryName);
            // A missing source only adds a warning; the copy step is still added, with a null or
            // stale Path.
            if (artifact.SourcePath is null || !_fileSystem.FileExists(artifact.SourcePath))
                warnings.Add($"{artifact.DisplayName} artifact was not found under: {request.SourceDirectory}");

            // A backup is planned only if the target file is already present and an install
            // directory existed. For example, an existing dramenex binary gets copied to
            // .backups/<stamp>/ under that binary's name.
            if (_fileSystem.FileExists(target) && backupDirectory is not null)
            {
                steps.Add(new InstallStep(
                    $"backup-{artifact.Id}",
                    InstallStepKind.BackupFile,
                    $"Back up existing {artifact.DisplayName}",
                    $"Save the currently installed {artifact.DisplayName} before replacing it.",
                    Path: target,
                    TargetPath: Path.Combine(backupDirectory, artifact.BinaryName),
                    IsRequired: artifact.Required,
                    RollbackOnFailureHint: $"Restore {artifact.BinaryName} from {backupDirectory}."));
            }

            // A copy step is always added, and its required flag follows the artifact's. The
            // rollback hint says "Restore" when a backup folder exists and "Remove" when it does
            // not.
            steps.Add(new InstallStep(
                $"copy-{artifact.Id}",
                InstallStepKind.CopyFile,
                $"Install {artifact.DisplayName}",
                $"Copy {artifact.DisplayName} into the Dramenex install folder.",
                Path: artifact.SourcePath,
                TargetPath: target,
                IsRequired: artifact.Required,
                RollbackOnFailureHint: backupDirectory is null
                    ? $"Remove {artifact.BinaryName} if install is abandoned."
                    : $"Restore previous {artifact.BinaryName} from {backupDirectory}."));
        }

        // The state file sits next to the binaries in the install directory.
        steps.Add(new InstallStep(
            "write-install-state",
            InstallStepKind.WriteState,
            "Write install state",
            "Record install mode, target folder, and selected options for repair/update flows.",
            TargetPath: Path.Combine(request.InstallDirectory, "install-state.json"),
            IsRequired: true,
            RollbackOnFailureHint: "Delete install-state.json if install is abandoned."));

        // The home directory is resolved when the plan is built, not when it runs. Only the
        // description depends on the runtime profile; the target is the same either way.
        steps.Add(new InstallStep(
            "seed-home-config",
            InstallStepKind.SeedHomeConfig,
            "Prepare Dramenex home",
            request.RuntimeProfile == CoreRuntimeProfile.SimpleLocal
                ? "Seed simple-mode config.json and runtime profile for one-machine install."
                : "Seed runtime profile and config.json when missing.",
            TargetPath: DramenexHostPaths.Resolve().HomeDir,
            IsRequired: true,
            RollbackOnFailureHint: "Delete config.json only if you intend to re-seed server URL."));

        // This step is added whether autostart is on or off and is not marked required;
        // ConfigureAutostart only changes its description.
        steps.Add(new InstallStep(
            "configure-autostart",
            InstallStepKind.ConfigureAutostart,
            "Configure startup",
            request.ConfigureAutostart
                ? "Prepare OS startup integration. Actual OS registration lands in the next installer slice."
                : "Startup integration is disabled for this plan.",
            TargetPath: request.InstallDirectory,
            RollbackOnFailureHint: "Disable startup integration from Dramenex Desktop or repair flow."));

        if (request.LaunchCellHost)
        {
            // The target goes through BinaryName, so it points at dramenex.exe on Windows and
            // dramenex elsewhere.
            steps.Add(new InstallStep(
                "launch-cell-host",
                InstallStepKind.LaunchCellHost,
                "Launch Dramenex cell host",
                request.Product == InstallProduct.DramenexCode
                    ? "Start the Dramenex cell host (Web UI control surface; optional mobile companion via connect-device QR)."
                    : "Start the Dramenex cell host (Web UI control surface) after the install flow finishes.",
                TargetPath: Path.Combine(request.InstallDirectory, BinaryName("dramenex"))));
        }

        if (request.LaunchDramenexCodeApp)
        {
            // This step has no path or target; it only records that the desktop app should be
            // opened.
            steps.Add(new InstallStep(
                "launch-dramenex-code",
                InstallStepKind.LaunchDramenexCodeApp,
                "Launch Dramenex Code",
                "Open the Dramenex Code Tauri desktop app after install."));
        }

        // The artifact path never sets UpdatePin, so it stays at its default here.
        return new InstallPlan(
            request,
            steps,
            warnings,
            existing,
            backupDirectory,
            detectedAt);
    }

    /// <summary>
    /// Appends ".exe" only on Windows, so "dramenex" becomes "dramenex.exe" there and stays
    /// "dramenex" elsewhere.
    /// </summary>
    public static string BinaryName(string baseName)
    {
        return System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows)
            ? $"{baseName}.exe"
            : baseName;
    }
}
