/*
 * Defines the immutable records that describe how a product is installed: its runtime server
 * settings, home folder, artifacts, post-install steps, scripts and optional launch entry point.
 * ProductInstallManifest nests the other records by value. Its two static factories build fixed
 * manifests for the coding product and the workflow designer, with only the version supplied by
 * the caller. Nothing here reads or writes files; the records only carry data.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Installation.Products;

/// <summary>
/// Record equality compares the two list members by reference, so two manifests built with separate
/// but equal lists are not equal. LaunchEntryPoint and Attestation may be omitted and then stay
/// null; both templates set LaunchEntryPoint but leave Attestation null.
/// </summary>
public sealed record ProductInstallManifest(
    string Id,
    string DisplayName,
    string Version,
    string Product,
    ProductRuntimeManifest Runtime,
    ProductHomeManifest Home,
    IReadOnlyList<ProductArtifactManifest> Artifacts,
    ProductPostInstallManifest PostInstall,
    IReadOnlyList<string> Scripts,
    ProductLaunchEntryPointManifest? LaunchEntryPoint = null,
    ProductInstallBundleAttestation? Attestation = null)
{
    /// <summary>
    /// The fixed file name for a serialized manifest, kept as a constant so every caller uses the
    /// same name.
    /// </summary>
    public const string ManifestFileName = "product.json";

    /// <summary>
    /// The version argument is stored unchanged, so "0.1.0" applies only when the caller omits it.
    /// Both desktop and dramenex are required binaries, while web-ui is an optional directory whose
    /// source and target relative paths are both "web". The desktop artifact also lists
    /// "dramenex-code" as an alternate base name. The launch entry point points at the artifact
    /// through ArtifactId "desktop", so that value has to match an Id in Artifacts. This template
    /// creates the home directory and registers protocol handlers, and neither template installs or
    /// starts a service.
    /// </summary>
    public static ProductInstallManifest DramenexCodeTemplate(string version = "0.1.0") =>
        new(
            Id: "dramenex-code",
            DisplayName: "Dramenex Code",
            Version: version,
            Product: "dramenex-code",
            Runtime: new ProductRuntimeManifest(
                Profile: "BundledLocal",
                ServerUrl: "http://127.0.0.1:13040",
                ServerPort: 13040,
                BundledLocalMode: true),
            Home: new ProductHomeManifest(
                ParentDirectoryName: ".dramenex",
                RelativeHomeDir: "code"),
            Artifacts:
            [
                new ProductArtifactManifest(
                    Id: "dramenex",
                    DisplayName: "Dramenex",
                    Kind: ProductArtifactKind.Binary,
                    BaseName: "dramenex",
                    Required: true),
                new ProductArtifactManifest(
                    Id: "desktop",
                    DisplayName: "Desktop App",
                    Kind: ProductArtifactKind.Binary,
                    BaseName: "Dramenex Code",
                    Required: true,
                    AlternateBaseNames: ["dramenex-code"]),
                new ProductArtifactManifest(
                    Id: "web-ui",
                    DisplayName: "Web UI",
                    Kind: ProductArtifactKind.Directory,
                    BaseName: "web",
                    Required: false,
                    SourceRelativePath: "web",
                    TargetRelativePath: "web")
            ],
            PostInstall: new ProductPostInstallManifest(
                InstallService: false,
                StartServiceAfterInstall: false,
                CreateHomeDirectory: true,
                CreateShortcuts: true,
                RegisterProtocolHandlers: true,
                VerifyAfterInstall: true),
            Scripts:
            [
                "scripts/start-dramenex-code.ps1",
                "scripts/stop-dramenex-code.ps1",
                "scripts/verify-dramenex-code-readiness.ps1"
            ],
            LaunchEntryPoint: new ProductLaunchEntryPointManifest(
                Id: "app.dramenex-code",
                ArtifactId: "desktop",
                FileName: "dramenex-code.desktop",
                SchemeScript: "glixocode"));

    /// <summary>
    /// Shares the server address, port 13040 and the ".dramenex" parent folder with the coding
    /// template. The two homes therefore differ only by RelativeHomeDir, "code" versus
    /// "workflow-designer". Scripts is an empty list rather than null.
    /// </summary>
    public static ProductInstallManifest DramenexWorkflowDesignerTemplate(string version = "0.6.119") =>
        new(
            Id: "dramenex-workflow-designer",
            DisplayName: "Dramenex Workflow Designer",
            Version: version,
            Product: "dramenex-workflow-designer",
            Runtime: new ProductRuntimeManifest(
                Profile: "BundledLocal",
                ServerUrl: "http://127.0.0.1:13040",
                ServerPort: 13040,
                BundledLocalMode: true),
            Home: new ProductHomeManifest(
                ParentDirectoryName: ".dramenex",
                RelativeHomeDir: "workflow-designer"),
            Artifacts:
            [
                new ProductArtifactManifest(
                    Id: "desktop",
                    DisplayName: "Workflow Designer Desktop App",
                    Kind: ProductArtifactKind.Binary,
                    BaseName: "Dramenex Workflow Designer",
                    Required: true,
                    AlternateBaseNames: ["dramenex-workflow-designer"])
            ],
            PostInstall: new ProductPostInstallManifest(
                InstallService: false,
                StartServiceAfterInstall: false,
                CreateHomeDirectory: false,
                CreateShortcuts: true,
                RegisterProtocolHandlers: false,
                VerifyAfterInstall: true),
            Scripts: [],
            LaunchEntryPoint: new ProductLaunchEntryPointManifest(
                Id: "app.dramenex-workflow-designer",
                ArtifactId: "desktop",
                FileName: "workflow-designer.desktop",
                SchemeScript: "dramenex-workflow-designer"));
}

/// <summary>
/// ServerPort is held apart from ServerUrl, and this record does not keep them in step; both
/// templates pass 13040 to both.
/// </summary>
public sealed record ProductRuntimeManifest(
    string Profile,
    string ServerUrl,
    int ServerPort,
    bool BundledLocalMode);

/// <summary>
/// The home location is split into a shared parent folder and a per-product subfolder, for example
/// ".dramenex" and "code".
/// </summary>
public sealed record ProductHomeManifest(
    string ParentDirectoryName,
    string RelativeHomeDir);

/// <summary>
/// AlternateBaseNames, SourceRelativePath and TargetRelativePath default to null. In the templates,
/// only the desktop binaries set alternate names, and only the web-ui directory sets relative
/// paths.
/// </summary>
public sealed record ProductArtifactManifest(
    string Id,
    string DisplayName,
    ProductArtifactKind Kind,
    string BaseName,
    bool Required,
    IReadOnlyList<string>? AlternateBaseNames = null,
    string? SourceRelativePath = null,
    string? TargetRelativePath = null);
