using System.Collections.Concurrent;
using Dramenex.ServiceCatalog;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

/// <summary>
/// Catalog, source-registry and installed-list handlers and the shared helpers that the route
/// table (ExtensionCatalogEndpoints.Routes.cs) and the other pieces call and that no piece holds.
/// </summary>
internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// This name is reported to clients in every catalog response.
    /// </summary>
    private const string ManifestFileName = "dramenex.module.json";

    /// <summary>One gate per home and extension id; see RunExtensionMutationSerializedAsync.</summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ExtensionMutationGates = new(StringComparer.Ordinal);

    private static readonly HttpClient DaemonPingHttpClient = new();

    /// <summary>
    /// Each call builds a fresh registry over homeDir/catalog/sources.json, so every handler reads
    /// the file anew.
    /// </summary>
    private static CatalogSourceRegistry SourceRegistry(string homeDir) =>
        new(Path.Combine(homeDir, "catalog", "sources.json"));

    /// <summary>Checkouts and snapshots of remote sources, one folder per source id.</summary>
    private static string GitCacheRoot(string homeDir) => Path.Combine(homeDir, "catalog", "git-cache");

    private static string? NormalizeCapability(CapabilityGrant grant) =>
        CapabilityGrantResolver.NormalizeCapabilityId(grant.Capability);

    /// <summary>
    /// One row per requested capability: the verified v2 permissions when the package has them,
    /// else the manifest's capabilities.
    /// </summary>
    private static IReadOnlyList<ExtensionInstallCapabilityPreview> BuildCapabilityPreview(
        ModuleManifest manifest,
        IReadOnlyList<string>? permissions) =>
        (permissions ?? manifest.Capabilities)
            .Select(CapabilityGrantResolver.NormalizeCapabilityId)
            .OfType<string>()
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Select(static capability => new ExtensionInstallCapabilityPreview(
                capability,
                ExtensionCapabilities.ToRequiresToken(capability),
                ExtensionCapabilities.RequiresExplicitGrant(capability),
                ExtensionCapabilities.MachineCapabilityByPermission.GetValueOrDefault(capability)))
            .ToArray();

    /// <summary>A successful mutation (any non-GET below 400) tells clients to reload extensions.</summary>
    private static async ValueTask<object?> CatalogMutationPublicationFilter(
        EndpointFilterInvocationContext context,
        EndpointFilterDelegate next)
    {
        // The handler runs first, so the status of its real result decides whether clients are
        // told to reload.
        var result = await next(context).ConfigureAwait(false);
        // A result without a status code counts as success. Only a status of 400 or more
        // suppresses the reload, and GET requests never trigger one.
        if (!HttpMethods.IsGet(context.HttpContext.Request.Method) && result is not IStatusCodeHttpResult { StatusCode: >= 400 })
        {
            var publisher = context.HttpContext.RequestServices.GetRequiredService<ControlEventPublisher>();
            // This is not awaited, so the response does not wait on the publication.
            // CancellationToken.None keeps a client disconnect from cancelling it.
            _ = publisher.InvalidateAllAsync("extensions", new { reason = "extension-mutation" }, CancellationToken.None);
        }
        return result;
    }

    private static async Task<ExtensionCatalogResponse> BuildCatalogResponseAsync(string homeDir, CancellationToken ct)
    {
        var sources = MergeSources(await SourceRegistry(homeDir).ReadAsync(ct).ConfigureAwait(false), FindDefaultSources());
        // With refreshSources false, no remote source is fetched, so reading the catalog stays off
        // the network.
        var list = await BuildSourceListAsync(homeDir, false, ct).ConfigureAwait(false);
        // The reported root is the first one that resolves, or an empty string when none does.
        return new ExtensionCatalogResponse(
            PublicCatalogBaseUrl,
            ResolveCatalogRoots(homeDir, sources).FirstOrDefault() ?? "",
            ManifestFileName,
            CommunityRepositoryName,
            CommunityRepositoryUrl,
            await ReadAllCatalogExtensionsAsync(homeDir, sources, ct).ConfigureAwait(false),
            list.Sources);
    }

    /// <summary>
    /// Lists stored and default sources with a scan of each. With refreshSources remote sources are
    /// fetched again into the cache, and the outcome is saved on the stored sources.
    /// </summary>
    private static async Task<ExtensionSourceListResponse> BuildSourceListAsync(
        string homeDir,
        bool refreshSources,
        CancellationToken ct)
    {
        var registry = SourceRegistry(homeDir);
        var stored = await registry.ReadAsync(ct).ConfigureAwait(false);
        // Ids are compared case-insensitively. Only sources found here get their scan outcome
        // written back, so defaults are never persisted by a refresh.
        var storedIds = stored.Select(static source => source.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sources = MergeSources(stored, FindDefaultSources());
        var summaries = new Dictionary<string, CatalogSourceScanSummary>(StringComparer.OrdinalIgnoreCase);
        foreach (var source in sources)
        {
            // Sources are scanned one after another, so a refresh takes the sum of every fetch.
            var summary = await ScanSourceAsync(homeDir, source, refreshSources, ct).ConfigureAwait(false);
            // The indexer is used rather than Add, so a later id that differs only in case
            // replaces the earlier summary instead of throwing.
            summaries[source.Id] = summary;
            if (refreshSources && storedIds.Contains(source.Id))
            {
                // Each source is written back inside the loop. A cancellation partway leaves
                // earlier sources updated and later ones with their old status.
                await registry.AddOrUpdateAsync(source with
                {
                    Status = summary.Status,
                    StatusMessage = summary.FriendlyMessage,
                    LastChecked = summary.CheckedAt,
                }, ct).ConfigureAwait(false);
            }
        }
        return new ExtensionSourceListResponse([.. sources.Select(source => ToSourceItem(source, summaries, storedIds))]);
    }

    private static async Task<CatalogSourceScanSummary> ScanSourceAsync(
        string homeDir,
        CatalogSource source,
        bool refresh,
        CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // A disabled source keeps its last status and timestamp, and nothing is read from disk or
        // network.
        if (!source.Enabled)
            return new(source, source.Status, "Source is disabled.", source.LastChecked ?? now);
        // Local folders have no cache and are read on every scan, whatever refresh says.
        if (TryResolveCatalogLocalPath(source.Url, out var localPath))
        {
            // The subfolder must apply and the resulting folder must exist. Otherwise the source
            // is Unavailable and no manifest count is given.
            var available = TryApplySourceSubfolder(localPath, source.Subfolder, out var root) && Directory.Exists(root);
            return available
                ? new(source, CatalogSourceStatus.Ready, "Local catalog folder is readable.", now, EnumerateManifestFiles(root).Count())
                : new(source, CatalogSourceStatus.Unavailable, "Local catalog folder was not found.", now);
        }
        // Without refresh, a remote source reports its cached checkout and the status saved from
        // its last fetch. "now" is used only when it was never checked.
        if (!refresh)
        {
            var cached = Path.Combine(GitCacheRoot(homeDir), source.Id);
            // The cache folder is named by the source id. Manifests are counted under the
            // subfolder applied to it.
            return Directory.Exists(cached) && TryApplySourceSubfolder(cached, source.Subfolder, out var cachedRoot)
                ? new(source, source.Status, source.StatusMessage ?? "Cached copy.", source.LastChecked ?? now, EnumerateManifestFiles(cachedRoot).Count())
                : new(source, source.Status, source.StatusMessage ?? "Not fetched yet.", source.LastChecked ?? now);
        }
        try
        {
            // The remote source is fetched into git-cache/<id>. The count is 0 when the checkout
            // reports no manifest paths.
            var checkout = await new CatalogSourceMaterializer(GitCacheRoot(homeDir)).MaterializeAsync(source, ct).ConfigureAwait(false);
            return new(source, CatalogSourceStatus.Ready, checkout.FriendlyMessage, now, checkout.ManifestPaths?.Count ?? 0);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation becomes Unavailable with the exception message, so
            // one bad source does not fail the whole list.
            return new(source, CatalogSourceStatus.Unavailable, ex.Message, now);
        }
    }

    /// <summary>
    /// This searches stored and default sources case-insensitively, so update, enable and refresh
    /// also accept built-in ids.
    /// </summary>
    private static async Task<CatalogSource?> FindSourceAsync(string homeDir, string sourceId, CancellationToken ct) =>
        MergeSources(await SourceRegistry(homeDir).ReadAsync(ct).ConfigureAwait(false), FindDefaultSources())
            .FirstOrDefault(source => string.Equals(source.Id, sourceId, StringComparison.OrdinalIgnoreCase));

    private static IResult SourceNotFound() =>
        Results.Json(new { error = "source_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);

    private static async Task<IResult> SourceListResult(string homeDir, CancellationToken ct) =>
        Results.Json(await BuildSourceListAsync(homeDir, false, ct).ConfigureAwait(false), JsonOptions);

    private static async Task<IResult> AddSourceAsync(string homeDir, ExtensionSourceRequest request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.Url))
            return Results.Json(new { error = "source_url_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        var source = CatalogSource.Create(request.Name ?? "", request.Url, request.Branch, request.Subfolder, kind: request.Kind, enabled: request.Enabled ?? true);
        await SourceRegistry(homeDir).AddOrUpdateAsync(source, ct).ConfigureAwait(false);
        // Adding a source refetches every remote source, not just the new one.
        return Results.Json(await BuildSourceListAsync(homeDir, true, ct).ConfigureAwait(false), JsonOptions);
    }

    private static async Task<IResult> UpdateSourceAsync(string homeDir, string sourceId, ExtensionSourceRequest request, CancellationToken ct)
    {
        if (await FindSourceAsync(homeDir, sourceId, ct).ConfigureAwait(false) is not { } current)
            return SourceNotFound();
        // Channel and Id always come from the current source. A null field keeps the current
        // value, and a blank URL also keeps it. A blank name, branch or subfolder is stored as
        // given.
        var source = CatalogSource.Create(
            request.Name ?? current.Name,
            string.IsNullOrWhiteSpace(request.Url) ? current.Url : request.Url,
            request.Branch ?? current.Branch,
            request.Subfolder ?? current.Subfolder,
            current.Channel,
            request.Kind ?? current.Kind,
            current.Id,
            request.Enabled ?? current.Enabled);
        // For a built-in default this writes it into the registry. From then on it counts as
        // stored, so RemoveSourceAsync will accept it.
        await SourceRegistry(homeDir).AddOrUpdateAsync(source, ct).ConfigureAwait(false);
        return Results.Json(await BuildSourceListAsync(homeDir, true, ct).ConfigureAwait(false), JsonOptions);
    }

    private static async Task<IResult> SetSourceEnabledAsync(string homeDir, string sourceId, ExtensionSourceEnabledRequest request, CancellationToken ct)
    {
        if (await FindSourceAsync(homeDir, sourceId, ct).ConfigureAwait(false) is not { } current)
            return SourceNotFound();
        // Toggling a source does not fetch anything; the list is rebuilt from cache.
        await SourceRegistry(homeDir).AddOrUpdateAsync(current with { Enabled = request.Enabled }, ct).ConfigureAwait(false);
        return await SourceListResult(homeDir, ct).ConfigureAwait(false);
    }

    /// <summary>Only stored sources can be removed; the built-in defaults answer 404.</summary>
    private static async Task<IResult> RemoveSourceAsync(string homeDir, string sourceId, CancellationToken ct)
    {
        var registry = SourceRegistry(homeDir);
        // Only the registry is checked, not the merged list.
        if (!(await registry.ReadAsync(ct).ConfigureAwait(false)).Any(source => string.Equals(source.Id, sourceId, StringComparison.OrdinalIgnoreCase)))
            return SourceNotFound();
        await registry.RemoveAsync(sourceId, ct).ConfigureAwait(false);
        return await SourceListResult(homeDir, ct).ConfigureAwait(false);
    }

    private static async Task<IResult> RefreshSourceAsync(string homeDir, string sourceId, CancellationToken ct)
    {
        if (await FindSourceAsync(homeDir, sourceId, ct).ConfigureAwait(false) is null)
            return SourceNotFound();
        // The existence check only gates the call; every remote source is then refetched.
        return Results.Json(await BuildSourceListAsync(homeDir, true, ct).ConfigureAwait(false), JsonOptions);
    }

    private static async Task<ExtensionInstalledListResponse> BuildInstalledExtensionsAsync(string homeDir, CancellationToken ct)
    {
        var lifecycle = CreateLifecycle(homeDir);
        var installed = new List<ExtensionInstalledItem>();
        // Modules listed in the inventory but with no lifecycle details are left out.
        foreach (var module in await new ModuleInstallInventoryReader(ModulesRoot(homeDir)).ReadInstalledModulesAsync(ct).ConfigureAwait(false))
        {
            if (await lifecycle.GetDetailsAsync(module.Id, ct: ct).ConfigureAwait(false) is { } details)
                installed.Add(ToInstalledExtension(details, await ReadInstalledContributesAsync(details, ct).ConfigureAwait(false)));
        }
        return new ExtensionInstalledListResponse(installed);
    }

    private static async Task<IResult> GetInstalledExtensionAsync(string homeDir, string extensionId, CancellationToken ct)
    {
        var details = await CreateLifecycle(homeDir).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        return details is null
            ? Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound)
            : Results.Json(ToInstalledExtension(details, await ReadInstalledContributesAsync(details, ct).ConfigureAwait(false)), JsonOptions);
    }

    private static async Task<IResult> GetCatalogItemAsync(string homeDir, string extensionId, string notFoundError, CancellationToken ct)
    {
        var resolved = await ResolveCatalogItemAsync(homeDir, extensionId, ct).ConfigureAwait(false);
        return resolved is null
            ? Results.Json(new { error = notFoundError }, JsonOptions, statusCode: StatusCodes.Status404NotFound)
            : Results.Json(resolved.Value.Item, JsonOptions);
    }

    /// <summary>
    /// Installs the catalog item through the same preview planner and install runner as every other
    /// package install; the runtime stays stopped until its policy is accepted and it is started.
    /// </summary>
    private static async Task<IResult> InstallExtensionAsync(string homeDir, HttpContext http, string extensionId, CancellationToken ct)
    {
        var resolved = await ResolveCatalogItemAsync(homeDir, extensionId, ct).ConfigureAwait(false);
        // This also answers 404 when the item resolves but has no manifest path.
        if (resolved?.ManifestPath is not { } manifestPath)
            return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var preview = await CreatePreviewPlanner(homeDir).PreviewAsync(manifestPath, ct).ConfigureAwait(false);
        // A preview that cannot prepare answers 409 with its errors, and nothing is installed.
        if (!preview.CanPrepare)
            return Results.Json(new ExtensionInstallOperationResponse(false, "The package cannot be installed.", preview, null, preview.Errors), JsonOptions, statusCode: StatusCodes.Status409Conflict);
        var result = await new ModuleInstallRunner().InstallAsync(new ModuleInstallRequest(
            preview, manifestPath, resolved.Value.SourceName ?? "", resolved.Value.SourceUrl ?? "", resolved.Value.SourceKind ?? ""), ct).ConfigureAwait(false);
        // Details are read only after a successful install. The response row is built without
        // contributes.
        var details = result.Succeeded ? await CreateLifecycle(homeDir, http).GetDetailsAsync(result.PackageId, ct: ct).ConfigureAwait(false) : null;
        return Results.Json(
            new ExtensionInstallOperationResponse(
                result.Succeeded,
                result.Succeeded ? "Extension installed." : "Extension install failed.",
                preview,
                details is null ? null : ToInstalledExtension(details),
                result.Errors),
            JsonOptions,
            statusCode: result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// Rows come from the permissions the package itself declares when it embeds any, else from
    /// the manifest; a package whose permissions cannot be inspected gives no rows and the error.
    /// </summary>
    private static async Task<CapabilityPreviewBuild> BuildCapabilityPreviewAsync(
        string manifestPath,
        ModuleManifest manifest,
        PackageInstallPreview preview,
        CancellationToken ct)
    {
        // When the preview cannot prepare, the package is not inspected, and the rows come from
        // the manifest with no error.
        if (!preview.CanPrepare)
            return new CapabilityPreviewBuild(BuildCapabilityPreview(manifest, null), null);
        try
        {
            var permissions = await new ModuleInstallRunner().ReadEmbeddedV2PermissionsAsync(manifestPath, manifest, preview, ct).ConfigureAwait(false);
            // An empty embedded list counts as none, so the rows fall back to the manifest's
            // capabilities.
            return new CapabilityPreviewBuild(BuildCapabilityPreview(manifest, permissions.Count > 0 ? permissions : null), null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException or HttpRequestException)
        {
            // This returns no rows rather than the manifest's, so the manifest list never stands
            // in for permissions that could not be read.
            return new CapabilityPreviewBuild([], "package_permissions_unverifiable: " + ex.Message);
        }
    }

    /// <summary>
    /// This returns a copy with the error appended; the given preview is unchanged.
    /// </summary>
    private static PackageInstallPreview BlockPreviewForPermissionInspection(PackageInstallPreview preview, string error) =>
        preview with { Errors = [.. preview.Errors, error] };

    private sealed record UpdateCapabilityReview(IReadOnlyList<ExtensionInstallCapabilityPreview> Rows, bool RequiresUserApproval);

    /// <summary>
    /// Keeps the rows the installed policy (or the extra accepted ids) does not grant yet; consent
    /// is needed when one of them requires an explicit grant.
    /// </summary>
    private static UpdateCapabilityReview BuildUpdateCapabilityReview(
        IReadOnlyList<ExtensionInstallCapabilityPreview> rows,
        ModuleRuntimePolicy installedPolicy,
        IReadOnlyCollection<string>? acceptedCapabilities)
    {
        // Only the installed policy counts as granted here; the other inputs are passed as null.
        var granted = CapabilityGrantResolver.ExtractGrantedCapabilities(installedPolicy, null, null, null);
        // Accepted ids match case-insensitively. Granted ids use whatever comparer the extracted
        // set carries.
        var added = rows
            .Where(row => !granted.Contains(row.Capability) && acceptedCapabilities?.Contains(row.Capability, StringComparer.OrdinalIgnoreCase) != true)
            .ToArray();
        // Example: rows a and b, with b requiring an explicit grant. If a is already granted, only
        // b is kept and approval is required.
        return new UpdateCapabilityReview(added, added.Any(static row => row.RequiresExplicitGrant));
    }

    private static async Task<IResult> UpdateExtensionAsync(
        string homeDir,
        HttpContext http,
        string extensionId,
        AcceptPolicyRequest? request,
        CancellationToken ct)
    {
        // The installed check comes first, so an uninstalled id answers extension_not_installed
        // even when the catalog has it.
        var installed = await CreateLifecycle(homeDir, http).GetDetailsAsync(extensionId, ct: ct).ConfigureAwait(false);
        if (installed is null)
            return Results.Json(new { error = "extension_not_installed" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var resolved = await ResolveCatalogItemAsync(homeDir, extensionId, ct).ConfigureAwait(false);
        if (resolved?.ManifestPath is not { } manifestPath)
            return Results.Json(new { error = "extension_not_found" }, JsonOptions, statusCode: StatusCodes.Status404NotFound);
        var preview = await CreatePreviewPlanner(homeDir).PreviewAsync(manifestPath, ct).ConfigureAwait(false);
        // The preview is passed on without checking CanPrepare here.
        return await RunUpdateAsync(homeDir, http, resolved.Value, preview, installed, request, ct).ConfigureAwait(false);
    }

    /// <summary>One registry server with the same mapping the search answers for each result.</summary>
    private static async Task<IResult> GetMcpRegistryServerAsync(string name, string version, CancellationToken ct)
    {
        try
        {
            using var client = new McpRegistryClient();
            var detail = await client.GetServerAsync(name, version, ct).ConfigureAwait(false);
            var mapped = McpRegistryModuleMapper.TryMap(detail);
            return Results.Json(new
            {
                Server = detail,
                Mapped = mapped.Succeeded,
                mapped.Error,
                ManifestId = mapped.Succeeded && mapped.Contribution is not null
                    ? McpRegistryModuleMapper.BuildManifest(detail, mapped.Contribution, true).Id
                    : null,
                mapped.Contribution,
            }, JsonOptions);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Registry failures answer 502 with the message, while cancellation still propagates.
            return Results.Json(new { Error = "mcp_registry_unavailable", Message = ex.Message }, JsonOptions, statusCode: StatusCodes.Status502BadGateway);
        }
    }

    /// <summary>
    /// Proposes the registry server for installation; the desktop shows the proposal and the user's
    /// confirmation there is the consent, so nothing is registered here.
    /// </summary>
    private static async Task<IResult> ProposeMcpRegistryServerAsync(IServiceProvider services, McpRegistryInstallBody body, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(body.Name))
            return Results.Json(new { Error = "name_required" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
        // GetService yields null when no client is registered.
        using var proposer = new McpRegistryProposer(services.GetService<IMcpRegistryClient>());
        // Name and version are trimmed, and a missing or blank version becomes "latest".
        var result = await proposer.ProposeAsync(body.Name.Trim(), string.IsNullOrWhiteSpace(body.Version) ? "latest" : body.Version.Trim(), ct).ConfigureAwait(false);
        return Results.Json(result, JsonOptions, statusCode: result.Succeeded ? StatusCodes.Status200OK : StatusCodes.Status502BadGateway);
    }
}
