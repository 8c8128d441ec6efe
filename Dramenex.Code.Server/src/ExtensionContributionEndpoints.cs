/*
 * Maps the HTTP routes through which an account lists and calls installed extension contributions
 * (tools, data sources, actions), stages UI frames and lists, approves or revokes HTTP
 * connections. Every handler except the frame-document GET first calls Authorize, which either
 * reuses an authorization context already stored in HttpContext.Items or validates the bearer
 * token. The tool and data-source routes then run ResolveContextAsync, which loads the session,
 * checks project and workspace ownership and builds the execution context the invoker receives.
 * The other routes build their context inline. Errors become JSON codes: auth exceptions give 401
 * or 403, host failures and timeouts go through HostFailure, and InvalidOperationException goes
 * through Denied.
 */
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static class ExtensionContributionEndpoints
{
    /// <summary>
    /// All handlers share nothing but injected services, and each is scoped to the account returned
    /// by Authorize.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // sessionId is a non-nullable query parameter, so minimal API binding rejects a request
        // that omits it before this lambda runs. An empty or whitespace value still gets through,
        // and ResolveContextAsync answers it with session_required.
        app.MapGet("/api/extensions/tools", async (
            HttpContext http,
            string sessionId,
            string? projectId,
            string? workspaceId,
            IInstalledContributionInvoker invoker,
            IDbContextFactory<CellDbContext> factory,
            CancellationToken ct) =>
        {
            try
            {
                // Listing needs only integrations.read. If authorization fails, the exception is
                // thrown here and the catch clauses below turn it into 401 or 403.
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                ContextResolution resolved = await ResolveContextAsync(actor, sessionId, projectId, workspaceId, factory, ct);
                // ResolveContextAsync sets exactly one of Error and Context, so once Error is null
                // the null-forgiving Context! holds.
                if (resolved.Error is not null) return resolved.Error;
                IReadOnlyList<InstalledContributionTool> tools = await invoker.ListToolsAsync(resolved.Context!, ct)
                    .ConfigureAwait(false);
                return Results.Json(new { tools });
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostCancellationException error)
                when (!ct.IsCancellationRequested)
            {
                return HostFailure(error);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Results.Json(new { error = "contribution_timeout" }, statusCode: 504);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostFailureException error)
            {
                return HostFailure(error);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        app.MapPost("/api/extensions/tools/{toolId}/invoke", async (
            HttpContext http,
            string toolId,
            ToolInvocationBody body,
            IInstalledContributionInvoker invoker,
            IDbContextFactory<CellDbContext> factory,
            CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                // If the payload property is missing, the JsonElement keeps its default value,
                // whose ValueKind is Undefined. An explicit JSON null has ValueKind Null and
                // passes this check.
                if (body.Payload.ValueKind == JsonValueKind.Undefined)
                    return Results.BadRequest(new { error = "payload_required" });

                ContextResolution resolved = await ResolveContextAsync(
                    actor, body.SessionId, body.ProjectId, body.WorkspaceId, factory, ct);
                if (resolved.Error is not null) return resolved.Error;
                // The catalog is fetched for the same resolved context as the listing route. A
                // tool can therefore be invoked only if that route would publish it for this
                // session.
                IReadOnlyList<InstalledContributionTool> catalog = await invoker.ListToolsAsync(resolved.Context!, ct)
                    .ConfigureAwait(false);
                // Tool id, package id and contribution id must all match exactly. If two catalog
                // entries matched, SingleOrDefault would throw InvalidOperationException, and the
                // last catch would turn that into a 403 through Denied.
                InstalledContributionTool? published = catalog.SingleOrDefault(item =>
                    item.ToolId == toolId &&
                    item.PackageId == body.PackageId &&
                    item.ContributionId == body.ContributionId);
                if (published is null)
                    return Results.NotFound(new { error = "tool_not_available" });
                // The digests are compared ordinally. If the client read digest A from the listing
                // and the catalog now shows B, the call stops with 409 and no package code runs.
                if (!string.Equals(
                        published.PackageDigest,
                        body.ExpectedPackageDigest,
                        StringComparison.Ordinal))
                    return Results.Conflict(new { error = "package_digest_changed" });

                // The same expected digest is handed to InvokeAsync as well, under contribution
                // kind "tools".
                JsonElement result = await invoker.InvokeAsync(
                    body.PackageId,
                    body.ContributionId,
                    "tools",
                    body.Payload,
                    resolved.Context!,
                    ct,
                    expectedPackageDigest: body.ExpectedPackageDigest).ConfigureAwait(false);
                return Results.Json(result);
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostCancellationException error)
                when (!ct.IsCancellationRequested)
            {
                return HostFailure(error);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Results.Json(new { error = "contribution_timeout" }, statusCode: 504);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostFailureException error)
            {
                return HostFailure(error);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        app.MapPost("/api/extensions/data-sources/{sourceId}/query", async (
            HttpContext http,
            string sourceId,
            DataSourceQueryBody body,
            IInstalledContributionInvoker invoker,
            IDbContextFactory<CellDbContext> factory,
            CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                // This is the same Undefined check applied to Query: a missing property fails it,
                // but a JSON null passes.
                if (body.Query.ValueKind == JsonValueKind.Undefined)
                    return Results.BadRequest(new { error = "query_required" });
                // The route id and body ContributionId must be equal by ordinal string comparison.
                // For example, route "orders" with body "users" gives 400 contribution_mismatch
                // before any database work.
                if (body.ContributionId != sourceId)
                    return Results.BadRequest(new { error = "contribution_mismatch" });

                ContextResolution resolved = await ResolveContextAsync(
                    actor, body.SessionId, body.ProjectId, body.WorkspaceId, factory, ct);
                if (resolved.Error is not null) return resolved.Error;
                // By this point sourceId equals body.ContributionId. It is invoked under kind
                // "dataSources", and MaxResults is forwarded as given, including null.
                JsonElement result = await invoker.InvokeAsync(
                    body.PackageId,
                    sourceId,
                    "dataSources",
                    body.Query,
                    resolved.Context!,
                    ct,
                    maximumResults: body.MaxResults).ConfigureAwait(false);
                return Results.Json(result);
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostCancellationException error)
                when (!ct.IsCancellationRequested)
            {
                return HostFailure(error);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Results.Json(new { error = "contribution_timeout" }, statusCode: 504);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostFailureException error)
            {
                return HostFailure(error);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        app.MapPost("/api/extensions/actions/{actionId}/invoke", async (
            HttpContext http,
            string actionId,
            InvocationBody body,
            IInstalledContributionInvoker invoker,
            IDbContextFactory<CellDbContext> factory,
            CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                // The id mismatch is checked before the payload, so a request with both faults
                // reports contribution_mismatch.
                if (body.ContributionId != actionId)
                    return Results.BadRequest(new { error = "contribution_mismatch" });
                if (body.Payload.ValueKind == JsonValueKind.Undefined)
                    return Results.BadRequest(new { error = "payload_required" });

                // Actions accept SessionId as optional, so ResolveContextAsync, which requires a
                // session, is not used here. The context is assembled in this handler instead.
                await using CellDbContext db = await factory.CreateDbContextAsync(ct);
                // Each supplied id is checked on its own for ownership by the actor's account, and
                // a null id skips its lookup. A request with none of the three ids therefore runs
                // with account scope only.
                if (body.SessionId is not null &&
                    !await db.Sessions.AnyAsync(
                        row => row.Id == body.SessionId && row.AccountId == actor.AccountId,
                        ct))
                    return Results.NotFound(new { error = "session_not_found" });
                if (body.ProjectId is not null &&
                    !await db.Projects.AnyAsync(
                        row => row.Id == body.ProjectId && row.AccountId == actor.AccountId,
                        ct))
                    return Results.NotFound(new { error = "project_not_found" });
                if (body.WorkspaceId is not null &&
                    !await db.Workspaces.AnyAsync(
                        row => row.Id == body.WorkspaceId && row.AccountId == actor.AccountId,
                        ct))
                    return Results.NotFound(new { error = "workspace_not_found" });
                // The constructor arguments match those in ResolveContextAsync, except that
                // session, project and workspace come straight from the body and may be null.
                var context = new Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext(
                    actor.AccountId,
                    body.SessionId,
                    null,
                    new Dictionary<string, string>(),
                    actor.ApplicationId,
                    actor.PrincipalKind,
                    actor.PrincipalId,
                    "contribution-invoke",
                    Dramenex.Extensions.Abstractions.Context.InvokeCallingIdentity.HostSource)
                {
                    ProjectId = body.ProjectId,
                    WorkspaceId = body.WorkspaceId
                };
                // This invocation uses kind "actions", with no digest and no result limit.
                JsonElement result = await invoker.InvokeAsync(
                    body.PackageId,
                    actionId,
                    "actions",
                    body.Payload,
                    context,
                    ct).ConfigureAwait(false);
                return Results.Json(result);
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostCancellationException error)
                when (!ct.IsCancellationRequested)
            {
                return HostFailure(error);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                return Results.Json(new { error = "contribution_timeout" }, statusCode: 504);
            }
            catch (Dramenex.ExtensionHost.ExtensionHostFailureException error)
            {
                return HostFailure(error);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        app.MapPost("/api/extensions/ui/materialize", async (
            HttpContext http,
            UiMaterializationRequest body,
            InstalledUiMaterialization materializer,
            IDbContextFactory<CellDbContext> factory,
            CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                // This database context is used only for the ownership checks below and is
                // disposed when the handler returns.
                await using CellDbContext db = await factory.CreateDbContextAsync(ct);
                // The session and project ids in the body are each checked for ownership by the
                // account when present. A null id skips its check.
                if (body.SessionId is not null &&
                    !await db.Sessions.AnyAsync(
                        row => row.Id == body.SessionId && row.AccountId == actor.AccountId,
                        ct))
                    return Results.NotFound(new { error = "session_not_found" });
                if (body.ProjectId is not null &&
                    !await db.Projects.AnyAsync(
                        row => row.Id == body.ProjectId && row.AccountId == actor.AccountId,
                        ct))
                    return Results.NotFound(new { error = "project_not_found" });
                // FromHost receives the session id but no project or workspace. The whole body,
                // project id included, is passed on to MaterializeAsync.
                var context = Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext.FromHost(
                    actor.AccountId,
                    actor.ApplicationId,
                    actor.PrincipalKind,
                    actor.PrincipalId,
                    body.SessionId,
                    invocationKind: "contribution-invoke");
                InstalledUiSnapshot snapshot = await materializer.MaterializeAsync(body, context, ct);
                return Results.Json(snapshot);
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code }, statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        app.MapPost("/api/extensions/ui/frame", async (
            HttpContext http, UiFrameDocumentRequest body,
            InstalledUiMaterialization materializer, CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                // StringValues.ToString returns an empty string when the Origin header is absent.
                // That fails the comparison below, so a request with no Origin is refused like any
                // foreign origin.
                string? origin = http.Request.Headers.Origin.ToString();
                if (!string.Equals(origin, "https://tauri.localhost", StringComparison.Ordinal))
                    return Results.Json(new { error = "ui_frame_origin_forbidden" },
                        statusCode: StatusCodes.Status403Forbidden);
                // Frame staging carries no session, so the context holds only the account and
                // principal.
                var context = Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext.FromHost(
                    actor.AccountId, actor.ApplicationId,
                    actor.PrincipalKind, actor.PrincipalId,
                    invocationKind: "contribution-invoke");
                // The listener's local port goes along with the request. The returned token is the
                // key the GET route below uses to read the staged document back.
                string token = await materializer.StageFrameDocumentAsync(
                    body, context, http.Connection.LocalPort, ct);
                return Results.Json(new { token });
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        // This route calls no Authorize. The token produced by the staging POST is the only input
        // used to find the document.
        app.MapGet("/api/extensions/ui/frame/{token}",
            (HttpContext http, string token, InstalledUiMaterialization materializer) =>
        {
            // A failed lookup and a null document both give a bare 404 with no body.
            if (!materializer.TryReadFrameDocument(token, out UiFrameDocument? document) ||
                document is null)
                return Results.NotFound();
            http.Response.Headers["Content-Security-Policy"] =
                document.Csp + "; frame-ancestors https://tauri.localhost";
            // The response is not cached, the browser must not sniff another content type, and no
            // referrer is sent from the framed page.
            http.Response.Headers["Cache-Control"] = "no-store";
            http.Response.Headers["X-Content-Type-Options"] = "nosniff";
            http.Response.Headers["Referrer-Policy"] = "no-referrer";
            return Results.Content(document.Html, "text/html; charset=utf-8");
        });

        app.MapGet("/api/extensions/connections", async (
            HttpContext http, string packageId, string contributionId,
            InstalledHttpConnectionIssuer issuer, CancellationToken ct) =>
        {
            try
            {
                // Listing connections needs only integrations.read, while revoking and approving
                // below need integrations.manage.
                AuthorizedAccountContext actor = Authorize(http, "integrations.read");
                var context = Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext.FromHost(
                    actor.AccountId, actor.ApplicationId,
                    actor.PrincipalKind, actor.PrincipalId,
                    invocationKind: "contribution-invoke");
                // The issuer receives the package and contribution ids unvalidated and scopes the
                // listing through the account context.
                IReadOnlyList<HttpConnectionView> connections =
                    await issuer.ListAsync(packageId, contributionId, context, ct);
                return Results.Json(new { connections });
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        // packageId, contributionId and name are all non-nullable query parameters, so binding
        // rejects a request missing any of them.
        app.MapDelete("/api/extensions/connections", async (
            HttpContext http, string packageId, string contributionId, string name,
            InstalledHttpConnectionIssuer issuer, CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.manage");
                var context = Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext.FromHost(
                    actor.AccountId, actor.ApplicationId,
                    actor.PrincipalKind, actor.PrincipalId,
                    invocationKind: "contribution-invoke");
                await issuer.RevokeAsync(packageId, contributionId, name, context, ct);
                // The response echoes the revoked name so the client can match it to its request.
                return Results.Json(new { ok = true, name });
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });

        app.MapPut("/api/extensions/connections", async (
            HttpContext http, HttpConnectionApprovalRequest body,
            InstalledHttpConnectionIssuer issuer, CancellationToken ct) =>
        {
            try
            {
                AuthorizedAccountContext actor = Authorize(http, "integrations.manage");
                var context = Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext.FromHost(
                    actor.AccountId, actor.ApplicationId,
                    actor.PrincipalKind, actor.PrincipalId,
                    invocationKind: "contribution-invoke");
                // As with frame staging, the listener's local port is passed to the issuer along
                // with the approval body.
                await issuer.ApproveAsync(body, context, http.Connection.LocalPort, ct);
                return Results.Json(new { ok = true, name = body.Name });
            }
            catch (DeviceAuthException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status401Unauthorized);
            }
            catch (AccountAuthorizationException error)
            {
                return Results.Json(new { error = error.Code },
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (InvalidOperationException error)
            {
                return Denied(error);
            }
        });
    }

    /// <summary>
    /// Denied turns an InvalidOperationException into a 403 whose error field is either the
    /// exception message or a fixed fallback.
    /// </summary>
    private static IResult Denied(InvalidOperationException error)
    {
        string code = error.Message;
        // The message is kept only if it has at most 80 characters, all ASCII letters, digits,
        // '_', '-' or '.'. For example, "package.disabled" is returned as is, but "Sequence
        // contains no elements" has spaces and becomes contribution_denied.
        if (code.Length > 80 ||
            code.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                                  character != '_' && character != '-' && character != '.'))
        {
            code = "contribution_denied";
        }
        return Results.Json(new { error = code }, statusCode: StatusCodes.Status403Forbidden);
    }

    /// <summary>
    /// Only the exact, case-sensitive category "authorization" yields 403. Any other category, null
    /// included, yields 502, and both code and category are returned to the client.
    /// </summary>
    internal static IResult HostFailure(Dramenex.ExtensionHost.ExtensionHostFailureException error)
    {
        return Results.Json(
            new { error = error.Code, category = error.Category },
            statusCode: string.Equals(
                error.Category,
                "authorization",
                StringComparison.Ordinal)
                ? StatusCodes.Status403Forbidden
                : StatusCodes.Status502BadGateway);
    }

    /// <summary>
    /// A host cancellation always maps to 504, with its code and category in the body.
    /// </summary>
    internal static IResult HostFailure(Dramenex.ExtensionHost.ExtensionHostCancellationException error)
    {
        return Results.Json(
            new { error = error.Code, category = error.Category },
            statusCode: StatusCodes.Status504GatewayTimeout);
    }

    /// <summary>
    /// ResolveContextAsync returns either an execution context built from the stored session or a
    /// ready HTTP error, never both. The session's own project and workspace, not the request's,
    /// end up in the context.
    /// </summary>
    private static async Task<ContextResolution> ResolveContextAsync(
        AuthorizedAccountContext actor,
        string sessionId,
        string? requestedProjectId,
        string? requestedWorkspaceId,
        IDbContextFactory<CellDbContext> factory,
        CancellationToken ct)
    {
        // This check catches empty or whitespace ids that binding let through. It runs before any
        // database context is created.
        if (string.IsNullOrWhiteSpace(sessionId))
            return new(null, Results.BadRequest(new { error = "session_required" }));
        await using CellDbContext db = await factory.CreateDbContextAsync(ct);
        // Filtering by both id and account means another account's session looks the same as a
        // missing one, giving 404. AsNoTracking fits because the row is only read.
        CellSession? session = await db.Sessions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.Id == sessionId && row.AccountId == actor.AccountId, ct);
        if (session is null)
            return new(null, Results.NotFound(new { error = "session_not_found" }));
        // Request ids are optional assertions and must equal the session's values. For example, a
        // request for project "p1" against a session with project "p2", or with no project, gives
        // 400 project_session_mismatch.
        if (requestedProjectId is not null && requestedProjectId != session.ProjectId)
            return new(null, Results.BadRequest(new { error = "project_session_mismatch" }));
        if (requestedWorkspaceId is not null && requestedWorkspaceId != session.WorkspaceId)
            return new(null, Results.BadRequest(new { error = "workspace_session_mismatch" }));
        // From here on the session's stored ids are the only source. Each one is rechecked below
        // for current ownership by the account.
        string? projectId = session.ProjectId;
        string? workspaceId = session.WorkspaceId;
        if (projectId is not null &&
            !await db.Projects.AsNoTracking().AnyAsync(
                row => row.Id == projectId && row.AccountId == actor.AccountId,
                ct))
            return new(null, Results.NotFound(new { error = "project_not_found" }));
        // The workspace must belong to the account and, when the session has a project, to that
        // same project. Otherwise the result is workspace_not_found.
        if (workspaceId is not null &&
            !await db.Workspaces.AsNoTracking().AnyAsync(
                row => row.Id == workspaceId && row.AccountId == actor.AccountId &&
                       (projectId == null || row.ProjectId == projectId),
                ct))
            return new(null, Results.NotFound(new { error = "workspace_not_found" }));
        // The context records a host-sourced "contribution-invoke" call with an empty dictionary
        // and a null third argument, identical to the one the actions route builds.
        return new(
            new Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext(
                actor.AccountId,
                session.Id,
                null,
                new Dictionary<string, string>(),
                actor.ApplicationId,
                actor.PrincipalKind,
                actor.PrincipalId,
                "contribution-invoke",
                Dramenex.Extensions.Abstractions.Context.InvokeCallingIdentity.HostSource)
            {
                ProjectId = projectId,
                WorkspaceId = workspaceId
            },
            null);
    }

    /// <summary>
    /// Authorize returns an authorized account context for the action or throws DeviceAuthException
    /// or AccountAuthorizationException, which every handler maps to 401 or 403.
    /// </summary>
    internal static AuthorizedAccountContext Authorize(HttpContext http, string action)
    {
        // If an earlier stage of the pipeline already stored a context under this key, it is
        // reused, and the action and the account-wide resource are demanded on it.
        if (http.Items["dramenex.auth-v3.authorized-context"] is AuthorizedAccountContext current)
        {
            current.Demand(action);
            current.DemandResource(AuthorizationResource.ForAccount(current.AccountId));
            return current;
        }

        // Otherwise the bearer token from the Authorization header is validated. An absent header
        // arrives here as an empty string.
        var bearer = http.RequestServices.GetRequiredService<DeviceAuthService>();
        DeviceAuthClaims claims = bearer.ValidateBearer(http.Request.Headers.Authorization.ToString());
        // A token that validates but carries no account id is rejected with missing_authorization,
        // which the handlers turn into 401.
        if (string.IsNullOrWhiteSpace(claims.AccountId))
            throw new DeviceAuthException("missing_authorization", "Account authorization is required.");
        // The application authorization service decides the action against a resource covering the
        // whole account named in the claims.
        return http.RequestServices.GetRequiredService<ApplicationAuthorizationService>()
            .Authorize(claims, action, AuthorizationResource.ForAccount(claims.AccountId));
    }

    /// <summary>
    /// InvocationBody is the body of the action route, where session, project and workspace are all
    /// optional.
    /// </summary>
    internal sealed record InvocationBody(
        string PackageId,
        string ContributionId,
        JsonElement Payload,
        string? SessionId = null,
        string? ProjectId = null,
        string? WorkspaceId = null);
    /// <summary>
    /// ToolInvocationBody requires a session and the digest the client saw in the tool listing,
    /// which is compared ordinally before invoking.
    /// </summary>
    internal sealed record ToolInvocationBody(
        string PackageId,
        string ContributionId,
        JsonElement Payload,
        string SessionId,
        string ExpectedPackageDigest,
        string? ProjectId = null,
        string? WorkspaceId = null);
    /// <summary>
    /// DataSourceQueryBody carries the query as raw JSON. A null MaxResults is forwarded to the
    /// invoker unchanged.
    /// </summary>
    internal sealed record DataSourceQueryBody(
        string PackageId,
        string ContributionId,
        JsonElement Query,
        string SessionId,
        int? MaxResults = null,
        string? ProjectId = null,
        string? WorkspaceId = null);
    /// <summary>
    /// ContextResolution carries exactly one non-null member: the built context on success or the
    /// HTTP error to return.
    /// </summary>
    private sealed record ContextResolution(
        Dramenex.Extensions.Abstractions.Context.ExtensionExecutionContext? Context,
        IResult? Error);
}
