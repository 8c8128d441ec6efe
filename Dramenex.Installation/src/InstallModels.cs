/*
 * Defines the immutable records that describe an install job and the plan built for it. A bare
 * InstallRequest is a dry run with autostart and launches off, while its static factories fill in
 * preset combinations for each product. An InstallPlan pairs a request with its ordered steps and
 * warnings, whether an existing install was found, a backup directory, and an optional update pin.
 */
using Dramenex.HostSupervisor;
using Dramenex.Installation.Products;

namespace Dramenex.Installation;

/// <summary>Install model exposed by the Windows-/Linux-neutral Installation core.</summary>
public sealed record InstallRequest(
    InstallMode Mode,
    string SourceDirectory,
    string InstallDirectory,
    bool DryRun = true,
    bool ConfigureAutostart = false,
    bool LaunchCellHost = false,
    CoreRuntimeProfile RuntimeProfile = CoreRuntimeProfile.Auto,
    string? ServerUrl = null,
    bool FirstRun = true,
    InstallProduct Product = InstallProduct.Dramenex,
    string? InstallerApkUrl = null,
    bool LaunchDramenexCodeApp = false,
    ProductInstallManifest? ProductManifest = null,
    string? HomeDirectory = null)
{
    /// <summary>
    /// Relies on every record default, so the result is a dry run for the Dramenex product, with
    /// autostart and Cell Host launch off and FirstRun true.
    /// </summary>
    public static InstallRequest DefaultInstall(string sourceDirectory, string installDirectory)
        => new(InstallMode.Install, sourceDirectory, installDirectory);

    /// <summary>Non-interactive product install: real copy, autostart, Cell Host launch, first run.</summary>
    public static InstallRequest SimpleProductInstall(string sourceDirectory, string installDirectory, string? serverUrl = null)
        => new(InstallMode.Install, sourceDirectory, installDirectory, DryRun: false, ConfigureAutostart: true, LaunchCellHost: true, ServerUrl: serverUrl);

    /// <summary>
    /// Unlike SimpleProductInstall, this falls back to a loopback server URL on port 3005 when
    /// serverUrl is null, and marks the request as the DramenexCode product.
    /// </summary>
    public static InstallRequest DramenexCodeSimpleInstall(
        string sourceDirectory,
        string installDirectory,
        string? serverUrl = null,
        string? installerApkUrl = null,
        bool launchDramenexCodeApp = false)
        => new(
            InstallMode.Install,
            sourceDirectory,
            installDirectory,
            DryRun: false,
            ConfigureAutostart: true,
            LaunchCellHost: true,
            ServerUrl: serverUrl ?? "http://127.0.0.1:3005",
            Product: InstallProduct.DramenexCode,
            InstallerApkUrl: installerApkUrl,
            LaunchDramenexCodeApp: launchDramenexCodeApp);

    /// <summary>
    /// Autostart, Cell Host launch, desktop app launch and the server URL all come from the
    /// manifest rather than from arguments, and InstallerApkUrl stays null. The manifest must not
    /// be null, because its PostInstall and Runtime members are read directly.
    /// </summary>
    public static InstallRequest DramenexCodeBundledInstall(
        string sourceDirectory,
        string installDirectory,
        ProductInstallManifest manifest,
        string? homeDirectory = null)
        => new(
            InstallMode.Install,
            sourceDirectory,
            installDirectory,
            DryRun: false,
            ConfigureAutostart: manifest.PostInstall.ConfigureAutostart,
            LaunchCellHost: manifest.PostInstall.LaunchCellHost,
            ServerUrl: manifest.Runtime.ServerUrl,
            Product: InstallProduct.DramenexCode,
            LaunchDramenexCodeApp: manifest.PostInstall.LaunchDesktopApp,
            ProductManifest: manifest,
            HomeDirectory: homeDirectory);
}

public sealed record InstallPlan(
    InstallRequest Request,
    IReadOnlyList<InstallStep> Steps,
    IReadOnlyList<string> Warnings,
    bool ExistingInstallDetected,
    string BackupDirectory,
    DateTimeOffset GeneratedAt,
    ProductUpdatePin? UpdatePin = null)
{
    /// <summary>
    /// An empty Warnings list gives false.
    /// </summary>
    public bool HasWarnings => Warnings.Count > 0;
}

/// <summary>
/// CurrentManifestDigest may be null while CandidateManifestDigest may not, so a pin can name a
/// candidate digest without a current one.
/// </summary>
public sealed record ProductUpdatePin(string InstallRoot, string? CurrentManifestDigest, string CandidateManifestDigest);
