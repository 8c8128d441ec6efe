using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{

    private static void MapDebugRoutes(WebApplication app)
    {
        app.MapGet(
            "/vnext/workflow/definitions/{definitionId}/draft/debug/runs",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string definitionId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var runs = await workflows.ListDebugRunSummariesAsync(
                    claims.AccountId, definitionId, cancellationToken);
                // Runs that fail the visibility check are dropped from the list rather than
                // failing the request. Each run costs one sequential check.
                var visible = new List<WorkflowVNextDebugRunSummaryRecord>();
                foreach (var run in runs)
                {
                    var check = await WorkflowVNextObservabilityPlane.AuthorizeRunVisibilityAsync(
                        workflows, claims.AccountId, claims, run.RunId, cancellationToken);
                    if (check.Failure is null) visible.Add(run);
                }
                return Results.Json(new { runs = visible });
            });

        app.MapGet(
            "/vnext/workflow/runs/{runId}/debug/source",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string runId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var check = await WorkflowVNextObservabilityPlane.AuthorizeRunVisibilityAsync(
                    workflows, claims.AccountId, claims, runId, cancellationToken);
                if (check.Failure is not null) return check.Failure;
                var source = await workflows.ResolveDebugSourceAsync(
                    claims.AccountId, runId, cancellationToken);
                return Results.Json(new { source = source });
            });

        app.MapGet(
            "/vnext/workflow/runs/{runId}/debug",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string runId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var snapshot = await workflows.GetDebugAsync(claims.AccountId, runId, cancellationToken);
                // A missing snapshot returns 404 before any principal check runs.
                if (snapshot is null)
                    return Results.NotFound(new { error = "debug_run_not_found" });
                var binding = await workflows.FindBindingByDefinitionAsync(
                    snapshot.ContributionId, snapshot.DefinitionId,
                    snapshot.DefinitionRevision, snapshot.DeploymentId, cancellationToken);
                // Without a binding, the caller is its own control principal, so only the
                // administrative check can refuse it.
                var control = binding is not null ? binding.ControlPrincipalId : claims.PrincipalId;
                // The caller must be administrative and also be the control principal itself. A
                // refusal is answered with 400, not 403.
                var allowed = WorkflowVNextOctopusPrincipalAdmission.IsAdministrativePrincipal(claims.AccountId, control)
                    && claims.PrincipalId == control;
                if (!allowed)
                    return Results.Json(
                        new { error = "control_workspace_bearer_required" },
                        statusCode: StatusCodes.Status400BadRequest);
                var detail = await workflows.ReadDebugAsync(claims.AccountId, runId, cancellationToken);
                return Results.Json(detail);
            });

        app.MapGet(
            "/vnext/workflow/runs/{runId}/debug/inspect",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string runId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var check = await WorkflowVNextObservabilityPlane.AuthorizeRunVisibilityAsync(
                    workflows, claims.AccountId, claims, runId, cancellationToken);
                if (check.Failure is not null) return check.Failure;
                var detail = await workflows.ReadDebugAsync(claims.AccountId, runId, cancellationToken);
                return Results.Json(DebugProjectionForClaims(detail, claims));
            });

        app.MapGet(
            "/vnext/workflow/runs/{runId}/debug/subscribe",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string runId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var check = await WorkflowVNextObservabilityPlane.AuthorizeRunVisibilityAsync(
                    workflows, claims.AccountId, claims, runId, cancellationToken);
                if (check.Failure is not null) return check.Failure;
                // The client's query string, without its leading '?', is passed after the watch
                // line. With no query the text is "watch: true\n\n".
                var query = string.IsNullOrWhiteSpace(http.Request.QueryString.Value)
                    ? string.Empty : http.Request.QueryString.Value!.TrimStart('?');
                // Set here because headers can't change once the stream result starts writing the
                // body.
                http.Response.Headers["Cache-Control"] = "no-store";
                return new WorkflowVNextProjectionStreamResult(web =>
                    web.StreamWorkflowVNextProjectionAsync(
                        claims.AccountId, runId, $"watch: true\n{query}\n", cancellationToken));
            });

        app.MapPost(
            "/vnext/workflow/runs/{runId}/debug",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string runId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var check = await WorkflowVNextObservabilityPlane.AuthorizeRunVisibilityAsync(
                    workflows, claims.AccountId, claims, runId, cancellationToken);
                if (check.Failure is not null) return check.Failure;
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                var kind = ReadDebugString(body, "command") ?? "";
                var write = ReadDebugWrite(body, http, kind, interactive: check.Interactive);
                var result = await workflows.ApplyDebugCommandAsync(claims.AccountId, runId, write, cancellationToken);
                return Results.Json(result);
            });
    }

    /// <summary>
    /// UnsafeTargets is null when the property is absent or not an array. It is an empty list when
    /// the array holds no non-blank strings, so callers can tell "not sent" from "sent empty".
    /// Unlisted fields default to: durable boundary true, branch count 1, other flags false.
    /// </summary>
    private static WorkflowVNextDebugWrite ReadDebugWrite(
        JsonObject body, HttpContext http, string kind, bool interactive)
    {
        IReadOnlyList<string>? unsafeTargets = null;
        if (body?["unsafeTargets"] is JsonArray acknowledged)
        {
            var list = new List<string>();
            foreach (var node in acknowledged)
            {
                if (node is JsonValue value && value.TryGetValue<string>(out var target)
                    && !string.IsNullOrWhiteSpace(target))
                    list.Add(target);
            }
            unsafeTargets = list;
        }
        return new WorkflowVNextDebugWrite(
            Kind: !string.IsNullOrWhiteSpace(kind) ? kind : ReadDebugString(body, "command") ?? "",
            CommandId: ReadDebugCommandId(body, http),
            DebuggerId: ReadDebugString(body, "debuggerId"),
            NodeId: ReadDebugString(body, "nodeId"),
            NodeKind: ReadDebugString(body, "nodeKind"),
            HttpMethod: ReadDebugString(body, "httpMethod"),
            AttemptState: ReadDebugString(body, "attemptState"),
            UnsafeTargets: unsafeTargets,
            AtDurableBoundary: ReadDebugBoolean(body, "atDurableBoundary") ?? true,
            InFlight: ReadDebugBoolean(body, "inFlight") ?? false,
            ConfirmSideEffects: ReadDebugBoolean(body, "confirmSideEffects") ?? false,
            ConfirmationToken: ReadDebugString(body, "confirmationToken"),
            EffectStatus: ReadDebugString(body, "effectStatus"),
            ServiceActivation: ReadDebugBoolean(body, "serviceActivation") ?? false,
            ParallelBranchCount: ReadDebugInteger(body, "parallelBranchCount") ?? 1,
            GraphRevision: ReadDebugInteger(body, "graphRevision"),
            RunKind: ReadDebugString(body, "runKind"),
            Interactive: interactive,
            Values: body?["values"],
            Variables: body?["variables"],
            Ports: body?["ports"]);
    }

    /// <summary>
    /// A non-blank commandId in the body wins, returned untrimmed. Otherwise the Idempotency-Key
    /// header is used, trimmed. A blank header gives null.
    /// </summary>
    private static string? ReadDebugCommandId(JsonObject body, HttpContext http)
    {
        var explicitId = ReadDebugString(body, "commandId");
        if (!string.IsNullOrWhiteSpace(explicitId)) return explicitId;
        var header = http.Request.Headers["Idempotency-Key"].ToString();
        return string.IsNullOrWhiteSpace(header) ? null : header.Trim();
    }

    /// <summary>
    /// Only JSON strings count. Numbers, booleans and objects give null, and strings are not
    /// trimmed.
    /// </summary>
    private static string? ReadDebugString(JsonObject? body, string name)
    {
        if (body is not null && body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value && value.TryGetValue<string>(out var text))
            return text;
        return null;
    }

    private static bool? ReadDebugBoolean(JsonObject? body, string name)
    {
        if (body is not null && body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value && value.TryGetValue<bool>(out var flag))
            return flag;
        return null;
    }

    /// <summary>
    /// TryGetValue&lt;int&gt; fails for fractions and for values outside Int32, such as 3.5 or
    /// 2147483648. Those read as null, so the caller's default applies.
    /// </summary>
    private static int? ReadDebugInteger(JsonObject? body, string name)
    {
        if (body is not null && body.TryGetPropertyValue(name, out var node) &&
            node is JsonValue value && value.TryGetValue<int>(out var number))
            return number;
        return null;
    }

    private static void MapDraftDebugRoutes(WebApplication app)
    {
        app.MapPost(
            "/vnext/workflow/definitions/{definitionId}/draft/debug",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                WorkflowVNextSdkActionExecutor sdkActions,
                IInstalledPackageDirectory installedPackages,
                IInstalledContributionInvoker? invoker,
                IHostSecretService? hostSecrets,
                string definitionId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                var kind = ReadDebugString(body, "command") ?? "";
                // Bridge commands don't run the debugger. They create a confirm/reject human task
                // assigned to the caller and return an emit signal describing it.
                if (WorkflowVNextDebuggerEngine.RequiresApplicationBridge(kind))
                {
                    var principal = HumanPrincipal(claims);
                    if (!WorkflowVNextFirstPartyApplicationBridgeAdmission.IsMicrosoftApplication(
                            principal, claims.UserParticipant, authenticated: true))
                        return Results.Json(new { error = "forbidden" },
                            statusCode: StatusCodes.Status403Forbidden);
                    // The timeout is 10 seconds when absent or not an Int32.
                    var timeoutSeconds = body?["timeoutSeconds"] is JsonValue timeoutValue &&
                        timeoutValue.TryGetValue<int>(out var timeout) ? timeout : 10;
                    // A fresh 32-hex-digit id per request ties the task's RunId, both idempotency
                    // keys and the signal's correlationId together.
                    var order = Guid.NewGuid().ToString("N");
                    var created = await workflows.CreateHumanTaskAsync(
                        claims.AccountId, definitionId, new()
                        {
                            RunId = $"application-debug-bridge:{order}:request",
                            NodeId = "application-debugger-bridge",
                            TaskKind = "application-debug-choice",
                            Prompt = "Debugger.choose is waiting for a response.",
                            BoundaryIdempotencyKey = $"application-debug-bridge-task-{order}",
                            IdempotencyKey = $"application-debug-bridge-task-{order}",
                            Assignment = new() { Type = "user", Id = principal.PrincipalId },
                            TimeoutSeconds = timeoutSeconds,
                            Choices =
                            [
                                new() { Id = "confirmed", Label = "Confirmed", ValueKind = "confirmation" },
                                new() { Id = "rejected", Label = "Rejected", ValueKind = "confirmation" }
                            ]
                        }, cancellationToken);
                    var response = new
                    {
                        id = created.Record.Id,
                        kind = "human_task",
                        accountId = created.Record.AccountId,
                        definitionId = created.Record.DefinitionId,
                        runId = created.Record.RunId,
                        nodeId = created.Record.NodeId,
                        taskKind = created.Record.TaskKind,
                        status = created.Record.Status,
                        version = created.Record.Version,
                        choices = created.Record.Choices.Select(choice => new
                        {
                            id = choice.Id,
                            label = choice.Label,
                            valueKind = choice.ValueKind
                        }),
                        expiresAt = created.Record.ExpiresAt,
                        replayed = created.Replayed
                    };
                    return Results.Json(
                        new
                        {
                            _order = order,
                            kind = "emit",
                            signal = new
                            {
                                accountId = claims.AccountId,
                                applicationId = claims.ApplicationId,
                                deviceId = "microsoft-code",
                                deviceClass = "client",
                                channel = "application.debugger.bridge.prompt",
                                eventName = "selection-requested",
                                correlationId = order,
                                value = response
                            }
                        },
                        statusCode: created.Replayed ? StatusCodes.Status200OK : StatusCodes.Status201Created);
                }
                // Non-bridge commands must pass the capability check as non-interactive and
                // non-bridge before the draft is debugged.
                WorkflowVNextDevelopmentDebuggerCapabilities.Assert(
                    kind, interactive: false, applicationBridge: false);
                var result = workflows.DebugDefinition(
                    claims.AccountId,
                    definitionId,
                    new WorkflowVNextDebugWrite(
                        Kind: kind,
                        CommandId: ReadDebugCommandId(body, http),
                        DebuggerId: ReadDebugString(body, "debuggerId"),
                        NodeId: ReadDebugString(body, "nodeId"),
                        NodeKind: ReadDebugString(body, "nodeKind"),
                        HttpMethod: ReadDebugString(body, "httpMethod"),
                        AttemptState: ReadDebugString(body, "attemptState"),
                        UnsafeTargets: null,
                        AtDurableBoundary: ReadDebugBoolean(body, "atDurableBoundary") ?? true,
                        InFlight: ReadDebugBoolean(body, "inFlight") ?? false,
                        ConfirmSideEffects: ReadDebugBoolean(body, "confirmSideEffects") ?? false,
                        ConfirmationToken: ReadDebugString(body, "confirmationToken"),
                        EffectStatus: ReadDebugString(body, "effectStatus"),
                        ServiceActivation: ReadDebugBoolean(body, "serviceActivation") ?? false,
                        ParallelBranchCount: ReadDebugInteger(body, "parallelBranchCount") ?? 1,
                        GraphRevision: ReadDebugInteger(body, "graphRevision"),
                        RunKind: ReadDebugString(body, "runKind"),
                        Interactive: false,
                        Values: body?["values"],
                        Variables: body?["variables"],
                        Ports: body?["ports"])
                    {
                        // The execution state is built when at least one of the optional services
                        // is registered.
                        ExecutionState = (invoker is null && hostSecrets is null)
                            ? null
                            : new WorkflowVNextExecutionState
                            {
                                PackageDirectory = installedPackages,
                                Invoker = invoker,
                                Actions = sdkActions,
                                HostSecrets = hostSecrets!
                            }
                    });
                return Results.Json(result);
            });
    }

    private static void MapDraftTestRoutes(WebApplication app)
    {
        app.MapPost(
            "/vnext/workflow/definitions/{definitionId}/draft/test",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string definitionId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var body = await ReadDraftTestRequestAsync(http, cancellationToken);
                var request = JsonSerializer.Deserialize<WorkflowVNextDryRunRequest>(
                    body, WorkflowVNext.StableJson);
                if (request is null)
                    throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
                    {
                        new("invalid_draft_test_request", "Draft test request could not be read.", "error", "/")
                    });
                // The dry run executes before the restore checks. A restore request with no view
                // still runs it, then fails validation.
                var result = workflows.DryRunDraft(claims.AccountId, definitionId, request);
                if (request.RestoreIntent)
                {
                    if (request.View is null)
                        throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
                        {
                            new("invalid_draft_test_request", "Saved graph projection is required to restore the viewer.", "error", "/view")
                        });
                    var saved = await workflows.SaveDraftAsync(
                        claims.AccountId,
                        definitionId,
                        new WorkflowVNextSaveRequest
                        {
                            GraphRevision = request.GraphRevision,
                            Expected = request.ExpectedOutputs.ValueKind == JsonValueKind.Object
                                ? request.ExpectedOutputs.Clone()
                                : JsonSerializer.SerializeToElement(new JsonObject(), WorkflowVNext.StableJson),
                            Variables = request.Variables,
                            View = request.View.Value.Clone()
                        },
                        cancellationToken);
                    // 201 when the draft save wrote something, 200 otherwise. The dry-run result
                    // is the body either way.
                    return Results.Json(result, statusCode: saved.Saved
                        ? StatusCodes.Status201Created
                        : StatusCodes.Status200OK);
                }
                return Results.Json(result);
            });
    }

    /// <summary>
    /// Reads the body under a 24 * 1024 = 24576 byte limit. A body of exactly 24576 bytes is
    /// accepted and 24577 is rejected. The Content-Length test rejects an oversized declared length
    /// early. The read loop still enforces the limit when the length is absent or smaller than the
    /// bytes actually sent.
    /// </summary>
    private static async Task<JsonObject> ReadDraftTestRequestAsync(HttpContext http, CancellationToken cancellationToken)
    {
        const int maxBytes = 24 * 1024;
        if (http.Request.ContentLength is > maxBytes)
            throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
            {
                new("dry_run_request_budget_exceeded", $"Draft test requests are limited to {maxBytes} bytes.", "error", "/")
            });
        await using var buffer = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var read = await http.Request.Body.ReadAsync(chunk, cancellationToken);
            if (read == 0) break;
            // Checked before writing, so the buffer never grows past maxBytes. For example, 24000
            // bytes already buffered plus a 4096-byte chunk gives 28096, which throws.
            if (buffer.Length + read > maxBytes)
                throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
                {
                    new("dry_run_request_budget_exceeded", $"Draft test requests are limited to {maxBytes} bytes.", "error", "/")
                });
            await buffer.WriteAsync(chunk.AsMemory(0, read), cancellationToken);
        }
        // JsonDocument.Parse throws JsonException on an empty or malformed body, and that
        // exception is not wrapped in a validation diagnostic. MaxDepth 32 limits nesting before
        // any conversion to a JsonNode.
        using var document = JsonDocument.Parse(
            buffer.ToArray(),
            new JsonDocumentOptions { MaxDepth = 32 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
            {
                new("invalid_draft_test_request", "Draft test request must be a JSON object.", "error", "/")
            });
        // Re-parses the raw text into a mutable JsonObject, so the result doesn't depend on the
        // document, which is disposed when this method returns.
        return JsonNode.Parse(document.RootElement.GetRawText())!.AsObject();
    }

    internal static void MapWorkspaceFolderRoutes(WebApplication app)
    {
        app.MapGet(
            "/vnext/workflow/definitions/{definitionId}/folders",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                WorkflowVNextWorkspaceFoldersService folders,
                string definitionId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var response = await folders.GetAsync(claims.AccountId, definitionId, cancellationToken);
                return Results.Json(new
                {
                    exact = true, definitionId,
                    status = response.Status.ToString(),
                    manifest = response.Manifest
                });
            });
    }

    private static void MapHttpCredentialRoutes(WebApplication app)
    {
        app.MapPut(
            "/vnext/workflow/definitions/{definitionId}/http-credentials",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, WorkflowVNextHttpCredentialService credentials, string definitionId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                try
                {
                    using var body = await ReadBoundedJsonAsync(http, cancellationToken);
                    var root = body.RootElement;
                    // A missing host, a missing profileRef and a host absent from the draft all
                    // give the same 404. The response doesn't reveal which check failed.
                    if (!TryReadString(root, "host", out var host) ||
                        !TryReadString(root, "profileRef", out var profileRef) ||
                        !await DraftContainsHttpHostAsync(workflows, claims.AccountId, definitionId, host, cancellationToken))
                        return Results.Json(new { error = "workflow_http_credential_reference_unavailable" }, statusCode: StatusCodes.Status404NotFound);
                    // The template element belongs to the body document. It stays valid only while
                    // body is undisposed, so SaveAsync must complete inside this using scope.
                    JsonElement template = root.TryGetProperty("template", out var templateValue)
                        ? templateValue
                        : JsonDocument.Parse("""{"type":"passthrough"}""").RootElement;
                    var record = await credentials.SaveAsync(claims.AccountId, definitionId, host, profileRef, template, cancellationToken);
                    return Results.Json(new
                    {
                        accountId = record.AccountId,
                        definitionId = record.DefinitionId,
                        host = record.Host,
                        profileRef = record.ProfileRef,
                        templateKind = record.TemplateKind,
                        state = "configured",
                        version = record.Version
                    });
                }
                catch (InvalidOperationException exception)
                {
                    return CredentialError(exception);
                }
            });
        app.MapDelete(
            "/vnext/workflow/definitions/{definitionId}/http-credentials",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, WorkflowVNextHttpCredentialService credentials, string definitionId, CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                try
                {
                    using var body = await ReadBoundedJsonAsync(http, cancellationToken);
                    if (!TryReadString(body.RootElement, "host", out var host))
                        return Results.Json(new { error = "missing_workflow_http_credential_host" }, statusCode: StatusCodes.Status400BadRequest);
                    await credentials.DeleteAsync(claims.AccountId, definitionId, host, cancellationToken);
                    return Results.Json(new { removed = true });
                }
                catch (InvalidOperationException exception)
                {
                    return CredentialError(exception);
                }
            });
    }

    /// <summary>
    /// Same bounded read as the draft test reader, with a 20 * 1024 = 20480 byte limit. Overflow
    /// throws InvalidOperationException carrying a code that CredentialError maps to 400.
    /// </summary>
    private static async Task<JsonDocument> ReadBoundedJsonAsync(HttpContext http, CancellationToken cancellationToken)
    {
        if (http.Request.ContentLength is > 20 * 1024)
            throw new InvalidOperationException("workflow_http_credential_request_too_large");
        await using var material = new MemoryStream();
        var chunk = new byte[4096];
        while (true)
        {
            var count = await http.Request.Body.ReadAsync(chunk, cancellationToken);
            if (count == 0) break;
            if (material.Length + count > 20 * 1024)
                throw new InvalidOperationException("workflow_http_credential_request_too_large");
            await material.WriteAsync(chunk.AsMemory(0, count), cancellationToken);
        }
        // The writes left the position at the end of the stream. Without this reset, ParseAsync
        // would see no input and fail.
        material.Position = 0;
        return await JsonDocument.ParseAsync(material, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Whitespace-only strings are treated as missing. The returned text is not trimmed.
    /// </summary>
    private static bool TryReadString(JsonElement value, string propertyName, out string text)
    {
        if (value.TryGetProperty(propertyName, out var property) &&
            property.ValueKind == JsonValueKind.String &&
            !string.IsNullOrWhiteSpace(property.GetString()))
        {
            text = property.GetString()!;
            return true;
        }
        text = string.Empty;
        return false;
    }

    /// <summary>
    /// Admits a credential only for a host that an HTTP node in the saved draft actually calls. The
    /// host is compared after canonicalisation; the scheme, port and path are not compared.
    /// </summary>
    private static async Task<bool> DraftContainsHttpHostAsync(
        WorkflowVNextStore workflows, string accountId, string definitionId,
        string requestedHost, CancellationToken cancellationToken)
    {
        string canonicalHost;
        try
        {
            // A host that CanonicalHost rejects is reported as not present, so the caller answers
            // 404 instead of a host_invalid 400.
            canonicalHost = WorkflowVNextHttpCredentialService.CanonicalHost(requestedHost);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
        var draft = await workflows.GetDraftAsync(accountId, definitionId, cancellationToken);
        // A missing draft, or a graph without a nodes array, means no host is admitted.
        if (draft is null || draft.Graph.ValueKind != JsonValueKind.Object ||
            !draft.Graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
            return false;
        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object)
                continue;
            // GetString throws InvalidOperationException when kind or operation is present but not
            // a JSON string or null. The PUT handler then routes that exception through
            // CredentialError.
            var kind = node.TryGetProperty("kind", out var kindValue) ? kindValue.GetString() : null;
            var usesHttpRequest = kind == "http-request" ||
                (kind == "sdk-action" && node.TryGetProperty("operation", out var operation) &&
                    operation.GetString() == "http.request");
            // Nodes without an absolute string URL are skipped rather than failing the search.
            if (!usesHttpRequest ||
                !node.TryGetProperty("url", out var url) ||
                url.ValueKind != JsonValueKind.String ||
                !Uri.TryCreate(url.GetString(), UriKind.Absolute, out var destination))
                continue;
            // IdnHost yields the ASCII (punycode) form of internationalised names, for example
            // "bücher.example" becomes "xn--bcher-kva.example". The canonical host must be in that
            // form to match.
            if (string.Equals(destination.IdnHost, canonicalHost, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the listed codes are echoed back to the client. Any other InvalidOperationException
    /// message becomes workflow_http_credential_unavailable with 503, so a new error code must be
    /// added here to reach the client. reference_unavailable maps to 404, and every other listed
    /// code maps to 400.
    /// </summary>
    private static IResult CredentialError(InvalidOperationException exception)
    {
        var error = exception.Message switch
        {
            "workflow_http_credential_value_invalid" => "workflow_http_credential_value_invalid",
            "workflow_http_credential_reference_invalid" => "workflow_http_credential_reference_invalid",
            "workflow_http_credential_reference_unavailable" => "workflow_http_credential_reference_unavailable",
            "workflow_http_credential_host_invalid" => "workflow_http_credential_host_invalid",
            "workflow_http_credential_identity_invalid" => "workflow_http_credential_identity_invalid",
            "workflow_credential_reference_unavailable" => "workflow_credential_reference_unavailable",
            "workflow_http_credential_request_too_large" => "workflow_http_credential_request_too_large",
            "workflow_http_credential_request_invalid" => "workflow_http_credential_request_invalid",
            _ => "workflow_http_credential_unavailable"
        };
        var status = error == "workflow_http_credential_unavailable" ? StatusCodes.Status503ServiceUnavailable :
            error == "workflow_http_credential_reference_unavailable" ? StatusCodes.Status404NotFound :
            StatusCodes.Status400BadRequest;
        return Results.Json(new { error }, statusCode: status);
    }


    private static void MapHumanTaskRoutes(WebApplication app)
    {
        app.MapGet(
            "/vnext/workflow/instances/{instanceId}/human-tasks",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string instanceId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var principal = HumanPrincipal(claims);
                // UI admission is checked before listing. The list itself is then filtered to
                // tasks visible to this principal.
                var uiAdmitted = await WorkflowVNextMaterializedSurfacePlane.AdmitUiAsync(
                    workflows, principal, claims.UserParticipant, authenticated: true, cancellationToken);
                if (!uiAdmitted)
                    return Results.Json(new { error = "forbidden" }, statusCode: StatusCodes.Status403Forbidden);
                var records = await workflows.ListVisibleHumanTasksAsync(claims.AccountId, instanceId, principal, cancellationToken);
                return Results.Json(new { tasks = records.Select(record => PublicHumanAction(record, principal, review: null)) });
            });
        app.MapPost(
            "/vnext/workflow/runs/{runId}/human-tasks",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string runId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                var choices = new List<WorkflowVNextChoiceOptionRequest>();
                // Choices missing an id or a label are dropped without a diagnostic. valueKind
                // defaults to "confirmation".
                if (body?["choices"] is JsonArray choiceNodes)
                    foreach (var node in choiceNodes)
                    {
                        var id = ReadHumanString(node as JsonObject, "id");
                        var label = ReadHumanString(node as JsonObject, "label");
                        if (id is not null && label is not null)
                            choices.Add(new WorkflowVNextChoiceOptionRequest
                            {
                                Id = id,
                                Label = label,
                                Description = ReadHumanString(node as JsonObject, "description"),
                                ValueKind = ReadHumanString(node as JsonObject, "valueKind") ?? "confirmation",
                                InputSchema = node?["inputSchema"] is null ? null : JsonSerializer.SerializeToElement(node["inputSchema"], WorkflowVNext.StableJson)
                            });
                    }
                var created = await workflows.CreateHumanTaskAsync(
                    claims.AccountId,
                    null,
                    new WorkflowVNextHumanTaskRequest
                    {
                        RunId = runId,
                        NodeId = ReadHumanString(body, "nodeId") ?? "human-task",
                        TaskKind = ReadHumanString(body, "taskKind") ?? "user-choice",
                        Prompt = ReadHumanString(body, "prompt") ?? string.Empty,
                        ReviewArtifactKind = ReadHumanString(body, "reviewArtifactKind"),
                        ReviewArtifactReference = ReadHumanString(body, "reviewArtifactReference"),
                        BoundaryIdempotencyKey = ReadHumanString(body, "boundaryIdempotencyKey")
                            ?? ReadHumanString(body, "idempotencyKey"),
                        IdempotencyKey = ReadHumanString(body, "idempotencyKey"),
                        Assignment = new WorkflowVNextHumanAssignmentRequest
                        {
                            Type = ReadHumanString(body?["assignment"] as JsonObject, "type") ?? "user",
                            Id = ReadHumanString(body?["assignment"] as JsonObject, "id") ?? string.Empty,
                            Role = ReadHumanString(body?["assignment"] as JsonObject, "role"),
                            ApplicationId = ReadHumanString(body?["assignment"] as JsonObject, "applicationId")
                        },
                        Authorization = new WorkflowVNextHumanAuthorizationPolicy
                        {
                            ControllingPrincipalId = ReadHumanString(body?["authorization"] as JsonObject, "controllingPrincipalId"),
                            UserParticipants = body?["authorization"]?["userParticipants"] is JsonArray users ? users.Select(node => node?.ToString().Trim('"')).OfType<string>().ToArray() : null,
                            ApplicationParticipants = body?["authorization"]?["applicationParticipants"] is JsonArray apps ? apps.Select(node => node?.ToString().Trim('"')).OfType<string>().ToArray() : null
                        },
                        TimeoutSeconds = ReadHumanInteger(body, "timeoutSeconds") ?? 86400,
                        Choices = choices
                    },
                    cancellationToken);
                // 201 for a new task, 200 when the store reports a replay.
                return Results.Json(
                    PublicHumanAction(created.Record, HumanPrincipal(claims), review: null),
                    statusCode: created.Replayed ? StatusCodes.Status200OK : StatusCodes.Status201Created);
            });
        app.MapPost(
            "/vnext/workflow/human-tasks/{taskId}/respond",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string taskId,
                CancellationToken cancellationToken) =>
                await HandleHumanResponseAsync(http, auth, workflows, taskId, cancellationToken));
    }
    private static WorkflowVNextHumanPrincipal HumanPrincipal(DeviceAuthClaims claims) => new(
        claims.AccountId,
        claims.PrincipalId,
        null,
        claims.ApplicationId);
    private static string? ReadHumanString(JsonObject? body, string name) =>
        body is not null && body.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<string>(out var text)
            ? text
            : null;
    private static int? ReadHumanInteger(JsonObject? body, string name) =>
        body is not null && body.TryGetPropertyValue(name, out var node) && node is JsonValue value && value.TryGetValue<int>(out var number)
            ? number
            : null;
    /// <summary>
    /// The boolean is true exactly when Authorize returns no failure for this principal. Input
    /// schemas are cloned so the public record doesn't share elements with the stored task.
    /// </summary>
    private static WorkflowVNextHumanTaskActionRecord PublicHumanAction(
        WorkflowVNextHumanTaskRecord task, WorkflowVNextHumanPrincipal principal, WorkflowVNextHumanTaskReview? review) => new(
        task.Id,
        task.InstanceId,
        task.RunId,
        task.NodeId,
        task.TaskKind,
        task.Prompt,
        task.Choices.Select(choice => new WorkflowVNextEndpoints.WorkflowVNextHumanTaskChoiceOption(
            choice.Id,
            choice.Label,
            choice.ValueKind,
            choice.InputSchema?.Clone())).ToArray(),
        task.Status,
        task.Version,
        task.ExpiresAt,
        WorkflowVNextHumanTasks.Authorize(task.Authorization, task.Assignment, principal) is null,
        review);

    private static void MapInputRoutes(WebApplication app)
    {
        app.MapPost(
            "/vnext/workflow/runs/{runId}/retry-failed-node",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                IWorkflowMachineGateway machine,
                string runId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;

                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                if (body is null)
                    return Results.ValidationProblem(WorkflowVNextEndpointValidation.Error(
                        "/",
                        "invalid_failed_node_retry_request",
                        "The failed-node retry request must be a JSON object."));
                var retry = new WorkflowVNextFailedNodeRetryRequest
                {
                    NodeId = ReadNullableString(body, "nodeId"),
                    IdempotencyKey = ReadNullableString(body, "idempotencyKey")
                        ?? http.Request.Headers["Idempotency-Key"].ToString()
                };
                return Results.Json(await WorkflowVNextFailedNodeRetryService.AppendAsync(
                    workflows, machine, claims.AccountId, runId, retry, cancellationToken));
            });
        app.MapPost(
            "/vnext/workflow/instances/{instanceId}/run-inputs:validate",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string instanceId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                // The body takes priority over the query string. With neither, definitionId is an
                // empty string.
                var definitionId = ReadNullableString(body, "definitionId") ??
                    http.Request.Query["definitionId"].ToString();
                var running = await workflows.GetRunningRunAsync(
                    claims.AccountId, definitionId, instanceId, cancellationToken);
                if (running is null) return Results.NotFound();
                // Only the application the running instance is bound to may validate its inputs,
                // compared by ordinal string equality.
                if (!string.Equals(claims.ApplicationId, running.Binding.ApplicationId, StringComparison.Ordinal))
                    return Results.Json(new { error = "application_required" }, statusCode: StatusCodes.Status403Forbidden);
                // A schema that can't be profiled is reported with its own diagnostics as 422,
                // before any input is read.
                if (!WorkflowVNextInputInvoker.TryCreateSchemaProfile(
                        running.Registration.InputSchema, out var profile, out var schemaDiagnostics))
                    return Results.Json(new
                    {
                        diagnostics = schemaDiagnostics.Select(diagnostic => new
                        {
                            code = diagnostic.Code,
                            message = diagnostic.Message,
                            path = diagnostic.Path
                        })
                    }, statusCode: StatusCodes.Status422UnprocessableEntity);
                // A schema of kind None accepts anything, so the inputs are not read at all.
                if (profile.Kind == WorkflowVNextInputSchemaKind.None)
                    return Results.Json(new { ok = true, schema = new { kind = profile.Kind }, diagnostics = Array.Empty<string>() });
                // Precedence is inputs, then value, then the whole body. A body without either key
                // is validated as the input itself.
                var inputs = body?["inputs"] ?? body?["value"] ?? body;
                try
                {
                    var explicitExactInputs = body?["inputs"] ?? body?["value"];
                    // The input is cloned so filling in defaults never mutates the request body.
                    var value = explicitExactInputs?.DeepClone() ?? inputs?.DeepClone() ?? new JsonObject();
                    // Defaults fill only properties that are absent. A property sent as JSON null
                    // counts as present and keeps its null.
                    if (profile.HasDefaults && profile.Kind == WorkflowVNextInputSchemaKind.ClosedObject)
                    {
                        var properties = ((JsonObject)running.Registration.InputSchema!["properties"]!).AsObject();
                        var objectValue = value.AsObject();
                        foreach (var property in properties.ToArray())
                            if (!objectValue.TryGetPropertyValue(property.Key, out _) &&
                                property.Value is JsonObject definition &&
                                definition.ContainsKey("default"))
                                objectValue[property.Key] = definition["default"]!.DeepClone();
                        value = objectValue;
                    }
                    WorkflowVNextInputSchemaEvaluator.Validate(
                        profile, value.AsObject());
                    return Results.Json(new { ok = true, schema = new { kind = profile.Kind }, diagnostics = Array.Empty<string>() });
                }
                catch (WorkflowVNextInputSchemaException exception)
                {
                    return Results.Json(new { diagnostics = exception.Diagnostics.Select(diagnostic => new
                    {
                        code = diagnostic.Code,
                        message = diagnostic.Message,
                        path = diagnostic.Path
                    }) }, statusCode: StatusCodes.Status422UnprocessableEntity);
                }
            });

        app.MapPost(
            "/vnext/workflow/instances/{instanceId}/runs",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string instanceId,
                CancellationToken cancellationToken) =>
                await HandleInputRunAsync(http, auth, workflows, instanceId, cancellationToken));

        app.MapPost(
            "/vnext/workflow/instances/{instanceId}/enable",
            async Task<IResult> (
                HttpContext http,
                DeviceAuthService auth,
                WorkflowVNextStore workflows,
                string instanceId,
                CancellationToken cancellationToken) =>
            {
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                var definitionId = ReadNullableString(body, "definitionId") ??
                    http.Request.Query["definitionId"].ToString();
                // A missing body or a missing enabled property is rejected, so a request can't
                // disable an instance by omission.
                if (body is null || !body.TryGetPropertyValue("enabled", out var enabledNode))
                    return Results.ValidationProblem(WorkflowVNextEndpointValidation.Error(
                        "/enabled", "enabled_required",
                        "An enabled boolean must be explicit: true (enable) or false (disable)."));
                var enabled = enabledNode?.GetValueKind() == JsonValueKind.True;
                // Only literal true or false is accepted. Strings such as "true", numbers such as
                // 1, and JSON null are all rejected with the same error.
                if (enabledNode?.GetValueKind() != JsonValueKind.True && enabledNode?.GetValueKind() != JsonValueKind.False)
                    return Results.ValidationProblem(WorkflowVNextEndpointValidation.Error(
                        "/enabled", "enabled_required",
                        "An enabled boolean must be explicit: true (enable) or false (disable)."));
                var record = await workflows.SetInstanceEnabledAsync(
                    claims.AccountId, definitionId, instanceId, enabled, cancellationToken);
                // 404 when the store finds no matching instance.
                return record is null
                    ? Results.NotFound(new { error = "workflow_instance_not_found" })
                    : Results.Json(WorkflowVNextRunEndpoints.PublicInstance(record));
            });
    }
}
