/*
 * HTTP handlers for versioned workflow definitions, their drafts and published versions, and
 * workflow instances, all reading and writing through WorkflowVNextStore. Each handler first calls
 * Authorize with a permission name, a scope value and a flag, and returns Item1 as soon as it is
 * non-null. The flag is false in every read handler and true in every write handler. Otherwise
 * Item2 supplies the account, and for instances the application and principal, passed to the
 * store. Writes run inside WriteAsync, take the caller's If-Match value through IfMatch(http), and
 * echo the returned record's Etag as the response ETag.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Code.Server;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Dramenex.Code.Server;

/// <summary>Versioned workflow API. Publishing validates the current extension bindings first.</summary>
internal static partial class WorkflowVNextEndpoints
{
    /// <summary>Lists versioned workflow definitions visible to the workspace actor.</summary>
    public static async Task<IResult> ListDefinitionsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, CancellationToken cancellationToken)
    {
        // StringValues.ToString gives an empty string when the query key is absent. Authorization
        // runs before the missing-workspace check, so a caller rejected by Authorize gets that
        // result rather than the 400.
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, false);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        if (string.IsNullOrWhiteSpace(workspaceId)) { return Results.Json(new { error = "missing_workspace" }, statusCode: 400); }
        try
        {
            // The workspace is confirmed to exist for this account before listing, so an unknown
            // workspace yields 404 through the not-found catch instead of an empty list.
            await store.RequireWorkspaceAsync(authorized.Item2.AccountId, workspaceId, cancellationToken);
            return Results.Json(new { value = await store.ListDefinitionsAsync(authorized.Item2.AccountId, workspaceId, cancellationToken) }, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
    }

    /// <summary>Creates a workflow definition from a supported blank or template graph.</summary>
    public static async Task<IResult> CreateDefinitionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, CancellationToken cancellationToken)
    {
        // The body is parsed before authorization because the workspace to authorize against comes
        // from the body. This parse sits outside WriteAsync, so malformed JSON makes ParseAsync
        // throw straight out of this handler.
        using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
        // The root element is re-parsed into a mutable JsonNode so fields can be read by name and
        // the graph passed on as a node. A JSON root that is not an object makes AsObject throw.
        var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
        var workspaceId = body["workspaceId"]?.GetValue<string>();
        // An absent workspaceId is passed to Authorize as an empty string so authorization always
        // runs; the 400 for a missing workspace only follows once authorization has passed.
        var authorized = Authorize(http, auth, "workflows.manage", workspaceId ?? string.Empty, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        if (string.IsNullOrWhiteSpace(workspaceId)) { return Results.Json(new { error = "missing_workspace" }, statusCode: 400); }
        return await WriteAsync(http, async () =>
        {
            // Absent slug and name reach the store as empty strings, while description and
            // templateId stay null and graph may be null, leaving the blank-versus-template choice
            // to the store. A field present with a non-string JSON type makes GetValue<string>
            // throw.
            var record = await store.CreateDefinitionAsync(authorized.Item2.AccountId, workspaceId, body["slug"]?.GetValue<string>() ?? string.Empty, body["name"]?.GetValue<string>() ?? string.Empty, body["description"]?.GetValue<string>(), body["graph"], body["templateId"]?.GetValue<string>(), cancellationToken);
            // The ETag is set inside the delegate, after the store call returns, so it is only
            // written when creation succeeded.
            http.Response.Headers.ETag = record.Etag;
            return Results.Json(record, JsonOptions, statusCode: 201);
        });
    }

    /// <summary>
    /// The definition id itself is the scope handed to Authorize. A null result from the store
    /// becomes a 404 and no ETag is set.
    /// </summary>
    public static async Task<IResult> GetDefinitionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId, false);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        var value = await store.GetDefinitionAsync(authorized.Item2.AccountId, definitionId, cancellationToken);
        if (value is null) { return NotFound(); }
        http.Response.Headers.ETag = value.Etag;
        return Results.Json(value, JsonOptions);
    }

    public static async Task<IResult> UpdateDefinitionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        return await WriteAsync(http, async () =>
        {
            // Unlike creation, the body is read inside WriteAsync, after authorization has already
            // used the route id.
            using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
            var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
            // Name, description and slug are passed as null when omitted. The If-Match value lets
            // the store compare against the definition's current ETag before changing it.
            var value = await store.UpdateDefinitionAsync(authorized.Item2.AccountId, definitionId, IfMatch(http), body["name"]?.GetValue<string>(), body["description"]?.GetValue<string>(), body["slug"]?.GetValue<string>(), cancellationToken);
            http.Response.Headers.ETag = value.Etag;
            return Results.Json(value, JsonOptions);
        });
    }

    public static async Task<IResult> ArchiveDefinitionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        // Archiving reads no body; it needs only the route id and the If-Match value, and returns
        // the archived record with its new ETag.
        return await WriteAsync(http, async () => { var value = await store.ArchiveDefinitionAsync(authorized.Item2.AccountId, definitionId, IfMatch(http), cancellationToken); http.Response.Headers.ETag = value.Etag; return Results.Json(value, JsonOptions); });
    }

    public static async Task<IResult> GetDraftAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId, false);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        var value = await store.GetDraftAsync(authorized.Item2.AccountId, definitionId, cancellationToken);
        if (value is null) { return NotFound(); }
        http.Response.Headers.ETag = value.Etag;
        return Results.Json(value, JsonOptions);
    }

    public static async Task<IResult> SaveDraftAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        return await WriteAsync(http, async () =>
        {
            using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
            var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
            // Either a wrapper object such as {"graph": {...}} or a bare graph object is accepted.
            // When no graph property exists, the whole body is saved as the graph.
            var graph = body["graph"] ?? body;
            var value = await store.SaveDraftAsync(authorized.Item2.AccountId, definitionId, IfMatch(http), graph, cancellationToken);
            http.Response.Headers.ETag = value.Etag;
            return Results.Json(value, JsonOptions);
        });
    }

    public static async Task<IResult> ListVersionsAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", definitionId, false);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        // The list is returned as-is with no null check, so an unknown definition produces
        // whatever the store returns for it.
        return Results.Json(new { value = await store.ListVersionsAsync(authorized.Item2.AccountId, definitionId, cancellationToken) }, JsonOptions);
    }

    public static async Task<IResult> PublishAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] WorkflowVNextSdkActionExecutor sdkActions, [FromServices] IInstalledPackageDirectory packages, [FromServices] IInstalledContributionInvoker invoker, [FromServices] IHostSecretService secrets, string definitionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        return await WriteAsync(http, async () =>
        {
            // Extension bindings are checked before the body is read or anything is stored. A
            // non-null string from the check is returned as the error of a 409 and stops the
            // publish.
            var blocked = await ValidateCurrentExtensionBindingsAsync(store, packages, invoker, secrets, authorized.Item2.AccountId, definitionId, cancellationToken);
            if (blocked is not null) { return Results.Json(new { error = blocked }, statusCode: 409); }
            JsonNode? runtime = null;
            JsonNode? permissions = null;
            // The body is read only when one may exist. If the body-detection feature is present,
            // its CanHaveBody decides. Otherwise only an explicit Content-Length of 0 skips
            // parsing; a missing Content-Length is null, which is not 0, so parsing is attempted.
            if (http.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpRequestBodyDetectionFeature>() is { } bodyDetection ? bodyDetection.CanHaveBody : http.Request.ContentLength is not 0)
            {
                using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
                var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
                runtime = body["runtime"];
                permissions = body["permissions"];
            }
            // Both lookups throw the not-found exception rather than returning 404 directly,
            // because the draft graph and the definition's workspace are needed for the permission
            // check below.
            var definition = await store.GetDefinitionAsync(authorized.Item2.AccountId, definitionId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
            var draft = await store.GetDraftAsync(authorized.Item2.AccountId, definitionId, cancellationToken) ?? throw new WorkflowVNextNotFoundException();
            // With no permissions property the request is for an empty list. Otherwise the node is
            // serialized and deserialized into a JsonElement, the form
            // WorkflowVNextAgents.ReadPermissions takes.
            var requested = permissions is null ? (IReadOnlyList<AgentPermission>)[] : WorkflowVNextAgents.ReadPermissions(JsonSerializer.Deserialize<JsonElement>(permissions.ToJsonString()));
            // The workspace comes from the stored definition rather than from the request. Nothing
            // is done with the result, so this check can only stop publishing by throwing before
            // PublishSupportedVersionAsync runs.
            await sdkActions.ValidateRequestedPermissionsAsync(authorized.Item2, http.RequestServices.GetRequiredService<ApplicationAuthorizationService>(), definition.Owner.WorkspaceId, definitionId, draft.Graph, requested, cancellationToken);
            // Runtime and permissions reach the store as raw nodes, either of which may be null
            // when the body was skipped or lacked them.
            var value = await store.PublishSupportedVersionAsync(authorized.Item2.AccountId, definitionId, IfMatch(http), runtime, permissions, cancellationToken);
            http.Response.Headers.ETag = value.Etag;
            return Results.Json(value, JsonOptions, statusCode: 201);
        });
    }

    public static async Task<IResult> GetVersionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string versionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.read", versionId, false);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        // Versions are addressed by their own id, which is also the authorization scope. A null
        // result becomes a 404.
        var value = await store.GetVersionAsync(authorized.Item2.AccountId, versionId, cancellationToken);
        if (value is null) { return NotFound(); }
        http.Response.Headers.ETag = value.Etag;
        return Results.Json(value, JsonOptions);
    }

    public static async Task<IResult> DeleteVersionAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, string versionId, CancellationToken cancellationToken)
    {
        var authorized = Authorize(http, auth, "workflows.manage", versionId, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        // Deletion sends no If-Match and sets no ETag. On success it returns a fixed {"deleted":
        // true} payload.
        return await WriteAsync(http, async () => { await store.DeleteVersionAsync(authorized.Item2.AccountId, versionId, cancellationToken); return Results.Json(new { deleted = true }, JsonOptions); });
    }


    public static async Task<IResult> ListInstancesAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, CancellationToken cancellationToken)
    {
        var workspaceId = http.Request.Query["workspaceId"].ToString();
        var authorized = Authorize(http, auth, "workflows.read", workspaceId, false);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        if (string.IsNullOrWhiteSpace(workspaceId)) { return Results.Json(new { error = "missing_workspace" }, statusCode: 400); }
        try
        {
            await store.RequireWorkspaceAsync(authorized.Item2.AccountId, workspaceId, cancellationToken);
            // An absent definitionId query value reaches the store as an empty string, leaving any
            // filtering by definition to the store.
            return Results.Json(new { value = await store.ListInstancesAsync(authorized.Item2.AccountId, workspaceId, http.Request.Query["definitionId"].ToString(), cancellationToken) }, JsonOptions);
        }
        catch (WorkflowVNextNotFoundException) { return NotFound(); }
    }

    public static async Task<IResult> CreateInstanceAsync(HttpContext http, DeviceAuthService auth, [FromServices] WorkflowVNextStore store, [FromServices] IWorkflowPublisherEventAuthority publisherEvents, [FromServices] WorkflowVNextEventSourceCatalog eventSources, [FromServices] WorkflowVNextMcpObserver mcpObserver, CancellationToken cancellationToken)
    {
        // The body is parsed before authorization because the definition id used as the scope is
        // read from it.
        using var document = await JsonDocument.ParseAsync(http.Request.Body, cancellationToken: cancellationToken);
        var body = JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
        var definitionId = body["definitionId"]?.GetValue<string>() ?? string.Empty;
        var authorized = Authorize(http, auth, "workflows.manage", definitionId, true);
        if (authorized.Item1 is not null) { return authorized.Item1; }
        WorkflowPublisherEventBinding? publisherBinding = null;
        try
        {
            // With no trigger in the body, the instance defaults to a manual trigger.
            var trigger = body["trigger"] ?? new JsonObject { ["kind"] = "manual" };
            var source = trigger["source"] as JsonObject;
            // Consent rules apply only to a trigger of kind "event" whose source has kind
            // "extension"; every other trigger must carry no eventSourceConsent.
            var eventSource = trigger?["kind"]?.GetValue<string>() == "event" && source?["kind"]?.GetValue<string>() == "extension";
            var consent = body["eventSourceConsent"];
            if (!eventSource)
            {
                if (consent is not null) { return Results.Json(new { error = "extension_event_consent_unexpected" }, statusCode: 400); }
            }
            else
            {
                var packageId = source?["id"]?.GetValue<string>();
                var eventType = source?["eventType"]?.GetValue<string>();
                // A missing schemaVersion becomes 0, which the check below rejects because
                // versions must be at least 1.
                var schemaVersion = source?["schemaVersion"]?.GetValue<int>() ?? 0;
                // The consent object must repeat the source's packageId, eventType and
                // schemaVersion exactly. For example, source schemaVersion 2 with consent
                // schemaVersion 1, or with none, gives the 400.
                if (consent is not JsonObject values || string.IsNullOrWhiteSpace(packageId) || string.IsNullOrWhiteSpace(eventType) || schemaVersion < 1 || values["packageId"]?.GetValue<string>() != packageId || values["eventType"]?.GetValue<string>() != eventType || values["schemaVersion"]?.GetValue<int>() != schemaVersion)
                { return Results.Json(new { error = "extension_event_consent_required_or_mismatched" }, statusCode: 400); }
                // The publisher-event authority must resolve the triple; an unresolved source is
                // rejected as not authoritative.
                if (!publisherEvents.TryResolve(packageId, eventType, schemaVersion, out var resolved))
                { return Results.Json(new { error = "extension_event_source_not_authoritative" }, statusCode: 400); }
                // The resolved binding is checked field by field against the request, it must have
                // scope "account", and the consent must name that same scope.
                if (resolved.PackageId != packageId || resolved.EventType != eventType || resolved.SchemaVersion != schemaVersion || resolved.Scope != "account" || values["scope"]?.GetValue<string>() != resolved.Scope)
                { return Results.Json(new { error = "extension_event_source_not_authoritative" }, statusCode: 400); }
                publisherBinding = resolved;
            }
        }
        catch (InvalidOperationException) { return Results.Json(new { error = "extension_event_consent_required_or_mismatched" }, statusCode: 400); }
        return await WriteAsync(http, async () =>
        {
            // The trigger is read again inside the delegate with the same manual default, so it
            // matches the one checked above.
            var trigger = body["trigger"] ?? new JsonObject { ["kind"] = "manual" };
            // A non-null result from the catalogued event-source check is returned as-is and no
            // instance is created.
            if (await ValidateCataloguedEventSourceAsync(trigger, authorized.Item2.AccountId, definitionId, store, eventSources, mcpObserver, cancellationToken) is { } eventSourceError) { return eventSourceError; }
            // Omitted versionId and slug become empty strings, and desiredState defaults to
            // "configured". The binding is non-null only for an extension event trigger that
            // passed the consent checks, and the application and principal come from
            // authorization.
            var value = await store.CreateInstanceAsync(authorized.Item2.AccountId, definitionId, body["versionId"]?.GetValue<string>() ?? string.Empty, body["slug"]?.GetValue<string>() ?? string.Empty, trigger, body["instanceInputs"], body["concurrency"], body["desiredState"]?.GetValue<string>() ?? "configured", body["legacyWorkflowId"]?.GetValue<string>(), cancellationToken, "bind", publisherBinding, authorized.Item2.ApplicationId, authorized.Item2.PrincipalId);
            http.Response.Headers.ETag = value.Etag;
            return Results.Json(value, JsonOptions, statusCode: 201);
        });
    }

}
