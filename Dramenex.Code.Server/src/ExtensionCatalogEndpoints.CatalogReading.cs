/*
 * Builds the extension catalog by finding directories that hold dramenex.module.json manifests,
 * parsing each manifest into an ExtensionCatalogItem, and appending entries from fresh hosted
 * catalog snapshots. ResolveCatalogRoots yields root directories in a fixed order: environment
 * overrides, platform and community repos, ancestors of the working and base directories, then
 * enabled sources and their git cache. Each full path is yielded once, compared
 * case-insensitively. NormalizeManifest combines the typed manifest with its raw JSON, and
 * EvaluateCatalogInstallAdmission and HasExecutableCatalogInstall decide whether install is
 * allowed and collect the reasons shown to users. An MCP registry search endpoint maps registry
 * servers to manifest ids and turns failures into a 502 response.
 */
using System.Collections.Immutable;
using System.IO.Compression;
using System.Text.Json;
using Dramenex.Cell;
using Dramenex.PlatformServices;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DramenexControlPlane = Dramenex.ControlPlane;
using ComponentContract = Dramenex.ServiceCatalog.ModuleComponentDeclaration;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Reads every manifest under one root and returns the entries sorted by name, ignoring case. A
    /// missing root yields an empty list. A manifest that deserializes to null is dropped without
    /// an entry.
    /// </summary>
    private static async Task<IReadOnlyList<ExtensionCatalogItem>> ReadCatalogExtensionsAsync(string catalogRoot, CancellationToken ct)
    {
        List<ExtensionCatalogItem> extensions = [];
        foreach (var path in EnumerateManifestFiles(catalogRoot))
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                await using var stream = File.OpenRead(path);
                using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
                // The file is parsed into a JsonDocument first so the raw element stays available.
                // NormalizeManifest reads fields from it that the typed manifest does not carry:
                // kind, publisher, contributes, component placement and catalog.listed.
                var manifest = JsonSerializer.Deserialize<ModuleManifest>(document.RootElement.GetRawText(), DramenexControlPlane.ControlPlaneJson.Options);
                if (manifest is not null)
                {
                    // Cloning gives an element that does not depend on the document, which is
                    // disposed when this iteration ends.
                    extensions.Add(NormalizeManifest(manifest, path, catalogRoot, document.RootElement.Clone()));
                }
            }
            catch (JsonException ex)
            {
                // Invalid JSON still yields an entry, with an id like
                // "invalid:sub/dir/dramenex.module.json", install blocked and a reason given. Only
                // JsonException is caught here, so IO errors propagate to the caller.
                extensions.Add(new ExtensionCatalogItem("invalid:" + SafeRelativePath(catalogRoot, path).Replace('\\', '/'), "Invalid extension manifest", ex.Message, null, [], new ModuleChangelog(), "", "invalid", null, null, SafeRelativePath(catalogRoot, path), [], [], [], [], [], null, new ExtensionInstallMetadata(false, true, ["Invalid JSON manifest."]), new ExtensionSourceMetadata("local-dev", catalogRoot, PublicCatalogBaseUrl), "unsigned"));
            }
        }

        // Sorting applies only within this root. ReadAllCatalogExtensionsAsync concatenates roots
        // without re-sorting.
        return [.. extensions.OrderBy(static p => p.Name, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>
    /// Local roots come first, each block sorted by name, and hosted items follow in snapshot
    /// order. Items are not deduplicated by id, so the same extension found under two roots appears
    /// twice.
    /// </summary>
    internal static async Task<IReadOnlyList<ExtensionCatalogItem>> ReadAllCatalogExtensionsAsync(
        string homeDir,
        IReadOnlyList<CatalogSource> sources,
        CancellationToken ct = default)
    {
        List<ExtensionCatalogItem> extensions = [];

        foreach (var catalogRoot in ResolveCatalogRoots(homeDir, sources))
        {
            extensions.AddRange(await ReadCatalogExtensionsAsync(catalogRoot, ct).ConfigureAwait(false));
        }

        // Uses the same git cache root that ResolveCatalogRoots combines with source ids for
        // cloned sources.
        var hosted = new HostedCatalogDiscoveryClient(GitCacheRoot(homeDir));
        // Only enabled sources whose Kind is exactly "hostedCatalog" (ordinal, case-sensitive) are
        // read here. ResolveCatalogRoots skips these sources for the same reason.
        foreach (var source in sources.Where(static source =>
                     source.Enabled &&
                     string.Equals(source.Kind, "hostedCatalog", StringComparison.Ordinal)))
        {
            // The catch covers the whole source. Items are collected in hostedItems and added only
            // after every entry succeeds, so one unreadable entry discards that entire source
            // while other sources still load.
            try
            {
                var snapshot = await hosted.TryReadFreshSnapshotAsync(source.Url, ct).ConfigureAwait(false);
                // A null snapshot means nothing fresh is available, and the source contributes
                // nothing.
                if (snapshot is null)
                    continue;

                var hostedItems = new List<ExtensionCatalogItem>();
                foreach (var entry in snapshot.Entries)
                {
                    ct.ThrowIfCancellationRequested();
                    var rawText = await File.ReadAllTextAsync(entry.ManifestPath, ct).ConfigureAwait(false);
                    using var document = JsonDocument.Parse(rawText);
                    var raw = document.RootElement;
                    var manifest = ModuleManifestReader.ReadJson(raw.GetRawText());
                    var item = NormalizeManifest(manifest, entry.ManifestPath, snapshot.RootDirectory, document.RootElement);
                    // NormalizeManifest stamps "local-dev" as the source, so it is replaced with
                    // the hosted source id and the snapshot directory.
                    hostedItems.Add(item with
                    {
                        Source = new ExtensionSourceMetadata(source.Id, snapshot.RootDirectory, PublicCatalogBaseUrl),
                    });
                }

                extensions.AddRange(hostedItems);
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
            {
                // Preserve other catalog roots when one hosted snapshot is damaged or unreadable.
            }
        }

        return extensions;
    }

    /// <summary>
    /// Produces the catalog item for one manifest. Path and root may be null, and then both the
    /// relative path and the source metadata are null.
    /// </summary>
    private static ExtensionCatalogItem NormalizeManifest(ModuleManifest manifest, string? path, string? root, JsonElement raw)
    {
        var admission = EvaluateCatalogInstallAdmission(manifest, raw);
        // An explicit string "kind" in the raw JSON wins. Otherwise, for example, a component
        // whose Cell is "client" makes it "extension", and components with only other cells give
        // "service".
        var kind = ReadString(raw, "kind") ?? (manifest.Components.Any(static c => c.Cell is "client" or "target") ? "extension" : "service");
        var publisher = ReadString(raw, "publisher");
        var contributes = raw.TryGetProperty("contributes", out var contributesElement)
            ? contributesElement.Clone()
            : (JsonElement?)null;
        // The index overload pairs each typed component with raw components[index] to read
        // "placement". If the raw array is missing, shorter, or the item lacks the property,
        // placement is null.
        var components = manifest.Components.Select((ComponentContract component, int index) =>
        {
            var componentRaw = TryGetArrayItem(raw, "components", index);
            return new ExtensionComponentItem(
                component.Id,
                component.Cell,
                component.Scope,
                component.Runtime,
                component.Entry.Command,
                component.Entry.Args,
                component.Requires,
                component.Capabilities,
                componentRaw?.TryGetProperty("placement", out var placementProperty) == true ? placementProperty.Clone() : null);
        }).ToArray();
        // These three checks repeat conditions that HasExecutableCatalogInstall already folded
        // into admission.InstallAllowed. Here they only add explanatory reasons, appended after
        // the admission reasons.
        var installUnlisted = IsCatalogUnlisted(raw);
        var legacyCommunityLocked = LegacyCommunityInstallPolicy.IsBlocked(manifest.Id);
        var installWithoutArtifact = manifest.Artifacts.Count == 0;
        var installAllowed = admission.InstallAllowed;
        var installReasons = admission.InstallReasons.ToArray();
        if (installUnlisted)
        {
            installReasons = installReasons.Concat(["Legacy community source reference; not listed or installable."]).ToArray();
        }

        if (legacyCommunityLocked)
        {
            installReasons = installReasons
                .Concat(["Known legacy community migration reference; executable installation is blocked."])
                .ToArray();
        }
        if (installWithoutArtifact)
        {
            installReasons = installReasons
                .Concat(["No executable package artifact is declared; configure this host-owned contribution in Dramenex settings."])
                .ToArray();
        }
        return new ExtensionCatalogItem(
            manifest.Id,
            manifest.Name,
            manifest.Description,
            manifest.Icon,
            manifest.Images,
            manifest.Changelog,
            manifest.Version,
            kind,
            publisher,
            manifest.Runtime.Kind,
            path is null || root is null ? null : SafeRelativePath(root, path),
            manifest.Capabilities,
            manifest.Requires,
            manifest.Permissions,
            [.. manifest.UpdateChannels.Select(static channel => JsonNamingPolicy.CamelCase.ConvertName(channel.ToString()))],
            components,
            contributes,
            new ExtensionInstallMetadata(installAllowed, installReasons.Length > 0, installReasons),
            path is null || root is null ? null : new ExtensionSourceMetadata("local-dev", root, PublicCatalogBaseUrl),
            admission.PublisherStatus);
    }

    /// <summary>
    /// Install is allowed only if validation passes, the manifest is not a catalog stub, and
    /// HasExecutableCatalogInstall holds. Reasons start with each validation error formatted as
    /// "path: message", then the stub and bad-signature notes. The publisher status is returned
    /// unchanged for display.
    /// </summary>
    internal static (string PublisherStatus, bool InstallAllowed, IReadOnlyList<string> InstallReasons)
        EvaluateCatalogInstallAdmission(ModuleManifest manifest, JsonElement raw)
    {
        var validation = new ModuleManifestValidator().Validate(manifest);
        var publisher = PublisherSignatureVerifier.Verify(manifest);
        var isStub = ModuleManifestStubDetector.IsCatalogStub(manifest);

        var installAllowed = validation.IsValid
                             && !isStub
                             && HasExecutableCatalogInstall(manifest, raw, publisher.Status);

        var installReasons = validation.Errors
            .Select(static error => error.Path + ": " + error.Message)
            .ToList();
        if (isStub)
        {
            installReasons.Add("Preview-only catalog entry; dev placeholder artifact.");
        }

        if (string.Equals(publisher.Status, "bad", StringComparison.Ordinal))
        {
            installReasons.Add("Publisher signature is invalid; this package cannot be installed.");
        }

        return (publisher.Status, installAllowed, installReasons);
    }

    /// <summary>
    /// All four conditions must hold: at least one artifact, an id not blocked by the legacy
    /// community policy, a listed catalog entry, and a publisher status other than exactly "bad".
    /// The default "unsigned" status passes the last test.
    /// </summary>
    internal static bool HasExecutableCatalogInstall(ModuleManifest manifest, JsonElement raw, string publisherTrustStatus = "unsigned") =>
        manifest.Artifacts.Count > 0
        && !LegacyCommunityInstallPolicy.IsBlocked(manifest.Id)
        && !IsCatalogUnlisted(raw)
        && !string.Equals(publisherTrustStatus, "bad", StringComparison.Ordinal);

    /// <summary>
    /// An entry is unlisted only when "catalog" is an object whose "listed" is the JSON literal
    /// false. A missing property, null, or the string "false" all count as listed.
    /// </summary>
    private static bool IsCatalogUnlisted(JsonElement raw) =>
        raw.TryGetProperty("catalog", out var catalogElement)
        && catalogElement.ValueKind == JsonValueKind.Object
        && catalogElement.TryGetProperty("listed", out var listedElement)
        && listedElement.ValueKind == JsonValueKind.False;

    /// <summary>
    /// Lazily yields manifest files anywhere below root. Any path segment equal to .git, bin, obj
    /// or node_modules excludes the file, so "pkg/node_modules/x/dramenex.module.json" is skipped.
    /// </summary>
    private static IEnumerable<string> EnumerateManifestFiles(string root)
    {
        if (!Directory.Exists(root))
        {
            yield break;
        }

        foreach (var path in Directory.EnumerateFiles(root, "dramenex.module.json", SearchOption.AllDirectories))
        {
            var relative = SafeRelativePath(root, path).Replace('\\', '/');
            if (!relative.Split('/', StringSplitOptions.RemoveEmptyEntries).Any(static part => part == ".git" || part == "bin" || part == "obj" || part == "node_modules"))
            {
                yield return path;
            }
        }
    }

    /// <summary>
    /// Blocks synchronously on the source registry read, then merges the stored sources with the
    /// defaults before resolving.
    /// </summary>
    internal static IEnumerable<string> ResolveCatalogRoots(string homeDir)
    {
        var sources = MergeSources(SourceRegistry(homeDir).ReadAsync().GetAwaiter().GetResult(), FindDefaultSources());
        return ResolveCatalogRoots(homeDir, sources);
    }

    /// <summary>
    /// This is a lazy iterator, so environment variables and the file system are read again on
    /// every enumeration. A directory is yielded only if it contains at least one manifest, and the
    /// seen set keeps the first occurrence of each full path.
    /// </summary>
    internal static IEnumerable<string> ResolveCatalogRoots(string homeDir, IReadOnlyList<CatalogSource> sources)
    {
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // An unset variable becomes an empty string, which IsManifestRoot rejects.
        var envRoot = Environment.GetEnvironmentVariable("DRAMENEX_EXTENSION_CATALOG_ROOT") ?? "";
        if (IsManifestRoot(envRoot))
        {
            var full = Path.GetFullPath(envRoot);
            if (seen.Add(full))
            {
                yield return full;
            }
        }

        var platformRepo = Environment.GetEnvironmentVariable("DRAMENEX_PLATFORM_REPO");
        if (!string.IsNullOrWhiteSpace(platformRepo))
        {
            // The platform repo contributes only its "catalog" folder, while the community repo is
            // checked for catalog, bundled and community-modules.
            var platformCatalog = Path.Combine(platformRepo.Trim(), "catalog");
            if (IsManifestRoot(platformCatalog))
            {
                var full = Path.GetFullPath(platformCatalog);
                if (seen.Add(full))
                {
                    yield return full;
                }
            }
        }

        var communityRepo = Environment.GetEnvironmentVariable("DRAMENEX_COMMUNITY_MODULES_REPO");
        if (!string.IsNullOrWhiteSpace(communityRepo))
        {
            foreach (var candidate in CandidateCatalogPaths(communityRepo.Trim()))
            {
                if (!IsManifestRoot(candidate))
                {
                    continue;
                }

                var full = Path.GetFullPath(candidate);
                if (seen.Add(full))
                {
                    yield return full;
                }
            }
        }

        // Every ancestor of the working and base directories is checked for the three candidate
        // subfolders.
        foreach (var root in CandidateRoots())
        {
            foreach (var candidate in CandidateCatalogPaths(root))
            {
                if (!IsManifestRoot(candidate))
                {
                    continue;
                }

                var full = Path.GetFullPath(candidate);
                if (seen.Add(full))
                {
                    yield return full;
                }
            }
        }

        // Each non-hosted source can yield two roots: its local path when the URL resolves to one,
        // and its clone under the git cache.
        foreach (var source in sources.Where(static source => source.Enabled))
        {
            if (string.Equals(source.Kind, "hostedCatalog", StringComparison.Ordinal))
                continue;

            if (TryResolveCatalogLocalPath(source.Url, out var localPath) &&
                TryApplySourceSubfolder(localPath, source.Subfolder, out var sourceRoot) &&
                IsManifestRoot(sourceRoot))
            {
                var full = Path.GetFullPath(sourceRoot);
                if (seen.Add(full))
                {
                    yield return full;
                }
            }

            // The cache directory is named by source id, and the same subfolder rule applies so a
            // source can point inside its clone.
            var cachedRoot = Path.Combine(GitCacheRoot(homeDir), source.Id);
            if (TryApplySourceSubfolder(cachedRoot, source.Subfolder, out var cachedCatalogRoot) && IsManifestRoot(cachedCatalogRoot))
            {
                var full = Path.GetFullPath(cachedCatalogRoot);
                if (seen.Add(full))
                {
                    yield return full;
                }
            }
        }
    }

    /// <summary>
    /// Defaults are inserted first and stored sources second, so a stored source with the same id,
    /// compared case-insensitively, replaces the default.
    /// </summary>
    private static IReadOnlyList<CatalogSource> MergeSources(IReadOnlyList<CatalogSource> storedSources, IReadOnlyList<CatalogSource> defaultSources)
    {
        Dictionary<string, CatalogSource> byId = new(StringComparer.OrdinalIgnoreCase);
        foreach (var source in defaultSources.Concat(storedSources))
        {
            byId[source.Id] = source;
        }

        return [.. byId.Values];
    }

    private static IReadOnlyList<CatalogSource> FindDefaultSources()
    {
        return [
            CatalogSource.Create("Dramenex hosted extensions", "https://api.catalog.example/v1/extensions/catalog", kind: "hostedCatalog", id: "dramenex-public-catalog")
        ];
    }

    internal static IReadOnlyList<CatalogSource> FindDefaultSourcesForTest() => FindDefaultSources();

    private static bool TryResolveCatalogLocalPath(string value, out string localPath)
    {
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            localPath = Path.GetFullPath(uri.LocalPath);
            return true;
        }

        if (Path.IsPathFullyQualified(value) ||
            value.StartsWith(".", StringComparison.Ordinal) ||
            value.StartsWith("~", StringComparison.Ordinal) ||
            value.Contains('\\', StringComparison.Ordinal) ||
            Directory.Exists(value) ||
            (value.Contains('/', StringComparison.Ordinal) && !value.Contains("://", StringComparison.Ordinal) && !value.StartsWith("git@", StringComparison.OrdinalIgnoreCase)))
        {
            localPath = Path.GetFullPath(ExpandUserPath(value));
            return true;
        }

        localPath = "";
        return false;
    }

    /// <summary>
    /// A blank subfolder returns root unchanged. Leading slashes are trimmed so the subfolder is
    /// always combined under root. A result outside root, such as "../other" giving a relative path
    /// starting with "..", is rejected.
    /// </summary>
    private static bool TryApplySourceSubfolder(string root, string? subfolder, out string path)
    {
        if (string.IsNullOrWhiteSpace(subfolder))
        {
            path = root;
            return true;
        }

        var rootFull = Path.GetFullPath(root);
        var candidate = Path.GetFullPath(Path.Combine(rootFull, subfolder.Trim().TrimStart('/', '\\')));
        var relative = Path.GetRelativePath(rootFull, candidate);
        // GetRelativePath returns a fully qualified path when the candidate lies on a different
        // root, for example another drive, so that case is rejected too.
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathFullyQualified(relative))
        {
            path = "";
            return false;
        }

        path = candidate;
        return true;
    }

    /// <summary>
    /// "~" alone maps to the user profile. "~/catalogs" drops its first two characters and combines
    /// "catalogs" with the profile.
    /// </summary>
    private static string ExpandUserPath(string path) =>
        path.StartsWith("~", StringComparison.Ordinal)
            ? path.Length == 1
                ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[2..].TrimStart('/', '\\'))
            : path;

    /// <summary>
    /// Yields the working directory and each parent up to the file system root, then the same walk
    /// from the application base directory. Overlapping paths are left for the caller's seen set.
    /// </summary>
    private static IEnumerable<string> CandidateRoots()
    {
        foreach (var start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
        {
            var current = new DirectoryInfo(start);
            while (current is not null)
            {
                yield return current.FullName;
                current = current.Parent;
            }
        }
    }

    private static IEnumerable<string> CandidateCatalogPaths(string root)
    {
        yield return Path.Combine(root, "catalog");
        yield return Path.Combine(root, "bundled");
        yield return Path.Combine(root, "community-modules");
    }

    /// <summary>
    /// Searches recursively for any manifest and does not apply the folder exclusions
    /// EnumerateManifestFiles uses.
    /// </summary>
    private static bool IsManifestRoot(string path) =>
        !string.IsNullOrWhiteSpace(path) && Directory.Exists(path) && Directory.EnumerateFiles(path, "dramenex.module.json", SearchOption.AllDirectories).Any();

    /// <summary>
    /// Returns null for a missing property and for any non-string value, which lets callers fall
    /// back to a default.
    /// </summary>
    private static string? ReadString(JsonElement node, string propertyName) =>
        node.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Walks the array to the given position. Returns null when the property is missing, is not an
    /// array, or the index is past the end.
    /// </summary>
    private static JsonElement? TryGetArrayItem(JsonElement node, string propertyName, int index)
    {
        if (!node.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var current = 0;
        foreach (var item in value.EnumerateArray())
        {
            if (current == index)
            {
                return item;
            }
            current++;
        }
        return null;
    }

    /// <summary>
    /// When GetRelativePath throws, for example on an empty root, only the file name is returned,
    /// so entry ids and paths are still produced.
    /// </summary>
    private static string SafeRelativePath(string root, string path)
    {
        try
        {
            return Path.GetRelativePath(root, path);
        }
        catch
        {
            return Path.GetFileName(path);
        }
    }

    /// <summary>
    /// Queries the MCP registry, 25 results by default. Each server is reported with whether it
    /// maps to a module contribution, the mapping error, and the manifest id when mapping succeeded
    /// with a contribution.
    /// </summary>
    private static async Task<IResult> SearchMcpRegistryAsync(
        string? search,
        int? limit,
        string? cursor,
        CancellationToken ct)
    {
        try
        {
            using var client = new McpRegistryClient();
            var response = await client.SearchAsync(search, limit ?? 25, cursor, ct).ConfigureAwait(false);
            var servers = response.Servers.Select(item =>
            {
                var detail = item.Server;
                // A result with no server details is reported as unmapped with a fixed message
                // instead of being dropped.
                var mapped = detail is null
                    ? new McpRegistryMapResult(false, null, "Registry result is missing server details.")
                    : McpRegistryModuleMapper.TryMap(detail);
                var manifestId = detail is not null && mapped.Succeeded && mapped.Contribution is not null
                    ? McpRegistryModuleMapper.BuildManifest(detail, mapped.Contribution, true).Id
                    : null;
                return new
                {
                    Server = detail,
                    item.Meta,
                    Mapped = mapped.Succeeded,
                    Error = mapped.Error,
                    ManifestId = manifestId,
                    mapped.Contribution,
                };
            }).ToArray();
            return Results.Json(new
            {
                Servers = servers,
                response.Metadata,
            }, JsonOptions, statusCode: StatusCodes.Status200OK);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return Results.Json(new { Error = "mcp_registry_unavailable", Message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status502BadGateway);
        }
    }
}
