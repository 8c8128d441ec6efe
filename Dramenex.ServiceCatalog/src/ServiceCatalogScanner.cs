/*
 * Turns a list of catalog sources into one flat package list plus one summary per source. Each
 * enabled source is materialized into a local checkout. Its manifest paths come from the checkout,
 * or else from a search of the checkout for dramenex.module.json outside .git folders. Each
 * manifest is then read, validated, checked for protocol support and checked for stub marking
 * before it becomes a package. JSON and IO errors on a single manifest become Invalid packages,
 * while the other listed exception kinds anywhere in a source's scan mark that whole source
 * Unavailable and the loop moves on. Every summary and the result share one timestamp taken from
 * the injected clock at the start.
 */
using System.Text.Json;
using Dramenex.ControlPlane;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Scans enabled catalog sources and reads package-level metadata from their module manifests.
/// </summary>
public sealed class ServiceCatalogScanner
{
    public const string SupportedProtocolVersion = "0";

    private readonly ICatalogSourceMaterializer _materializer;
    private readonly ModuleManifestValidator _validator;
    private readonly Func<DateTimeOffset> _clock;

    public ServiceCatalogScanner(
        ICatalogSourceMaterializer materializer,
        ModuleManifestValidator? validator = null,
        Func<DateTimeOffset>? clock = null)
    {
        _materializer = materializer;
        _validator = validator ?? new ModuleManifestValidator();
        // Defaults to the current UTC time; it is called once per scan.
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task<ServiceCatalogScanResult> ScanAsync(IEnumerable<CatalogSource> sources, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(sources);
        // Read once so that all summaries and the result carry the same timestamp, even when
        // sources take a while to scan.
        var scannedAt = _clock();
        var packages = new List<CatalogPackage>();
        var summaries = new List<CatalogSourceScanSummary>();

        foreach (var source in sources)
        {
            // Checked only between sources and outside the try, so a cancel through ct propagates
            // to the caller and discards the summaries gathered so far.
            ct.ThrowIfCancellationRequested();
            if (!source.Enabled)
            {
                summaries.Add(new CatalogSourceScanSummary(source, CatalogSourceStatus.Disabled, "Source is disabled.", scannedAt, 0));
                continue;
            }

            try
            {
                var checkout = await _materializer.MaterializeAsync(source, ct).ConfigureAwait(false);
                // Paths listed by the materializer win, and the checkout is searched only when it
                // gives null. A non-null empty list is kept as is and leads to the Empty status.
                var manifestPaths = checkout.ManifestPaths?.ToArray() ?? EnumerateManifestFiles(checkout.LocalPath).ToArray();
                if (manifestPaths.Length == 0)
                {
                    summaries.Add(new CatalogSourceScanSummary(source, CatalogSourceStatus.Empty, "No dramenex.module.json manifests were found.", scannedAt, 0));
                    continue;
                }

                var sourcePackages = new List<CatalogPackage>(manifestPaths.Length);
                foreach (var manifestPath in manifestPaths)
                    sourcePackages.Add(await ReadPackageAsync(source, checkout.LocalPath, manifestPath, ct).ConfigureAwait(false));

                packages.AddRange(sourcePackages);
                // Stub entries count as healthy. For example, 3 packages with one Stub and one
                // Incompatible give needsAttention 1 and status Invalid, yet all 3 were already
                // added to the result.
                var needsAttention = sourcePackages.Count(package => package.Status is not (CatalogPackageStatus.Available or CatalogPackageStatus.Stub));
                var status = needsAttention == 0 ? CatalogSourceStatus.Ready : CatalogSourceStatus.Invalid;
                // A fully healthy source reports the materializer's own message instead of a
                // count.
                var message = needsAttention == 0
                    ? checkout.FriendlyMessage
                    : $"{needsAttention} package manifest(s) need attention.";
                summaries.Add(new CatalogSourceScanSummary(source, status, message, scannedAt, sourcePackages.Count));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or JsonException or UnauthorizedAccessException or InvalidOperationException)
            {
                // Any of these exceptions, from materializing, listing or a manifest error that
                // ReadPackageAsync does not catch, drops the packages read from this source so
                // far, because they are only added after the loop completes.
                summaries.Add(new CatalogSourceScanSummary(source, CatalogSourceStatus.Unavailable, ex.Message, scannedAt, 0));
            }
            catch (HttpRequestException ex)
            {
                summaries.Add(new CatalogSourceScanSummary(source, CatalogSourceStatus.Unavailable, ex.Message, scannedAt, 0));
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                // Only a cancellation not requested through ct, such as a timeout inside the
                // materializer, is caught here, and it marks just this source Unavailable.
                summaries.Add(new CatalogSourceScanSummary(source, CatalogSourceStatus.Unavailable, ex.Message, scannedAt, 0));
            }
        }

        return new ServiceCatalogScanResult(packages, summaries, scannedAt);
    }

    /// <summary>
    /// Checks run in a fixed order: schema validation, then protocol support, then stub detection,
    /// and the first one that fails decides the status. JSON and IO failures become an Invalid
    /// package, so one broken manifest does not abort its source.
    /// </summary>
    private async Task<CatalogPackage> ReadPackageAsync(
        CatalogSource source,
        string checkoutRoot,
        string manifestPath,
        CancellationToken ct)
    {
        try
        {
            var manifest = await ModuleManifestReader.ReadFileAsync(manifestPath, ct).ConfigureAwait(false);
            var validation = _validator.Validate(manifest);
            if (!validation.IsValid)
            {
                // Each validation error becomes one diagnostic of the form "path: message".
                return InvalidPackage(source, checkoutRoot, manifestPath,
                    validation.Errors.Select(error => $"{error.Path}: {error.Message}").ToArray());
            }

            if (!ModuleManifestCompatibility.IsSupportedProtocolVersion(manifest))
            {
                var unsupported = PackageFromManifest(source, manifestPath, manifest, CatalogPackageStatus.Incompatible,
                    new[] { $"Manifest protocol {manifest.ProtocolVersion} is not supported by this Dramenex version." });
                return unsupported;
            }

            if (ModuleManifestStubDetector.IsCatalogStub(manifest))
            {
                // Preview-only catalog entries stay listed but are marked as not installable.
                return PackageFromManifest(source, manifestPath, manifest, CatalogPackageStatus.Stub,
                    new[] { "Preview-only catalog entry; not installable yet." });
            }

            return PackageFromManifest(source, manifestPath, manifest, CatalogPackageStatus.Available, Array.Empty<string>());
        }
        catch (JsonException ex)
        {
            return InvalidPackage(source, checkoutRoot, manifestPath, new[] { "JSON: " + ex.Message });
        }
        catch (IOException ex)
        {
            return InvalidPackage(source, checkoutRoot, manifestPath, new[] { "Read failed: " + ex.Message });
        }
    }

    /// <summary>
    /// Copies display and runtime fields from the manifest and identity fields from the source.
    /// Trust is always Unsigned here, and only the count of artifacts is kept.
    /// </summary>
    private static CatalogPackage PackageFromManifest(
        CatalogSource source,
        string manifestPath,
        ModuleManifest manifest,
        CatalogPackageStatus status,
        IReadOnlyList<string> diagnostics)
        => new(
            manifest.Id,
            manifest.Name,
            manifest.Description,
            manifest.Version,
            source.Id,
            source.Name,
            source.Url,
            manifestPath,
            ModuleTrustLevel.Unsigned,
            manifest.Capabilities,
            manifest.Permissions,
            manifest.Icon,
            manifest.Images,
            manifest.Changelog,
            manifest.Runtime.Kind,
            manifest.Runtime.Version,
            manifest.Ui.Schema,
            manifest.Artifacts.Count,
            status,
            diagnostics);

    private static CatalogPackage InvalidPackage(
        CatalogSource source,
        string checkoutRoot,
        string manifestPath,
        IReadOnlyList<string> diagnostics)
    {
        // An invalid manifest has no usable manifest id. The id is built from the source id and
        // the normalized relative path instead, e.g. source "main" and
        // "Mods\A\dramenex.module.json" give "main:mods/a/dramenex.module.json".
        var relative = SafeRelativePath(checkoutRoot, manifestPath);
        // Fixed text fills the name and description. The version and runtime kind are empty
        // strings, and the runtime version and UI schema are null.
        return new CatalogPackage(
            source.Id + ":" + relative.Replace('\\', '/').ToLowerInvariant(),
            "Invalid package manifest",
            "This extension source contains a manifest that Dramenex Desktop could not load safely.",
            "",
            source.Id,
            source.Name,
            source.Url,
            manifestPath,
            ModuleTrustLevel.Unsigned,
            Array.Empty<string>(),
            Array.Empty<string>(),
            null,
            Array.Empty<ModuleImageAsset>(),
            new ModuleChangelog(),
            "",
            null,
            null,
            0,
            CatalogPackageStatus.Invalid,
            diagnostics);
    }

    /// <summary>
    /// Yields nothing when the root is missing. It is lazy, so the directory walk happens when the
    /// caller enumerates it.
    /// </summary>
    private static IEnumerable<string> EnumerateManifestFiles(string root)
    {
        if (!Directory.Exists(root))
            yield break;

        foreach (var path in Directory.EnumerateFiles(root, "dramenex.module.json", SearchOption.AllDirectories))
        {
            if (IsInsideGitDirectory(root, path))
                continue;
            yield return path;
        }
    }

    /// <summary>
    /// True when any segment of the path relative to root equals .git in any letter case, for
    /// example "sub/.GIT/x/dramenex.module.json".
    /// </summary>
    private static bool IsInsideGitDirectory(string root, string path)
        => SafeRelativePath(root, path).Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Any(part => string.Equals(part, ".git", StringComparison.OrdinalIgnoreCase));

    private static string SafeRelativePath(string root, string path)
    {
        // If GetRelativePath throws, only the file name is kept, which drops the directory part
        // from ids built from it.
        try { return Path.GetRelativePath(root, path); }
        catch { return Path.GetFileName(path); }
    }
}
