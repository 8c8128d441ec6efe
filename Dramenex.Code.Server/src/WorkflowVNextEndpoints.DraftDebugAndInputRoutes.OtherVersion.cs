/*
 * Registers the HTTP routes for workflow debugging, draft debugging and dry-run tests, workspace
 * folders, per-host HTTP credentials, human tasks, failed-node retry, run-input validation and
 * instance enablement. Each handler first calls Authenticate and returns its failure result
 * unchanged, then passes the account id from the claims into the store or service so every read
 * and write is scoped to that account. Run-level debug routes gate on the observability plane's
 * visibility check before touching run data, while the plain debug read instead requires an
 * administrative control principal. Request bodies come through shared readers, and individual
 * fields are pulled with small Read helpers whose defaults are applied here at the call sites.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;
using Microsoft.AspNetCore.Http;

namespace Dramenex.Code.Server;

internal static partial class WorkflowVNextEndpoints
{

    /// <summary>
    /// Registers six debug routes over existing runs: listing a definition's draft debug runs,
    /// resolving a run's source, reading full detail, reading a claims-projected view, streaming
    /// updates, and posting debugger commands.
    /// </summary>
    private static void MapDebugRoutes(WebApplication app)
    {
        app.MapGet(
            "/vnext/workflow/definitions/{definitionId}/draft/debug/runs",
            async Task<IResult> (HttpContext http, DeviceAuthService auth, WorkflowVNextStore workflows, string definitionId, CancellationToken cancellationToken) =>
            {
                // Authenticate returns a failure result and the claims as a pair; the claims are
                // only used once the failure is known to be null, so every later line can rely on
                // them.
                var (authFailure, claims) = Authenticate(http, auth);
                if (authFailure is not null) return authFailure;
                // Summaries are fetched for the whole definition and then filtered; a run the
                // caller may not see is silently dropped instead of failing the request, so a
                // caller with no visible runs gets an empty list rather than an error.
                var runs = await workflows.ListDebugRunSummariesAsync(
                    claims.AccountId, definitionId, cancellationToken);
                var visible = new List<WorkflowVNextDebugRunSummaryRecord>();
                foreach (var run in runs)
                {
                    // The visibility check is awaited once per run in sequence, so the cost of
                    // this route grows linearly with the number of debug runs on the definition.
                    var check = await WorkflowVNextObservabilityPlane.AuthorizeRunVisibilityAsync(
                        workflows, claims.AccountId, claims, run.RunId, cancellationToken);
                    if (check.Failure is null) visible.Add(run);
                }
                return Results.Json(new { runs = visible });
            });

        // Source is resolved only after the visibility check passes, and whatever the store
        // returns is placed under a single source property.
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
                // This route does not call the visibility check; it reads the snapshot first so it
                // can answer 404 with debug_run_not_found before any principal checks run.
                var snapshot = await workflows.GetDebugAsync(claims.AccountId, runId, cancellationToken);
                if (snapshot is null)
                    return Results.NotFound(new { error = "debug_run_not_found" });
                // The binding is located from the snapshot's contribution, definition, revision
                // and deployment. When no binding is found the control principal falls back to the
                // caller's own principal, so access then depends only on whether the caller counts
                // as administrative for the account.
                var binding = await workflows.FindBindingByDefinitionAsync(
                    snapshot.ContributionId, snapshot.DefinitionId,
                    snapshot.DefinitionRevision, snapshot.DeploymentId, cancellationToken);
                var control = binding is not null ? binding.ControlPrincipalId : claims.PrincipalId;
                // Both conditions must hold: the control principal is administrative in the
                // account and the caller is that same principal. A caller who is administrative
                // but not the control principal is refused with a 400 and
                // control_workspace_bearer_required.
                var allowed = WorkflowVNextOctopusPrincipalAdmission.IsAdministrativePrincipal(claims.AccountId, control)
                    && claims.PrincipalId == control;
                if (!allowed)
                    return Results.Json(
                        new { error = "control_workspace_bearer_required" },
                        statusCode: StatusCodes.Status400BadRequest);
                // The detail is returned without projection, unlike the inspect route below, which
                // passes it through DebugProjectionForClaims.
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
                // The same detail as the plain debug read, but shaped for the caller's claims
                // before serialization, which is why only the visibility check is required here.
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
                // The raw query string is forwarded into the stream request without its leading
                // question mark. For example "?cursor=5&limit=10" becomes "cursor=5&limit=10", and
                // the spec sent is "watch: true", a newline, that text and a trailing newline; an
                // absent query contributes an empty line.
                var query = string.IsNullOrWhiteSpace(http.Request.QueryString.Value)
                    ? string.Empty : http.Request.QueryString.Value!.TrimStart('?');
                // The header is set before the result is returned, so it is already on the
                // response when the streaming result starts writing the body.
                http.Response.Headers["Cache-Control"] = "no-store";
                // The result holds a callback, so the stream is only opened when ASP.NET executes
                // the result; the request's cancellation token is captured so the stream stops
                // when the client disconnects.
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
                // A missing command becomes the empty string rather than null, so ReadDebugWrite
                // and the store always receive a non-null kind.
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                var kind = ReadDebugString(body, "command") ?? "";
                // The interactive flag comes from the visibility check, so the same body can
                // produce a different write depending on the kind of access the caller was
                // granted.
                var write = ReadDebugWrite(body, http, kind, interactive: check.Interactive);
                var result = await workflows.ApplyDebugCommandAsync(claims.AccountId, runId, write, cancellationToken);
                return Results.Json(result);
            });
    }

    /// <summary>
    /// Registers the draft debug command route, which either opens an application-bridge prompt as
    /// a human task or runs a debug command directly against the draft definition.
    /// </summary>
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
                // Bridge commands never reach the debugger here: they create a human task for the
                // caller and return an emit envelope describing the prompt, leaving the choice to
                // be answered through the human-task respond route.
                if (WorkflowVNextDebuggerEngine.RequiresApplicationBridge(kind))
                {
                    var principal = HumanPrincipal(claims);
                    // The bridge path is limited to callers whose human principal passes the
                    // first-party application check together with their user participant; anyone
                    // else gets a 403 before any task is created.
                    if (!WorkflowVNextFirstPartyApplicationBridgeAdmission.IsMicrosoftApplication(
                            principal, claims.UserParticipant, authenticated: true))
                        return Results.Json(new { error = "forbidden" },
                            statusCode: StatusCodes.Status403Forbidden);
                    // The timeout is taken from the body only when it is a JSON value readable as
                    // an int. For example 30 gives 30, while a missing property or a non-integer
                    // value falls back to 10 seconds.
                    var timeoutSeconds = body?["timeoutSeconds"] is JsonValue timeoutValue &&
                        timeoutValue.TryGetValue<int>(out var timeout) ? timeout : 10;
                    // A fresh GUID in "N" format, 32 hex digits without hyphens, is embedded in
                    // the run id, both idempotency keys and the correlation id, so two bridge
                    // requests never share keys and each creates its own task.
                    var order = Guid.NewGuid().ToString("N");
                    // Unlike the run-level human-task route, the definition id is passed through,
                    // and the task is assigned to the caller's own principal with exactly two
                    // confirmation choices, confirmed and rejected.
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
                    // The created record is copied field by field into a plain response object, so
                    // only these fields, including the choices reduced to id, label and value
                    // kind, leave the server.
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
                    // The envelope carries the order id twice, as _order and as the signal's
                    // correlation id, so a client can match the prompt to its request. The status
                    // is 200 when the store reports a replay and 201 for a new task.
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
                // Every non-bridge command passes the development capability check with
                // interactive and applicationBridge both false, because this route only runs
                // non-interactive, unbridged draft debugging.
                WorkflowVNextDevelopmentDebuggerCapabilities.Assert(
                    kind, interactive: false, applicationBridge: false);
                // DebugDefinition is called synchronously. Missing flags default to
                // atDurableBoundary true, inFlight false, confirmSideEffects false,
                // serviceActivation false and parallelBranchCount 1; UnsafeTargets is always null,
                // and values, variables and ports are passed on as raw JSON nodes.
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
                        // Execution state is attached only when an invoker or host secrets were
                        // resolved from the container; both parameters are nullable, and when both
                        // are null the write carries no execution state.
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

    /// <summary>
    /// Registers the draft dry-run route, which can also save the tested graph back as the draft
    /// when the request asks to restore the viewer.
    /// </summary>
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
                // The body is read as a whole and deserialized with the stable JSON options; a
                // body that deserializes to null, such as the literal null, is turned into a
                // validation exception with path "/".
                var body = await ReadDraftTestRequestAsync(http, cancellationToken);
                var request = JsonSerializer.Deserialize<WorkflowVNextDryRunRequest>(
                    body, WorkflowVNext.StableJson);
                if (request is null)
                    throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
                    {
                        new("invalid_draft_test_request", "Draft test request could not be read.", "error", "/")
                    });
                // The dry run always happens before any save, and its result is the response body
                // on both paths, including the restore path.
                var result = workflows.DryRunDraft(claims.AccountId, definitionId, request);
                if (request.RestoreIntent)
                {
                    // Restoring needs the saved graph projection, so a restore request without a
                    // view fails validation at "/view" after the dry run but before anything is
                    // saved.
                    if (request.View is null)
                        throw new WorkflowVNextValidationException(new List<WorkflowDiagnostic>
                        {
                            new("invalid_draft_test_request", "Saved graph projection is required to restore the viewer.", "error", "/view")
                        });
                    // Expected outputs are cloned only when they are a JSON object; any other
                    // kind, for example an array or an undefined element, is replaced by an empty
                    // object. Cloning detaches the elements from the request's parsed data.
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
                    // The status reflects whether the save took effect: 201 when the store reports
                    // it saved, 200 otherwise, while the body stays the dry-run result.
                    return Results.Json(result, statusCode: saved.Saved
                        ? StatusCodes.Status201Created
                        : StatusCodes.Status200OK);
                }
                return Results.Json(result);
            });
    }


    /// <summary>
    /// Registers the folder manifest read for a definition; the response echoes the definition id,
    /// marks exact as true and renders the status enum as its name string.
    /// </summary>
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

    /// <summary>
    /// Registers saving and removing an HTTP credential profile reference for one host of a
    /// definition's draft.
    /// </summary>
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
                    // The body is parsed as a disposable document, and its root element is only
                    // used inside this using scope, before the document is disposed.
                    using var body = await ReadBoundedJsonAsync(http, cancellationToken);
                    var root = body.RootElement;
                    // The checks short-circuit in order: host, then profileRef, then the draft
                    // lookup, which runs only when both strings were read. Every one of these
                    // failures produces the same 404 code, so the response does not reveal which
                    // check failed.
                    if (!TryReadString(root, "host", out var host) ||
                        !TryReadString(root, "profileRef", out var profileRef) ||
                        !await DraftContainsHttpHostAsync(workflows, claims.AccountId, definitionId, host, cancellationToken))
                        return Results.Json(new { error = "workflow_http_credential_reference_unavailable" }, statusCode: StatusCodes.Status404NotFound);
                    // When no template is sent, a passthrough template is used.
                    JsonElement template = root.TryGetProperty("template", out var templateValue)
                        ? templateValue
                        : JsonDocument.Parse("""{"type":"passthrough"}""").RootElement;
                    var record = await credentials.SaveAsync(claims.AccountId, definitionId, host, profileRef, template, cancellationToken);
                    // The response reports only the template kind, not the template itself, along
                    // with the host, profile reference and stored version.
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
                    // Only InvalidOperationException is mapped through CredentialError; any other
                    // exception from reading or saving propagates out of the handler.
                    return CredentialError(exception);
                }
            });
        // Removal reads a JSON body on a DELETE request and needs only the host; unlike saving, it
        // does not check that the draft still contains that host.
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
                    // The result of DeleteAsync is not inspected, so the route answers removed
                    // true whenever the call returns without an InvalidOperationException.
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
    /// Registers listing the human tasks of an instance, creating a human task for a run, and
    /// responding to a task.
    /// </summary>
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
                // Listing requires the caller's human principal to be admitted to the UI surface;
                // otherwise the route returns 403 before any tasks are read.
                var uiAdmitted = await WorkflowVNextMaterializedSurfacePlane.AdmitUiAsync(
                    workflows, principal, claims.UserParticipant, authenticated: true, cancellationToken);
                if (!uiAdmitted)
                    return Results.Json(new { error = "forbidden" }, statusCode: StatusCodes.Status403Forbidden);
                // The store filters tasks by principal, and each record is shaped by
                // PublicHumanAction for the same principal with no review attached.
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
                // Choices are collected only from array entries that are objects carrying both an
                // id and a label; any other entry is skipped without an error, so a request whose
                // choices all lack labels creates a task with no choices.
                var body = await ReadCapabilityBodyAsync(http, cancellationToken);
                var choices = new List<WorkflowVNextChoiceOptionRequest>();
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
                // The definition id is passed as null here, unlike the draft bridge route.
                // Defaults are node id human-task, task kind user-choice, an empty prompt, a user
                // assignment with an empty id, and 86400 seconds, which is 24 hours; the boundary
                // key falls back to the plain idempotency key.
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
                // The response is shaped by PublicHumanAction for the caller, with 200 for a
                // replayed request and 201 for a newly created task.
                return Results.Json(
                    PublicHumanAction(created.Record, HumanPrincipal(claims), review: null),
                    statusCode: created.Replayed ? StatusCodes.Status200OK : StatusCodes.Status201Created);
            });
        // Responding is delegated entirely to HandleHumanResponseAsync, which receives the same
        // authentication service and store.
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

    /// <summary>
    /// Registers failed-node retry, run-input validation, starting a run, and enabling or disabling
    /// an instance.
    /// </summary>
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
                // A body that is missing or not a JSON object is rejected as a validation problem
                // at "/" before any retry is built.
                if (body is null)
                    return Results.ValidationProblem(WorkflowVNextEndpointValidation.Error(
                        "/",
                        "invalid_failed_node_retry_request",
                        "The failed-node retry request must be a JSON object."));
                // The idempotency key prefers the body and falls back to the Idempotency-Key
                // header; when both are absent the header read yields an empty string, not null.
                var retry = new WorkflowVNextFailedNodeRetryRequest
                {
                    NodeId = ReadNullableString(body, "nodeId"),
                    IdempotencyKey = ReadNullableString(body, "idempotencyKey")
                        ?? http.Request.Headers["Idempotency-Key"].ToString()
                };
                // Retry handling, including its use of the machine gateway, belongs to the retry
                // service; this route returns whatever it produces as JSON.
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
                // The definition id is taken from the body, then from the query string; when both
                // are missing it becomes an empty string and the running-run lookup receives that
                // value.
                var definitionId = ReadNullableString(body, "definitionId") ??
                    http.Request.Query["definitionId"].ToString();
                var running = await workflows.GetRunningRunAsync(
                    claims.AccountId, definitionId, instanceId, cancellationToken);
                // No running run gives a bare 404. The application comparison is ordinal, so
                // application ids that differ only in letter case are refused with 403.
                if (running is null) return Results.NotFound();
                if (!string.Equals(claims.ApplicationId, running.Binding.ApplicationId, StringComparison.Ordinal))
                    return Results.Json(new { error = "application_required" }, statusCode: StatusCodes.Status403Forbidden);
                // A registration whose input schema cannot be turned into a profile answers 422
                // with the schema diagnostics, before any inputs are read.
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
                // With a schema kind of None there is nothing to validate, so the route reports ok
                // without looking at the inputs.
                if (profile.Kind == WorkflowVNextInputSchemaKind.None)
                    return Results.Json(new { ok = true, schema = new { kind = profile.Kind }, diagnostics = Array.Empty<string>() });
                // Inputs are taken from "inputs", then "value", then the whole body. For example,
                // a body of {"retries":2} with neither wrapper is validated as the inputs
                // themselves.
                var inputs = body?["inputs"] ?? body?["value"] ?? body;
                try
                {
                    var explicitExactInputs = body?["inputs"] ?? body?["value"];
                    // The chosen node is deep-cloned so that filling in defaults below never
                    // changes the parsed request body; with no body at all an empty object is
                    // validated.
                    var value = explicitExactInputs?.DeepClone() ?? inputs?.DeepClone() ?? new JsonObject();
                    // Defaults are filled only for closed-object schemas that have defaults. Each
                    // schema property absent from the input and carrying a default gets a copy of
                    // it, so a schema with retries defaulting to 3 turns {} into {"retries":3}; a
                    // key already present, even as null, is left as it is.
                    if (profile.HasDefaults && profile.Kind == WorkflowVNextInputSchemaKind.ClosedObject)
                    {
                        var properties = ((JsonObject)running.Registration.InputSchema!["properties"]!).AsObject();
                        var objectValue = value.AsObject();
                        // The properties are copied to an array before the loop, and each default
                        // is deep-cloned so the registration's schema nodes are never attached to
                        // the request value.
                        foreach (var property in properties.ToArray())
                            if (!objectValue.TryGetPropertyValue(property.Key, out _) &&
                                property.Value is JsonObject definition &&
                                definition.ContainsKey("default"))
                                objectValue[property.Key] = definition["default"]!.DeepClone();
                        value = objectValue;
                    }
                    // A successful validation returns the same ok shape as the None case; the
                    // defaulted value itself is not echoed back.
                    WorkflowVNextInputSchemaEvaluator.Validate(
                        profile, value.AsObject());
                    return Results.Json(new { ok = true, schema = new { kind = profile.Kind }, diagnostics = Array.Empty<string>() });
                }
                catch (WorkflowVNextInputSchemaException exception)
                {
                    // Schema violations reported through the input schema exception become a 422
                    // listing each diagnostic's code, message and path.
                    return Results.Json(new { diagnostics = exception.Diagnostics.Select(diagnostic => new
                    {
                        code = diagnostic.Code,
                        message = diagnostic.Message,
                        path = diagnostic.Path
                    }) }, statusCode: StatusCodes.Status422UnprocessableEntity);
                }
            });

        // Starting a run is delegated entirely to HandleInputRunAsync.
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
                // The enabled property must be present; a missing body or missing property is a
                // validation problem at "/enabled".
                if (body is null || !body.TryGetPropertyValue("enabled", out var enabledNode))
                    return Results.ValidationProblem(WorkflowVNextEndpointValidation.Error(
                        "/enabled", "enabled_required",
                        "An enabled boolean must be explicit: true (enable) or false (disable)."));
                // Enabled is computed before the type check but used only after it passes. The
                // check then accepts only the JSON literals true and false, so "true" as a string,
                // 1 or null are rejected with the same error as a missing property.
                var enabled = enabledNode?.GetValueKind() == JsonValueKind.True;
                if (enabledNode?.GetValueKind() != JsonValueKind.True && enabledNode?.GetValueKind() != JsonValueKind.False)
                    return Results.ValidationProblem(WorkflowVNextEndpointValidation.Error(
                        "/enabled", "enabled_required",
                        "An enabled boolean must be explicit: true (enable) or false (disable)."));
                var record = await workflows.SetInstanceEnabledAsync(
                    claims.AccountId, definitionId, instanceId, enabled, cancellationToken);
                // A null record means the store found no matching instance, which becomes a 404;
                // otherwise the instance is returned in the public shape from the run endpoints.
                return record is null
                    ? Results.NotFound(new { error = "workflow_instance_not_found" })
                    : Results.Json(WorkflowVNextRunEndpoints.PublicInstance(record));
            });
    }
}
