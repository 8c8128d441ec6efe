/*
 * Maps the account-scoped HTTP routes of the vNext workflow API: lookup and runtime status reads,
 * typed client reads (run attempts, service activations, timers, node catalogs, health), authoring
 * validation, TypeScript checks, wait signalling, and extension-node binding and configuration.
 * Every handler first calls DeviceAuthService.RequireAccountAsync, answers 401 when it yields
 * null, and afterwards passes only the resulting EffectiveAccountId to WorkflowVNextStore and the
 * other services, so each read and write is scoped to the caller's effective account. Request
 * bodies go through ReadStrictObjectAsync and are checked field by field before any store call,
 * and malformed input ends in a 400 with a fixed error code. Store exceptions with known meanings
 * become 409 responses carrying stable error strings, and any other exception is left to
 * propagate.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Threading.Channels;
using Dramenex.Analytics.Db;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.ControlPlane;
using Dramenex.CodeAgent;
using Dramenex.Daemon;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Hosting.Abstractions;
using Dramenex.LiteRt;
using Dramenex.PlatformServices;
using Dramenex.Roaming;
using Dramenex.Wire;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using ModelContextProtocol.Server;
using Sodium;
using System.IO;
using Microsoft.EntityFrameworkCore;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{

    /// <summary>
    /// Registers two read-only GETs that share one slug gate: a slug rejected by
    /// IsWorkflowVNextLookupSlug gets a 404 before the store is touched.
    /// </summary>
    private static void MapStatusRoutes(WebApplication app)
    {
        // Returns one stored lookup for the caller's account; a missing lookup and an unknown slug
        // both give 404, so a client cannot tell the two apart.
        app.MapGet("/vnext/workflow/lookups/{slug}", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string slug,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            if (!IsWorkflowVNextLookupSlug(slug))
            {
                return Results.NotFound();
            }

            // The lookup is keyed by both account and slug, so the same slug can hold different
            // values for different accounts.
            var lookup = await store.GetLookupAsync(
                authResult.EffectiveAccountId,
                slug,
                cancellationToken);
            return lookup is null
                ? Results.NotFound()
                : Results.Ok(new { kind = "workflow-lookup", lookup.Slug, lookup.Value });
        });

        // The slug only gates this route; the store query below takes the account id alone, so
        // every accepted slug returns the same account-wide runtime status.
        app.MapGet("/vnext/workflow/status/{slug}", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string slug,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            if (!IsWorkflowVNextLookupSlug(slug))
            {
                return Results.NotFound();
            }

            var status = await store.GetRuntimeStatusAsync(
                authResult.EffectiveAccountId,
                cancellationToken);
            // A null status (nothing recorded for the account) is a 404, not an empty 200.
            return status is null
                ? Results.NotFound()
                : Results.Ok(new
                {
                    kind = "workflow-runtime-status",
                    status.State,
                    status.UpdatedAt,
                    status.Diagnostic
                });
        });
    }

    /// <summary>
    /// Registers the typed client read routes plus the authoring validation POST; every response
    /// object carries a "kind" string naming its shape, which clients can use to tell payloads
    /// apart.
    /// </summary>
    public static void MapTypedClientApiRoutes(WebApplication app)
    {
        // Lists the attempts of one run; an empty or unknown run gives 200 with an empty list
        // rather than 404.
        app.MapGet("/vnext/workflow/runs/{runId}/attempts", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string runId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var attempts = await store.ListRunAttemptsAsync(
                authResult.EffectiveAccountId,
                runId,
                cancellationToken);
            return Results.Ok(new
            {
                kind = "workflow-run-attempt-list",
                attempts = attempts.Select(attempt => new
                {
                    attemptId = attempt.AttemptId,
                    activationId = attempt.ActivationId,
                    leaseId = attempt.LeaseId,
                    leaseGeneration = attempt.LeaseGeneration,
                    startedAt = attempt.StartedAt,
                    endedAt = attempt.EndedAt,
                    terminalState = attempt.TerminalState,
                    diagnostic = attempt.Diagnostic is null ? null : JsonDocument.Parse(attempt.Diagnostic).RootElement
                })
            });
        });

        // Lists the service activations the store reports as validated for an instance, projected
        // to ids, artifact digest, endpoint and expiry.
        app.MapGet("/vnext/workflow/instances/{instanceId}/services", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string instanceId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var services = await store.ListValidatedServiceActivationsAsync(
                authResult.EffectiveAccountId,
                instanceId,
                cancellationToken);
            return Results.Ok(new
            {
                kind = "workflow-service-activation-list",
                services = services.Select(service => new
                {
                    activationId = service.ActivationId,
                    runId = service.RunId,
                    attemptId = service.AttemptId,
                    streamId = service.StreamId,
                    artifactSha256 = service.ArtifactSha256,
                    endpointUrl = service.EndpointUrl,
                    expiresAt = service.ExpiresAt
                })
            });
        });

        // Returns a single service activation only if the store finds it live for this account;
        // otherwise 404.
        app.MapGet("/vnext/workflow/services/{activationId}", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string activationId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var record = await store.FindLiveServiceActivationAsync(
                authResult.EffectiveAccountId,
                activationId,
                cancellationToken);
            return record is null
                ? Results.NotFound()
                : Results.Ok(new
                {
                    kind = "workflow-service-activation",
                    activationId = record.ActivationId,
                    endpointUrl = record.EndpointUrl,
                    createdAt = record.ValidatedAt,
                    expiresAt = record.ExpiresAt,
                    limits = JsonDocument.Parse(record.LimitsJson).RootElement
                });
        });

        // Lists an instance's timers with their status and version; an instance without timers
        // yields an empty list.
        app.MapGet("/vnext/workflow/instances/{instanceId}/timers", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string instanceId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var timers = await store.ListTimersForInstanceAsync(
                authResult.EffectiveAccountId,
                instanceId,
                cancellationToken);
            return Results.Ok(new
            {
                kind = "workflow-timer-list",
                timers = timers.Select(timer => new
                {
                    nodeId = timer.NodeId,
                    instanceId = timer.InstanceId,
                    runId = timer.RunId,
                    endAt = timer.EndAt,
                    status = timer.Status,
                    version = timer.Version,
                    activationId = timer.ActivationId
                })
            });
        });
        // Collects up to three node catalogs for the account into one response; the typed SDK
        // catalog is always included, while the MCP and event-source catalogs are included only
        // when their snapshots are non-null.
        app.MapGet("/vnext/workflow/catalogs", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            WorkflowVNextEventSourceCatalog eventSources,
            WorkflowVNextSdkActionExecutor sdk,
            WorkflowVNextMcpObserver mcp,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            // The three snapshots are awaited one after another, not in parallel, so the total
            // latency is their sum.
            var sdkSnapshot = await sdk.CatalogSnapshotAsync(
                authResult.EffectiveAccountId,
                cancellationToken);
            var mcpSnapshot = await mcp.CatalogSnapshotAsync(
                authResult.EffectiveAccountId,
                cancellationToken);
            var eventSourceSnapshot = await eventSources.SnapshotAsync(
                authResult.EffectiveAccountId,
                cancellationToken);
            return Results.Ok(new
            {
                kind = "workflow-node-catalog-list",
                catalogs = new object[]
                {
                    new
                    {
                        // Entries are built with nulls in place of absent catalogs and then
                        // filtered by the Where below; for example, with no MCP snapshot but an
                        // event-source snapshot the list holds two entries, typed-sdk then
                        // event-source, in that order.
                        kind = "typed-sdk",
                        snapshot = sdkSnapshot
                    },
                    mcpSnapshot is null
                        ? null
                        : new
                        {
                            kind = "mcp",
                            snapshot = mcpSnapshot
                        },
                    eventSourceSnapshot is null
                        ? null
                        : new
                        {
                            kind = "event-source",
                            snapshot = new
                            {
                                catalogVersion = eventSourceSnapshot.CatalogVersion,
                                eventTypes = eventSourceSnapshot.EventTypes.Select(eventType =>
                                    new
                                    {
                                        eventType.EventType,
                                        eventType.SchemaVersion,
                                        eventType.ProducerContributionId,
                                        eventType.PersistsPayload
                                    })
                            }
                        }
                }.Where(catalog => catalog is not null)
            });
        });
        // Returns the store's health snapshot for the account wrapped under a
        // "workflow-runtime-health" kind; the injected store is the only data source.
        app.MapGet("/vnext/workflow/health", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            return Results.Ok(new
            {
                kind = "workflow-runtime-health",
                health = await store.SnapshotAsync(
                    authResult.EffectiveAccountId,
                    cancellationToken)
            });
        });
        // Validates a draft workflow definition without storing it: it builds a
        // WorkflowAuthoringValidationRequest from the body and returns the compiler's diagnostics
        // and IR digest.
        app.MapPost("/vnext/workflow/validate", async (
            HttpContext http,
            DeviceAuthService auth,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            // The body is expected as
            // {"source":{"definition":…,"draftRevision":n},"scope":{"tenantId":…,"projectId":…,"resourceBundleDigest":…}};
            // null-conditional access lets any missing level fall through to the single 400 below.
            var body = await ReadStrictObjectAsync(http, cancellationToken);
            var source = body?["source"]?.AsObject();
            var scope = body?["scope"]?.AsObject();
            var definition = source?["definition"];
            var draftRevisionNode = source?["draftRevision"];
            var tenant = scope?["tenantId"];
            var project = scope?["projectId"];
            var resourceBundleDigest = scope?["resourceBundleDigest"];
            // Rejects the request unless the definition exists and converts to a JsonElement,
            // draftRevision is a JSON value readable as a positive long, and all three scope
            // fields are non-null JSON values; for example draftRevision 0 or "abc" gives 400,
            // while 3 passes.
            if (definition is null ||
                draftRevisionNode is not JsonValue draftRevisionValue ||
                tenant is not JsonValue { } || project is not JsonValue { } ||
                resourceBundleDigest is not JsonValue { } ||
                !draftRevisionValue.TryGetValue<long>(out var draftRevision) ||
                draftRevision <= 0 ||
                !JsonSemantics.TryToJsonElement(definition, out var definitionElement))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            // The workflow id is read from the definition's "id" property; a JSON null there
            // becomes an empty string.
            var request = new WorkflowAuthoringValidationRequest(
                new WorkflowAuthoringDraftSource(definitionElement, draftRevision),
                definitionElement.GetProperty("id").GetString() ?? string.Empty,
                new WorkflowScope(
                    tenant.GetValue<string>(),
                    project.GetValue<string>(),
                    resourceBundleDigest.GetValue<string>()),
                WorkflowValidationMode.Update);
            // A new compiler instance is created for each request, so validations share no
            // compiler state.
            var result = new WorkflowAuthoringCompiler().Validate(request);
            return Results.Ok(new WorkflowAuthoringValidationResultApplicationObject(
                result.Diagnostics.ToList(),
                result.IrDigest));
        });
    }

    /// <summary>
    /// Registers the TypeScript check route, which runs the toolchain inside a store read for the
    /// named definition.
    /// </summary>
    private static void MapTypeScriptRoutes(WebApplication app)
    {
        app.MapPost("/vnext/workflow/definitions/{definitionId}/typescript/check", async (
            HttpContext http,
            string definitionId,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            WorkflowVNextTypeScriptToolchain toolchain,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var body = await ReadStrictObjectAsync(http, cancellationToken);
            // Both "source" and "request" must be JSON objects; the request is parsed by
            // WorkflowVNextSemanticActions.TryReadRequest against the route's definitionId, and a
            // failure in either step returns the same invalid_request 400.
            if (body?["source"] is not JsonObject sourceNode ||
                !JsonSemantics.TryToJsonElement(sourceNode, out var source))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }
            if (body["request"] is not JsonObject requestNode ||
                !WorkflowVNextSemanticActions.TryReadRequest(requestNode, definitionId, out var request))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            // The store receives the parsed request and source plus a callback; the callback uses
            // only the connection handed to it and checks the route's definitionId and source with
            // the toolchain, and whatever the store returns is sent back as-is.
            var result = await store.ReadAsync(
                authResult.EffectiveAccountId,
                request,
                source,
                (connection, _, _) =>
                    toolchain.CheckAsync(connection, definitionId, source, cancellationToken),
                cancellationToken);
            return Results.Ok(result);
        });
    }

    /// <summary>
    /// Registers the route that delivers a signal to a waiting point of a workflow instance.
    /// </summary>
    private static void MapWaitRoutes(WebApplication app)
    {
        // Signals wait waitId on instance instanceId; the body must carry five string fields plus
        // a "payload" property, and the store decides whether the signal is accepted.
        app.MapPost("/vnext/workflow/instances/{instanceId}/waits/{waitId}/signal", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            string instanceId,
            string waitId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            JsonObject? body;
            // Unlike the other POST handlers, this one turns a JsonException from body parsing
            // into a 400 instead of letting it propagate.
            try
            {
                body = await ReadStrictObjectAsync(http, cancellationToken);
            }
            catch (JsonException)
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }
            var submissionId = ReadSignalString(body, "submissionId");
            var nodeId = ReadSignalString(body, "nodeId");
            var idempotencyKey = ReadSignalString(body, "idempotencyKey");
            var payloadHash = ReadSignalString(body, "signalPayloadHash");
            var payloadSchemaVersion = ReadSignalString(body, "payloadSchemaVersion");
            // Each of the five fields must come back non-null from ReadSignalString, and "payload"
            // must be present as a property; a payload written as JSON null still passes, because
            // TryGetPropertyValue returns true with a null node.
            if (submissionId is null ||
                nodeId is null ||
                idempotencyKey is null ||
                payloadHash is null ||
                payloadSchemaVersion is null ||
                !body!.TryGetPropertyValue("payload", out var signalPayloadNode))
            {
                return Results.BadRequest(new { error = "invalid_request" });
            }

            try
            {
                // The idempotency key, payload hash and schema version go to the store along with
                // the raw payload node.
                var response = await store.SignalWaitAsync(
                    authResult.EffectiveAccountId,
                    instanceId,
                    waitId,
                    submissionId,
                    nodeId,
                    payloadHash,
                    payloadSchemaVersion,
                    idempotencyKey,
                    signalPayloadNode,
                    cancellationToken);
                return Results.Ok(response);
            }
            catch (WorkflowVNextSignalContractException ex)
            {
                return Results.Conflict(new { error = ex.Error });
            }
            catch (InvalidOperationException ex) when (ex.Message == "signal.submission_conflict")
            {
                return Results.Conflict(new { error = ex.Message });
            }
        });
    }


    /// <summary>
    /// Returns the text only when the node is a JSON value holding a string; numbers, booleans,
    /// objects, arrays and null all give null, so {"a":5} read at "a" yields null rather than "5".
    /// </summary>
    internal static string? AsStringOrNull(JsonNode? value)
        => value is JsonValue scalar && scalar.TryGetValue<string>(out var text) ? text : null;


    /// <summary>
    /// Registers the extension-node catalog read plus the routes that bind a draft node to an
    /// installed extension tool and read or update that binding's configuration.
    /// </summary>
    private static void MapExtensionNodeRoutes(WebApplication app)
    {
        // Lists the extension tools available as workflow nodes; the optional definitionId query
        // parameter picks the context for ResolveExtensionToolSelections.
        app.MapGet("/vnext/workflow/extension-nodes", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            IInstalledPackageDirectory packages,
            IInstalledContributionInvoker invoker,
            string? definitionId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            // A missing or whitespace-only definitionId is replaced by the fixed context
            // "workflow-vnext-extension-catalog", so the general catalog and a per-definition
            // catalog can differ.
            var selections = await ResolveExtensionToolSelections(
                packages,
                invoker,
                authResult.EffectiveAccountId,
                string.IsNullOrWhiteSpace(definitionId) ? "workflow-vnext-extension-catalog" : definitionId!,
                cancellationToken);
            return Results.Ok(new
            {
                kind = "workflow-extension-node-catalog",
                tools = selections.Select(item => new
                {
                    selectionId = item.SelectionId,
                    packageId = item.Package.PackageId,
                    packageVersion = item.Package.Version,
                    packageDigest = item.Package.PackageDigest,
                    contributionId = item.Tool.ContributionId,
                    title = item.Tool.Title,
                    description = item.Tool.Description,
                    requiresConfirmation = item.Tool.RequiresConfirmation,
                    risks = item.Tool.Risks,
                    inputSchema = item.Tool.InputSchema,
                    annotations = item.Tool.Annotations
                })
            });
        });

        // Binds one draft node to an extension tool chosen by selectionId; the selection must be
        // among those resolved for this definition, which is what the conflict codes below report.
        app.MapPut("/vnext/workflow/definitions/{definitionId}/draft/nodes/{nodeId}/extension-binding", async (
            HttpContext http,
            DeviceAuthService auth,
            WorkflowVNextStore store,
            IInstalledPackageDirectory packages,
            IInstalledContributionInvoker invoker,
            IHostSecretService secrets,
            string definitionId,
            string nodeId,
            CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            // selectionId must be a JSON string; a missing body, a missing field or a non-string
            // value all give the same 400.
            var body = await ReadStrictObjectAsync(http, cancellationToken);
            if (body is null ||
                body["selectionId"] is not JsonValue selectionValue ||
                !selectionValue.TryGetValue<string>(out var selectionId))
            {
                return Results.BadRequest(new { error = "workflow_extension_selection_invalid" });
            }

            // Selections are resolved again on every bind rather than trusted from an earlier
            // catalog response, so a tool no longer offered for this definition cannot be bound.
            var selections = await ResolveExtensionToolSelections(
                packages,
                invoker,
                authResult.EffectiveAccountId,
                definitionId,
                cancellationToken);
            // SingleOrDefault throws if two selections share the id, so resolved selection ids
            // must be unique.
            var selection = selections.SingleOrDefault(item => item.SelectionId == selectionId);
            if (selection is null)
            {
                // An unknown selectionId is reported as a missing grant (409), not as a bad
                // request.
                return Results.Conflict(new { error = "extension_grant_missing" });
            }

            // Tools that require confirmation are refused here with 409; binding them is not
            // possible through this route.
            if (selection.Tool.RequiresConfirmation)
            {
                return Results.Conflict(new { error = "workflow_extension_confirmation_required" });
            }

            // Absent or non-object "properties" fall back to an empty object, so they are
            // optional.
            var properties = body["properties"] as JsonObject ?? new JsonObject();
            WorkflowExtensionNodeBindingRecord binding;
            try
            {
                binding = await store.BindExtensionNodeAsync(
                    authResult.EffectiveAccountId,
                    definitionId,
                    nodeId,
                    selection.Package,
                    selection.Tool,
                    properties,
                    cancellationToken);
            }
            catch (WorkflowVNextBindingConflictException ex)
            {
                // Binding conflicts are turned into a response by StableBindingConflict, whose
                // result is returned unchanged.
                return await StableBindingConflict(ex);
            }
            catch (WorkflowExtensionNodeValidationException)
            {
                return Results.Conflict(new { error = "extension_node_validation_failed" });
            }
            catch (InvalidOperationException ex) when (ex.Message == "workflow_definition_not_draft")
            {
                return Results.Conflict(new { error = ex.Message });
            }

            // The response reports the binding together with the new draft revision and etags;
            // secrets are reported through WorkflowExtensionNodeSecrets.Metadata rather than from
            // the properties sent in.
            return Results.Ok(new
            {
                kind = "workflow-extension-node-binding",
                bindingId = binding.BindingId,
                nodeId,
                packageDigest = binding.PackageDigest,
                contributionId = binding.ContributionId,
                draftRevision = binding.DraftRevision,
                draftEtag = binding.DraftEtag,
                configurationEtag = binding.ConfigurationEtag,
                configuration = binding.Configuration,
                inputSchema = binding.InputSchema,
                secrets = WorkflowExtensionNodeSecrets.Metadata(
                    binding,
                    secrets)
            });
        });

        // Reads a node's extension configuration; a node with no binding gives 404.
        app.MapGet(
            "/vnext/workflow/definitions/{definitionId}/draft/nodes/{nodeId}/extension-configuration",
            async (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore store,
                IInstalledPackageDirectory packages,
                IInstalledContributionInvoker invoker,
                IHostSecretService secrets,
                string definitionId,
                string nodeId,
                CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var binding = await store.GetExtensionNodeBindingAsync(
                authResult.EffectiveAccountId,
                definitionId,
                nodeId,
                cancellationToken);
            if (binding is null)
            {
                return Results.NotFound();
            }

            // CurrentBindingStatus is awaited as an argument before the DTO builder runs, so the
            // status reflects the installed packages and grants at the moment of this request.
            return Results.Ok(await BindingConfigurationDtoAsync(
                binding,
                secrets,
                await CurrentBindingStatus(packages, invoker, authResult.EffectiveAccountId, definitionId, binding, cancellationToken),
                packages,
                invoker,
                authResult.EffectiveAccountId,
                definitionId,
                cancellationToken));
        });

        // Updates a bound node's configuration using optimistic concurrency: the client must send
        // the configurationEtag it last read, along with the full configuration object.
        app.MapPut(
            "/vnext/workflow/definitions/{definitionId}/draft/nodes/{nodeId}/extension-configuration",
            async (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore store,
                IInstalledPackageDirectory packages,
                IInstalledContributionInvoker invoker,
                IHostSecretService secrets,
                string definitionId,
                string nodeId,
                CancellationToken cancellationToken) =>
        {
            if (await auth.RequireAccountAsync(http) is not { } authResult)
            {
                return Results.Unauthorized();
            }

            var body = await ReadStrictObjectAsync(http, cancellationToken);
            // The etag must be a JSON string; an absent body or etag gives the etag_required 400
            // before the configuration is looked at.
            if (body?["configurationEtag"] is not JsonValue etagValue ||
                !etagValue.TryGetValue<string>(out var configurationEtag))
            {
                return Results.BadRequest(new { error = "workflow_extension_configuration_etag_required" });
            }

            if (body["configuration"] is not JsonObject configuration)
            {
                return Results.BadRequest(new { error = "workflow_extension_configuration_invalid" });
            }

            try
            {
                // Argument evaluation awaits ValidateCurrentExtensionBindingsAsync before the
                // update call is made, and because both run inside the try block, their known
                // exceptions map to the same responses.
                var binding = await store.UpdateExtensionNodeConfigurationAsync(
                    authResult.EffectiveAccountId,
                    definitionId,
                    nodeId,
                    configurationEtag,
                    configuration,
                    await ValidateCurrentExtensionBindingsAsync(
                        store,
                        packages,
                        invoker,
                        secrets,
                        authResult.EffectiveAccountId,
                        definitionId,
                        cancellationToken),
                    cancellationToken);
                // After a successful update the status is written as the literal "ready" instead
                // of being recomputed as the GET route does.
                return Results.Ok(await BindingConfigurationDtoAsync(
                    binding,
                    secrets,
                    "ready",
                    packages,
                    invoker,
                    authResult.EffectiveAccountId,
                    definitionId,
                    cancellationToken));
            }
            catch (WorkflowVNextBindingConflictException ex)
            {
                // On a binding conflict the current binding is read again so that an etag mismatch
                // can report the server's present state.
                var currentBinding = await store.GetExtensionNodeBindingAsync(
                    authResult.EffectiveAccountId,
                    definitionId,
                    nodeId,
                    cancellationToken);
                var direct = await StableBindingConflict(ex);
                // For "workflow_authoring_etag_mismatch" with an existing binding, the 409 carries
                // the current etags, revision and configuration, letting the client merge and
                // retry; every other conflict returns StableBindingConflict's response, which is
                // computed in both cases.
                return ex.Error == "workflow_authoring_etag_mismatch" && currentBinding is not null
                    ? Results.Conflict(new
                    {
                        error = ex.Error,
                        currentConfigurationEtag = currentBinding.ConfigurationEtag,
                        currentDraftEtag = currentBinding.DraftEtag,
                        currentDraftRevision = currentBinding.DraftRevision,
                        currentConfiguration = currentBinding.Configuration
                    })
                    : direct;
            }
            catch (WorkflowExtensionNodeValidationException ex)
            {
                // Validation failures on update expose the exception's Reason as the error code,
                // whereas the bind route uses one fixed code.
                return Results.Conflict(new { error = ex.Reason });
            }
            catch (InvalidOperationException ex) when (ex.Message == "workflow_definition_not_draft")
            {
                return Results.Conflict(new { error = ex.Message });
            }
        });
    }


    /// <summary>
    /// Pairs the id a client uses to pick a tool with the installed package and tool it stands for;
    /// the catalog route projects it to JSON and the bind route matches it by SelectionId.
    /// </summary>
    private sealed record ExtensionToolSelection(
        string SelectionId,
        InstalledPackage Package,
        InstalledContributionTool Tool);
}
