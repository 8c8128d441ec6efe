/*
 * Registers the HTTP routes for extension catalog browsing, source management, install and update,
 * and extension runtime control on the cell host. MapRoutes calls three mapping methods, and each
 * one builds a route group whose handlers forward to static methods of this partial class, passing
 * along homeDir. The first /api/extensions group runs an inline filter that answers non-loopback
 * callers with 404. After a non-GET request that did not fail, the same filter fires an
 * "extensions" invalidation event. The second /api/extensions group uses
 * CatalogMutationPublicationFilter instead, and the /api asset group adds neither authorization
 * nor a filter. Per-extension mutations are wrapped in RunExtensionMutationSerializedAsync, and
 * install and update are wrapped in TrackExtensionOperationAsync.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Dramenex.Auth;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Hosting.Abstractions;
using Dramenex.PlatformServices;
using Dramenex.Roaming;
using Dramenex.ServiceCatalog;
using Microsoft.AspNetCore.Mvc;
using ModelContextProtocol.AspNetCore;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Sc = Dramenex.ServiceCatalog;
#pragma warning disable ASP0000

namespace Dramenex.Code.Server;

internal static partial class ExtensionCatalogEndpoints
{
    /// <summary>
    /// The catalog route table as the cell host maps it: the platform routes, the public asset
    /// routes and the local catalog and management routes below.
    /// </summary>
    internal static void MapRoutes(WebApplication app, string homeDir)
    {
        // Two of these calls create separate groups under the same "/api/extensions" prefix. A
        // group's filter wraps only the endpoints mapped on that group, so the inline filter below
        // never runs for the local catalog routes.
        app.MapExtensionCatalogEndpoints(homeDir);
        app.MapInstalledExtensionAssetEndpoint(homeDir);
        app.MapLocalExtensionCatalogEndpoints(homeDir);
    }

    /// <summary>
    /// The methods in this extension block become instance methods on any IEndpointRouteBuilder.
    /// That is how the app.Map... calls in MapRoutes resolve, because WebApplication implements
    /// IEndpointRouteBuilder.
    /// </summary>
    extension(IEndpointRouteBuilder routes)
    {
        // Maps the registry, manifest validation, consent revocation and account revoke-all routes
        // behind authorization plus the inline filter.
        public void MapExtensionCatalogEndpoints(string homeDir)
        {
            // Explicit source mutations are serialized by source id; home-scoped source configuration writes are serialized under the existing catalog sources file lock.
            // Payload-only manifest validation is side-effect free; it does not download code or grant authority.
            var group = routes.MapGroup("/api/extensions")
                .RequireAuthorization()
                .AddEndpointFilter(async (context, next) =>
                {
                    // RemoteIpAddress can be null, for example when there is no network connection
                    // behind the request.
                    var remoteAddress = context.HttpContext.Connection.RemoteIpAddress;
                    // Only a known, non-loopback address is rejected. A null address and both IPv4
                    // and IPv6 loopback addresses fall through to the handler.
                    if (remoteAddress is not null && !IPAddress.IsLoopback(remoteAddress))
                    {
                        // Remote callers get the same 404 as an unmapped path, and the handler
                        // never runs.
                        return Results.NotFound();
                    }

                    // Runs the endpoint handler and keeps its result so the filter can inspect it
                    // before returning it. An exception thrown here propagates, so no invalidation
                    // is published.
                    var result = await next(context).ConfigureAwait(false);
                    // Only results that implement IStatusCodeHttpResult with a status of 400 or
                    // higher count as failures. For example, Results.NotFound() gives 404 and
                    // counts as failed, while Results.Ok() gives 200 and does not. A result
                    // without a status code counts as success.
                    var failed = result is IStatusCodeHttpResult { StatusCode: >= 400 };
                    // GETs never publish. Every other verb that did not fail publishes, including
                    // the side-effect-free POST /validate-manifest.
                    if (!HttpMethods.IsGet(context.HttpContext.Request.Method) && !failed)
                    {
                        // The publisher is resolved per request and only when an event is about to
                        // be sent. GetRequiredService throws if ControlEventPublisher is not
                        // registered.
                        var publisher = context.HttpContext.RequestServices.GetRequiredService<ControlEventPublisher>();
                        // The task is discarded and given CancellationToken.None. The response
                        // therefore returns without waiting for the publish, and a client abort
                        // does not cancel it.
                        _ = publisher.InvalidateAllAsync("extensions", new { reason = "extension-mutation" }, CancellationToken.None);
                    }

                    // The handler's result passes through unchanged, whether or not an event was
                    // published.
                    return result;
                });

            // Platform-managed extension lifecycle only. Hosted applications do
            // not declare or own extension sources, hosted skills, hosted
            // tools, or signed extension state.
            // The Dramenex Hub standard registry exposes first-party applications,
            // coding agents, models, hosted tools, and hosted skills as an
            // extension catalogue. Source settings are global because remote
            // administration, updates, policy, and deployment belong to the
            // mirrored platform settings surface.
            group.MapGet(
                "/registry/mcp",
                async (string? search, int? limit, string? cursor, CancellationToken ct) =>
                    await SearchMcpRegistryAsync(search, limit, cursor, ct).ConfigureAwait(false));
            // The detail fetch takes name via query string, not the URL
            // path. MCP registry names conventionally contain forward
            // slashes (e.g. "ai.x/server"), and Kestrel's endpoint routing
            // rejects any URL token containing an encoded slash with a
            // fixed 404 — making path-segment routing structurally
            // incompatible with the registry's name format. The /install
            // POST below moved to a body-based request for the same
            // reason.
            group.MapGet(
                "/registry/mcp/get",
                async (string name, string? version, CancellationToken ct) =>
                    await GetMcpRegistryServerAsync(name, version ?? "latest", ct).ConfigureAwait(false));
            // Remote MCP scope invitations are install consents for code
            // running on the server, so the install action stays desktop-only:
            // scopes are scriptable via X-Dramenex-Secret, and the on-screen
            // confirmation is the consent. The installed server remains
            // sandboxed; the registration inherits the daemon's sandbox
            // posture and uses the narrow MCP transport consent exception.
            group.MapPost(
                "/registry/mcp/install",
                async (McpRegistryInstallBody body, IServiceProvider services, CancellationToken ct) =>
                    await ProposeMcpRegistryServerAsync(services, body, ct).ConfigureAwait(false));

            // Binding the body as JsonElement lets any well-formed JSON value reach
            // ValidateManifest without a typed model.
            group.MapPost("/validate-manifest", (JsonElement body) => ValidateManifest(body));
            // Takes the HttpContext along with the typed revoke request and hands both to
            // RevokeNativeDependencyConsentAsync.
            group.MapPost(
                "/native-dependencies/consent/revoke",
                async (HttpContext http, NativeDependencyConsentRevokeRequest request,
                    CancellationToken ct) =>
                    await RevokeNativeDependencyConsentAsync(http, request, ct).ConfigureAwait(false));

            // Revokes every account-bound service extension grant. The
            // extension-capabilities endpoint exposes only account-bound
            // grants, so a signed-out client also clears unbound grants
            // created while the account was present.
            group.MapPost(
                "/account/revoke-all",
                async (HttpContext http, CancellationToken ct) =>
                    await RevokeAccountSessionGrantsAsync(http, ct).ConfigureAwait(false));
        }

        // Unlike the two /api/extensions groups, this group adds neither RequireAuthorization nor
        // an endpoint filter. Its asset routes therefore skip the loopback check and publish no
        // invalidation.
        public void MapInstalledExtensionAssetEndpoint(string homeDir)
        {
            // The "/api" prefix puts these routes at /api/extensions/..., the same path space as
            // the other groups, with templates that do not clash.
            var group = routes.MapGroup("/api");
            // The {**assetPath} catch-all captures every remaining segment, slashes included. For
            // example, /api/extensions/foo/assets/img/logo.png binds extensionId "foo" and
            // assetPath "img/logo.png".
            group.MapGet(
                "/extensions/{extensionId}/assets/{**assetPath}",
                async (HttpContext http, string extensionId, string assetPath, CancellationToken ct) =>
                    await ServeCatalogExtensionAssetAsync(homeDir, http, extensionId, assetPath, ct).ConfigureAwait(false));
            // The publisher, id and version segments must be present to match, but they are not
            // lambda parameters. Only extensionId and assetPath are passed to
            // ServeInstalledExtensionAssetAsync.
            group.MapGet(
                "/extensions/{extensionId}/installs/{publisher}/{id}/{version}/bundle/assets/{**assetPath}",
                async (HttpContext http, string extensionId, string assetPath, CancellationToken ct) =>
                    await ServeInstalledExtensionAssetAsync(homeDir, http, extensionId, assetPath, ct).ConfigureAwait(false));
        }

        // Maps the local catalog, source management and per-extension lifecycle routes under
        // authorization.
        public void MapLocalExtensionCatalogEndpoints(string homeDir)
        {
            // Uses the named CatalogMutationPublicationFilter rather than the inline filter above,
            // so the inline loopback rule is not applied to this group by this code.
            var group = routes.MapGroup("/api/extensions")
                .RequireAuthorization()
                .AddEndpointFilter(CatalogMutationPublicationFilter);

            // Every route is a platform capability. Hosted applications request
            // capabilities through the service contract and never receive these
            // extension, source-management, or lifecycle routes.
            group.MapGet("/catalog", async (CancellationToken ct) =>
            {
                // The catalog is rebuilt from homeDir on each request.
                var response = await BuildCatalogResponseAsync(homeDir, ct).ConfigureAwait(false);
                // Serializes with the class's shared JsonOptions rather than the app's default
                // JSON settings, as every Results.Json here does.
                return Results.Json(response, JsonOptions);
            });

            group.MapGet("/sources", async (CancellationToken ct) =>
            {
                // refreshSources is false here, so the list is built without asking
                // BuildSourceListAsync to refresh the sources.
                var response = await BuildSourceListAsync(homeDir, refreshSources: false, ct).ConfigureAwait(false);
                return Results.Json(response, JsonOptions);
            });
            group.MapGet("/management/sources", async (CancellationToken ct) =>
            {
                // This route differs from /sources only in passing refreshSources: true.
                var response = await BuildSourceListAsync(homeDir, refreshSources: true, ct).ConfigureAwait(false);
                return Results.Json(response, JsonOptions);
            });
            // Refreshes one source, identified by the path segment.
            group.MapPost("/management/sources/refresh/{sourceId}", async (string sourceId, CancellationToken ct) =>
                await RefreshSourceAsync(homeDir, sourceId, ct).ConfigureAwait(false));
            // Literal segments win in routing, so PUT /management/sources/enabled/x reaches this
            // route. PUT /management/sources/enabled, with no id after it, instead matches the
            // update route below with sourceId "enabled".
            group.MapPut("/management/sources/enabled/{sourceId}", async (string sourceId, ExtensionSourceEnabledRequest request, CancellationToken ct) =>
                await SetSourceEnabledAsync(homeDir, sourceId, request, ct).ConfigureAwait(false));
            // Adding a source takes no id from the path; the whole definition comes from the
            // ExtensionSourceRequest body.
            group.MapPost("/management/sources", async (ExtensionSourceRequest request, CancellationToken ct) =>
                await AddSourceAsync(homeDir, request, ct).ConfigureAwait(false));
            // Update uses the same request type as add, with the id taken from the path.
            group.MapPut("/management/sources/{sourceId}", async (string sourceId, ExtensionSourceRequest request, CancellationToken ct) =>
                await UpdateSourceAsync(homeDir, sourceId, request, ct).ConfigureAwait(false));
            // Removal needs only the source id, and no body is bound.
            group.MapDelete("/management/sources/{sourceId}", async (string sourceId, CancellationToken ct) =>
                await RemoveSourceAsync(homeDir, sourceId, ct).ConfigureAwait(false));

            // Lists installed extensions, read from homeDir.
            group.MapGet("/installed", async (CancellationToken ct) =>
            {
                var response = await BuildInstalledExtensionsAsync(homeDir, ct).ConfigureAwait(false);
                return Results.Json(response, JsonOptions);
            });
            // Looks up a single installed extension by id.
            group.MapGet("/management/installed/{extensionId}", async (string extensionId, CancellationToken ct) =>
                await GetInstalledExtensionAsync(homeDir, extensionId, ct).ConfigureAwait(false));
            // Preview and install share ApmPackageBody. Only install sits under /management.
            group.MapPost("/apm/preview", async (ApmPackageBody body, CancellationToken ct) =>
                await PreviewApmPackageAsync(homeDir, body, ct).ConfigureAwait(false));
            // Installs the APM package described by the same body shape used for the preview.
            group.MapPost("/management/apm/install", async (ApmPackageBody body, CancellationToken ct) =>
                await InstallApmPackageAsync(homeDir, body, ct).ConfigureAwait(false));

            // Preview, install, and configure handlers mutate or preview
            // extensions and therefore stay desktop-only. Status and update
            // are not administration surfaces: once an extension has been
            // activated, every authorised client (desktop, remote browser, or
            // WSL/Electrobun caller) needs to read the states and accept a
            // staged update, and the handlers ahead run installation the same
            // way in either case, so excluding remote clients from them would
            // be security theatre rather than a boundary.
            group.MapGet(
                "/management/csp-extensions/{extensionId}/assets/{**assetPath}",
                async (HttpContext http, string extensionId, string assetPath, CancellationToken ct) =>
                    await ServeCatalogExtensionAssetAsync(homeDir, http, extensionId, assetPath, ct).ConfigureAwait(false));
            // Calls the same handler as the public bundle-asset route, with the same unbound
            // publisher, id and version segments.
            group.MapGet(
                "/management/installs/{extensionId}/{publisher}/{id}/{version}/bundle/assets/{**assetPath}",
                async (HttpContext http, string extensionId, string assetPath, CancellationToken ct) =>
                    await ServeInstalledExtensionAssetAsync(homeDir, http, extensionId, assetPath, ct).ConfigureAwait(false));
            // The GET form only looks the item up, passing the literal "extension_not_found" to
            // GetCatalogItemAsync. The POST form below runs a preview that consults the approval
            // registry.
            group.MapGet("/management/installed/{extensionId}/preview-attestation", async (string extensionId, CancellationToken ct) =>
                await GetCatalogItemAsync(homeDir, extensionId, "extension_not_found", ct).ConfigureAwait(false));
            // [FromServices] makes the approval registry come from dependency injection, never
            // from the request.
            group.MapPost("/management/installed/{extensionId}/preview-attestation", async (
                string extensionId,
                [FromServices] INativeDependencyApprovalRegistry approvals,
                CancellationToken ct) =>
                await PreviewInstallAsync(homeDir, extensionId, approvals, ct).ConfigureAwait(false));
            // Install goes through TrackExtensionOperationAsync under the operation name
            // "install". The lambda receives its token from the tracker rather than using ct
            // directly.
            group.MapPost("/management/installed/{extensionId}/install", async (
                HttpContext http,
                DeviceAuthService auth,
                BackgroundTaskStore tasks,
                string extensionId,
                CancellationToken ct) =>
                await TrackExtensionOperationAsync(
                    homeDir,
                    http,
                    auth,
                    tasks,
                    extensionId,
                    "install",
                    token => InstallExtensionAsync(homeDir, http, extensionId, token),
                    ct).ConfigureAwait(false));
            // Update preview resolves the approval registry from services, just as the install
            // preview does.
            group.MapPost("/management/installed/{extensionId}/update-preview", async (
                string extensionId,
                [FromServices] INativeDependencyApprovalRegistry approvals,
                CancellationToken ct) =>
                await PreviewUpdateAsync(homeDir, extensionId, approvals, ct).ConfigureAwait(false));
            // Update binds the same AcceptPolicyRequest body as accept-policy and passes it to
            // UpdateExtensionAsync under the operation name "update".
            group.MapPost("/management/installed/{extensionId}/update", async (
                HttpContext http,
                DeviceAuthService auth,
                BackgroundTaskStore tasks,
                string extensionId,
                AcceptPolicyRequest request,
                CancellationToken ct) =>
                await TrackExtensionOperationAsync(
                    homeDir,
                    http,
                    auth,
                    tasks,
                    extensionId,
                    "update",
                    token => UpdateExtensionAsync(homeDir, http, extensionId, request, token),
                    ct).ConfigureAwait(false));
            // Uninstall resolves its actor before the per-extension serialization; the export of
            // scoped data it leaves is downloaded by the same actor.
            group.MapPost("/management/installed/{extensionId}/uninstall", async (
                HttpContext http,
                string extensionId,
                ExtensionUninstallRequest request,
                CancellationToken ct) =>
                await UninstallExtensionAsync(homeDir, http, extensionId, request, ct).ConfigureAwait(false));
            // The export is addressed by both the extension id and the exportId, and the
            // HttpContext is passed so the handler can check who is asking.
            group.MapGet("/management/installed/{extensionId}/uninstall-exports/{exportId}", async (
                HttpContext http,
                string extensionId,
                string exportId,
                CancellationToken ct) =>
                await DownloadUninstallExportAsync(homeDir, http, extensionId, exportId, ct).ConfigureAwait(false));
            // Recovery runs inside RunExtensionMutationSerializedAsync with the same extensionId
            // key as the other serialized mutations here.
            group.MapPost(
                "/management/installed/{extensionId}/operations/recover",
                async (string extensionId, CancellationToken ct) =>
                    await RunExtensionMutationSerializedAsync(
                        homeDir,
                        extensionId,
                        token => RecoverPendingExtensionOperationAsync(homeDir, extensionId, token),
                        ct).ConfigureAwait(false));
            // A read-only GET that takes the approval registry from services.
            group.MapGet("/management/installed/{extensionId}/native-dependency-graph", async (
                string extensionId,
                [FromServices] INativeDependencyApprovalRegistry approvals,
                CancellationToken ct) =>
                await PreviewNativeDependencyGraphAsync(homeDir, extensionId, approvals, ct).ConfigureAwait(false));
            // Activation is not wrapped in RunExtensionMutationSerializedAsync at this level. It
            // receives the HttpContext and the consent body.
            group.MapPost("/management/installed/{extensionId}/native-dependency-graph/activate", async (
                HttpContext http,
                string extensionId,
                NativeDependencyGraphConsentRequest request,
                CancellationToken ct) =>
                await ActivateNativeDependencyGraphAsync(homeDir, http, extensionId, request, ct).ConfigureAwait(false));
            // Rollback follows the same pattern as activation, with its own request type.
            group.MapPost("/management/installed/{extensionId}/native-dependency-graph/rollback", async (
                HttpContext http,
                string extensionId,
                NativeDependencyGraphRollbackRequest request,
                CancellationToken ct) =>
                await RollbackNativeDependencyGraphAsync(homeDir, http, extensionId, request, ct).ConfigureAwait(false));
            // A deployment read that is not serialized.
            group.MapGet("/management/installed/{extensionId}/deployment", async (
                string extensionId,
                CancellationToken ct) =>
                await GetExtensionDeploymentAsync(homeDir, extensionId, ct).ConfigureAwait(false));
            // Setting the deployment target is serialized per extensionId, and the HttpContext is
            // captured by the lambda.
            group.MapPut("/management/installed/{extensionId}/deployment/target", async (
                HttpContext http,
                string extensionId,
                ExtensionDeploymentTargetRequest request,
                CancellationToken ct) =>
                await RunExtensionMutationSerializedAsync(
                    homeDir,
                    extensionId,
                    token => SetExtensionDeploymentTargetAsync(homeDir, http, extensionId, request, token),
                    ct).ConfigureAwait(false));
            // Target machine operations use the same serialization key as the target change above.
            group.MapPost("/management/installed/{extensionId}/deployment/target/operation", async (
                HttpContext http,
                string extensionId,
                ExtensionDeploymentTargetOperationRequest request,
                CancellationToken ct) =>
                await RunExtensionMutationSerializedAsync(
                    homeDir,
                    extensionId,
                    token => ExecuteTargetMachineOperationAsync(homeDir, http, extensionId, request, token),
                    ct).ConfigureAwait(false));
            // Configuration takes no HttpContext, so the handler receives no request actor.
            group.MapPost("/management/installed/{extensionId}/config", async (string extensionId, ExtensionConfigurationRequest request, CancellationToken ct) =>
                await RunExtensionMutationSerializedAsync(
                    homeDir,
                    extensionId,
                    token => ConfigureInstalledExtensionAsync(homeDir, extensionId, request, token),
                    ct).ConfigureAwait(false));
            // Accepting the policy is serialized and receives the HttpContext.
            group.MapPost("/management/installed/{extensionId}/accept-policy", async (
                HttpContext http,
                string extensionId,
                AcceptPolicyRequest request,
                CancellationToken ct) =>
                await RunExtensionMutationSerializedAsync(
                    homeDir,
                    extensionId,
                    token => AcceptInstalledExtensionPolicyAsync(homeDir, http, extensionId, request, token),
                    ct).ConfigureAwait(false));
            // The PUT account-grant route and the POST account/load route below both call
            // UpsertAccountGrantAsync with the same AccountGrantRequest.
            group.MapPut("/management/installed/{extensionId}/account-grant", async (
                HttpContext http,
                string extensionId,
                AccountGrantRequest request,
                CancellationToken ct) =>
                await UpsertAccountGrantAsync(homeDir, http, extensionId, request, ct).ConfigureAwait(false));
            // The DELETE form and the POST account/revoke route below both call
            // RevokeAccountGrantAsync.
            group.MapDelete("/management/installed/{extensionId}/account-grant", async (
                HttpContext http,
                string extensionId,
                CancellationToken ct) =>
                await RevokeAccountGrantAsync(homeDir, http, extensionId, ct).ConfigureAwait(false));
            // Account status lives under /installed rather than /management, alongside the other
            // reads.
            group.MapGet("/installed/{extensionId}/account", async (
                HttpContext http,
                string extensionId,
                CancellationToken ct) =>
                await ReadAccountStatusAsync(homeDir, http, extensionId, ct).ConfigureAwait(false));
            // The POST twin of the PUT account-grant route, with identical arguments.
            group.MapPost("/management/installed/{extensionId}/account/load", async (
                HttpContext http,
                string extensionId,
                AccountGrantRequest request,
                CancellationToken ct) =>
                await UpsertAccountGrantAsync(homeDir, http, extensionId, request, ct).ConfigureAwait(false));
            // The POST twin of the DELETE account-grant route.
            group.MapPost("/management/installed/{extensionId}/account/revoke", async (
                HttpContext http,
                string extensionId,
                CancellationToken ct) =>
                await RevokeAccountGrantAsync(homeDir, http, extensionId, ct).ConfigureAwait(false));
            // Start and stop share RunInstalledExtensionAsync and differ only in the
            // ExtensionRuntimeAction value.
            group.MapPost("/management/installed/{extensionId}/start", async (string extensionId, CancellationToken ct) =>
                await RunExtensionMutationSerializedAsync(
                    homeDir,
                    extensionId,
                    token => RunInstalledExtensionAsync(homeDir, extensionId, ExtensionRuntimeAction.Start, token),
                    ct).ConfigureAwait(false));
            // Stop is serialized on the same extensionId key as start, so the two run one after
            // the other rather than concurrently.
            group.MapPost("/management/installed/{extensionId}/stop", async (string extensionId, CancellationToken ct) =>
                await RunExtensionMutationSerializedAsync(
                    homeDir,
                    extensionId,
                    token => RunInstalledExtensionAsync(homeDir, extensionId, ExtensionRuntimeAction.Stop, token),
                    ct).ConfigureAwait(false));
        }
    }
}
#pragma warning restore ASP0000
