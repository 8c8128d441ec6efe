/*
 * Builds a read-only install preview for a module package from a manifest path, without writing to
 * the install or staging roots. PreviewAsync reads the manifest and runs a series of checks that
 * all append to one shared error list. It then picks an artifact for the configured runtime
 * identifier and passes that same list to PreviewArtifactAsync, so local file, checksum and URL
 * problems are collected in the same place. Whether that list is empty after every check decides
 * the Ready/Pending versus Blocked status of the component plans and most steps. A manifest that
 * cannot be read returns early with a preview that has no steps, directories or artifact.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// One row of the component-to-cell plan; Status is Ready only when the whole preview finished with
/// no errors, otherwise Blocked.
/// </summary>
public sealed record ModuleComponentInstallPreview
(
    string ComponentId,
    string Cell,
    string Scope,
    string Runtime,
    string LaunchMode,
    string InstallSubdirectory,
    string Detail,
    IReadOnlyList<string> Requires,
    IReadOnlyList<string> Capabilities,
    PackageInstallPreviewStepStatus Status
);

public sealed class PackageInstallPreviewPlanner
{
    /// <summary>
    /// Used by SafeSegment to replace characters the current platform rejects in file names, so
    /// manifest ids and versions can serve as directory names.
    /// </summary>
    private static readonly SearchValues<char> InvalidFileNameChars = SearchValues.Create(Path.GetInvalidFileNameChars());
    private static readonly string[] DefaultRuntimeKinds = ModuleRuntimeKinds.Supported;
    private readonly string _installRoot;
    private readonly string _stagingRoot;
    private readonly string _runtimeIdentifier;
    /// <summary>
    /// Case-insensitive, so a manifest runtime kind is accepted regardless of letter case.
    /// </summary>
    private readonly HashSet<string> _supportedRuntimeKinds;
    private readonly ModuleManifestValidator _validator;
    /// <summary>
    /// Injectable time source; it is only used to stamp GeneratedAt on each preview.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;

    public PackageInstallPreviewPlanner(
        string installRoot,
        string stagingRoot,
        string? runtimeIdentifier = null,
        IEnumerable<string>? supportedRuntimeKinds = null,
        ModuleManifestValidator? validator = null,
        Func<DateTimeOffset>? clock = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(installRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);

        _installRoot = installRoot;
        _stagingRoot = stagingRoot;
        // A blank identifier falls back to the RID of the running process, which SelectArtifact
        // then matches against each artifact's Rid.
        _runtimeIdentifier = string.IsNullOrWhiteSpace(runtimeIdentifier)
            ? RuntimeInformation.RuntimeIdentifier
            : runtimeIdentifier;
        _supportedRuntimeKinds = new HashSet<string>(
            supportedRuntimeKinds ?? DefaultRuntimeKinds,
            StringComparer.OrdinalIgnoreCase);
        _validator = validator ?? new ModuleManifestValidator();
        _clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    public string InstallRoot => _installRoot;

    public string StagingRoot => _stagingRoot;

    public async Task<PackageInstallPreview> PreviewAsync(string manifestPath, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        // Captured once, before any I/O, and passed into whichever preview is returned.
        var generatedAt = _clock();
        ModuleManifest manifest;
        try
        {
            manifest = await ModuleManifestReader.ReadFileAsync(manifestPath, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only I/O, access and JSON failures become a blocked preview with placeholder
            // identity; any other exception, including cancellation, propagates to the caller.
            return BlockedPreview(
                "unknown",
                "Unknown package",
                "",
                "",
                Array.Empty<string>(),
                generatedAt,
                ["Manifest could not be read: " + ex.Message]);
        }

        // None of the checks below returns early; each one appends to errors, so the preview
        // reports every problem at once.
        var errors = new List<string>();
        var warnings = new List<string>();
        var validation = _validator.Validate(manifest);
        errors.AddRange(validation.Errors.Select(error => $"{error.Path}: {error.Message}"));

        if (IsCatalogUnlisted(manifest))
        {
            errors.Add("This legacy community entry is retained as source reference and is not installable.");
        }

        // Only protocol version "0" is accepted, compared without regard to case.
        if (!string.Equals(manifest.ProtocolVersion, "0", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Manifest protocol {manifest.ProtocolVersion} is not supported by this Dramenex version.");
        }

        if (!_supportedRuntimeKinds.Contains(manifest.Runtime.Kind))
        {
            errors.Add($"Runtime '{manifest.Runtime.Kind}' is not supported by this Dramenex version yet.");
        }

        if (ModuleManifestStubDetector.IsCatalogStub(manifest))
        {
            errors.Add("This app is not installable yet (preview only).");
        }

        // The world check runs only for wasm-component runtimes that name a version; an empty
        // version skips it rather than failing.
        if (ModuleRuntimeKinds.IsWasmComponent(manifest.Runtime.Kind) &&
            !string.IsNullOrWhiteSpace(manifest.Runtime.Version) &&
            !ModuleRuntimeKinds.IsSupportedWorld(manifest.Runtime.Version))
        {
            errors.Add($"Incompatible world '{manifest.Runtime.Version}'.");
        }

        // The manifest text is read a second time for the v2 validator; a null result from
        // TryValidateV2Manifest adds no error, and a failure without a message gets a generic one.
        var manifestText = File.Exists(manifestPath) ? File.ReadAllText(manifestPath) : null;
        var v2Validation = ModulePackageLifecycle.TryValidateV2Manifest(manifestText);
        if (v2Validation is not null && !v2Validation.Value.Ok)
        {
            errors.Add(v2Validation.Value.Message ?? "v2 manifest is invalid.");
        }

        // Both directories take the form root/id/version, with each segment passed through
        // SafeSegment; for example, id "my/app" becomes the directory "my-app".
        var installDirectory = Path.Combine(_installRoot, SafeSegment(manifest.Id), SafeSegment(manifest.Version));
        var stagingDirectory = Path.Combine(_stagingRoot, SafeSegment(manifest.Id), SafeSegment(manifest.Version));

        var selectedArtifact = SelectArtifact(manifest.Artifacts);
        PackageInstallArtifactPreview? artifactPreview = null;
        if (selectedArtifact is null)
        {
            errors.Add($"No artifact matches runtime ID '{_runtimeIdentifier}'. Declare one for this RID or use rid 'any'.");
        }
        else
        {
            artifactPreview = await PreviewArtifactAsync(manifestPath, selectedArtifact, errors, ct).ConfigureAwait(false);
            // The placeholder warning is suppressed for catalog stubs, which already carry a
            // blocking error from the stub check above.
            if (ModuleManifestStubDetector.IsDevelopmentChecksum(selectedArtifact.Sha256) &&
                !ModuleManifestStubDetector.IsCatalogStub(manifest))
            {
                warnings.Add("Artifact uses a development checksum placeholder; install execution will require a real SHA-256.");
            }
        }

        var runtimeDetail = string.IsNullOrWhiteSpace(manifest.Runtime.Version)
            ? manifest.Runtime.Kind
            : $"{manifest.Runtime.Kind} {manifest.Runtime.Version}";

        // errors.Count is read after the artifact checks, so a checksum mismatch or a missing file
        // also blocks component plans and steps; both calls see the same value because nothing is
        // added between them.
        var componentPlans = BuildComponentPlans(manifest, installDirectory, errors.Count == 0);
        var steps = BuildSteps(manifest, installDirectory, stagingDirectory, artifactPreview, errors.Count == 0, componentPlans);
        return new PackageInstallPreview(
            manifest.Id,
            manifest.Name,
            manifest.Version,
            runtimeDetail,
            installDirectory,
            stagingDirectory,
            artifactPreview,
            manifest.Permissions,
            steps,
            warnings,
            errors,
            generatedAt,
            componentPlans);
    }

    /// <summary>
    /// Adds to the caller's errors collection instead of returning them. It still returns an
    /// artifact preview when the artifact is rejected, so the "Resolve artifact" step can show it.
    /// </summary>
    private async Task<PackageInstallArtifactPreview> PreviewArtifactAsync(
        string manifestPath,
        ModuleArtifact artifact,
        ICollection<string> errors,
        CancellationToken ct)
    {
        // GetDirectoryName returns null for a root path and "" for a bare file name, so the
        // current directory is used as the base instead.
        var manifestDirectory = Path.GetDirectoryName(manifestPath) is { Length: > 0 } directory ? directory : Directory.GetCurrentDirectory();
        var sourceKind = DetermineSourceKind(artifact.Url);
        string? localPath = null;
        long? sizeBytes = null;

        // Only local sources are resolved and measured; download URLs leave localPath and
        // sizeBytes null.
        if (sourceKind is "local" or "file")
        {
            localPath = ResolveLocalArtifactPath(manifestDirectory, artifact.Url);
            // The containment check runs before File.Exists, so a path outside the manifest
            // directory is reported as rejected whether or not it exists.
            if (!IsInsideDirectory(manifestDirectory, localPath))
            {
                errors.Add($"Artifact must live inside the extension package (rejected '{artifact.Url}').");
            }
            else if (!File.Exists(localPath))
            {
                errors.Add($"Artifact file was not found: {localPath}");
            }
            else
            {
                var info = new FileInfo(localPath);
                sizeBytes = info.Length;

                // The hash is compared only when the declared value parses as a digest; a
                // development placeholder skips the comparison and is not an error here or in the
                // format check below.
                if (PackageDigest.TryParse(artifact.Sha256, out var expectedDigest))
                {
                    var actualDigest = await PackageDigest.ComputeFileAsync(localPath, ct).ConfigureAwait(false);
                    if (!actualDigest.Equals(expectedDigest))
                    {
                        errors.Add($"Artifact checksum mismatch. Expected {expectedDigest}, got {actualDigest}.");
                    }
                }
            }
        }

        if (sourceKind == "download" && !artifact.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            errors.Add($"Downloaded artifacts must use https (rejected '{artifact.Url}').");
        }

        // This format check applies to every source kind, including downloads, and is independent
        // of the local hash comparison above.
        if (!PackageDigest.TryParse(artifact.Sha256, out _) &&
            !ModuleManifestStubDetector.IsDevelopmentChecksum(artifact.Sha256))
        {
            errors.Add("Artifact sha256 must be a 64-character hex SHA-256 value or sha256:<hex> digest.");
        }

        return new PackageInstallArtifactPreview(
            artifact.Rid,
            artifact.Url,
            sourceKind,
            artifact.Sha256,
            localPath,
            sizeBytes);
    }

    /// <summary>
    /// An exact, case-insensitive RID match wins over an "any" artifact even when "any" is listed
    /// first; for RID linux-x64 with artifacts [any, linux-x64], the second is chosen. Returns null
    /// when neither kind of match exists.
    /// </summary>
    private ModuleArtifact? SelectArtifact(IReadOnlyList<ModuleArtifact> artifacts)
    {
        return artifacts.FirstOrDefault(artifact =>
                   string.Equals(artifact.Rid, _runtimeIdentifier, StringComparison.OrdinalIgnoreCase))
               ?? artifacts.FirstOrDefault(artifact =>
                   string.Equals(artifact.Rid, "any", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Maps each component resolved from the manifest to a preview row. The detail text depends on
    /// LaunchMode, and any mode other than target-machine or declarative is described as a local
    /// launch in the component's cell.
    /// </summary>
    private static IReadOnlyList<ModuleComponentInstallPreview> BuildComponentPlans(
        ModuleManifest manifest,
        string installDirectory,
        bool canPrepare)
    {
        return ModuleComponentResolver.Resolve(manifest).Select(component =>
        {
            var componentDir = string.IsNullOrWhiteSpace(component.InstallSubdirectory)
                ? installDirectory
                : Path.Combine(installDirectory, component.InstallSubdirectory);
            // A blank runtime version leaves the label as just the kind, the same format
            // PreviewAsync uses for the package runtime.
            var runtimeLabel = string.IsNullOrWhiteSpace(component.RuntimeVersion)
                ? component.RuntimeKind
                : $"{component.RuntimeKind} {component.RuntimeVersion}";
            var detail = component.LaunchMode switch
            {
                "target-machine" => $"Install under Target Machine scope ({component.Scope}); local Dramenex Desktop will not launch this component.",
                "declarative" => "Register declarative contributions; no background process is launched.",
                _ => $"Launch locally in the {component.Cell} cell ({component.Scope} scope)."
            };
            return new ModuleComponentInstallPreview(
                component.ComponentId,
                component.Cell,
                component.Scope,
                runtimeLabel,
                component.LaunchMode,
                component.InstallSubdirectory,
                detail,
                component.Requires,
                component.Capabilities,
                canPrepare ? PackageInstallPreviewStepStatus.Ready : PackageInstallPreviewStepStatus.Blocked);
        }).ToArray();
    }

    private static IReadOnlyList<PackageInstallPreviewStep> BuildSteps(
        ModuleManifest manifest,
        string installDirectory,
        string stagingDirectory,
        PackageInstallArtifactPreview? artifact,
        bool canPrepare,
        IReadOnlyList<ModuleComponentInstallPreview> componentPlans)
    {
        // These steps can only run after every check passed, so they share one Pending/Blocked
        // status.
        var plannedOrBlocked = canPrepare ? PackageInstallPreviewStepStatus.Pending : PackageInstallPreviewStepStatus.Blocked;
        // The "Resolve artifact" status depends only on whether an artifact was selected, so it
        // can be Ready while the other steps are Blocked by unrelated errors; "Verify SHA-256"
        // stays Pending even when preparation is possible.
        var steps = new List<PackageInstallPreviewStep>
        {
            new(
                "Review permissions",
                manifest.Permissions.Count == 0 ? "No extra permissions declared." : string.Join(", ", manifest.Permissions),
                canPrepare ? PackageInstallPreviewStepStatus.Ready : PackageInstallPreviewStepStatus.Blocked),
            new(
                "Resolve artifact",
                artifact is null ? "No artifact selected." : $"{artifact.Rid} from {artifact.Source}",
                artifact is null ? PackageInstallPreviewStepStatus.Blocked : PackageInstallPreviewStepStatus.Ready),
            new(
                "Verify SHA-256",
                artifact is null ? "No artifact selected." : artifact.Sha256,
                canPrepare ? PackageInstallPreviewStepStatus.Pending : PackageInstallPreviewStepStatus.Blocked),
            new(
                "Stage artifact",
                stagingDirectory,
                plannedOrBlocked),
            new(
                "Compile cache",
                "Digest-keyed --cache-dir compile cache.",
                plannedOrBlocked),
            new(
                "Write module install state",
                installDirectory,
                plannedOrBlocked)
        };

        // The mapping step is appended only when at least one component resolved, so a full
        // preview has six or seven steps.
        if (componentPlans.Count > 0)
        {
            steps.Add(new PackageInstallPreviewStep(
                "Map components to cells",
                string.Join(", ", componentPlans.Select(plan => $"{plan.ComponentId}->{plan.Cell}")),
                canPrepare ? PackageInstallPreviewStepStatus.Ready : PackageInstallPreviewStepStatus.Blocked));
        }

        return steps;
    }

    /// <summary>
    /// Used when the manifest cannot be read: install and staging paths are empty and there is no
    /// artifact, no steps, no warnings and no component plans, so the errors are the only content.
    /// </summary>
    private static PackageInstallPreview BlockedPreview(
        string packageId,
        string packageName,
        string version,
        string runtime,
        IReadOnlyList<string> permissions,
        DateTimeOffset generatedAt,
        IReadOnlyList<string> errors)
    {
        return new PackageInstallPreview(
            packageId,
            packageName,
            version,
            runtime,
            "",
            "",
            null,
            permissions,
            Array.Empty<PackageInstallPreviewStep>(),
            Array.Empty<string>(),
            errors,
            generatedAt,
            Array.Empty<ModuleComponentInstallPreview>());
    }

    /// <summary>
    /// An absolute file URI gives "file" and an absolute http or https URI gives "download";
    /// anything else, including relative paths and other schemes, falls through to "local".
    /// </summary>
    private static string DetermineSourceKind(string source)
    {
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            if (uri.IsFile)
            {
                return "file";
            }

            if (uri.Scheme is "http" or "https")
            {
                return "download";
            }
        }

        return "local";
    }

    /// <summary>
    /// File URIs are converted to their local path; otherwise a relative source is combined with
    /// the manifest directory, so "bin/app.wasm" beside /pkg/manifest.json becomes
    /// /pkg/bin/app.wasm. GetFullPath collapses ".." segments before IsInsideDirectory compares the
    /// result.
    /// </summary>
    private static string ResolveLocalArtifactPath(string manifestDirectory, string source)
    {
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return Path.GetFullPath(uri.LocalPath);
        }

        return Path.IsPathFullyQualified(source)
            ? Path.GetFullPath(source)
            : Path.GetFullPath(Path.Combine(manifestDirectory, source));
    }

    /// <summary>
    /// Both paths get exactly one trailing separator before the prefix test. Root /pkg becomes
    /// "/pkg/", so a sibling /pkg-other/a ("/pkg-other/a/") does not match, while the root itself
    /// does. The comparison ignores case on every platform.
    /// </summary>
    private static bool IsInsideDirectory(string root, string candidate)
    {
        var normalizedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var normalizedChild = Path.GetFullPath(candidate).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return normalizedChild.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<string> ComputeSha256Async(string path, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    private static bool IsSha256Hex(string value)
    {
        return value.Length == 64 && value.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// An entry is unlisted when the legacy policy blocks its id, or when extensions.catalog.listed
    /// is the JSON literal false; a missing property or the string "false" leaves it listed.
    /// </summary>
    private static bool IsCatalogUnlisted(ModuleManifest manifest)
    {
        if (LegacyCommunityInstallPolicy.IsBlocked(manifest.Id))
        {
            return true;
        }

        return manifest.Extensions is not null &&
               manifest.Extensions.TryGetValue("catalog", out var catalog) &&
               catalog.ValueKind == JsonValueKind.Object &&
               catalog.TryGetProperty("listed", out var listed) &&
               listed.ValueKind == JsonValueKind.False;
    }

    /// <summary>
    /// Each invalid file-name character becomes '-' and surrounding whitespace is trimmed; a value
    /// that ends up blank, such as " ", becomes "unknown".
    /// </summary>
    private static string SafeSegment(string value)
    {
        var safe = new string(value.Select(ch => InvalidFileNameChars.Contains(ch) ? '-' : ch).ToArray()).Trim();
        return string.IsNullOrWhiteSpace(safe) ? "unknown" : safe;
    }

}
