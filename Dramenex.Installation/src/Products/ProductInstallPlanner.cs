namespace Dramenex.Installation.Products;

/// <summary>
/// The install steps of a product described by its signed manifest: back up and copy each
/// artifact, record the install, prepare the product home, then the post-install actions the
/// manifest and request ask for.
/// </summary>
public static class ProductInstallPlanner
{
    public static ProductInstallManifest AppendProductSteps(
        InstallRequest request,
        ProductInstallManifest manifest,
        IInstallFileSystem fileSystem,
        List<InstallStep> steps,
        List<string> warnings,
        string? backupDirectory)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // With no source directory, every artifact has a null source path. Binaries get the
        // platform file name; others use the target path, then the source path, then the base
        // name.
        var artifacts = string.IsNullOrWhiteSpace(request.SourceDirectory)
            ? manifest.Artifacts.Select(a => new ResolvedProductArtifact(a, null, Path.Combine(request.InstallDirectory,
                a.Kind == ProductArtifactKind.Binary ? ProductArtifactResolver.ResolveBinaryFileName(a.BaseName) : a.TargetRelativePath ?? a.SourceRelativePath ?? a.BaseName))).ToArray()
            : ProductArtifactResolver.Resolve(request.SourceDirectory, request.InstallDirectory, manifest, fileSystem);

        foreach (var artifact in artifacts)
        {
            var binary = artifact.Manifest.Kind == ProductArtifactKind.Binary;
            var name = Path.GetFileName(artifact.TargetPath);
            // Only a warning; the plan is still built and the runner decides at copy time.
            if (artifact.SourcePath is null && artifact.Manifest.Required)
                warnings.Add($"{artifact.Manifest.DisplayName} artifact was not found under: {request.SourceDirectory}");
            // Binaries are single files; every other artifact kind is a directory.
            var targetExists = binary ? fileSystem.FileExists(artifact.TargetPath) : fileSystem.DirectoryExists(artifact.TargetPath);
            // A backup is planned only when something is already installed and a backup folder was
            // given. It is always ordered before that artifact's copy.
            if (targetExists && backupDirectory is not null)
            {
                steps.Add(new InstallStep(
                    $"backup-{artifact.Manifest.Id}",
                    binary ? InstallStepKind.BackupFile : InstallStepKind.BackupDirectory,
                    $"Back up existing {artifact.Manifest.DisplayName}",
                    $"Save the currently installed {artifact.Manifest.DisplayName} before replacing it.",
                    Path: artifact.TargetPath,
                    TargetPath: Path.Combine(backupDirectory, name),
                    IsRequired: artifact.Manifest.Required,
                    RollbackOnFailureHint: $"Restore {name} from {backupDirectory}."));
            }

            // A copy step is added even without a source path; its rollback hint depends on
            // whether a backup exists.
            steps.Add(new InstallStep(
                $"copy-{artifact.Manifest.Id}",
                binary ? InstallStepKind.CopyFile : InstallStepKind.CopyDirectory,
                $"Install {artifact.Manifest.DisplayName}",
                $"Copy {artifact.Manifest.DisplayName} into the {manifest.DisplayName} install folder.",
                Path: artifact.SourcePath,
                TargetPath: artifact.TargetPath,
                IsRequired: artifact.Manifest.Required,
                RollbackOnFailureHint: backupDirectory is null
                    ? $"Remove {name} if install is abandoned."
                    : $"Restore previous {name} from {backupDirectory}."));
        }

        // Comes after all copies, so the state file is written only once every required artifact
        // is in place.
        steps.Add(new InstallStep(
            "write-install-state",
            InstallStepKind.WriteState,
            "Write install state",
            $"Record the {manifest.DisplayName} {manifest.Version} install for repair and update flows.",
            TargetPath: Path.Combine(request.InstallDirectory, "install-state.json"),
            IsRequired: true,
            RollbackOnFailureHint: "Delete install-state.json if install is abandoned."));

        // The request's home wins over the manifest's default home.
        var home = request.HomeDirectory ?? ProductArtifactResolver.ResolveDefaultHomeDirectory(manifest.Home);
        steps.Add(new InstallStep(
            "seed-home-config",
            manifest.Runtime.BundledLocalMode ? InstallStepKind.SeedBundledHomeConfig : InstallStepKind.SeedHomeConfig,
            $"Prepare {manifest.DisplayName} home",
            $"Seed config.json for {manifest.Runtime.ServerUrl} when missing.",
            TargetPath: home,
            IsRequired: true));

        if (manifest.PostInstall.InitializeDatabase)
            steps.Add(new InstallStep("initialize-database", InstallStepKind.InitializeDatabase,
                "Initialize database", "Create or migrate the product's local database.", TargetPath: home, IsRequired: true));

        // Uninstall plans never register the protocol.
        if (manifest.LaunchEntryPoint is not null && request.Mode != InstallMode.Uninstall)
        {
            var binding = ProductProtocolBindings.Resolve(manifest);
            steps.Add(new InstallStep("register-product-protocol", InstallStepKind.RegisterProductProtocol,
                $"Register {binding.Scheme}://", $"Let {binding.Scheme}:// links open {manifest.DisplayName} from this install.",
                TargetPath: request.InstallDirectory, IsRequired: true,
                RollbackOnFailureHint: $"The prior {binding.Scheme}:// registration is restored."));
        }

        if (manifest.PostInstall.CreateDesktopShortcut || manifest.PostInstall.CreateShortcuts)
            steps.Add(new InstallStep("create-desktop-shortcut", InstallStepKind.CreateDesktopShortcut,
                "Create desktop shortcut", $"Add a {manifest.DisplayName} shortcut to the desktop."));

        // Always planned; when disabled the runner reports it as skipped.
        steps.Add(new InstallStep(
            "configure-autostart",
            InstallStepKind.ConfigureAutostart,
            "Configure startup",
            request.ConfigureAutostart
                ? "Register the cell with the OS supervisor so it starts at login."
                : "Startup integration is disabled for this plan.",
            TargetPath: request.InstallDirectory));

        if (manifest.PostInstall.StartBundledStack)
            steps.Add(new InstallStep("start-bundled-stack", InstallStepKind.StartBundledStack,
                "Start bundled stack", $"Start the local {manifest.DisplayName} stack at {manifest.Runtime.ServerUrl}."));

        if (request.LaunchCellHost)
            steps.Add(new InstallStep("launch-cell-host", InstallStepKind.LaunchCellHost,
                "Launch Dramenex cell host", "Start the Dramenex cell host after the install flow finishes.",
                TargetPath: Path.Combine(request.InstallDirectory, DramenexInstallPlanner.BinaryName("dramenex"))));

        if (request.LaunchDramenexCodeApp)
            steps.Add(new InstallStep("launch-desktop-app", InstallStepKind.LaunchDesktopApp,
                $"Launch {manifest.DisplayName}", $"Open {manifest.DisplayName} after install."));

        // The manifest is returned unchanged.
        return manifest;
    }
}
