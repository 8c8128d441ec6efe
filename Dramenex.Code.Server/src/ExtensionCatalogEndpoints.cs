/*
 * Registers the extension HTTP API on one route group. A group filter puts every /v1/extensions
 * request through CatalogAccessGuard before its handler runs. Each handler closes over homeDir and
 * hands the work to catalog, version-store, grant, deployment and supervisor helpers, then maps
 * known exceptions to JSON status codes. Install and update check their input while the request is
 * open, create a durable background task, and run the install on Task.Run, so the caller gets a
 * task id and follows progress through the task store. Source, deployment and grant routes read
 * and write state under homeDir through their catalog types.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Dramenex.Auth;
using Dramenex.Analytics.Db;
using Dramenex.Contracts;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Broker;
using Dramenex.LiteRt;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Dramenex.Daemon;
using Dramenex.NativeProcessIsolation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Npgsql;

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// Adds every route to the one filtered group built below. homeDir is captured by each handler,
    /// so all routes registered by one call share the same home directory.
    /// </summary>
    internal static void MapRoutes(WebApplication app, string homeDir)
    {
        // The empty prefix keeps each route's absolute path. Because the filter sits on the group,
        // it runs for every endpoint registered through api in this method, not only those under
        // /v1/extensions.
        var api = app.MapGroup("").AddEndpointFilter(async (ctx, next) =>
        {
            // Requests whose path is not under /v1/extensions skip the guard.
            // /v1/native-dependencies/consent/revoke is such a path, so it reaches its handler
            // without a CatalogAccessGuard decision.
            if (!ctx.HttpContext.Request.Path.StartsWithSegments("/v1/extensions"))
                return await next(ctx);
            // The decision uses only the method, path, remote address and raw Authorization
            // header. An absent header turns into an empty string, so Decide never gets null for
            // it.
            var guard = CatalogAccessGuard.Decide(
                ctx.HttpContext.Request.Method,
                ctx.HttpContext.Request.Path,
                ctx.HttpContext.Connection.RemoteIpAddress,
                ctx.HttpContext.Request.Headers.Authorization.ToString());
            // Only an explicit Allow reaches the handler. Any other decision ends the request
            // here.
            if (guard == CatalogAccessDecision.Allow)
                return await next(ctx);
            // Forbidden maps to the token-required failure key. Every other refusal maps to the
            // token-invalid key, which pairs with the 401 below.
            var lanvedorErrorKey = guard == CatalogAccessDecision.Forbidden
                ? CatalogUpstreamFailure.AdminTokenRequired
                : CatalogUpstreamFailure.AdminTokenInvalid;
            // The body, status and failure header all come from the same decision: Forbidden gives
            // 403, "forbidden" and AdminTokenRequired, and any other refusal gives 401,
            // "unauthorized" and AdminTokenInvalid. A null contentType lets Results.Json use its
            // default JSON content type.
            return Results.Json(
                new { error = guard == CatalogAccessDecision.Forbidden ? "forbidden" : "unauthorized" },
                JsonOptions,
                statusCode: (int)(guard == CatalogAccessDecision.Forbidden
                    ? HttpStatusCode.Forbidden
                    : HttpStatusCode.Unauthorized),
                contentType: null,
                additionalHeaders:
                    CatalogUpstreamFailure.StartHeader(lanvedorErrorKey));
        });

        // Builds the full catalog from every configured source on each call. Only
        // HttpRequestException becomes an error response here; other exceptions propagate to the
        // host.
        api.MapGet("/v1/extensions/catalog", async (CancellationToken ct) =>
        {
            try { return Results.Json(await BuildCatalogAsync(homeDir, ct), JsonOptions); }
            catch (HttpRequestException ex)
            {
                // Upstream HTTP failures are reported through the shared helper, tagged with the
                // CatalogFetch failure key.
                return CatalogErrorResult(ex, CatalogUpstreamFailure.CatalogFetch);
            }
        });

        // Returns the persisted source index as stored, with no network fetch, so it stays fast
        // and works offline.
        api.MapGet("/v1/extensions/sources", async (CancellationToken ct) =>
            Results.Json(ExtensionSourceCatalog.Read(homeDir), JsonOptions));

        // Refreshes all sources at once and persists the result only when every fetch succeeded.
        api.MapPost("/v1/extensions/sources/refresh", async (CancellationToken ct) =>
        {
            try
            {
                var catalog = await BuildCatalogAsync(homeDir, ct);
                // If any single fetch failed, the route returns 502 before anything is written, so
                // the earlier snapshot on disk stays as it was.
                if (catalog.SourceFetches.Any(static f => !f.Ok))
                    return Results.Json(
                        new { error = "source_refresh_failed" },
                        JsonOptions,
                        statusCode: StatusCodes.Status502BadGateway);
                // The stored index is read after the fetch so its entries can fill in sources that
                // BuildCatalogAsync did not return.
                var index = ExtensionSourceCatalog.Read(homeDir);
                // Drop LKG whose fetch just failed during this refresh; keep the rest
                // of the previously-good cache so prune(-to-empty) doesn't leave the
                // catalog dead-air for these unaffected sources.
                var persisted = catalog.SourceFetches.Where(f => f.Ok).Select(f => f.Source).ToArray();
                // Ids are compared ordinally, so "Src" and "src" count as different sources. Each
                // append builds a new array.
                foreach (var summary in index.Sources)
                    if (!persisted.Any(item => item.Id.Equals(summary.Id, StringComparison.Ordinal)))
                        persisted = persisted.Concat([summary]).ToArray();
                // The merged list replaces the refresh snapshot in one write after the merge is
                // complete.
                ExtensionSourceCatalog.WriteRefreshSnapshot(homeDir, persisted);
                // The caller gets the whole freshly built catalog, not the merged snapshot.
                return Results.Json(catalog, JsonOptions);
            }
            catch (HttpRequestException ex)
            {
                return CatalogErrorResult(ex, CatalogUpstreamFailure.CatalogRefresh);
            }
        });

        // Refreshes one source named in the route and persists only that source's last-known-good
        // entry.
        api.MapPost("/v1/extensions/sources/{sourceId}/refresh", async (string sourceId, CancellationToken ct) =>
        {
            try
            {
                // The source must already exist in the persisted index, matched ordinally. An
                // unknown id returns 404 before any network work.
                var source = ExtensionSourceCatalog.Read(homeDir).Sources
                    .FirstOrDefault(item => item.Id.Equals(sourceId, StringComparison.Ordinal));
                if (source is null)
                    return Results.NotFound();
                // Passing a one-element source list limits BuildCatalogAsync to that source.
                var catalog = await BuildCatalogAsync(homeDir, ct, [source]);
                // Single throws unless exactly one fetch came back. That exception is not an
                // HttpRequestException, so it is not turned into a catalog error response here.
                var fetch = catalog.SourceFetches.Single();
                // A failed fetch returns 502 and leaves the stored last-known-good entry
                // untouched.
                if (!fetch.Ok)
                    return Results.Json(
                        new { error = "source_refresh_failed" },
                        JsonOptions,
                        statusCode: StatusCodes.Status502BadGateway);
                // The refreshed summary comes from the rebuilt catalog, so the persisted record
                // and the response hold the upstream view of the source.
                var refreshedSource = catalog.Sources.Single();
                // Stores the refreshed summary under the original index entry, as a successful
                // fetch with an empty message.
                ExtensionSourceCatalog.PersistLastKnownGood(
                    homeDir, source, new ExtensionSourceCatalog.SourceFetch(refreshedSource, true, ""));
                // Offers are filtered to the refreshed source by ordinal id. sourceIds and
                // warnings come from the one-source catalog build.
                return Results.Json(new
                {
                    schema = "dramenex.code.extension-source-refresh.v1",
                    source = refreshedSource,
                    sourceIds = catalog.SourceIds,
                    offers = catalog.Offers.Where(item =>
                        item.Source.Id.Equals(refreshedSource.Id, StringComparison.Ordinal)),
                    warnings = catalog.Warnings
                }, JsonOptions);
            }
            catch (HttpRequestException ex)
            {
                return CatalogErrorResult(ex, CatalogUpstreamFailure.CatalogRefresh);
            }
        });

        // Turns a source on or off. Built-in sources cannot be changed through this route.
        api.MapPost("/v1/extensions/sources/{sourceId}/enabled", async (
            string sourceId, ExtensionSourceEnabledRequest request, CancellationToken ct) =>
        {
            var result = ExtensionSourceCatalog.SetEnabled(
                homeDir, sourceId, request.Enabled);
            // Arms are tried in order. An applied update wins, a refused built-in comes next, and
            // anything else is 404. A refused built-in still gets HTTP 200, with ok false and
            // enabled reported as true.
            return result switch
            {
                { Updated: true } => Results.Json(new
                {
                    ok = true,
                    enabled = request.Enabled,
                    builtin = result.Builtin
                }, JsonOptions),
                { Builtin: true } => Results.Json(new
                {
                    ok = false,
                    enabled = true,
                    builtin = true,
                    error = request.Enabled == false
                        ? "builtin_source_indivisible"
                        : "builtin_source_always_enabled"
                }, JsonOptions),
                _ => Results.NotFound()
            };
        });

        // Adding a manual source takes two calls. A body without Enabled only validates and asks
        // for confirmation. A body with Enabled set, true or false, stores the source.
        api.MapPost("/v1/extensions/sources", async (ExtensionSourceRequest request, CancellationToken ct) =>
        {
            // Missing fields become empty strings, so ValidateManual always gets non-null text and
            // can reject blanks itself.
            var source = new ExtensionSourceSummary(
                request.Id ?? "", request.Name ?? "", request.Url ?? "");
            try
            {
                // ValidateManual signals bad input by throwing ArgumentException, which the catch
                // below turns into 400 with the exception message.
                ExtensionSourceCatalog.ValidateManual(homeDir, source);
                // Whether Enabled is present is the confirmation signal. Its value becomes the
                // stored enabled flag.
                if (request.Enabled is { } enabled)
                {
                    var configured = new ExtensionSourceSummary(
                        source.Id, source.Name, source.Url, enabled);
                    ExtensionSourceCatalog.AddManual(homeDir, configured);
                    return Results.Json(new { ok = true, source = configured }, JsonOptions);
                }
                // Nothing is persisted on this branch. The client is expected to show the warning
                // and post again with Enabled set.
                return Results.Json(new
                {
                    ok = false,
                    needsConfirm = true,
                    source,
                    warning = "Adding an external source permits unverified-origin installation prompts. Confirm before installing offers from it."
                }, JsonOptions);
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { ok = false, error = ex.Message }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            }
        });

        // Replaces a manual source. The id always comes from the route, and any id in the body is
        // ignored.
        api.MapPut("/v1/extensions/sources/{sourceId}", async (
            string sourceId, ExtensionSourceRequest request, CancellationToken ct) =>
        {
            var source = new ExtensionSourceSummary(
                sourceId, request.Name ?? "", request.Url ?? "");
            try
            {
                ExtensionSourceCatalog.ValidateManual(homeDir, source);
                // Enabled is chosen in this order: the request value, then the stored flag of the
                // source with this id, then true. Example: no Enabled in the body and a stored
                // source with Enabled false keeps false.
                var configured = new ExtensionSourceSummary(
                    source.Id, source.Name, source.Url,
                    request.Enabled ?? ExtensionSourceCatalog.Read(homeDir).Sources
                        .FirstOrDefault(item => item.Id.Equals(
                            sourceId, StringComparison.Ordinal))?.Enabled ?? true);
                var result = ExtensionSourceCatalog.UpdateManual(homeDir, configured);
                // A null result or Updated false both give 404, so an unknown id or a source that
                // cannot be updated reads as not found.
                return result?.Updated == true
                    ? Results.Json(new { ok = true, source = configured }, JsonOptions)
                    : Results.NotFound();
            }
            catch (ArgumentException ex)
            {
                return Results.Json(new { ok = false, error = ex.Message }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            }
        });

        // Deletes a manual source. A built-in source gets 409 here, while the enable route answers
        // a built-in with 200.
        api.MapDelete("/v1/extensions/sources/{sourceId}", async (string sourceId, CancellationToken ct) =>
        {
            var result = ExtensionSourceCatalog.RemoveManual(homeDir, sourceId);
            return result switch
            {
                { Removed: true } => Results.Json(new { ok = true }, JsonOptions),
                { Builtin: true } => Results.Json(new
                {
                    ok = false,
                    builtin = true,
                    error = "builtin_source_indivisible"
                }, JsonOptions, statusCode: StatusCodes.Status409Conflict),
                _ => Results.NotFound()
            };
        });

        // Lists installed extensions from their manifests. Each one is summarized in turn, one
        // await at a time.
        api.MapGet("/v1/extensions/installed", async (CancellationToken ct) =>
        {
            var entries = new List<InstalledExtensionSummary>();
            foreach (var manifest in ExtensionManifestValidator.ListInstalledManifests(homeDir))
            {
                // Manifests without a string id are skipped instead of failing the whole listing.
                if (!manifest.TryGetProperty("id", out var idNode) || idNode.ValueKind != JsonValueKind.String)
                    continue;
                var id = idNode.GetString() ?? "";
                try
                {
                    // Each summary is passed through RefreshBundledRegisteredMcpInstall before it
                    // is added, so the list and the single-item route give the same shape.
                    entries.Add(RefreshBundledRegisteredMcpInstall(
                        homeDir,
                        await ExtensionHostEndpointOps.SummarizeInstalledAsync(homeDir, id, ct)));
                }
                catch (Exception) { /* keep list resilient */ }
            }
            return Results.Json(new
            {
                schema = "dramenex.code.installed-extensions.v1",
                installed = entries
            }, JsonOptions);
        });

        // Returns one installed summary. Only FileNotFoundException becomes 404; other failures
        // propagate, unlike the list route, which swallows them.
        api.MapGet("/v1/extensions/installed/{extensionId}", async (
            string extensionId, CancellationToken ct) =>
        {
            try
            {
                return Results.Json(RefreshBundledRegisteredMcpInstall(
                    homeDir,
                    await ExtensionHostEndpointOps.SummarizeInstalledAsync(homeDir, extensionId, ct)), JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        // MCP Registry (modelcontextprotocol.io / registry.modelcontextprotocol.io).
        // Search/lookup the community directory for stdio servers, and install via the generic
        // mcp.v1 4-stage offer-codes flow (preview digest + deterministic activation) over the
        // existing native CAS store / {extDir}/versions/{v}/ / ExtensionVersionStore path.
        api.MapGet("/v1/extensions/mcp-registry/servers", static async (
            string? search, int? limit, string? cursor, CancellationToken ct) =>
        {
            try
            {
                // The page size defaults to 30 and is clamped to between 1 and 250. Example: 0
                // becomes 1, 1000 becomes 250, and no value becomes 30.
                var capped = Math.Clamp(limit ?? 30, 1, 250);
                // The cursor is passed through unchanged, so paging state stays with the registry
                // client and the caller.
                return Results.Json(await McpRegistryClient.SearchAsync(search, capped, cursor, ct), JsonOptions);
            }
            catch (Exception ex)
            {
                // Every failure, including bad input, is reported as 502 with a classified error
                // code rather than the exception text.
                return Results.Json(new { ok = false, error = CatalogUpstreamFailure.Classify(ex) },
                    JsonOptions, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        api.MapGet("/v1/extensions/mcp-registry/server", static async (
            string registryName, string? version, CancellationToken ct) =>
        {
            // A blank name is rejected with 400 before any network call.
            if (string.IsNullOrWhiteSpace(registryName))
                return Results.Json(new { ok = false, error = "registryName is required" }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            try
            {
                // The trimmed name is used both for the lookup and for the install path. A null
                // version is passed on as is.
                var sv = await McpRegistryClient.GetVersionAsync(registryName.Trim(), version, ct);
                return Results.Json(new
                {
                    schema = "dramenex.code.mcp-registry.server.v1",
                    server = sv,
                    install = McpRegistryClient.BuildInstallPath(registryName.Trim(), version)
                }, JsonOptions);
            }
            catch (Exception ex)
            {
                // The error response echoes the name as the caller sent it, without trimming.
                return Results.Json(new { ok = false, error = CatalogUpstreamFailure.Classify(ex), registryName },
                    JsonOptions, statusCode: StatusCodes.Status502BadGateway);
            }
        });

        // Installs a registry server in stages: build an offer, check for a deployment conflict,
        // preview against the broker policy, then hand the accepted preview to the shared install
        // step.
        api.MapPost("/v1/extensions/mcp-registry/install", async (
            McpRegistryInstallBody body, IServiceProvider sp, CancellationToken ct) =>
        {
            // Whitespace-only names count as missing, so only a name with visible text moves on.
            var registryName = string.IsNullOrWhiteSpace(body.RegistryName) ? null : body.RegistryName.Trim();
            if (registryName is null)
                return Results.Json(new { ok = false, error = "registryName is required" }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);

            McpRegistryInstallOffer offer;
            try
            {
                // BuildInstallOfferAsync resolves the registry entry into an extension id, a
                // preview path, an expected digest and a target platform. Every later stage relies
                // on these values.
                offer = await McpRegistryClient.BuildInstallOfferAsync(registryName, body.Version, ct);
            }
            catch (McpRegistryInstallUnsupportedException ex)
            {
                // Entries the registry client cannot install give 400 with its reason and the
                // registry version it found. These are not upstream faults, so they are not 502.
                return Results.Json(new
                {
                    ok = false,
                    error = "not_installable",
                    reason = ex.Reason,
                    registryName,
                    version = ex.RegistryVersion
                }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (Exception ex)
            {
                // Any other offer-building failure is treated as an upstream problem and returns
                // 502.
                return Results.Json(new { ok = false, error = CatalogUpstreamFailure.Classify(ex), registryName },
                    JsonOptions, statusCode: StatusCodes.Status502BadGateway);
            }

            // Probing is off unless the body asks for it.
            var probe = body.ProbeMcp ?? false;
            // A non-null selection means the request matched a bundled deployment for this
            // registry version, tarball and image.
            var deploymentSelection = McpRegistryBundledDeploymentMatcher.TryBuildSelection(
                body, registryName, offer.RegistryVersion, offer.Tarball, body.Image);
            // The bundled carrier path is allowed only while the extension has no deployment
            // records yet. Once one exists, the request gets 409 first_carrier_lock_required.
            if (deploymentSelection is not null
                && (await ExtensionDeploymentCatalog.ReadAsync(homeDir, offer.ExtensionId, ct))
                    .Deployments.Length > 0)
                return Results.Json(new
                {
                    ok = false,
                    error = "first_carrier_lock_required",
                    extensionId = offer.ExtensionId
                }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            // Without a bundled selection, only Image is set and TargetSource stays null. With
            // one, the selection's carrier image, stability and member are copied and the source
            // is marked McpRegistryBundled.
            var previewRequest = new ExtensionInstallPreviewRequest
            {
                BundledCarrierImage = deploymentSelection?.BundledCarrierImage,
                Image = body.Image,
                Stability = deploymentSelection?.Stability,
                Member = deploymentSelection?.Member,
                TargetSource = deploymentSelection is null ? null
                    : ExtensionDeploymentTargetSource.McpRegistryBundled
            };

            // The broker's current policy decides what the preview accepts, so previews follow
            // whatever policy the broker holds at request time.
            var exp = LocalBundleBroker.Current;
            // The preview is checked against the offer's expected digest. The empty array is
            // passed for the argument after the preview path.
            var preview = await ExtensionHostEndpointOps.PreviewInstallAsync(
                homeDir, exp.Policy, offer.ExtensionId, offer.PreviewPath, [], probe, offer.ExpectedDigest, previewRequest, ct);
            // A preview the offer-code protocol marks as a rejection goes back as the body with
            // 400.
            if (OfferCodeProtocol.IsRejection(preview))
                return Results.Json(preview, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            // The native preflight result has three states. Only an explicit false stops the
            // install; true or an absent result lets it continue.
            var nativeOk = TryReadPreviewNativePreflightOk(preview);
            if (nativeOk == false)
                return Results.Json(preview, JsonOptions, statusCode: StatusCodes.Status400BadRequest);

            // The shared install step gets the accepted preview plus the version, platform and
            // digest expectations from the offer. A null store is passed.
            return await InstallPreviewedMcpRegistryServerAsync(
                homeDir,
                new McpRegistryPreviewInstall(
                    preview,
                    offer.RegistryVersion,
                    offer.ExpectedVersion,
                    offer.TargetOs,
                    offer.TargetArch,
                    offer.ExpectedDigest,
                    offer.IsVirtual),
                previewRequest,
                store: null,
                sp,
                ct);
        });

        // Resolves an APM package reference into a preview without installing anything.
        api.MapPost("/v1/extensions/apm/preview", async (ApmPackageBody body, CancellationToken ct) =>
        {
            try
            {
                // A new resolver is built per request from the current source index, so changes to
                // sources take effect on the next call.
                var resolver = new ApmPackageResolver(homeDir, ExtensionSourceCatalog.Read(homeDir));
                // The bundled runtime is preferred and dev dependencies are left out unless the
                // body says otherwise. The three expected digests are optional pins passed through
                // unchanged.
                var prepared = await resolver.PrepareAsync(new ApmPackagePreviewRequest(
                    ApmPackageReferenceParser.Parse(body.Reference),
                    body.Version,
                    body.ExpectedContentDigest,
                    body.PreferBundledRuntime ?? true,
                    body.IncludeDev ?? false,
                    body.ExpectedLockDigest,
                    body.ExpectedAggregateDigest), ct);
                return Results.Json(prepared.Preview, JsonOptions);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // Argument and invalid-operation failures are input problems and give 400 with a
                // classified code. Other non-HTTP exceptions propagate.
                return Results.Json(new { ok = false, error = CatalogUpstreamFailure.Classify(ex) }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            }
            catch (HttpRequestException ex)
            {
                return CatalogErrorResult(ex, CatalogUpstreamFailure.ApmRegistryFetch);
            }
        });

        // Separate provenance from the reviewed native APM handoff. The native
        // command remains stopped until the embedded host applies its filesystem,
        // process, and network confinement to this exact staged runtime.
        api.MapPost("/v1/extensions/apm/install", async (
            ApmPackageBody body, CancellationToken ct) =>
        {
            // Kept outside the try so the catch blocks can read the offer code for cleanup. It
            // stays null if preparing the package failed.
            ApmPackagePreview? preview = null;
            try
            {
                // Runtime options are resolved before any package work, so a missing runtime fails
                // before anything is fetched.
                var options = await ApmRuntimeHost.ResolveOptionsAsync(ct);
                var resolver = new ApmPackageResolver(homeDir, ExtensionSourceCatalog.Read(homeDir));
                var reference = ApmPackageReferenceParser.Parse(body.Reference);
                // Prepared with the same request shape as the preview route, so the install sees
                // the same digests the caller reviewed.
                var prepared = await resolver.PrepareAsync(new ApmPackagePreviewRequest(
                    reference,
                    body.Version,
                    body.ExpectedContentDigest,
                    body.PreferBundledRuntime ?? true,
                    body.IncludeDev ?? false,
                    body.ExpectedLockDigest,
                    body.ExpectedAggregateDigest), ct);
                preview = prepared.Preview;
                var handoff = new ApmNativeInstallHandoff(homeDir, options);
                // The native handoff stages the runtime and package. Its result store is then used
                // to build the bundle.
                var result = await handoff.InstallAsync(prepared, ct);
                // MaterializeAsync reports whether the bundle already existed. The response
                // includes that flag.
                var bundle = await ApmBundleSupply.MaterializeAsync(
                    homeDir, preview, result.Store, ct);
                // The response always says reviewRequired true and executed false. The staged
                // command is reported, not run.
                return Results.Json(new
                {
                    ok = true,
                    status = result.Status,
                    reviewRequired = true,
                    executed = false,
                    provenance = preview.OriginTraceability,
                    artifacts = preview.Artifacts,
                    integrity = preview.Integrity,
                    runtime = result.Runtime,
                    native = result.Native,
                    membership = result.Membership,
                    handoff = result.Handoff,
                    scope = preview.Scope,
                    offerCode = preview.Execution.OfferCode,
                    bundleCase = new
                    {
                        extensionId = bundle.ExtensionId,
                        bundleVersion = bundle.Version,
                        existed = bundle.Existed
                    }
                }, JsonOptions);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // Cleanup uses CancellationToken.None so that a failing request still finishes it.
                // With a null preview no offer code is passed.
                await LocalBundleBroker.Current.BestEffortCleanupApprovedBundleAsync(
                    preview?.Execution.OfferCode, CancellationToken.None);
                // The broker index is warmed again after cleanup so it no longer lists a bundle
                // that was just removed.
                LocalBundleBroker.Current.WarmIndex();
                return ApmFailureResult(ex);
            }
            catch (HttpRequestException ex)
            {
                // Upstream HTTP failures get the same cleanup but are reported through the catalog
                // error helper with the APM registry key.
                await LocalBundleBroker.Current.BestEffortCleanupApprovedBundleAsync(
                    preview?.Execution.OfferCode, CancellationToken.None);
                LocalBundleBroker.Current.WarmIndex();
                return CatalogErrorResult(ex, CatalogUpstreamFailure.ApmRegistryFetch);
            }
            catch (Exception ex)
            {
                // Any other failure gets the same cleanup and failure mapping as an input error.
                await LocalBundleBroker.Current.BestEffortCleanupApprovedBundleAsync(
                    preview?.Execution.OfferCode, CancellationToken.None);
                LocalBundleBroker.Current.WarmIndex();
                return ApmFailureResult(ex);
            }
        });

        // Serves a catalog offer's chat logo. No other asset path is served here.
        api.MapGet("/v1/extensions/catalog/{extensionId}/assets/{**assetPath}", async (
            HttpContext http, string extensionId, string assetPath, CancellationToken ct) =>
        {
            try
            {
                // No offer for the id, or a manifest that is missing on disk, gives 404 rather
                // than an error.
                var offer = await ExtensionOfferCodeResolver.TryResolveDramenexOfferForAssetAsync(homeDir, extensionId, ct);
                if (offer is null) return Results.NotFound();
                var manifestPath = ExtensionManifestValidator.ResolveManifestPath(offer.ManifestPath ?? "", offer.Source, offer.ExtensionId);
                if (!File.Exists(manifestPath)) return Results.NotFound();
                var manifest = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(manifestPath, ct));
                var logo = ExtensionDisplayMetadata.ChatLogoAssetPath(manifest);
                // The requested path must equal the manifest's declared logo path exactly,
                // ordinally. Every other path gives 404, even if the file exists.
                if (string.IsNullOrWhiteSpace(logo) || !logo.Equals(assetPath, StringComparison.Ordinal)) return Results.NotFound();
                // The logo is read fully into memory from beside the manifest and always sent as
                // image/webp.
                return Results.File(await File.ReadAllBytesAsync(Path.Combine(Path.GetDirectoryName(manifestPath) ?? "", logo), ct), "image/webp");
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        // Logo assets for rendered (approved) skill packages live alongside the
        // package under skills/<extension-id>/assets/<assetPath>. This route
        // stays a local disk read (no pass-through fetch). Write-path routes
        // (install/update/remove) live in ExtensionPackageEndpoints.
        api.MapGet("/v1/extensions/{extensionId}/assets/{**assetPath}", async (
            HttpContext http, string extensionId, string assetPath, CancellationToken ct) =>
        {
            // The sanitizers return an empty string for input they refuse, and that empty value
            // gives 404.
            var safeId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeId.Length == 0) return Results.NotFound();
            var safeAsset = SafeSkillAssetSegment(assetPath);
            if (safeAsset.Length == 0) return Results.NotFound();

            string? logo;
            string assetsRoot;
            // A null gate makes the comparison false, so only a gate with a non-empty active
            // version takes the runtime-managed branch.
            var gate = await ExtensionVersionStore.TryReadExtensionGateAsync(homeDir, safeId, ct);
            if (gate?.ActiveVersion.Length > 0)
            {
                var root = ExtensionVersionStore.ExtensionRoot(homeDir, safeId);
                // The manifest is read from versions/<active version>/manifest.json under the
                // extension root.
                var versionDir = Path.Combine(root, "versions", gate.ActiveVersion);
                var manifestPath = Path.Combine(versionDir, "manifest.json");
                if (!File.Exists(manifestPath)) return Results.NotFound();
                var manifest = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(manifestPath, ct));
                // The manifest must declare that the runtime owns the skill preview, and its
                // preview asset path must equal the sanitized request exactly.
                if (!RuntimeOwnsSkillPreview(manifest)) return Results.NotFound();
                logo = RuntimeSkillPreviewAssetPath(manifest);
                if (string.IsNullOrWhiteSpace(logo) || !logo.Equals(safeAsset, StringComparison.Ordinal)) return Results.NotFound();
                var store = new NativeContentStore(NativeContentStore.StoreDirectory(homeDir));
                var assetRoot = Path.Combine(versionDir, "assets");
                // A directory separator is appended before the prefix test so that a sibling such
                // as "/x/v1-other" cannot pass as inside "/x/v1".
                if (!Path.GetFullPath(assetRoot).StartsWith(
                        Path.GetFullPath(versionDir) + Path.DirectorySeparatorChar,
                        StringComparison.Ordinal))
                    return Results.NotFound();
                // The asset is materialized from the native content store into a file whose path
                // is then opened.
                var entry = await ActiveExtensionAssetCas.MaterializeAsync(store, versionDir, assetRoot, safeAsset, ct);
                // Stream instead of buffer: the entry may be a video.
                return Results.File(
                    new FileStream(entry.Path, FileMode.Open, FileAccess.Read, FileShare.Read),
                    "application/octet-stream");
            }

            // Extensions without an active runtime version are served from the skills registry
            // directory instead.
            var extPath = ExtensionRegistryPath.Resolve("skills", safeId);
            // A null assets root means the extension directory failed the structural-directory
            // check, which gives 404.
            assetsRoot = AssetsRootIfStructuralDirsOnly(extPath);
            if (assetsRoot is null) return Results.NotFound();
            // The joined path must pass the typed escape check before any read.
            bool preflightPass = StructuralEscapeCheck.PassesTyped(Path.Combine(assetsRoot, safeAsset));
            if (!preflightPass) return Results.NotFound();
            byte[] bytes;
            try
            {
                // IO, access and unsupported-path errors during the read all give 404.
                bytes = await File.ReadAllBytesAsync(Path.Combine(assetsRoot, safeAsset), ct);
            }
            catch (IOException) { return Results.NotFound(); }
            catch (UnauthorizedAccessException) { return Results.NotFound(); }
            catch (NotSupportedException) { return Results.NotFound(); }
            // Empty entries are dropped, so repeated separators do not produce empty path segments
            // for the re-pin.
            var segments = safeAsset.Split(
                new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                StringSplitOptions.RemoveEmptyEntries);
            // The path is pinned again after the read. If the pin fails or gives no reference, the
            // bytes already read are thrown away and an exception is raised instead of a 404.
            if (!HostLocalPathResolver.TryRepin(extPath, segments,
                    HostLocalPathResolver.PinAction.MaterializeAsPath,
                    out _, out var repinRef, out var failure)
                || repinRef is null)
            {
                // The mode comes from the pin failure. The message tells a correlation mismatch
                // apart from other pin failures.
                throw new DramenexLocalPathModeException(
                    HostLocalPathResolver.PinReleaseFailureToMode(failure, HostLocalPathResolver.Mode.Materialize),
                    attemptedPath: extPath, modeRequested: HostLocalPathResolver.Mode.Materialize,
                    message: failure == HostLocalPathResolver.PinReleaseFailure.ManifestCorrelationMismatch
                        ? "logo read but re-pin correlation mismatch (root dir swapped between HTTP metadata and read completion)"
                        : "logo read but re-pin (" + failure + ") signals [inode_swap_mid_pin], [toctou_open_handle_missing], or [hardlink_split]");
            }
            // Results.Bytes without a content type sends application/octet-stream.
            return Results.Bytes(bytes);
        });

        // Detail under catch-all avoids conflicting with assets/** segments.
        api.MapGet("/v1/extensions/{extensionId}", async (string extensionId, CancellationToken ct) =>
        {
            // Only a missing extension becomes 404. Other failures propagate.
            try { return Results.Json(await ResolveAvailableExtensionSummaryAsync(homeDir, extensionId, ct), JsonOptions); }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        // Validation is pure: it uses only the posted manifest and no homeDir state.
        api.MapPost("/v1/extensions/validate", static (JsonElement manifest) =>
        {
            var validation = ExtensionManifestValidator.Validate(manifest);
            return Results.Json(validation, JsonOptions);
        });

        // Builds the preview from the inside out: version-store preview, then the pre-release
        // intake wrapper, then a recompute against the sidecar's operational state.
        api.MapPost("/v1/extensions/{extensionId}/preview-install", async (string extensionId, INativeDependencyApprovalRegistry nativeDependencies, CancellationToken ct) =>
        {
            try
            {
                var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(homeDir, extensionId, ct);
                return Results.Json(ExtensionDeploymentTargetPreflight.RecomputePreview(
                    await ExtensionPreReleaseIntakeGate.WrapPreviewAsync(
                        homeDir, offer.ExtensionId, offer,
                        await ExtensionVersionStore.PreviewAsync(
                            homeDir, offer, nativeDependencies, ct)),
                    ExtensionSidecarRegistry.ReadOperationalState(homeDir, offer.ExtensionId)), JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapPost("/v1/extensions/{extensionId}/install", async (
            HttpContext http, Auth.DeviceAuthService deviceAuth, BackgroundTaskStore tasks, string extensionId, CancellationToken ct) =>
        {
            // Refused ids get 400 rejected_path here, while read routes answer the same case with
            // 404.
            var safeId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeId.Length == 0)
                return Results.Json(new { ok = false, error = "rejected_path" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);

            // An extension that already has an active runtime version returns 409, so a first
            // install cannot overwrite it.
            var gate = await ExtensionVersionStore.TryReadExtensionGateAsync(homeDir, safeId, ct);
            if (gate?.ActiveVersion.Length > 0)
                return Results.Json(new
                {
                    ok = false,
                    error = "already_runtime_managed",
                    extensionId = safeId,
                    activeVersion = gate.ActiveVersion
                }, JsonOptions, statusCode: StatusCodes.Status409Conflict);

            string? taskId = null;
            try
            {
                // The deployment preflight applies request data and sidecar state to the offer
                // before any task exists. Its failures therefore come back on this response, not
                // on a task.
                var offer = await ExtensionDeploymentTargetPreflight.ApplyAsync(homeDir, safeId,
                    await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(homeDir, safeId, ct),
                    ReadRequestData(http),
                    ExtensionSidecarRegistry.ReadOperationalState(homeDir, safeId), ct);
                // The task is owned by the account session's actor and keyed by
                // install_upgrade:<id>. RequireSession runs here, inside the try block.
                taskId = (await tasks.CreateInstallUpgradeTaskAsync(
                    ConnectedClientTaskIdentity.ForAccountSession(deviceAuth.RequireSession(http)).TaskActor,
                    $"install_upgrade:{safeId}", ct)).TaskId;
                // The work runs after the response with CancellationToken.None, so the client
                // disconnecting cannot cancel a half-finished install.
                _ = Task.Run(async () =>
                {
                    // The task is marked running before InstallAsync, so a caller polling right
                    // away sees progress rather than only the queued state.
                    await tasks.UpdateTaskAsync(taskId, "running", "work", repeat: false, CancellationToken.None);
                    try
                    {
                        var install = await ExtensionVersionStore.InstallAsync(
                            homeDir,
                            offer,
                            LocalBundleBroker.Current);
                        // A non-null code means binary activation failed after install. The task
                        // is marked failed with that code and a reconcile is still scheduled.
                        var binaryActivationFailure = await ActivateExtensionBinaryRecoverySubjectIfNeededAsync(install);
                        if (binaryActivationFailure is not null)
                        {
                            await tasks.UpdateTaskAsync(
                                taskId,
                                "failed",
                                "work",
                                repeat: false,
                                CancellationToken.None,
                                errorCode: binaryActivationFailure);
                            ApmRuntimeHost.ScheduleReconcile(homeDir, CancellationToken.None);
                            return;
                        }
                        // The result's extension_id is used when it is a string; otherwise the
                        // sanitized route id is. A JSON null also falls back to the route id.
                        var installedExtensionId = install.TryGetProperty(
                                "extension_id",
                                out var installedExtensionProperty)
                            && installedExtensionProperty.ValueKind == JsonValueKind.String
                                ? installedExtensionProperty.GetString() ?? safeId
                                : safeId;
                        // The result projection pairs the install output with a binary review
                        // projection built for the sanitized id.
                        await tasks.UpdateTaskAsync(
                            taskId,
                            "succeeded",
                            "work",
                            repeat: false,
                            CancellationToken.None,
                            resultProjection: ExtensionInstallStatusProjection.Result(
                                install,
                                ExtensionBinaryReviewProjection.Create(homeDir, safeId),
                                extensionId: installedExtensionId));
                        // A reconcile is scheduled after success and after a binary activation
                        // failure, but not from the exception path below.
                        ApmRuntimeHost.ScheduleReconcile(homeDir, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // A failed durable decision belongs in these durable task
                        // facts: never report the prior successful attempt after
                        // a newer operational attempt failed to become current.
                        await ExtensionVersionStore.DiscardPreviewTransactionIfSafeAsync(homeDir, safeId);
                        // The error code is classified rather than copied from the message.
                        await tasks.UpdateTaskAsync(taskId, "failed", "work", repeat: false, CancellationToken.None,
                            errorCode: CatalogUpstreamFailure.Classify(ex));
                    }
                }, CancellationToken.None);
                // "queued" is returned as soon as the background work is started, before it runs.
                return Results.Json(new { ok = true, taskId, status = "queued" }, JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
            catch (InvalidSidecarRetirementRequest ex)
            {
                // A refused sidecar retirement returns its code and strategy with 400, and no task
                // is created.
                return Results.Json(new
                {
                    ok = false,
                    error = ex.Code,
                    strategy = ex.Strategy,
                    extensionId = safeId
                }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            }
        });

        // Uses the same preview steps as preview-install, so both previews agree for the same
        // offer.
        api.MapPost("/v1/extensions/{extensionId}/preview-update", async (string extensionId, INativeDependencyApprovalRegistry nativeDependencies, CancellationToken ct) =>
        {
            try
            {
                var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(homeDir, extensionId, ct);
                return Results.Json(ExtensionDeploymentTargetPreflight.RecomputePreview(
                    await ExtensionPreReleaseIntakeGate.WrapPreviewAsync(
                        homeDir, offer.ExtensionId, offer,
                        await ExtensionVersionStore.PreviewAsync(
                            homeDir, offer, nativeDependencies, ct)),
                    ExtensionSidecarRegistry.ReadOperationalState(homeDir, offer.ExtensionId)), JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        // Update skips install's active-version check and deployment preflight. The offer code in
        // the body is passed to the resolver.
        api.MapPost("/v1/extensions/{extensionId}/update", async (
            HttpContext http, Auth.DeviceAuthService deviceAuth, BackgroundTaskStore tasks,
            string extensionId, AcceptPolicyRequest body, CancellationToken ct) =>
        {
            var safeId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeId.Length == 0)
                return Results.Json(new { ok = false, error = "rejected_path" }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);

            string? taskId = null;
            try
            {
                var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(
                    homeDir, safeId, ct, body.OfferCode);
                // Shares the install_upgrade:<id> task key with install. From there the background
                // steps match install: running, InstallAsync, binary activation check, success or
                // failure, and reconcile.
                taskId = (await tasks.CreateInstallUpgradeTaskAsync(
                    ConnectedClientTaskIdentity.ForAccountSession(deviceAuth.RequireSession(http)).TaskActor,
                    $"install_upgrade:{safeId}", ct)).TaskId;
                _ = Task.Run(async () =>
                {
                    await tasks.UpdateTaskAsync(taskId, "running", "work", repeat: false, CancellationToken.None);
                    try
                    {
                        var update = await ExtensionVersionStore.InstallAsync(
                            homeDir,
                            offer,
                            LocalBundleBroker.Current);
                        var binaryActivationFailure = await ActivateExtensionBinaryRecoverySubjectIfNeededAsync(update);
                        if (binaryActivationFailure is not null)
                        {
                            await tasks.UpdateTaskAsync(
                                taskId,
                                "failed",
                                "work",
                                repeat: false,
                                CancellationToken.None,
                                errorCode: binaryActivationFailure);
                            ApmRuntimeHost.ScheduleReconcile(homeDir, CancellationToken.None);
                            return;
                        }
                        var installedExtensionId = update.TryGetProperty(
                                "extension_id",
                                out var installedExtensionProperty)
                            && installedExtensionProperty.ValueKind == JsonValueKind.String
                                ? installedExtensionProperty.GetString() ?? safeId
                                : safeId;
                        await tasks.UpdateTaskAsync(
                            taskId,
                            "succeeded",
                            "work",
                            repeat: false,
                            CancellationToken.None,
                            resultProjection: ExtensionInstallStatusProjection.Result(
                                update,
                                ExtensionBinaryReviewProjection.Create(homeDir, safeId),
                                        extensionId: installedExtensionId));
                        ApmRuntimeHost.ScheduleReconcile(homeDir, CancellationToken.None);
                    }
                    catch (Exception ex)
                    {
                        // The preview transaction is discarded before the task is marked failed,
                        // so the failure is recorded after cleanup.
                        await ExtensionVersionStore.DiscardPreviewTransactionIfSafeAsync(homeDir, safeId);
                        await tasks.UpdateTaskAsync(taskId, "failed", "work", repeat: false, CancellationToken.None,
                            errorCode: CatalogUpstreamFailure.Classify(ex));
                    }
                }, CancellationToken.None);
                return Results.Json(new { ok = true, taskId, status = "queued" }, JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        // Commit a durable pre-run retirement described by its checked cause.
        api.MapPost("/v1/extensions/{extensionId}/recover-pending-operation", async (
            string extensionId, CancellationToken ct) =>
        {
            // Recovers an interrupted operation for the sanitized id and reports whether anything
            // was recovered.
            var safeId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeId.Length == 0)
                return Results.Json(new { ok = false, error = "rejected_path" }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            var recovered = await ExtensionVersionStore.RecoverPendingOperationAsync(
                homeDir, safeId, ct);
            // GetProperty throws if "recovered" is missing, and GetBoolean throws if it is not a
            // boolean. Either way the route fails rather than guessing.
            return Results.Json(new { ok = true, extensionId = safeId,
                recovered = recovered.GetProperty("recovered").GetBoolean(),
                updateUnavailable = ExtensionVersionStore.UpdateUnavailableProjection(recovered) }, JsonOptions);
        });

        api.MapGet("/v1/extensions/{extensionId}/native-dependencies/preview",
            async (string extensionId, INativeDependencyApprovalRegistry nativeDependencies, CancellationToken ct) =>
            {
                try
                {
                    // The lighter static preview is used only when an offer exists and
                    // PreparedActivation is exactly false. A null offer falls through to the
                    // activation service.
                    var offer = await ExtensionOfferCodeResolver.TryResolveDramenexOfferAsync(homeDir, extensionId, ct);
                    if (offer?.PreparedActivation == false)
                    {
                        // The manifest comes from the account manifest path. The graph preview
                        // works from that manifest alone, without reading approval state.
                        var (manifestPath, _) = ExtensionManifestValidator.ResolveAccountManifestPath(
                            offer.ManifestPath ?? "", offer.Source, offer.ExtensionId);
                        var manifest = JsonSerializer.Deserialize<JsonElement>(await File.ReadAllTextAsync(manifestPath, ct));
                        return Results.Json(new
                        {
                            ok = true,
                            extensionId = offer.ExtensionId,
                            nativeActivation = "none",
                            graph = new NativeDependencyGraphPreviewService().Preview(manifest)
                        }, JsonOptions);
                    }
                }
                catch (FileNotFoundException) { return Results.NotFound(); }
                // This call is outside the try, so a FileNotFoundException here is not turned into
                // 404.
                return Results.Json(await NativeDependencyGraphActivationService.PreviewAsync(
                    homeDir, extensionId, nativeDependencies, ct), JsonOptions);
            });
        api.MapPost("/v1/extensions/{extensionId}/native-dependencies/activate",
            async (HttpContext http, string extensionId, NativeDependencyGraphConsentRequest body, CancellationToken ct) =>
            {
                // Activation needs an account identity. A resolver error returns 400 before the
                // activation service is called.
                var identity = ExtensionAccountIdentityResolver.Resolve(http);
                if (identity.HasError)
                    return Results.Json(new {
                        ok = false,
                        error = identity.Error
                    }, JsonOptions,
                        statusCode: StatusCodes.Status400BadRequest);
                // Approvals are bound to the caller's broker and account through a new registry
                // wrapped with this identity. The graph digest ties activation to the graph the
                // caller reviewed.
                return Results.Json(await NativeDependencyGraphActivationService.ActivateAsync(
                    homeDir, extensionId, new RemotePrincipalBoundNativeDependencyApprovals(
                        homeDir, new NativeDependencyApprovalAuthority(identity.Value.Broker, identity.Value.Account),
                        new NativeDependencyApprovalRegistry()), body.GraphDigest, ct), JsonOptions);
            });
        api.MapPost("/v1/extensions/{extensionId}/native-dependencies/rollback",
            async (HttpContext http, string extensionId, NativeDependencyGraphRollbackRequest body, CancellationToken ct) =>
            {
                var identity = ExtensionAccountIdentityResolver.Resolve(http);
                if (identity.HasError)
                    return Results.Json(new {
                        ok = false,
                        error = identity.Error
                    }, JsonOptions,
                        statusCode: StatusCodes.Status400BadRequest);
                // Rollback uses the authority directly and targets one consent record and pinned
                // version.
                return Results.Json(await NativeDependencyGraphActivationService.RollbackAsync(
                    homeDir, extensionId,
                    new NativeDependencyApprovalAuthority(identity.Value.Broker, identity.Value.Account),
                    body.ConsentRecordId, body.PinnedVersion, ct), JsonOptions);
            });

        // Its path is outside /v1/extensions, so the group filter passes it through. Identity
        // resolution below is its only caller check in this code.
        api.MapPost("/v1/native-dependencies/consent/revoke", async (HttpContext http, NativeDependencyConsentRevokeRequest request, CancellationToken ct) =>
        {
            var identity = ExtensionAccountIdentityResolver.Resolve(http);
            if (identity.HasError)
                return Results.Json(new {
                    ok = false,
                    error = identity.Error
                }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
            var result = await NativeDependencyGraphActivationService.RevokeAsync(
                homeDir, new RemotePrincipalBoundNativeDependencyApprovals(
                    homeDir, new NativeDependencyApprovalAuthority(identity.Value.Broker, identity.Value.Account),
                    new NativeDependencyApprovalRegistry()), request.ConsentRecordId, ct);
            // The result is marked executed false after revoking, so the response never claims
            // that native work ran.
            result["executed"] = false;
            return Results.Json(result, JsonOptions);
        });

        api.MapGet("/v1/extensions/{extensionId}/deployment", async (
            string extensionId, CancellationToken ct) =>
        {
            // Offer resolution is not wrapped here, so a missing extension propagates rather than
            // giving 404.
            var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(
                homeDir, extensionId, ct);
            return Results.Json(await ExtensionDeploymentCatalog.ReadAsync(
                homeDir, offer.ExtensionId, ct), JsonOptions);
        });

        api.MapPost("/v1/extensions/{extensionId}/deployment/targets", async (
            HttpContext http, string extensionId,
            ExtensionDeploymentTargetRequest request, CancellationToken ct) =>
        {
            var offer = await ResolveDramenexOfferForDeploymentAsync(
                homeDir, extensionId, http, ct);
            // Each expected value goes through DeploymentRequestValue with the body field, the
            // request and a list of alternative names. Kebab-case and camelCase spellings are
            // listed for each value.
            var lockDigest = DeploymentRequestValue(http, request.ExpectedTargetLockDigest,
                ["expected-target-lock-digest", "expectedTargetLockDigest", "targetLockDigest"]);
            var offerCode = DeploymentRequestValue(http, request.ExpectedOfferCodeDigest,
                ["expected-offer-code-digest", "expectedOfferCodeDigest", "offerCodeDigest"]);
            var bundledLocator = DeploymentRequestValue(http, request.ExpectedBundledLocatorDigest,
                ["expected-bundled-locator-digest", "expectedBundledLocatorDigest", "bundledLocatorDigest"]);
            var bindingDigest = DeploymentRequestValue(http, request.BindingDigest,
                ["expected-binding-digest", "bindingDigest"]);
            var observationDigest = DeploymentRequestValue(http, request.ObservationDigest,
                ["expected-observation-digest", "observationDigest",
                    "expected-target-observation-digest", "targetObservationDigest"]);
            var binding = DeploymentRequestValue(http, request.Binding,
                ["deployment-binding", "binding"]);
            try
            {
                // Writes an AddTarget change as a signed-adapter source, pinned by the lock,
                // offer-code and bundled-locator digests plus a binding receipt.
                return Results.Json(await ExtensionDeploymentCatalog.WriteAsync(
                    homeDir, offer, ExtensionDeploymentTargetSource.SignedAdapter,
                    ExtensionDeploymentSelectors.FromOperationRequest(
                        ExtensionDeploymentOperation.AddTarget, request.Target),
                    lockDigest, offerCode, bundledLocator, new ExtensionDeploymentBindingReceipt(
                        binding, bindingDigest, observationDigest)), JsonOptions);
            }
            catch (InvalidOperationException ex) when (
                ex.Message == "expected_offer_code_digest_mismatch")
            {
                return ExtensionDeploymentTargetProjection.OfferChanged(offer);
            }
        });

        // Move or remove an exact, policy-addressed target record. Both
        // account-session writes share one identity and one cross-store lock, and
        // remove returns a durable logical inverse for UI undo without native work.
        api.MapPost("/v1/extensions/{extensionId}/deployment/targets/operation", async (
            HttpContext http, string extensionId,
            ExtensionDeploymentTargetOperationRequest body, CancellationToken ct) =>
        {
            var offer = await ResolveDramenexOfferForDeploymentAsync(
                homeDir, extensionId, http, ct);
            // A null operation becomes empty. Matching is exact after trimming, so "Move" in
            // another case is unsupported.
            var operation = (body.Operation ?? "").Trim();
            var lockDigest = DeploymentRequestValue(http, body.ExpectedTargetLockDigest,
                ["expected-target-lock-digest", "expectedTargetLockDigest", "targetLockDigest"]);
            var offerCode = DeploymentRequestValue(http, body.ExpectedOfferCodeDigest,
                ["expected-offer-code-digest", "expectedOfferCodeDigest", "offerCodeDigest"]);
            var bundledLocator = DeploymentRequestValue(http, body.ExpectedBundledLocatorDigest,
                ["expected-bundled-locator-digest", "expectedBundledLocatorDigest", "bundledLocatorDigest"]);
            try
            {
                var deploymentOperation = operation switch
                {
                    "move" => ExtensionDeploymentOperation.Move,
                    "remove" => ExtensionDeploymentOperation.RemoveTarget,
                    _ => (ExtensionDeploymentOperation?)null
                };
                // An unsupported operation gives 400 before the asset check.
                if (deploymentOperation is null)
                    return Results.Json(new
                    {
                        schema = ExtensionDeploymentCatalog.OperationResultSchema,
                        extensionId = offer.ExtensionId,
                        code = "operation_unsupported"
                    }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);
                // Offers that carry assets must go through target preflight first, so move and
                // remove answer 409 for them.
                if (ExtensionDeploymentTargetPreflight.AssetBearingDramenex(offer))
                    return Results.Json(new
                    {
                        schema = ExtensionDeploymentCatalog.OperationResultSchema,
                        extensionId = offer.ExtensionId,
                        code = "asset_bearing_target_preflight_required"
                    }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
                // The inverse receipt and its expected digest are passed so a remove can be
                // undone.
                return Results.Json(await ExtensionDeploymentCatalog.ApplyOperationAsync(
                    homeDir, offer, ExtensionDeploymentTargetSource.SignedAdapter,
                    deploymentOperation.Value, body.Target, body.Replacement,
                    lockDigest, offerCode, bundledLocator,
                    body.ExpectedInverseReceiptDigest, body.InverseReceipt, ct), JsonOptions);
            }
            catch (InvalidOperationException ex) when (
                ex.Message == "expected_offer_code_digest_mismatch")
            {
                return ExtensionDeploymentTargetProjection.OfferChanged(offer);
            }
        });

        // Non-secret descriptor settings. Imperative credentials stay separate;
        // accepted/rejected outcomes are durable, lock-guarded catalog events.
        api.MapPost("/v1/extensions/{extensionId}/configure", async (
            string extensionId, ExtensionConfigurationRequest request, CancellationToken ct) =>
        {
            try
            {
                // Missing offers give 404. Write failures from the configuration catalog
                // propagate.
                var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(homeDir, extensionId, ct);
                return Results.Json(
                    await ExtensionConfigurationCatalog.WriteAsync(homeDir, offer, request, ct),
                    JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapPost("/v1/extensions/{extensionId}/accept-policy", async (
            HttpContext http, string extensionId, AcceptPolicyRequest body, CancellationToken ct) =>
        {
            // The caller's identity must resolve before policy acceptance is recorded. A resolver
            // error gives 400.
            var accountIdentity = ExtensionAccountIdentityResolver.Resolve(http);
            if (accountIdentity.HasError)
                return Results.Json(new { ok = false, error = accountIdentity.Error }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            var identity = accountIdentity.Value;
            try
            {
                // Acceptance is recorded for this broker and account with the offer and approval
                // codes. Pre-release defaults to false.
                return Results.Json(await ExtensionGrantCatalog.RecordPolicyAcceptanceAsync(
                    homeDir, extensionId, body.OfferCode, identity.Broker,
                    identity.Account, body.ApprovalCode, body.IsPreRelease ?? false, ct), JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapPost("/v1/extensions/{extensionId}/account-grants", async (
            HttpContext http, string extensionId, AccountGrantRequest body, CancellationToken ct) =>
        {
            var identity = ExtensionAccountIdentityResolver.Resolve(http);
            if (identity.HasError)
                return Results.Json(new { ok = false, error = identity.Error }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            try
            {
                // A grant can carry a run id. Only a missing extension becomes 404.
                return Results.Json(await ExtensionGrantCatalog.RecordAccountGrantAsync(
                    homeDir, extensionId, body.OfferCode, identity.Value.Broker,
                    identity.Value.Account, body.RunId, body.ApprovalCode,
                    body.IsPreRelease ?? false, ct), JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapDelete("/v1/extensions/{extensionId}/account-grants", async (
            HttpContext http, string extensionId, CancellationToken ct) =>
        {
            var identity = ExtensionAccountIdentityResolver.Resolve(http);
            if (identity.HasError)
                return Results.Json(new { ok = false, error = identity.Error }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            // Withdrawal has no try block, so any failure from the grant catalog propagates.
            return Results.Json(await ExtensionGrantCatalog.WithdrawAccountGrantAsync(
                homeDir, extensionId, identity.Value.Broker, identity.Value.Account, ct), JsonOptions);
        });

        api.MapGet("/v1/extensions/{extensionId}/account-status", async (
            HttpContext http, string extensionId, CancellationToken ct) =>
        {
            // Reads the device claims from HttpContext.Items instead of the identity resolver.
            // Both the owner fingerprint and the device id must be non-blank.
            var claims = http.Items.TryGetValue("AuthClaims", out var c) ? c as DeviceClaims : null;
            if (string.IsNullOrWhiteSpace(claims?.OwnerFingerprint) || string.IsNullOrWhiteSpace(claims?.DeviceId))
                return Results.Json(new { ok = false, error = "account_session_required" }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            // The principal is formed from the fingerprint and device id checked just above.
            var status = await ExtensionAccountReleaseGate.ReadAccountStatusAsync(
                homeDir, extensionId, new ExtensionGrantPrincipal(claims.OwnerFingerprint, claims.DeviceId), ct);
            return Results.Json(status, JsonOptions);
        });

        api.MapPost("/v1/extensions/{extensionId}/account-subscriptions", async (
            HttpContext http, string extensionId, AccountGrantRequest body, CancellationToken ct) =>
        {
            var identity = ExtensionAccountIdentityResolver.Resolve(http);
            if (identity.HasError)
                return Results.Json(new { ok = false, error = identity.Error }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            try
            {
                // Subscribing uses the same request shape as a grant, but the run id is not
                // passed.
                return Results.Json(await ExtensionGrantCatalog.SubscribeAccountAsync(
                    homeDir, extensionId, body.OfferCode, identity.Value.Broker,
                    identity.Value.Account, body.ApprovalCode, body.IsPreRelease ?? false, ct), JsonOptions);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapDelete("/v1/extensions/{extensionId}/account-subscriptions", async (
            HttpContext http, string extensionId, CancellationToken ct) =>
        {
            var identity = ExtensionAccountIdentityResolver.Resolve(http);
            if (identity.HasError)
                return Results.Json(new { ok = false, error = identity.Error }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            return Results.Json(await ExtensionGrantCatalog.UnsubscribeAccountAsync(
                homeDir, extensionId, identity.Value.Broker, identity.Value.Account, ct), JsonOptions);
        });

        // There is no extension id. Every grant tied to the caller's broker and account is
        // withdrawn.
        api.MapDelete("/v1/extensions/account-session/grants", async (HttpContext http, CancellationToken ct) =>
        {
            var identity = ExtensionAccountIdentityResolver.Resolve(http);
            if (identity.HasError)
                return Results.Json(new { ok = false, error = identity.Error }, JsonOptions,
                    statusCode: StatusCodes.Status400BadRequest);
            return Results.Json(await ExtensionGrantCatalog.WithdrawAccountSessionAsync(
                homeDir, identity.Value.Broker, identity.Value.Account, ct), JsonOptions);
        });

        api.MapPost("/v1/extensions/{extensionId}/start", async (string extensionId, CancellationToken ct) =>
        {
            try
            {
                var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(homeDir, extensionId, ct);
                // Live state is reconciled first. If operational recovery is admitted, start is
                // refused with 409 and the current supervisor state.
                var live = await ExtensionSidecarRegistry.ReadLiveStateReconciledAsync(homeDir, offer.ExtensionId, ct);
                if (live.OperationalRecoveryAdmitted)
                    return Results.Json(new { schema = "dramenex.code.extension-lifecycle.v1", action = "start",
                        started = false, state = await ExtensionHostSupervisor.ReadStateAsync(homeDir, offer.ExtensionId, ct),
                        message = "Clear recovery by pinning an updated policy or rolling back first." },
                        JsonOptions, statusCode: StatusCodes.Status409Conflict);
                // Returns 202 Accepted with the start result and the state read after starting.
                return Results.Json(new { schema = "dramenex.code.extension-lifecycle.v1", action = "start",
                    started = await ExtensionHostSupervisor.StartAsync(homeDir, offer.ExtensionId, offer.ExpectedVersion, ResolveAccountId(), ct),
                    state = await ExtensionHostSupervisor.ReadStateAsync(homeDir, offer.ExtensionId, ct) },
                    JsonOptions, statusCode: StatusCodes.Status202Accepted);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapPost("/v1/extensions/{extensionId}/stop", async (string extensionId, CancellationToken ct) =>
        {
            // Stop works on the sanitized id directly and does not resolve an offer.
            var safeId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeId.Length == 0) return Results.NotFound();
            var stopped = await ExtensionHostSupervisor.StopAsync(homeDir, safeId, ct);
            return Results.Json(new { schema = "dramenex.code.extension-lifecycle.v1", action = "stop", stopped,
                state = await ExtensionHostSupervisor.ReadStateAsync(homeDir, safeId, ct) }, JsonOptions);
        });

        api.MapPost("/v1/extensions/{extensionId}/restart", async (string extensionId, CancellationToken ct) =>
        {
            try
            {
                var offer = await ExtensionOfferCodeResolver.ResolveDramenexOfferAsync(homeDir, extensionId, ct);
                var live = await ExtensionSidecarRegistry.ReadLiveStateReconciledAsync(homeDir, offer.ExtensionId, ct);
                if (live.OperationalRecoveryAdmitted)
                    return Results.Json(new { schema = "dramenex.code.extension-lifecycle.v1", action = "restart",
                        started = false, state = await ExtensionHostSupervisor.ReadStateAsync(homeDir, offer.ExtensionId, ct),
                        message = "Clear recovery by pinning an updated policy or rolling back first." },
                        JsonOptions, statusCode: StatusCodes.Status409Conflict);
                // The stop result is ignored, so a restart goes on to start even if nothing was
                // running.
                _ = await ExtensionHostSupervisor.StopAsync(homeDir, offer.ExtensionId, ct);
                return Results.Json(new { schema = "dramenex.code.extension-lifecycle.v1", action = "restart",
                    started = await ExtensionHostSupervisor.StartAsync(homeDir, offer.ExtensionId, offer.ExpectedVersion, ResolveAccountId(), ct),
                    state = await ExtensionHostSupervisor.ReadStateAsync(homeDir, offer.ExtensionId, ct) },
                    JsonOptions, statusCode: StatusCodes.Status202Accepted);
            }
            catch (FileNotFoundException) { return Results.NotFound(); }
        });

        api.MapPost("/v1/extensions/{extensionId}/uninstall", async (
            HttpContext http, string extensionId, ExtensionUninstallRequest body, CancellationToken ct) =>
        {
            // An id the sanitizer refuses gives 400 and echoes the raw id sent.
            var safeExtensionId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeExtensionId.Length == 0)
                return Results.Json(new
                {
                    ok = false,
                    error = "invalid_extension_id",
                    extensionId
                }, JsonOptions, statusCode: StatusCodes.Status400BadRequest);

            // A device session identifies the signed-in account and
            // connected client, not broker-launched package code. A present,
            // malformed access JWT is rejected rather than treated as anonymous.
            var preflight = ResolveUninstallActor(http, "uninstall");
            // A non-null second item is a ready error response and is returned as is.
            if (preflight.Item2 != null)
                return preflight.Item2;

            // Gates run in order: actor, scene admin, then uninstall admission. The first one that
            // refuses ends the request.
            var sceneAdmin = await SceneAdminGate.EnforceAsync(http, ct);
            if (sceneAdmin is not null) return sceneAdmin;

            var admission = await UninstallAdmissionGate.EnforceAsync(http, safeExtensionId, ct);
            if (admission is not null) return admission;
            Dramenex.ExtensionHost.SidecarOperationalState uninstallState;
            try
            {
                // Sidecar state that is unreadable or corrupt stops the uninstall with 409 instead
                // of going on.
                uninstallState = await ExtensionSidecarRegistry.ReadOperationalStateAsync(homeDir, safeExtensionId, ct);
            }
            catch (ExtensionRegistryException)
            {
                return Results.Json(new
                {
                    ok = false,
                    status = "rejected",
                    error = "corrupt_extension_sidecar_state",
                    reason = "operational sidecar state could not be fully read or was corrupt (fail closed, DR-0018)",
                    extensionId = safeExtensionId
                }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            }

            // Retiring a running sidecar is refused with 409 before the checked cause is
            // validated.
            if (body.RetireRunningSidecar == true)
                return Results.Json(new
                {
                    ok = false,
                    status = "rejected",
                    error = "supervised_sidecar_retirement_not_supported"
                }, JsonOptions, statusCode: StatusCodes.Status409Conflict);
            if (!UninstallAdmissionGate.TryChecked(body.CheckedCause, out var checkedCause))
                return UninstallAdmissionGate.InvalidCheckedCause();

            // The uninstall is queued with the checked cause and account id, not run inline. The
            // response is 202 with the queue id.
            var queued = await ExtensionMutationQueue.EnqueueAsync(homeDir, safeExtensionId,
                new ExtensionMutationIntent(Dramenex.Extensions.Abstractions.ExtensionMutationOperation.Uninstall,
                    safeExtensionId, ResolveAccountId(), Checked: checkedCause), ct);
            return Results.Json(new
            {
                ok = true,
                queued = true,
                queueId = queued.QueueId,
                extensionId = safeExtensionId
            }, JsonOptions, statusCode: StatusCodes.Status202Accepted);
        });

        // Uninstall-export route: downloads the user's own pre-delete state
        // as a zip archive.
        api.MapGet("/v1/extensions/{extensionId}/uninstall-exports/{exportId}", async (
            HttpContext http, string extensionId, string exportId, CancellationToken ct) =>
        {
            var safeExtensionId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            // The export id goes through the same sanitizer as extension ids before it becomes a
            // file name.
            var safeExportId = ExtensionPackageEndpoints.SafeExtensionId(exportId);
            if (safeExtensionId.Length == 0 || safeExportId.Length == 0)
                return Results.NotFound();
            var exportRoot = Path.GetFullPath(
                Path.Combine(ExtensionRegistryPath.ExtensionRoot(safeExtensionId), "exports"));
            var zipPath = Path.GetFullPath(Path.Combine(exportRoot, safeExportId + ".zip"));
            // The zip must resolve inside the exports directory (separator appended), exist, and
            // pass the package check. If any test fails the route returns 404.
            if (!zipPath.StartsWith(exportRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                || !File.Exists(zipPath)
                || !ExtensionPackageEndpoints.IsDramenexZipPackage(zipPath))
                return Results.NotFound();
            // The archive is read fully into memory and sent with a download name built from the
            // sanitized export id.
            return Results.File(
                await File.ReadAllBytesAsync(zipPath, ct),
                "application/zip",
                fileDownloadName: safeExportId + ".zip");
        });

        api.MapGet("/v1/extensions/{extensionId}/logs", async (string extensionId, CancellationToken ct) =>
        {
            var safeId = ExtensionPackageEndpoints.SafeExtensionId(extensionId);
            if (safeId.Length == 0) return Results.NotFound();
            // The log view returns the supervisor state for the sanitized id.
            return Results.Json(new
            {
                schema = "dramenex.code.extension-logs.v1",
                extensionId = safeId,
                supervisor = await ExtensionHostSupervisor.ReadStateAsync(homeDir, safeId, ct)
            }, JsonOptions);
        });

        api.MapGet("/v1/extensions/sidecars", (HttpContext http) =>
        {
            // Sidecar state is admin-only. The synchronous gate's result is returned when it
            // refuses.
            var sceneAdmin = SceneAdminGate.Enforce(http);
            if (sceneAdmin is not null) return sceneAdmin;
            return ReadSidecarStates(homeDir, http);
        });

        api.MapPost("/v1/extensions/sidecars/{digest}/recover", async (
            HttpContext http, string digest, SidecarRecoveryRequest request, CancellationToken ct) =>
        {
            // Passes the digest, body and request context to the shared recovery routine.
            return await RecoverSidecarAsync(homeDir, http, digest, request, ct);
        });
    }
}
