/*
 * Registers the workflow vNext HTTP API. It first calls the partial class's other route mappers,
 * then maps handlers for capabilities, provider accounts, extension event sources, workspaces,
 * execution targets, definitions, drafts, versions, instances and runs, and finally calls more
 * mappers. Every handler except capabilities starts with Authorize, passing an operation name and
 * a resource id, and returns the failure result when no claims come back. Store access is always
 * keyed by claims.AccountId. Mutating handlers run inside WriteAsync and turn the store's
 * StoreWriteStatus into 404, 409 or 422 responses. Instance creation and rename can also set up
 * publisher event subscriptions, either from consent fields sent by the client or through an MCP
 * consent request.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Contracts;
using Dramenex.Extensions.Broker;
using Dramenex.Cell.Db;
using Dramenex.NativeProcessIsolation;
using Dramenex.Wire;
using Dramenex.Code.Server;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{
    /// <summary>
    /// Single entry point that attaches every workflow vNext route to the application. It must run
    /// once, during startup, before the app starts serving requests.
    /// </summary>
    public static void MapRoutes(WebApplication app)
    {
        // The feature-specific route groups that live in the partial class's other files are
        // registered before the core routes below.
        MapInputSecretRoutes(app);
        MapWorkspaceFolderRoutes(app);
        MapExtensionNodeRoutes(app);
        MapHttpCredentialRoutes(app);
        MapTypeScriptRoutes(app);
        MapCompositeRoutes(app);
        MapPackageRoutes(app);
        // Capabilities is the only route here that skips Authorize: it calls
        // DeviceAuthService.Authenticate directly and needs no operation permission.
        app.MapGet("/vnext/workflow/capabilities", (HttpContext http, DeviceAuthService auth, WorkflowVNextTypeScriptRuntimeOptions typeScriptRuntime) =>
        {
            // The returned claims are discarded. The response depends only on whether the
            // TypeScript runtime is available, never on who the caller is.
            _ = auth.Authenticate(http.Request.Headers);
            return Results.Json(WorkflowVNextCapabilities.Create(typeScriptRuntime.Available));
        });

        // Lists LLM provider accounts for one managed execution target. The local target reads its
        // providers directly, while a remote target builds account views through the local
        // target's bridge.
        app.MapGet("/vnext/workflow/provider-accounts", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, BundledLocalDataStore localData, InstalledLlmProviderRegistry providers, IInstalledPackageDirectory packages, IExtensionCapabilityBroker broker, IAppEntitlementStore entitlements, IProviderApplicationGrantStore providerGrants, CancellationToken ct) =>
        {
            // Authorize returns either a failure result or claims. The second argument is the
            // resource being checked: here an empty string, elsewhere the fixed "ws_wf" or the
            // route id.
            var (failure, claims) = Authorize(http, auth, "workflow.version.read", string.Empty);
            if (claims == null) return failure!;
            // If executionTargetId is missing or blank, the query falls back to the local target.
            // For example, ?executionTargetId= resolves to ManagedExecutionTarget.Local.Id.
            var targetId = http.Request.Query["executionTargetId"].ToString();
            if (string.IsNullOrWhiteSpace(targetId)) targetId = ManagedExecutionTarget.Local.Id;
            var providerRegistry = providers as InstalledLlmProviderRegistry
                ?? throw new InvalidOperationException("LLM provider discovery requires the per-target installed-provider registry.");
            // Inspects the requested target for installed providers, always including the built-in
            // provider package in the inspection list. The "workflow-vnext" caller tag is paired
            // with the caller's installation id.
            var discovery = providerRegistry.InspectTarget(localData, packages, claims.AccountId, targetId, new("workflow-vnext", claims.InstallationId),
                [DramenexBuiltInLlmProvider.PackageId], ct);
            // An unusable target gives 409. The message comes from the discovery finding if there
            // is one, otherwise from a synthesized WORKFLOW_MODEL_PROVIDER_RUNTIME_UNAVAILABLE
            // finding naming the target.
            if (!discovery.Usable)
                return Results.Problem((discovery.Finding ?? new WorkflowFinding(
                    "WORKFLOW_MODEL_PROVIDER_RUNTIME_UNAVAILABLE", WorkflowFindingSeverity.Error,
                    $"Managed execution target '{targetId}' cannot safely inventory LLM providers.", TargetId: targetId)).Message,
                    statusCode: StatusCodes.Status409Conflict);
            // The local target record is fetched on both paths but only read on the remote branch,
            // where it must exist.
            var localTarget = await store.GetExecutionTargetAsync(claims.AccountId, ManagedExecutionTarget.Local.Id, ct);
            IReadOnlyList<WorkflowModelProviderAccountView> accounts;
            IReadOnlySet<string> unconfiguredProviders;
            // Ordinal comparison, so only an exact match of the local id takes the local branch.
            if (string.Equals(targetId, ManagedExecutionTarget.Local.Id, StringComparison.Ordinal)) {
                // Each local provider becomes a view whose third field is true when the provider
                // has no stored encrypted credential.
                accounts = discovery.LocalProviders!.Select(p => new WorkflowModelProviderAccountView(
                    p.Id, p.ProviderId, p.EncryptedCredential is null, p.LastUsedAt,
                    p.CreatedAt, p.UpdatedAt)).ToArray();
                // The local and remote branches both report the unconfigured provider ids from the
                // requested target's discovery.
                unconfiguredProviders = discovery.UnconfiguredLlmProviderIds;
            } else {
                // A remote target needs the enrolled local target to be registered. Without it the
                // handler throws rather than returning a result.
                if (localTarget is null) throw new WorkflowException("WORKFLOW_EXECUTION_TARGET_UNAVAILABLE", "The enrolled local execution target is not registered.");
                // The remote path also inspects the local target and answers 409 unless the local
                // target is usable too. Both the requested target and the local one must therefore
                // pass inspection.
                var local = providerRegistry.InspectTarget(localData, packages, claims.AccountId, ManagedExecutionTarget.Local.Id,
                    new("workflow-vnext", claims.InstallationId), [DramenexBuiltInLlmProvider.PackageId], ct);
                if (!local.Usable) return Results.Problem(local.Finding?.Message ?? "The enrolled local execution target cannot inventory approved LLM providers.",
                    statusCode: StatusCodes.Status409Conflict);
                // Remote provider views go through the local target, the capability broker,
                // entitlements and provider grants, so the accounts listed depend on what the
                // caller is granted.
                accounts = await ProviderAccountBridge.CreateViewsAsync(localData, broker, localTarget,
                    discovery.RemoteProviders!, entitlements, providerGrants, claims, ct);
                unconfiguredProviders = discovery.UnconfiguredLlmProviderIds;
            }
            // The response body always has exactly two properties: accounts and
            // unconfiguredProviders.
            return Results.Json(new { accounts, unconfiguredProviders });
        });
        // Lists the extension event providers the publisher event authority recognises, together
        // with the event types declared by installed WorkflowEventSource contributions.
        app.MapGet("/vnext/workflow/extension-event-sources", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, IWorkflowPublisherEventAuthority publisherEvents, IInstalledPackageDirectory packages, IExtensionCapabilityGrantReader extensionGrants, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.definition.read", "ws_wf");
            if (claims == null) return failure!;
            // This may be null. In that case localExecutionTargetId in the response is null rather
            // than the request failing.
            var localTarget = await store.GetExecutionTargetAsync(claims.AccountId, ManagedExecutionTarget.Local.Id, ct);
            // Contributions and event providers are listed through two separately created planners
            // over the same grant reader.
            var contributions = await ExtensionNodeBridge.ListContributionsAsync(
                CloudExtensionNodeStore.CreatePlanner(extensionGrants), packages, claims, ct);
            // Providers whose source the publisher event authority does not resolve are dropped
            // before anything else uses them.
            var providers = (await ExtensionEventBridge.ListProvidersAsync(
                CloudExtensionNodeStore.CreatePlanner(extensionGrants), packages, claims, ct))
                .Where(provider => publisherEvents.Resolves(provider.Source))
                .ToArray();
            // Turns each WorkflowEventSource contribution's declaration JSON into one entry per
            // declared event type. Blank declarations are skipped, and any malformed one fails the
            // whole request.
            var workflowEventTypes = contributions
                .Where(static contribution => string.Equals(contribution.Kind, ExtensionContributionKind.WorkflowEventSource, StringComparison.Ordinal))
                .Select(contribution => contribution.DeclarationJson)
                .Where(json => !string.IsNullOrWhiteSpace(json))
                .SelectMany(json =>
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(json!);
                        // A declaration is valid only when its root has an "eventTypes" property
                        // that is an array. A missing property or any other kind is rejected.
                        if (!doc.RootElement.TryGetProperty("eventTypes", out var eventTypes)
                            || eventTypes.ValueKind != JsonValueKind.Array)
                            throw new WorkflowException("WORKFLOW_EXTENSION_EVENT_DECLARATION_INVALID",
                                "An installed WorkflowEventSource contribution has no declared eventTypes array.");
                        return eventTypes.EnumerateArray().Select(eventType =>
                        {
                            // Every array element must be a JSON object. A string or number
                            // element rejects the declaration.
                            if (eventType.ValueKind != JsonValueKind.Object)
                                throw new WorkflowException("WORKFLOW_EXTENSION_EVENT_DECLARATION_INVALID",
                                    "A declared workflow event type is malformed.");
                            // Gives the property's string value, or null when the property is
                            // missing or is not a JSON string.
                            static string? Text(JsonElement element, string name)
                                => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
                            // The schema is kept as raw JSON text, but only when it is an object.
                            // Any other kind leaves schema null.
                            var schema = eventType.TryGetProperty("schema", out var schemaElement) && schemaElement.ValueKind == JsonValueKind.Object
                                ? schemaElement.GetRawText() : null;
                            // An explicit compatibilityKey string wins. Otherwise a key is built
                            // from type, an integer schemaVersion and the lowercase hex SHA-256 of
                            // the schema's raw text, for example "build.done.v1:3:<64 hex chars>".
                            // Without a schema or a readable integer version the key is null.
                            // Because the raw text is hashed, reformatting the schema changes the
                            // key.
                            var compatibilityKey = Text(eventType, "compatibilityKey")
                                ?? (schema != null && eventType.TryGetProperty("schemaVersion", out var version)
                                    && version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var number)
                                    ? string.Concat(Text(eventType, "type"), ":", number.ToString(), ":",
                                        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(schema))).ToLowerInvariant())
                                    : null);
                            // The type must contain a dot and end with ".v1", and a key must
                            // exist. "build.done.v1" passes, while "build.done.v2" or a type with
                            // no key is rejected.
                            if (Text(eventType, "type") is not string type || !type.Contains('.') || !type.EndsWith(".v1", StringComparison.Ordinal)
                                || compatibilityKey is null) throw new WorkflowException("WORKFLOW_EXTENSION_EVENT_DECLARATION_INVALID",
                                    "A declared workflow event type is missing its type or immutable identity.");
                            // A missing consentStatus counts as "pending". Any value outside the
                            // four listed statuses is rejected.
                            var status = Text(eventType, "consentStatus") ?? "pending";
                            if (status is not ("consented" or "pending" or "denied" or "restriction-blocked"))
                                throw new WorkflowException("WORKFLOW_EXTENSION_EVENT_DECLARATION_INVALID",
                                    "A declared workflow event type has an invalid consent status.");
                            // provider carries the whole declaration root, cloned and reparsed
                            // into a standalone JsonElement, so it stays readable after doc is
                            // disposed. Every event type from one declaration carries the same
                            // provider object.
                            return new { type, compatibilityKey, schema, status,
                                provider = JsonSerializer.Deserialize<JsonElement>(
                                    doc.RootElement.Clone().GetRawText()) };
                        }).ToArray();
                    }
                    catch (JsonException exception) { throw new WorkflowException("WORKFLOW_EXTENSION_EVENT_DECLARATION_INVALID",
                        "An installed WorkflowEventSource contribution declaration is malformed.", exception); }
                })
                .ToArray();
            // instanceTriggerProviders lists every resolved provider. providers is an inner join
            // on package id against each declaration's root packageId, so a provider with no
            // declaration disappears from it, and a provider declaring three event types appears
            // three times.
            return Results.Json(new { localExecutionTargetId = localTarget?.Id,
                instanceTriggerProviders = providers.Select(provider => new { provider.Source, provider.Contribution.DisplayName }).ToArray(),
                providers = providers.Join(workflowEventTypes, provider => provider.Source.PackageId,
                    declaration => declaration.provider.GetProperty("packageId").GetString(),
                    (provider, declaration) => new { provider.Source, provider.Contribution.DisplayName, declaration }).ToArray() });
        });
        // Workspaces, execution targets and definitions are plain account-scoped list reads
        // serialized directly.
        app.MapGet("/vnext/workflow/workspaces", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.definition.read", "ws_wf");
            if (claims == null) return failure!;
            // Authorization is checked against the fixed "ws_wf" resource, but the list itself is
            // filtered only by account.
            return Results.Json(await store.ListWorkspacesAsync(claims.AccountId, ct));
        });
        app.MapGet("/vnext/workflow/execution-targets", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.read", string.Empty);
            if (claims == null) return failure!;
            return Results.Json(await store.ListExecutionTargetsAsync(claims.AccountId, ct));
        });

        app.MapGet("/vnext/workflow/definitions", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.definition.read", "ws_wf");
            if (claims == null) return failure!;
            // Definitions are always listed from the fixed workspace "ws_wf", whatever the
            // caller's other workspaces may be.
            return Results.Json(await store.ListDefinitionsAsync(claims.AccountId, "ws_wf", ct));
        });

        // Creates a definition in workspace "ws_wf". The handler body runs through WriteAsync like
        // every other mutating route in this method.
        app.MapPost("/vnext/workflow/definitions", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.definition.create", "ws_wf");
            if (claims == null) return failure!;
            // A missing or empty body yields a null object, which then falls into the
            // title_required check below.
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            var title = body?["title"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(title)) return Results.BadRequest(new { error = "title_required" });
            var (created, status) = await store.CreateDefinitionAsync(claims.AccountId, "ws_wf", claims.DeviceId, title!, ct);
            // 201 only when the store reports Created. Any other status returns the store's
            // definition with 200.
            return Results.Json(created, statusCode: status == StoreWriteStatus.Created ? 201 : 200);
        }));

        app.MapGet("/vnext/workflow/definitions/{definitionId}", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string definitionId, CancellationToken ct) =>
        {
            // For single-item reads the route id itself is the resource passed to Authorize.
            var (failure, claims) = Authorize(http, auth, "workflow.definition.read", definitionId);
            if (claims == null) return failure!;
            var item = await store.GetDefinitionAsync(claims.AccountId, definitionId, ct);
            return item == null ? NotFound() : Results.Json(item);
        });

        // Renames a definition. The title rules match creation: a blank or missing title is a 400.
        app.MapPut("/vnext/workflow/definitions/{definitionId}", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string definitionId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.definition.update", definitionId);
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            var title = body?["title"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(title)) return Results.BadRequest(new { error = "title_required" });
            var (updated, status) = await store.RenameDefinitionAsync(claims.AccountId, definitionId, title!, ct);
            // NotFound gives 404 and StateConflict gives 409 workflow_definition_archived. Every
            // other status returns the updated definition.
            return status switch { StoreWriteStatus.NotFound => NotFound(), StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_definition_archived" }), _ => Results.Json(updated) };
        }));

        // Archiving is refused with 409 workflow_definition_still_referenced when the store
        // reports StateConflict.
        app.MapPost("/vnext/workflow/definitions/{definitionId}/archive", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string definitionId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.definition.archive", definitionId);
            if (claims == null) return failure!;
            var status = await store.ArchiveDefinitionAsync(claims.AccountId, definitionId, ct);
            return status switch { StoreWriteStatus.NotFound => NotFound(), StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_definition_still_referenced" }), _ => Results.Json(new { ok = true }) };
        }));

        app.MapGet("/vnext/workflow/definitions/{definitionId}/draft", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string definitionId, CancellationToken ct) =>
        {
            // Draft reads need the separate workflow.draft.read permission on the definition id.
            var (failure, claims) = Authorize(http, auth, "workflow.draft.read", definitionId);
            if (claims == null) return failure!;
            var draft = await store.GetDraftAsync(claims.AccountId, definitionId, ct);
            if (draft == null) return NotFound();
            return Results.Json(draft);
        });

        // Saves a full draft document with optimistic concurrency against expectedVersion.
        app.MapPut("/vnext/workflow/definitions/{definitionId}/draft", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string definitionId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.draft.write", definitionId);
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            // expectedVersion is optional. A missing value reaches the store as null, and the
            // store decides what a null expectation means.
            var expected = body?["expectedVersion"]?.GetValue<int?>();
            var document = body?["document"];
            // Only a missing "document" property is rejected here. The document's shape is left to
            // SaveDraftAsync.
            if (document == null) return Results.BadRequest(new { error = "document_required", message = "Draft authoring requires a complete descriptor node/edge document." });
            var (document2, status) = await store.SaveDraftAsync(claims.AccountId, definitionId, claims.DeviceId, expected, document, ct);
            // A stale expectedVersion comes back as VersionConflict and becomes 409
            // workflow_draft_version_conflict.
            return status switch
            {
                StoreWriteStatus.NotFound => NotFound(),
                StoreWriteStatus.VersionConflict => Results.Conflict(new { error = "workflow_draft_version_conflict" }),
                _ => Results.Json(document2)
            };
        }));
        app.MapGet("/vnext/workflow/definitions/{definitionId}/versions", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string definitionId, CancellationToken ct) =>
        {
            // Versions are listed per definition, with authorization against the definition id.
            var (failure, claims) = Authorize(http, auth, "workflow.version.read", definitionId);
            if (claims == null) return failure!;
            return Results.Json(await store.ListVersionsAsync(claims.AccountId, definitionId, ct));
        });

        // Publishing a version requires a signed client envelope instead of a plain JSON body.
        app.MapPost("/vnext/workflow/definitions/{definitionId}/versions", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, WorkflowVNextSdkActionExecutor actions, IInstalledPackageDirectory packages, IInstalledContributionInvoker packageInvoker, IHostSecretService secrets, string definitionId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.version.publish", definitionId);
            if (claims == null) return failure!;
            // Content type must contain "json", ignoring case. "application/json; charset=utf-8"
            // passes, while a missing header gives null, which is not true, and so a 400.
            if (http.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true)
                return Results.Problem("Workflow version publication requires the enrolled client signature envelope.", statusCode: StatusCodes.Status400BadRequest);
            // The envelope is read from the raw body and verified against the store, the auth
            // service and the caller's claims before anything is published.
            var envelope = await AccountClientEnvelope.ReadAndVerifyAsync(http.Request.Body, store, auth, claims, ct);
            // The draft version and document passed to publication come from the verified
            // envelope. The envelope itself is also forwarded.
            return await PublishAuthenticatedAsync(store, actions, packages, packageInvoker, secrets, claims, definitionId, envelope.ExpectedDraftVersion, envelope.Document, ct, envelope);
        }));

        app.MapGet("/vnext/workflow/versions/{versionId}", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string versionId, CancellationToken ct) =>
        {
            // Version reads and deletes authorize against the version id.
            var (failure, claims) = Authorize(http, auth, "workflow.version.read", versionId);
            if (claims == null) return failure!;
            var item = await store.GetVersionAsync(claims.AccountId, versionId, ct);
            return item == null ? NotFound() : Results.Json(item);
        });
        app.MapDelete("/vnext/workflow/versions/{versionId}", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string versionId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.version.delete", versionId);
            if (claims == null) return failure!;
            // A version still referenced elsewhere comes back as StateConflict and maps to 409
            // workflow_version_referenced.
            var status = await store.DeleteVersionAsync(claims.AccountId, versionId, ct);
            return status switch
            {
                StoreWriteStatus.NotFound => NotFound(),
                StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_version_referenced" }),
                _ => Results.Json(new { ok = true })
            };
        }));

        app.MapGet("/vnext/workflow/instances", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.read", "ws_wf");
            if (claims == null) return failure!;
            return Results.Json(await store.ListInstancesAsync(claims.AccountId, ct));
        });

        // Creates an instance from a published version. For JSON requests from products other than
        // the MCP account client, it then handles requested event source subscriptions.
        app.MapPost("/vnext/workflow/instances", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, IWorkflowPublisherEventAuthority publisherEvents, WorkflowVNextEventSourceCatalog eventSources, WorkflowVNextMcpObserver mcp, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.create", "ws_wf");
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            // versionId is required. name falls back to an empty string when absent.
            var versionId = body?["versionId"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(versionId)) return Results.BadRequest(new { error = "versionId_required" });
            var name = body?["name"]?.GetValue<string>() ?? string.Empty;
            var (instance, status) = await store.CreateInstanceAsync(claims.AccountId, "ws_wf", versionId!, name, claims.DeviceId, ct);
            // A NotFound status or a null instance leads to the diagnostics below instead of 404
            // straight away.
            if (status == StoreWriteStatus.NotFound || instance == null)
            {
                // This lookup runs only when a name was supplied. The version lookup runs only
                // when this one found nothing.
                var existing = string.IsNullOrWhiteSpace(name) ? null : await store.GetInstanceAsync(claims.AccountId, versionId!, ct);
                bool versionExists = false;
                if (existing == null)
                {
                    versionExists = await store.GetVersionAsync(claims.AccountId, versionId!, ct) != null;
                }
                // A found instance gives 409 workflow_instance_conflict with that instance.
                // Otherwise an existing version gives 409 workflow_instance_metadata_unavailable,
                // and everything else gives 404.
                return (existing, versionExists, status) switch
                {
                    ({ }, _, _) => Results.Conflict(new { error = "workflow_instance_conflict", instance = existing }),
                    (null, true, _) => Results.Conflict(new { error = "workflow_instance_metadata_unavailable", message = "The workflow instance metadata entity is not available for this published graph." }),
                    _ => NotFound()
                };
            }
            // Non-JSON requests and the "codex-account-mcp" product get the created instance with
            // 201, and any eventSources are ignored.
            if (http.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true
                || string.Equals(claims.Product, "codex-account-mcp", StringComparison.Ordinal))
                return instance is null ? NotFound() : Results.Json(instance, statusCode: 201);
            // Gathers one outcome per processed event source: either a created consent request or
            // an account_consent_required entry.
            var consentedEvents = new List<object>();
            if (body?["eventSources"] is { } eventSourcesNode)
            {
                // eventSources, when present, must be a JSON array. Any other node throws
                // WORKFLOW_EVENT_SOURCE_INVALID.
                foreach (var eventSourceNode in eventSourcesNode as JsonArray ?? throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "eventSources must be an array."))
                {
                    var eventSource = eventSourceNode as JsonObject ?? throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "Each event source must be an object.");
                    var eventId = eventSource["eventId"]?.GetValue<string>();
                    var providerPackageId = eventSource["providerPackageId"]?.GetValue<string>();
                    // Both ids must be non-blank. A missing eventId or providerPackageId throws
                    // instead of being skipped.
                    if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(providerPackageId))
                        throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "eventId and providerPackageId are required for consented event subscriptions.");
                    var trigger = eventSource["trigger"] as JsonObject ?? throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "Each event subscription requires a declared trigger.");
                    // The catalog resolves the trigger object into the runtime source (scope,
                    // package id, event type) and its schema version.
                    var (source, schemaVersion) = eventSources.ResolveTrigger(trigger);
                    bool validConsent = false;
                    if (eventSource["consent"] is JsonObject consent)
                    {
                        // Reads a consent field as a string, giving null when the field is absent.
                        string? Field(string property) => consent[property]?.GetValue<string>();
                        // An InvalidOperationException while reading schemaVersion as an int
                        // becomes null, and null never equals the resolved schema version.
                        int? Schema() { try { return consent["schemaVersion"]?.GetValue<int>(); } catch (InvalidOperationException) { return null; } }
                        // Checks that eventId is element plus "." plus a suffix of 1 to 128
                        // characters with no further dot. For "wfevt.sub1" with element "wfevt",
                        // id is "sub1" and the result is true.
                        bool Declares(string element, out string id)
                        {
                            id = string.Empty;
                            if (!eventId!.StartsWith(element + ".", StringComparison.Ordinal)) return false;
                            id = eventId[(element.Length + 1)..];
                            return id.Length > 0 && id.Length <= 128 && !id.Contains('.');
                        }
                        var scope = Field("scope");
                        var scopeAllows = true;
                        try
                        {
                            // scopeJson is parsed only when it is 1 to 4096 characters long. An
                            // absent or longer value leaves scopeAllows true.
                            if (consent["scopeJson"]?.GetValue<string>() is string scopeJson && scopeJson.Length is > 0 and <= 4096)
                                using (var scopeDocument = JsonDocument.Parse(scopeJson))
                                {
                                    var scopeRoot = scopeDocument.RootElement;
                                    // Each scope property is optional, but a present one must
                                    // match. For example,
                                    // {"kind":"installation","schemaVersion":2} allows resolved
                                    // schema versions 1 and 2 but not 3.
                                    scopeAllows = scopeRoot.ValueKind == JsonValueKind.Object
                                        && (!scopeRoot.TryGetProperty("kind", out var kind) || kind.ValueKind == JsonValueKind.String && kind.GetString() == source.Scope)
                                        && (!scopeRoot.TryGetProperty("types", out var types) || types.ValueKind == JsonValueKind.Array && types.EnumerateArray().Any(type => type.ValueKind == JsonValueKind.String && type.GetString() == source.EventType))
                                        && (!scopeRoot.TryGetProperty("schemaVersion", out var maxSchema) || maxSchema.ValueKind == JsonValueKind.Number && maxSchema.TryGetInt32(out var max) && schemaVersion <= max)
                                        && (!scopeRoot.TryGetProperty("publisherPackageId", out var publisher) || publisher.ValueKind == JsonValueKind.String && publisher.GetString() == source.PackageId);
                                }
                        }
                        catch (JsonException) { scopeAllows = false; }
                        // All checks must hold: matching schema version and scope, subscriptionId
                        // equal to the "wfevt" suffix, material of 1 to 4096 chars whose lowercase
                        // hex SHA-256 equals clientPublicKeyJwksSha256, both scope fields equal to
                        // the source scope, "ws_" and "wf_" target prefixes, targetTriggerId equal
                        // to the "wftrg" suffix, and a mapping of 1 to 65536 chars.
                        validConsent = Schema() == schemaVersion && scopeAllows && Field("subscriptionId") is string subscriptionId &&
                            Declares("wfevt", out var declaredSubscriptionId) && subscriptionId == declaredSubscriptionId &&
                            Field("clientPayloadKeyId") is string k && Field("clientPublicKeyJwksSha256") is string s &&
                            Field("clientPublicKeyMaterial") is string material && material.Length > 0 && material.Length <= 4096 &&
                            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant() == s &&
                            Field("subscriptionScope") is string subscriptionScope && subscriptionScope == source.Scope &&
                            scope is not null && scope == source.Scope && Field("targetWorkspaceId") is string w && w.StartsWith("ws_", StringComparison.Ordinal) &&
                            Field("targetDefinitionId") is string d && d.StartsWith("wf_", StringComparison.Ordinal) && Field("targetTriggerId") is string tr &&
                            Declares("wftrg", out var declaredTriggerId) && tr == declaredTriggerId && Field("targetInputMappingJson") is string mapping && mapping.Length > 0 && mapping.Length <= 65536;
                    }
                    // The alternative path applies only to installation-scoped events whose
                    // package starts with "app.dramenex.". The MCP principal must belong to the
                    // same account and hold a granted interaction whose subject is this exact
                    // instance, with the matching trigger id and classification.
                    if (!validConsent && string.Equals(source.Scope, "installation", StringComparison.Ordinal)
                        && source.PackageId.StartsWith("app.dramenex.", StringComparison.Ordinal)
                        && publisherEvents.CanConfigureInstance(source.EventType)
                        && await mcp.AuthorizeAsync(http, "publisher-event-consent", "standard_mutation", ct)
                            is (var mcpStatus, var mcpFinding, var mcpPrincipal) && mcpStatus == StoreWriteStatus.Stored
                            && mcpPrincipal is not null && mcpPrincipal.AccountId == claims.AccountId
                            && mcpPrincipal.PublicAccountInteractionGranted && mcpPrincipal.AccountInteractionEnabled
                            && mcpPrincipal.PublicAccountInteractionSubjectType == "WorkflowInstance"
                            && string.Equals(mcpPrincipal.PublicAccountInteractionSubjectId, instance.Id, StringComparison.Ordinal)
                            && mcpPrincipal.PublicAccountInteractionTriggerId == $"workflow-instance:{instance.Id}"
                            && string.Equals(mcpPrincipal.PublicAccountInteractionClassification, "remote_or_terminal_authorized_subject_publisher_event_subscription", StringComparison.Ordinal))
                    {
                        // Payload for the consent request. It names the instance's workspace and
                        // definition, the instance trigger id, the resolved event type, and the
                        // local execution target.
                        var payload = new JsonObject { ["workspaceId"] = instance.WorkspaceId, ["definitionId"] = instance.DefinitionId,
                            ["workflowTriggerId"] = $"workflow-instance:{instance.Id}", ["requiredEvents"] = new JsonArray(source.EventType),
                            ["executionTargetId"] = ManagedExecutionTarget.Local.Id, ["description"] = "Grant this instance-side event group subscription." };
                        // Asks the consent bridge to create or reuse an in-app consent request on
                        // behalf of the MCP principal, as the Workflow Designer application, with
                        // only the publisher event subscription feature.
                        var created = await ConsentBridge.CreateOrGetAsync(new LastMcpAccountProjectStore(), new Dramenex.Auth.MicrosoftCaptchaVerifier(), http.RequestServices.GetRequiredService<Dramenex.Auth.MicrosoftCaptchaOptions>(), mcpPrincipal!, ct,
                            new DevicePairingApproveRequest(null, null, Application: new DeviceApplicationFacts(ApplicationBridge.ApplicationId, "Workflow Designer", "app.dramenex-workflow-designer"),
                            Features: new[] { InAppConsent.WorkflowPublisherEventSubscriptionFeature }, FeatureArguments: payload));
                        // Only a Created status with a non-null request counts. Any other outcome
                        // falls through to account_consent_required.
                        if (created is (var createStatus, var request, var finding) && createStatus == StoreWriteStatus.Created && request is not null)
                        {
                            // The message comes from the request first, then the finding, then a
                            // fixed denial text.
                            consentedEvents.Add(new { eventId, request.Id, eventType = request.ActionName, message = request.Message ?? finding ?? "In-App Consent denied this event subscription setup." });
                            // Skips the fallback entry below, so each event source records exactly
                            // one outcome.
                            continue;
                        }
                    }
                    // Every event source that did not get a created consent request ends here,
                    // whether or not validConsent was set.
                    consentedEvents.Add(new { eventId, error = "account_consent_required", message = $"Account consent is required for '{eventId}'." });
                }
            }
            // eventPending is null when no event source was processed, either because eventSources
            // was absent or because its array was empty.
            return Results.Json(new { instance, eventPending = consentedEvents.Count == 0 ? null : new { status = "pending", consents = consentedEvents } }, statusCode: 201);
        }));

        app.MapGet("/vnext/workflow/instances/{instanceId}", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string instanceId, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.read", instanceId);
            if (claims == null) return failure!;
            var item = await store.GetInstanceAsync(claims.AccountId, instanceId, ct);
            return item == null ? NotFound() : Results.Json(item);
        });

        // Renames an instance and, for JSON requests from non-MCP products, registers
        // subscriptions for the event sources the effective workflow declares.
        app.MapPut("/vnext/workflow/instances/{instanceId}", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, IWorkflowPublisherEventAuthority publisherEvents, WorkflowVNextEventSourceCatalog eventSources, WorkflowVNextMcpObserver mcp, string instanceId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.update", instanceId);
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            var name = body?["name"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { error = "name_required" });
            var status = await store.RenameInstanceAsync(claims.AccountId, instanceId, name!, ct);
            // After a successful rename the instance is read again. If it has vanished, the status
            // is downgraded to NotFound.
            var instance = status == StoreWriteStatus.Stored ? await store.GetInstanceAsync(claims.AccountId, instanceId, ct) : null;
            if (status == StoreWriteStatus.Stored && instance == null) status = StoreWriteStatus.NotFound;
            // A failed rename, a non-JSON request or the MCP product returns here. When rename
            // succeeds the result is the instance alone, and eventSources are ignored.
            if (status != StoreWriteStatus.Stored || http.Request.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) != true
                || string.Equals(claims.Product, "codex-account-mcp", StringComparison.Ordinal))
                return status switch { StoreWriteStatus.NotFound => NotFound(),
                    StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_instance_archived" }),
                    _ => Results.Json(instance) };
            // Builds the id of the instance's current version. DefinitionId "wf_abc" with
            // VersionNumber 7 gives "wfver_abc_00000007", since the first three characters are
            // dropped and the number is padded to eight digits.
            var effectiveVersion = await store.GetVersionAsync(claims.AccountId,
                $"wfver_{instance!.DefinitionId[3..]}_{instance.VersionNumber:D8}", ct);
            // No version record means no graph, which rejects every event source below.
            var graph = effectiveVersion is null ? null : TryParseGraph(effectiveVersion.Document);
            var consents = new List<object>();
            // body is non-null here because name was read from it.
            if (body!["eventSources"] is { } eventSourcesNode) foreach (var item in eventSourcesNode as JsonArray ?? throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "eventSources must be an array."))
                {
                    var source = item as JsonObject ?? throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "Each event source must be an object.");
                    var eventId = source["eventId"]?.GetValue<string>();
                    var providerPackageId = source["providerPackageId"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(providerPackageId))
                        throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "eventId and providerPackageId are required for consented event subscriptions.");
                    // Only events declared as extension event sources by the effective workflow's
                    // graph may be subscribed. The match is ordinal.
                    if (graph is null || !ExtensionEventSources(graph).Contains(eventId, StringComparer.Ordinal))
                        throw new WorkflowException("WORKFLOW_EVENT_SOURCE_NOT_DECLARED", $"Event '{eventId}' is not declared by the effective workflow.");
                    var trigger = source["trigger"] as JsonObject ?? throw new WorkflowException("WORKFLOW_EVENT_SOURCE_INVALID", "Each event subscription requires a declared trigger.");
                    var (runtimeSource, schemaVersion) = eventSources.ResolveTrigger(trigger);
                    // An event the instance is already subscribed to is skipped silently and adds
                    // no entry to consents.
                    if (await store.HasExtensionSubscriptionAsync(claims.AccountId, instanceId, eventId, ct))
                        continue;
                    bool validConsent = false;
                    if (source["consent"] is JsonObject consent)
                    {
                        string? Field(string property) => consent[property]?.GetValue<string>();
                        int? Schema() { try { return consent["schemaVersion"]?.GetValue<int>(); } catch (InvalidOperationException) { return null; } }
                        // Same suffix rule as in instance creation: one to 128 characters after
                        // the "element." prefix, with no further dot.
                        bool Declares(string element, out string id)
                        {
                            id = string.Empty;
                            if (!eventId.StartsWith(element + ".", StringComparison.Ordinal)) return false;
                            id = eventId[(element.Length + 1)..];
                            return id.Length > 0 && id.Length <= 128 && !id.Contains('.');
                        }
                        // Strips the package id and one separator from the event type. PackageId
                        // "app.x" with EventType "app.x.done.v1" gives "done.v1". An EventType no
                        // longer than PackageId makes the slice throw.
                        var eventLocalId = runtimeSource.EventType[(runtimeSource.PackageId.Length + 1)..];
                        var scope = Field("scope");
                        var scopeAllows = true;
                        try
                        {
                            if (consent["scopeJson"]?.GetValue<string>() is string scopeJson && scopeJson.Length is > 0 and <= 4096)
                                using (var scopeDocument = JsonDocument.Parse(scopeJson))
                                {
                                    var scopeRoot = scopeDocument.RootElement;
                                    // Unlike creation, the "types" scope entry is compared with
                                    // the package-local event id, not the full event type.
                                    scopeAllows = scopeRoot.ValueKind == JsonValueKind.Object
                                        && (!scopeRoot.TryGetProperty("kind", out var kind) || kind.ValueKind == JsonValueKind.String && kind.GetString() == runtimeSource.Scope)
                                        && (!scopeRoot.TryGetProperty("types", out var types) || types.ValueKind == JsonValueKind.Array && types.EnumerateArray().Any(type => type.ValueKind == JsonValueKind.String && type.GetString() == eventLocalId))
                                        && (!scopeRoot.TryGetProperty("schemaVersion", out var maxSchema) || maxSchema.ValueKind == JsonValueKind.Number && maxSchema.TryGetInt32(out var max) && schemaVersion <= max)
                                        && (!scopeRoot.TryGetProperty("publisherPackageId", out var publisher) || publisher.ValueKind == JsonValueKind.String && publisher.GetString() == runtimeSource.PackageId);
                                }
                        }
                        catch (JsonException) { scopeAllows = false; }
                        // Besides the creation checks, the submitted trigger must have kind
                        // "event", a source of kind "extension", and a source packageId equal to
                        // providerPackageId.
                        validConsent = string.Equals(source["trigger"]?["source"]?["packageId"]?.GetValue<string>(), providerPackageId, StringComparison.Ordinal)
                            && string.Equals(source["trigger"]?["kind"]?.GetValue<string>(), "event", StringComparison.Ordinal)
                            && string.Equals(source["trigger"]?["source"]?["kind"]?.GetValue<string>(), "extension", StringComparison.Ordinal)
                            && Schema() == schemaVersion && scopeAllows &&
                            Field("subscriptionId") is string subscriptionId && Declares("wfevt", out var declaredSubscriptionId) && subscriptionId == declaredSubscriptionId &&
                            Field("clientPayloadKeyId") is string k && Field("clientPublicKeyJwksSha256") is string s &&
                            Field("clientPublicKeyMaterial") is string material && material.Length > 0 && material.Length <= 4096 &&
                            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant() == s && scope is not null && scope == runtimeSource.Scope &&
                            Field("targetWorkspaceId") is string w && w.StartsWith("ws_", StringComparison.Ordinal) &&
                            Field("targetDefinitionId") is string d && d.StartsWith("wf_", StringComparison.Ordinal) &&
                            Field("targetTriggerId") is string tr && Declares("wftrg", out var declaredTriggerId) &&
                            tr == declaredTriggerId &&
                            Field("targetInputMappingJson") is string mapping && mapping.Length > 0 && mapping.Length <= 65536;
                    }
                    // Same MCP consent fallback as in creation: an installation-scoped
                    // "app.dramenex." source whose subject is exactly this instance.
                    if (!validConsent && string.Equals(runtimeSource.Scope, "installation", StringComparison.Ordinal)
                        && runtimeSource.PackageId.StartsWith("app.dramenex.", StringComparison.Ordinal)
                        && publisherEvents.CanConfigureInstance(runtimeSource.EventType)
                        && await mcp.AuthorizeAsync(http, "publisher-event-consent", "standard_mutation", ct)
                            is (var mcpStatus, var mcpFinding, var mcpPrincipal) && mcpStatus == StoreWriteStatus.Stored
                            && mcpPrincipal is not null && mcpPrincipal.AccountId == claims.AccountId
                            && mcpPrincipal.PublicAccountInteractionGranted && mcpPrincipal.AccountInteractionEnabled
                            && mcpPrincipal.PublicAccountInteractionSubjectType == "WorkflowInstance"
                            && string.Equals(mcpPrincipal.PublicAccountInteractionSubjectId, instance.Id, StringComparison.Ordinal)
                            && mcpPrincipal.PublicAccountInteractionTriggerId == $"workflow-instance:{instance.Id}"
                            && string.Equals(mcpPrincipal.PublicAccountInteractionClassification, "remote_or_terminal_authorized_subject_publisher_event_subscription", StringComparison.Ordinal))
                    {
                        // Here requiredEvents holds the client's eventId.
                        var payload = new JsonObject { ["workspaceId"] = instance.WorkspaceId, ["definitionId"] = instance.DefinitionId,
                            ["workflowTriggerId"] = $"workflow-instance:{instance.Id}",
                            ["requiredEvents"] = new JsonArray(eventId), ["executionTargetId"] = ManagedExecutionTarget.Local.Id,
                            ["description"] = "Grant this instance-side event group subscription." };
                        var created = await ConsentBridge.CreateOrGetAsync(new LastMcpAccountProjectStore(), new Dramenex.Auth.MicrosoftCaptchaVerifier(), http.RequestServices.GetRequiredService<Dramenex.Auth.MicrosoftCaptchaOptions>(), mcpPrincipal!, ct,
                            new DevicePairingApproveRequest(null, null, Application: new DeviceApplicationFacts(ApplicationBridge.ApplicationId, "Workflow Designer", "app.dramenex-workflow-designer"),
                            Features: new[] { InAppConsent.WorkflowPublisherEventSubscriptionFeature }, FeatureArguments: payload));
                        // A created request goes into consents as the request object itself.
                        if (created is (var createStatus, var request, var finding) && createStatus == StoreWriteStatus.Created && request is not null)
                        {
                            consents.Add(request);
                            continue;
                        }
                    }
                    // Any event source that neither was skipped as already subscribed nor got a
                    // created request records account_consent_required.
                    consents.Add(new { eventId, error = "account_consent_required", message = $"Account consent is required for '{eventId}'." });
                }
            // Answers with the default 200 status, with eventPending null when consents stayed
            // empty.
            return Results.Json(new { instance = instance!, eventPending = consents.Count == 0 ? null : new { status = "pending", consents } });
        }));

        // Deleting is refused with 409 workflow_instance_history_exists when the store reports
        // StateConflict.
        app.MapDelete("/vnext/workflow/instances/{instanceId}", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string instanceId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.delete", instanceId);
            if (claims == null) return failure!;
            var status = await store.DeleteInstanceAsync(claims.AccountId, instanceId, ct);
            return status switch
            {
                StoreWriteStatus.NotFound => NotFound(),
                StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_instance_history_exists" }),
                _ => Results.Json(new { ok = true })
            };
        }));
        // Moves an instance to another definition version, guarded by the expected instance
        // version.
        app.MapPost("/vnext/workflow/instances/{instanceId}/migrate", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string instanceId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.migrate", instanceId);
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            var expected = body?["expectedInstanceVersion"]?.GetValue<int?>();
            var newVersion = body?["newDefinitionVersion"]?.GetValue<int?>();
            // Both integers are required. A missing one, or a JSON null, gives 400
            // migration_fields_required.
            if (expected == null || newVersion == null) return Results.BadRequest(new { error = "migration_fields_required" });
            var status = await store.MigrateInstanceAsync(claims.AccountId, instanceId, expected.Value, newVersion.Value, ct);
            var item = status == StoreWriteStatus.Stored ? await store.GetInstanceAsync(claims.AccountId, instanceId, ct) : null;
            if (status == StoreWriteStatus.Stored && item == null) status = StoreWriteStatus.NotFound;
            // A stale expected version is 409, an incompatible target version is 422, and success
            // returns the instance read again after migration.
            return status switch { StoreWriteStatus.NotFound => NotFound(), StoreWriteStatus.VersionConflict => Results.Conflict(new { error = "workflow_instance_version_conflict" }), StoreWriteStatus.StateConflict => Results.UnprocessableEntity(new { error = "workflow_definition_migration_incompatible" }), _ => Results.Json(item) };
        }));
        // Rolls an instance back, guarded by expectedInstanceVersion. The store's StateConflict
        // and VersionConflict map to two distinct 409 errors.
        app.MapPost("/vnext/workflow/instances/{instanceId}/rollback", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string instanceId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.rollback", instanceId);
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            var expected = body?["expectedInstanceVersion"]?.GetValue<int?>();
            if (expected == null) return Results.BadRequest(new { error = "expected_version_required" });
            var status = await store.RollbackInstanceAsync(claims.AccountId, instanceId, expected.Value, ct);
            var item = status == StoreWriteStatus.Stored ? await store.GetInstanceAsync(claims.AccountId, instanceId, ct) : null;
            // As with migrate, a successful write whose instance can no longer be read becomes
            // 404.
            if (status == StoreWriteStatus.Stored && item == null) status = StoreWriteStatus.NotFound;
            return status switch { StoreWriteStatus.NotFound => NotFound(), StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_instance_rollback_conflict" }), StoreWriteStatus.VersionConflict => Results.Conflict(new { error = "workflow_instance_version_conflict" }), _ => Results.Json(item) };
        }));
        // Clones an instance under a new name. Any store failure, or a null clone, is reported as
        // 404.
        app.MapPost("/vnext/workflow/instances/{instanceId}/clone", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string instanceId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.instance.clone", instanceId);
            if (claims == null) return failure!;
            var body = await http.Request.ReadFromJsonAsync<JsonObject>(cancellationToken: ct);
            var name = body?["name"]?.GetValue<string>();
            if (string.IsNullOrWhiteSpace(name)) return Results.BadRequest(new { error = "name_required" });
            var (clone, status) = await store.CloneInstanceAsync(claims.AccountId, instanceId, name!, claims.DeviceId, ct);
            if (status == StoreWriteStatus.NotFound || clone == null) return NotFound();
            return Results.Json(clone, statusCode: 201);
        }));

        app.MapGet("/vnext/workflow/instances/{instanceId}/runs", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string instanceId, CancellationToken ct) =>
        {
            // Run listing authorizes against the instance id, while the single-run routes below
            // authorize against the run id.
            var (failure, claims) = Authorize(http, auth, "workflow.run.read", instanceId);
            if (claims == null) return failure!;
            return Results.Json(await store.ListRunsForInstanceAsync(claims.AccountId, instanceId, ct));
        });

        app.MapGet("/vnext/workflow/runs/{runId}", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string runId, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.run.read", runId);
            if (claims == null) return failure!;
            var item = await store.GetRunAsync(claims.AccountId, runId, ct);
            return item == null ? NotFound() : Results.Json(item);
        });

        app.MapGet("/vnext/workflow/runs/{runId}/waits", async (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, string runId, CancellationToken ct) =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.run.read", runId);
            if (claims == null) return failure!;
            return Results.Json(await store.ListWaitsAsync(claims.AccountId, runId, ct));
        });

        // Cancels a run, requiring an explicit cancel scope for interactive callers, package
        // publication authentication, and a payload whose actionId names the route's run.
        app.MapPost("/vnext/workflow/runs/{runId}/cancel", (HttpContext http, DeviceAuthService auth, WorkflowVNextStore store, WorkflowVNextRunCancellationSignals cancellations, string runId, CancellationToken ct) => WriteAsync(http, async () =>
        {
            var (failure, claims) = Authorize(http, auth, "workflow.run.cancel", runId);
            if (claims == null) return failure!;
            // Interactive callers without the explicit cancel scope get 403, with the required
            // scope named in the body.
            if (claims!.SubKind == AccountAccessPolicy.InteractiveKind
                && !WorkflowAuthorControl.HasExplicitCancelScope(claims))
                return Microsoft.AspNetCore.Http.Results.Json(new
                {
                    error = "workflow_intervention_authorization_required",
                    requiredScope = WorkflowAuthorControl.CancelScope,
                },
                statusCode: StatusCodes.Status403Forbidden);
            WorkflowVNextPackagePublication publication;
            try
            {
                // A publication authentication failure answers with the exception's own response
                // body and status code.
                publication = WorkflowVNextPackagePublication.Authenticate(http, auth);
            }
            catch (WorkflowPackagePublicationException exception)
            {
                return Results.Json(exception.Response, statusCode: exception.StatusCode);
            }
            // Web serializer defaults apply, which means camelCase names matched
            // case-insensitively.
            var request = await http.Request.ReadFromJsonAsync<WorkflowRunCancelRequestBody>(
                new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
            if (request is null)
                return Results.BadRequest(new WorkflowPackagePublicationResponse(
                    PublicationFailure.Invalid, null, null, [new PublicationReceiptFinding(
                        "WORKFLOW_RUN_CANCEL_INVALID", "A cancellation request entity is required.")]));
            RunCancellationPayload cancellationPayload;
            try
            {
                // A protocol error while parsing becomes 400 with the exception's error code and
                // message as the finding.
                cancellationPayload = RunCancellationPayload.Parse(request);
            }
            catch (WorkflowEnvelopeProtocolException exception)
            {
                return Results.BadRequest(new WorkflowPackagePublicationResponse(
                    PublicationFailure.Invalid, null, null, [new PublicationReceiptFinding(
                        exception.Error.Code, exception.Error.Message)]));
            }
            // The payload's actionId must match the route runId, which stops a payload signed for
            // one run from cancelling another.
            if (!PublicationDigest.EqualityMatches(cancellationPayload.ActionId, runId))
                return Results.BadRequest(new WorkflowPackagePublicationResponse(
                    PublicationFailure.Invalid, null, null, [new PublicationReceiptFinding(
                        "WORKFLOW_RUN_CANCEL_TARGET_MISMATCH", "RunCancellationPayload.actionId must match the route.")]));
            // The store change comes first. The in-process cancellation signal is sent only when
            // the store reports Stored, so a run that is not cancellable is never signalled.
            var status = await store.CancelRunAsync(claims.AccountId, runId, ct);
            if (status == StoreWriteStatus.Stored) cancellations.Signal(runId);
            return status switch
            {
                StoreWriteStatus.NotFound => NotFound(),
                StoreWriteStatus.StateConflict => Results.Conflict(new { error = "workflow_run_not_cancellable" }),
                _ => Results.Json(new { ok = true })
            };
        }));

        // The remaining route groups from the partial class's other mappers are registered after
        // the core routes.
        MapLogAndInspectionRoutes(app);
        MapInputRoutes(app);
        MapDraftTestRoutes(app);
        MapLifecycleRoutes(app);
        MapHumanTaskRoutes(app);
        MapWaitRoutes(app);
        MapDebugRoutes(app);
        MapDraftDebugRoutes(app);
        MapAuthoringCatalogRoutes(app);
        MapStatusRoutes(app);
        MapServiceEventRoutes(app);
        MapServiceInspectionRoutes(app);
        MapAgentEventRoutes(app);
        MapTypedClientApiRoutes(app);
    }
}
