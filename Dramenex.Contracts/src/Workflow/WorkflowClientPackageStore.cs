/*
 * Serves a per-account workflow client from an in-memory JSON world that is built when the store
 * is created. Each public verb goes through Command, which reads transport metadata and then runs
 * boundary, content, command, idempotency, validation, profile, privilege, ETag and account checks
 * in a fixed order before Execute handles the mapped operation. The handlers read and patch the
 * live objects of that world, so changes persist and later queries see them. Every result leaves
 * through Finish, which records an invocation event for commands other than events and replay,
 * sanitizes the body and error, and can swap the result for a problem. A single counter, _seq,
 * numbers both generated ids and events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowClientPackageStore
{
    /// <summary>
    /// Root object holding one JSON array per collection (definitions, drafts, versions, instances,
    /// runs and so on). Arr reads the arrays and handlers edit their items in place.
    /// </summary>
    private readonly JsonObject _world;
    /// <summary>
    /// Shared counter. NextId increments it for each generated id and Finish increments it for each
    /// recorded event. Example: on a fresh store, createInstance gets id winst_c1 from NextId, and
    /// Finish then logs event wevt_2.
    /// </summary>
    private int _seq;
    /// <summary>
    /// Cache of successful mutating results, keyed as "command:idempotencyKey". Each entry keeps
    /// the Fingerprint of the original request so that a reuse with different ids can be refused.
    /// </summary>
    private readonly Dictionary<string, (string Fingerprint, WorkflowClientPackageResult Result)> _idempotency = new(StringComparer.Ordinal);
    /// <summary>
    /// Append-only invocation log written by Finish. ListEvents and ReplayEvents read it by
    /// position, so the cursor offsets index straight into this list.
    /// </summary>
    private readonly List<JsonObject> _events = new();
    /// <summary>
    /// Event ids already handed out by ReplayEvents. This set outlives a single call, so a repeated
    /// replay over the same range skips those events unless resetSeen is true.
    /// </summary>
    private readonly HashSet<string> _seenEventIds = new(StringComparer.Ordinal);

    /// <summary>
    /// Resolves the profile in this order: the explicit profile, then the profile registered for
    /// applicationId, then "workflow-observer". The application id is the given one or is derived
    /// from the resolved profile. The demo world is seeded from the account and from now.
    /// </summary>
    public WorkflowClientPackageStore(string accountId, string? applicationId, string? profile, string storage, long now)
    {
        var effectiveProfile = profile ?? (applicationId is not null && WorkflowVNextClient.RegisteredApplications.TryGetValue(applicationId, out var mapped) ? mapped : null) ?? "workflow-observer";
        AccountId = accountId;
        Profile = effectiveProfile;
        ApplicationId = applicationId ?? WorkflowVNextClient.ApplicationForProfile(effectiveProfile);
        StorageName = storage;
        Now = now;
        _world = CreateDemoWorld(accountId, now);
    }

    public string AccountId { get; }
    public string ApplicationId { get; }
    public string Profile { get; }
    public string StorageName { get; }
    public long Now { get; }

    /// <summary>
    /// Thin verb wrappers. Each one forwards its command name to Command, where the name is checked
    /// and mapped to a client operation.
    /// </summary>
    public WorkflowClientPackageResult Save(JsonElement? request = null) => Command("save", request);
    public WorkflowClientPackageResult Publish(JsonElement? request = null) => Command("publish", request);
    public WorkflowClientPackageResult CreateInstance(JsonElement? request = null) => Command("createInstance", request);
    public WorkflowClientPackageResult Run(JsonElement? request = null) => Command("run", request);
    public WorkflowClientPackageResult Status(JsonElement? request = null) => Command("status", request);
    public WorkflowClientPackageResult Catalogs(JsonElement? request = null) => Command("catalogs", request);
    public WorkflowClientPackageResult Cancel(JsonElement? request = null) => Command("cancel", request);
    public WorkflowClientPackageResult Services(JsonElement? request = null) => Command("services", request);
    public WorkflowClientPackageResult Timers(JsonElement? request = null) => Command("timers", request);
    public WorkflowClientPackageResult HumanTasks(JsonElement? request = null) => Command("humanTasks", request);
    public WorkflowClientPackageResult Logs(JsonElement? request = null) => Command("logs", request);
    public WorkflowClientPackageResult Debug(JsonElement? request = null) => Command("debug", request);
    public WorkflowClientPackageResult Revisions(JsonElement? request = null) => Command("revisions", request);
    public WorkflowClientPackageResult Inputs(JsonElement? request = null) => Command("inputs", request);
    public WorkflowClientPackageResult Pause(JsonElement? request = null) => Command("pause", request);
    public WorkflowClientPackageResult Runs(JsonElement? request = null) => Command("runs", request);
    public WorkflowClientPackageResult Events(JsonElement? request = null) => Command("events", request);
    public WorkflowClientPackageResult Replay(JsonElement? request = null) => Command("replay", request);

    /// <summary>
    /// Only a JSON object request is used, and it is cloned into a fresh JsonObject. Any other kind
    /// of value, or no request at all, becomes an empty object, so the caller's element is never
    /// touched.
    /// </summary>
    public WorkflowClientPackageResult Command(string name, JsonElement? request = null)
    {
        var node = request is { ValueKind: JsonValueKind.Object }
            ? JsonObject.Create(request.Value.Clone()) ?? new JsonObject()
            : new JsonObject();
        return Command(name, node);
    }

    /// <summary>
    /// Unlike the JsonElement overload, this overload edits the passed object in place: it adds
    /// operation, defaults for account, application and profile, and the etag. A caller that reuses
    /// the object will see those keys afterwards.
    /// </summary>
    public WorkflowClientPackageResult Command(string name, JsonObject? request)
    {
        request ??= new JsonObject();
        var transport = ReadTransport(request);
        // If no request id is supplied, one is built from Now in hexadecimal and the next counter
        // value. For example, Now = 255 and _seq = 0 give "req_ff_1". The counter is not advanced
        // here.
        var requestId = transport.RequestId ?? $"req_{Now:x}_{_seq + 1}";
        var extras = (RequestId: requestId, Command: name, IdempotencyKey: transport.IdempotencyKey, Replay: false);
        // The storage check comes first, so an unsupported backend is rejected before any other
        // validation runs. Its failure is still logged as an event by Finish.
        if (StorageName != "brokered-memory")
        {
            return Finish(extras, Problem("unsupported_storage", "Only brokered-memory workflow-client storage is supported.", "/storage", 400));
        }

        // The request is re-parsed into a JsonDocument because the boundary and scan helpers take
        // a JsonElement. The using disposes the pooled buffers once Command returns.
        using var document = JsonDocument.Parse(request.ToJsonString());
        var boundary = WorkflowVNextClient.InspectClientBoundary(document.RootElement);
        if (boundary is not null)
        {
            return Finish(extras, Problem(boundary.Code, boundary.Message, boundary.Path, 403));
        }

        if (WorkflowClientPackage.ScanValue(document.RootElement, "/") is { } forbidden)
        {
            return Finish(extras, Problem(forbidden.Code, forbidden.Message, forbidden.Path, 400));
        }

        if (!WorkflowClientPackage.Commands.Contains(name))
        {
            return Finish(extras, Problem("unknown_command", $"Unknown workflow-client command '{name}'.", "/command", 400));
        }

        // The events and replay commands are answered straight from the event log. They skip
        // operation mapping, idempotency and profile checks, and Finish does not log them, so
        // reading the log does not grow it.
        if (name == "events")
        {
            return Finish(extras, ListEvents(request));
        }
        if (name == "replay")
        {
            return Finish(extras, ReplayEvents(request));
        }
        if (!WorkflowClientPackage.CommandToOperation.TryGetValue(name, out var operation))
        {
            return Finish(extras, Problem("unknown_command", $"Command '{name}' is not composed onto the 20-20 client.", "/command", 400));
        }

        // Replay lookup happens before the request is enriched. A repeated key with the same
        // fingerprint returns the cached result, restamped with the new request id and with
        // IdempotentReplay set, and never runs Execute again.
        if (WorkflowClientPackage.IsMutating(name) && !string.IsNullOrWhiteSpace(transport.IdempotencyKey))
        {
            var key = name + ":" + transport.IdempotencyKey;
            if (_idempotency.TryGetValue(key, out var prior))
            {
                // The fingerprint covers only the command name and the definition, instance, run,
                // slug and version ids. Two requests that differ only in other fields, such as
                // graph, therefore count as the same command.
                var fingerprint = Fingerprint(name, request);
                if (prior.Fingerprint != fingerprint)
                {
                    return Finish(extras, Problem("idempotency_conflict", "Idempotency-Key was reused with a different command fingerprint.", "/idempotencyKey", 409));
                }
                extras.Replay = true;
                return Finish(extras, prior.Result with { IdempotentReplay = true, RequestId = requestId, Command = name, IdempotencyKey = transport.IdempotencyKey });
            }
        }

        // The defaults use ??=, so caller-supplied account, application or profile values survive
        // and are checked below. A foreign accountId is the case that later fails as
        // foreign_account.
        request["operation"] = operation;
        request["accountId"] ??= AccountId;
        request["applicationId"] ??= ApplicationId;
        request["profile"] ??= Profile;
        if (transport.Etag is not null) request["etag"] = transport.Etag;

        // The enriched request is parsed again, so that validation sees operation and the
        // filled-in defaults. Passing a null status lets Problem derive the HTTP status from the
        // first error's code.
        using var clientDocument = JsonDocument.Parse(request.ToJsonString());
        var clientErrors = new List<WorkflowDiagnostic>();
        WorkflowVNextClient.ValidateClientRequest(clientDocument.RootElement, "/client", clientErrors);
        if (clientErrors.Count > 0) return Finish(extras, Problem(clientErrors[0].Code, clientErrors[0].Message, clientErrors[0].Path ?? "/", null));

        var profileDenial = WorkflowVNextClient.ProfileDenial(Str(request, "profile")!, Str(request, "applicationId"));
        if (profileDenial is not null)
        {
            return Finish(extras, Problem(profileDenial.Code, profileDenial.Message, profileDenial.Path ?? "/", 403));
        }

        var contract = WorkflowVNextClient.Operations.First(item => item.Id == operation);
        // The profile's allowed actions must include the privilege declared by the operation's
        // contract. A profile that passes ProfileDenial can still be refused here with a 403.
        if (!WorkflowVNextClient.ProfileActions[Str(request, "profile")!].Contains(contract.Privilege))
        {
            return Finish(extras, Problem("unauthorized_application_profile", $"Profile '{Str(request, "profile")}' cannot call {operation}.", "/profile", 403));
        }

        // This is an early guard: for operations on existing resources, a blank etag is rejected
        // with 428 before any store lookup. MatchEtag repeats the check against the stored record.
        if (WorkflowVNextClient.ExistingMutateOperations.Contains(operation) && string.IsNullOrWhiteSpace(Str(request, "etag")))
        {
            return Finish(extras, Problem("missing_etag", "Mutating an existing workflow resource requires If-Match.", "/etag", 428));
        }

        var caller = Str(request, "accountId");
        if (caller is not null && caller != AccountId)
        {
            return Finish(extras, Problem("foreign_account", "Cross-account workflow access fails closed.", "/accountId", 404));
        }

        // Handlers report expected failures by throwing WorkflowVNextClientException, and the
        // catch turns that into a problem result. A result is cached under its idempotency key
        // only when it is a success.
        try
        {
            var result = Execute(operation, request);
            if (WorkflowClientPackage.IsMutating(name) && result.Ok && !string.IsNullOrWhiteSpace(transport.IdempotencyKey))
            {
                _idempotency[name + ":" + transport.IdempotencyKey] = (Fingerprint(name, request), result);
            }
            return Finish(extras, result);
        }
        catch (WorkflowVNextClientException error)
        {
            return Finish(extras, Problem(error.Code, error.Message, error.Path, error.Status));
        }
    }

    /// <summary>
    /// Routes a client operation to its handler. List operations go through Page, which pages and
    /// clones. Single-record reads go through RequireOwned, so ids belonging to another account
    /// return 404. The start and resume operations both map to a desired state of running.
    /// </summary>
    private WorkflowClientPackageResult Execute(string operation, JsonObject request)
    {
        switch (operation)
        {
            case "listWorkflowDefinitions":
                return Page(Map(Arr("definitions"), PublicDefinition), "definitions", request);
            case "getWorkflowDefinition":
                return Ok(PublicDefinition(RequireOwned("definitions", "id", Str(request, "definitionId"), "definitionId")));
            case "getWorkflowDraft":
                return Ok(PublicRecord(RequireOwned("drafts", "definitionId", Str(request, "definitionId"), "definitionId")));
            case "saveWorkflowDraft":
                return Mutate("drafts", "definitionId", Str(request, "definitionId"), Str(request, "etag"), "draft", item =>
                {
                    var graph = request["graph"];
                    if (graph is not null) item["graph"] = graph.DeepClone();
                    item["updatedAt"] = Now;
                });
            case "listWorkflowVersions":
                return Page(Filter("versions", "definitionId", Str(request, "definitionId")), "versions", request);
            case "publishWorkflowVersion":
                return Publish(request);
            case "listWorkflowInstances":
                return Page(Map(Arr("instances"), PublicInstance), "instances", request);
            case "createWorkflowInstance":
                return CreateInstance(request);
            case "getWorkflowInstance":
                return Ok(PublicInstance(RequireOwned("instances", "id", Str(request, "instanceId"), "instanceId")));
            case "startWorkflowInstance":
                return Lifecycle(request, "running");
            case "stopWorkflowInstance":
                return Lifecycle(request, "stopped");
            case "pauseWorkflowInstance":
                return Lifecycle(request, "paused");
            case "resumeWorkflowInstance":
                return Lifecycle(request, "running");
            case "runWorkflowNow":
                return RunNow(request);
            case "cancelWorkflowRun":
                return CancelRun(request);
            case "listWorkflowInstanceRuns":
                return Page(Filter("runs", "instanceId", Str(request, "instanceId")), "runs", request);
            case "listWorkflowServices":
                return Page(Map(Filter("services", "instanceId", Str(request, "instanceId")), PublicService), "services", request);
            case "listWorkflowTimers":
                return Page(Filter("timers", "instanceId", Str(request, "instanceId")), "timers", request);
            case "listWorkflowHumanTasks":
                return Page(Map(Filter("humanTasks", "instanceId", Str(request, "instanceId")), PublicHuman), "humanTasks", request);
            case "listWorkflowLogs":
                return Page(Filter("logs", "runId", Str(request, "runId")), "logs", request);
            case "inspectWorkflow":
                return Ok(InspectRun(RequireOwned("runs", "id", Str(request, "runId"), "runId")));
            case "lookupWorkflowBySlug":
                return Ok(Lookup(Str(request, "slug"), Str(request, "accountId") ?? AccountId));
            case "getWorkflowStatusBySlug":
                return Ok(StatusDocument(Str(request, "slug"), Str(request, "accountId") ?? AccountId));
            case "listWorkflowCatalogs":
                // A deep clone is needed because a JsonNode can belong to only one parent, and the
                // catalogs array is still attached to _world.
                return Ok(new JsonObject { ["catalogs"] = _world["catalogs"]!.DeepClone() });
            case "getWorkflowHealth":
                return Ok(new JsonObject { ["documentKind"] = "workflow-client-health", ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["status"] = "ok", ["observedAt"] = Now });
            case "validateWorkflowDocument":
                return ValidateDocument(request);
            default:
                return Problem("unknown_operation", $"Unknown client operation '{operation}'.", "/operation", 400);
        }
    }

    /// <summary>
    /// The definition must be owned by this account and must match its current etag. The new
    /// version gets revision 1, and its versionNumber is the count of all stored versions plus one.
    /// A clone goes into the world while the caller receives a PublicRecord of the local object.
    /// </summary>
    private WorkflowClientPackageResult Publish(JsonObject request)
    {
        RequireOwned("definitions", "id", Str(request, "definitionId"), "definitionId");
        MatchEtag(Arr("definitions").First(item => Str(item, "id") == Str(request, "definitionId")), Str(request, "etag"));
        var version = new JsonObject
        {
            ["recordKind"] = "published-version",
            ["id"] = NextId("wver_"),
            ["definitionId"] = Str(request, "definitionId"),
            ["accountId"] = AccountId,
            ["versionNumber"] = Arr("versions").Count + 1,
            ["immutable"] = true,
            ["createdAt"] = Now
        };
        version["etag"] = "W/\"version:" + Str(version, "id") + ":1\"";
        _world["versions"]!.AsArray().Add(version.DeepClone());
        return Ok(PublicRecord(version), (string?)version["etag"]);
    }

    private WorkflowClientPackageResult CreateInstance(JsonObject request)
    {
        RequireOwned("definitions", "id", Str(request, "definitionId"), "definitionId");
        var slug = Str(request, "slug");
        // Slugs must start with a letter or digit, followed by at most 79 letters, digits,
        // underscores, dots or hyphens, which gives at most 80 characters. A missing slug is
        // tested as an empty string and so fails.
        if (!Regex.IsMatch(slug ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,79}$"))
        {
            throw new WorkflowVNextClientException("invalid_slug", "slug must match ^[A-Za-z0-9][A-Za-z0-9_.-]*$.", "/slug", 400);
        }

        // If no trigger is given it defaults to manual, and the desired state defaults to
        // configured. The observed state always starts as configured, at revision 1 with etag
        // W/"instance:<id>:1".
        var instance = new JsonObject
        {
            ["recordKind"] = "configured-instance",
            ["id"] = NextId("winst_"),
            ["slug"] = slug,
            ["definitionId"] = Str(request, "definitionId"),
            ["versionId"] = Str(request, "versionId"),
            ["accountId"] = AccountId,
            ["trigger"] = request["trigger"]?.DeepClone() ?? new JsonObject { ["kind"] = "manual" },
            ["desiredState"] = Str(request, "desiredState") ?? "configured",
            ["observedState"] = "configured",
            ["revision"] = 1,
            ["createdAt"] = Now,
            ["updatedAt"] = Now
        };
        instance["etag"] = "W/\"instance:" + Str(instance, "id") + ":1\"";
        _world["instances"]!.AsArray().Add(instance.DeepClone());
        return Ok(PublicInstance(instance), (string?)instance["etag"]);
    }

    /// <summary>
    /// The run is inserted at index 0, so the runs array stays newest first. StatusDocument depends
    /// on that order when it takes the first run it finds as the current run. The returned etag is
    /// the instance's, because the run record carries none.
    /// </summary>
    private WorkflowClientPackageResult RunNow(JsonObject request)
    {
        var instance = RequireOwned("instances", "id", Str(request, "instanceId"), "instanceId");
        var run = new JsonObject
        {
            ["recordKind"] = "run",
            ["id"] = NextId("wrun_"),
            ["instanceId"] = Str(instance, "id"),
            ["definitionId"] = Str(instance, "definitionId"),
            ["versionId"] = Str(instance, "versionId"),
            ["accountId"] = AccountId,
            ["state"] = "queued",
            ["createdAt"] = Now
        };
        _world["runs"]!.AsArray().Insert(0, run.DeepClone());
        return Ok(PublicRecord(run), (string?)instance["etag"]);
    }

    /// <summary>
    /// Both the run and the instance must be owned, and the If-Match value is compared against the
    /// instance etag. The run is then marked cancelled in place, and its revision is not changed.
    /// </summary>
    private WorkflowClientPackageResult CancelRun(JsonObject request)
    {
        var run = RequireOwned("runs", "id", Str(request, "runId"), "runId");
        var instance = RequireOwned("instances", "id", Str(request, "instanceId"), "instanceId");
        MatchEtag(instance, Str(request, "etag"));
        run["state"] = "cancelled";
        run["outcome"] = "cancelled";
        return Ok(PublicRecord(run));
    }

    /// <summary>
    /// The document field takes precedence over inputs, and both are validated under the path
    /// /document. If neither is present, a single invalid_client_document diagnostic is reported.
    /// The result is still Ok, and the outcome is carried in valid and diagnostics.
    /// </summary>
    private WorkflowClientPackageResult ValidateDocument(JsonObject request)
    {
        var errors = new List<WorkflowDiagnostic>();
        if (request["document"] is { } document)
        {
            using var parsed = JsonDocument.Parse(document.ToJsonString());
            WorkflowVNextClient.ValidateClientDocument(parsed.RootElement, "/document", errors);
        }
        else if (request["inputs"] is { } inputs)
        {
            using var parsed = JsonDocument.Parse(inputs.ToJsonString());
            WorkflowVNextClient.ValidateClientDocument(parsed.RootElement, "/document", errors);
        }
        else
        {
            errors.Add(WorkflowVNextClient.Error("invalid_client_document", "Client document must be an object.", "/document"));
        }
        return Ok(new JsonObject { ["documentKind"] = "workflow-client-validation", ["valid"] = errors.Count == 0, ["diagnostics"] = JsonSerializer.SerializeToNode(errors) });
    }

    /// <summary>
    /// A match requires the slug and the caller's account to agree. If nothing matches, the store
    /// checks for the slug in any account, which decides between foreign_account and
    /// slug_not_found. Both answers use 404.
    /// </summary>
    private JsonObject Lookup(string? slug, string caller)
    {
        if (!Regex.IsMatch(slug ?? string.Empty, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,79}$"))
        {
            throw new WorkflowVNextClientException("invalid_slug", "slug must match ^[A-Za-z0-9][A-Za-z0-9_.-]*$.", "/slug", 400);
        }
        var instance = Arr("instances").FirstOrDefault(item => Str(item, "slug") == slug && Str(item, "accountId") == caller);
        var definition = Arr("definitions").FirstOrDefault(item => Str(item, "slug") == slug && Str(item, "accountId") == caller);
        if (instance is null && definition is null)
        {
            var visible = Arr("instances").Any(item => Str(item, "slug") == slug) || Arr("definitions").Any(item => Str(item, "slug") == slug);
            throw new WorkflowVNextClientException(visible ? "foreign_account" : "slug_not_found", visible ? "Cross-account slug lookup fails closed." : $"No workflow is visible for slug '{slug}'.", "/slug", 404);
        }
        return new JsonObject
        {
            ["documentKind"] = "workflow-slug-lookup",
            ["contract"] = "dramenex.workflow.vnext",
            ["contractVersion"] = 1,
            ["slug"] = slug,
            ["definitionId"] = Str(definition, "id") ?? Str(instance, "definitionId"),
            ["versionId"] = Str(instance, "versionId") ?? Str(Arr("versions").FirstOrDefault(), "id"),
            ["instanceId"] = Str(instance, "id")
        };
    }

    /// <summary>
    /// Builds the status view from the first record found for the instance in each collection. A
    /// pending human task is required, and the last run is the first run whose state is neither
    /// running nor queued.
    /// </summary>
    private JsonObject StatusDocument(string? slug, string caller)
    {
        var lookup = Lookup(slug, caller);
        var instanceId = Str(lookup, "instanceId");
        var instance = Arr("instances").FirstOrDefault(item => Str(item, "id") == instanceId);
        var latestRun = Arr("runs").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var lastCompletedRun = Arr("runs").FirstOrDefault(item => Str(item, "instanceId") == instanceId && Str(item, "state") is not "running" and not "queued");
        var timer = Arr("timers").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var schedule = Arr("schedules").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var service = Arr("services").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var human = Arr("humanTasks").FirstOrDefault(item => Str(item, "instanceId") == instanceId && Str(item, "status") == "pending");
        var lease = Arr("leases").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var scheduleAt = Long(schedule, "nextScheduleAt");
        var retryAt = Long(service, "nextRetryAt");
        var waitAt = Long(timer, "dueAt");
        // nextDueAt is the earliest of the schedule, retry and timer times that are present. In
        // the demo world these are now+60000, now+45000 and now+15000, which gives now+15000. If
        // none are present the value is null.
        var dueCandidates = new[] { scheduleAt, retryAt, waitAt }.Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        // Owners are added in the order lease, service process, then human assignee, and only when
        // each value is a string.
        var owners = new JsonArray();
        if (Str(lease, "owner") is { } leaseOwner) owners.Add(leaseOwner);
        if (Str(service, "processOwner") is { } serviceOwner) owners.Add(serviceOwner);
        if (Str(human, "assignee") is { } humanOwner) owners.Add(humanOwner);
        return new JsonObject
        {
            ["documentKind"] = "workflow-status",
            ["contract"] = "dramenex.workflow.vnext",
            ["contractVersion"] = 1,
            ["slug"] = Str(lookup, "slug"),
            ["definitionId"] = Str(lookup, "definitionId"),
            ["versionId"] = Str(lookup, "versionId"),
            ["instanceId"] = instanceId,
            ["desiredState"] = Str(instance, "desiredState") ?? "configured",
            ["observedState"] = Str(instance, "observedState") ?? "configured",
            ["singleton"] = instance?["singleton"]?.GetValue<bool>() ?? false,
            ["singletonOccupied"] = lease is not null,
            ["currentOwners"] = owners,
            ["currentRun"] = latestRun is null ? null : new JsonObject { ["id"] = Str(latestRun, "id"), ["state"] = Str(latestRun, "state"), ["startedAt"] = Long(latestRun, "startedAt") ?? Long(latestRun, "createdAt") },
            ["lastRun"] = lastCompletedRun is null ? null : new JsonObject { ["id"] = Str(lastCompletedRun, "id"), ["state"] = Str(lastCompletedRun, "state"), ["outcome"] = Str(lastCompletedRun, "outcome"), ["finishedAt"] = Long(lastCompletedRun, "finishedAt") },
            ["nextScheduleAt"] = scheduleAt,
            ["nextRetryAt"] = retryAt,
            ["nextWaitAt"] = waitAt,
            ["nextDueAt"] = dueCandidates.Length == 0 ? null : dueCandidates.Min(),
            ["pendingHumanTask"] = human is null ? null : new JsonObject { ["id"] = Str(human, "id"), ["taskKind"] = Str(human, "taskKind"), ["status"] = Str(human, "status") },
            ["serviceHealth"] = Str(service, "health"),
            ["createdAt"] = Long(instance, "createdAt"),
            ["updatedAt"] = Long(instance, "updatedAt") ?? Now,
            ["observedAt"] = Now
        };
    }

    private JsonObject InspectRun(JsonObject run)
    {
        var runId = Str(run, "id");
        // The attempts are deep cloned because the stored nodes still belong to the attempts
        // array, and adding them to the new JsonArray would otherwise fail.
        var attempts = Arr("attempts").Where(item => Str(item, "runId") == runId).Select(item => item.DeepClone()).ToList();
        return new JsonObject
        {
            ["documentKind"] = "run-inspection",
            ["runId"] = runId,
            ["instanceId"] = Str(run, "instanceId"),
            ["state"] = Str(run, "state"),
            ["nodes"] = new JsonArray(attempts.ToArray()),
            ["observedAt"] = Now
        };
    }

    /// <summary>
    /// The same patch serves start, stop, pause and resume. A desired state of running is reported
    /// as observed starting, while any other desired state is observed as itself.
    /// </summary>
    private WorkflowClientPackageResult Lifecycle(JsonObject request, string desired)
    {
        return Mutate("instances", "id", Str(request, "instanceId"), Str(request, "etag"), "instance", item =>
        {
            item["desiredState"] = desired;
            item["observedState"] = desired == "running" ? "starting" : desired;
            item["updatedAt"] = Now;
        }, PublicInstance);
    }

    /// <summary>
    /// Shared optimistic update. It requires ownership and a matching etag, applies the patch to
    /// the live item, bumps the revision (treating a missing one as 1) and rewrites the etag.
    /// Example: a draft at revision 3 becomes revision 4 with etag W/"draft:wdraft_amazing:4".
    /// </summary>
    private WorkflowClientPackageResult Mutate(string collection, string key, string? id, string? etag, string kind, Action<JsonObject> patch, Func<JsonObject, JsonObject>? projector = null)
    {
        var item = RequireOwned(collection, key, id, key);
        MatchEtag(item, etag);
        patch(item);
        var revision = (item["revision"]?.GetValue<int>() ?? 1) + 1;
        item["revision"] = revision;
        item["etag"] = $"W/\"{kind}:{Str(item, "id") ?? Str(item, "definitionId")}:{revision}\"";
        // If a projector is given it wins. Otherwise the kind picks the public shape, and unknown
        // kinds fall back to PublicRecord.
        var projected = projector is not null ? projector(item) : kind switch { "definition" => PublicDefinition(item), "instance" => PublicInstance(item), _ => PublicRecord(item) };
        return Ok(projected, (string?)item["etag"]);
    }

    /// <summary>
    /// Returns the stored node itself rather than a copy, so callers that write to it change the
    /// world. A blank id is a 400. A missing record and another account's record give the same 404,
    /// so the answer does not reveal that the record exists.
    /// </summary>
    private JsonObject RequireOwned(string collection, string key, string? id, string path)
    {
        if (string.IsNullOrWhiteSpace(id)) throw new WorkflowVNextClientException("missing_id", $"Missing {path}.", "/" + path, 400);
        var item = Arr(collection).FirstOrDefault(entry => Str(entry, key) == id);
        if (item is null || Str(item, "accountId") != AccountId) throw new WorkflowVNextClientException("foreign_account", "Workflow resource is not visible to this account.", "/" + path, 404);
        return item;
    }

    /// <summary>
    /// A blank etag gives 428 and a different etag gives 409. The comparison is exact and ordinal,
    /// including the weak W/ prefix.
    /// </summary>
    private static void MatchEtag(JsonObject? item, string? etag)
    {
        if (string.IsNullOrWhiteSpace(etag)) throw new WorkflowVNextClientException("missing_etag", "Mutating an existing workflow resource requires If-Match.", "/etag", 428);
        if (Str(item, "etag") != etag) throw new WorkflowVNextClientException("etag_mismatch", "If-Match does not match the current ETag.", "/etag", 409);
    }

    /// <summary>
    /// The limit defaults to 50 and is capped at 200. A cursor is honoured only if its name matches
    /// this listing; otherwise the offset stays 0. Example: with 5 items, limit 2 and no cursor,
    /// items 0 and 1 are returned with nextCursor "wclicur_definitions:2".
    /// </summary>
    private WorkflowClientPackageResult Page(IEnumerable<JsonObject> items, string name, JsonObject request)
    {
        var all = items.Select(item => item.DeepClone()).ToList();
        var limit = request["limit"] is JsonValue value && value.TryGetValue<int>(out var requested) && requested > 0 ? Math.Min(requested, 200) : 50;
        var offset = 0;
        var cursor = Str(request, "cursor");
        if (cursor?.StartsWith("wclicur_", StringComparison.Ordinal) == true)
        {
            var decoded = cursor["wclicur_".Length..];
            var split = decoded.LastIndexOf(':');
            // The split uses the last colon, so a name that itself contains colons still parses,
            // and a non-numeric offset is ignored.
            if (split > 0 && decoded[..split] == name && int.TryParse(decoded[(split + 1)..], out var parsed)) offset = parsed;
        }
        var page = all.Skip(offset).Take(limit).ToList();
        var next = offset + limit < all.Count ? $"wclicur_{name}:{offset + limit}" : null;
        var output = new JsonObject { [name] = new JsonArray(page.Select(item => item.DeepClone()).ToArray()), ["nextCursor"] = next, ["limit"] = limit };
        return Ok(output);
    }

    private WorkflowClientPackageResult ListEvents(JsonObject request)
    {
        var events = _events.Select(PublicEvent).ToList();
        return Page(events, "events", request);
    }

    /// <summary>
    /// Pages the event log the same way Page does, but only accepts the events cursor name. Each
    /// event id is recorded in _seenEventIds as it is emitted. With 3 events and the default limit,
    /// all 3 are emitted, nextCursor is null and cursor becomes "wclicur_events:3".
    /// </summary>
    private WorkflowClientPackageResult ReplayEvents(JsonObject request)
    {
        var limit = request["limit"] is JsonValue value && value.TryGetValue<int>(out var requested) && requested > 0 ? Math.Min(requested, 200) : 50;
        var offset = 0;
        var cursor = Str(request, "cursor");
        if (cursor?.StartsWith("wclicur_", StringComparison.Ordinal) == true)
        {
            var decoded = cursor["wclicur_".Length..];
            var split = decoded.LastIndexOf(':');
            if (split > 0 && decoded[..split] == "events" && int.TryParse(decoded[(split + 1)..], out var parsed)) offset = parsed;
        }
        var page = _events.Skip(offset).Take(limit).ToList();
        var emitted = new JsonArray();
        var skipped = 0;
        foreach (var item in page)
        {
            var eventId = Str(item, "eventId");
            if (eventId is not null && _seenEventIds.Contains(eventId) && request["resetSeen"]?.GetValue<bool>() != true)
            {
                skipped++;
                continue;
            }
            if (eventId is not null) _seenEventIds.Add(eventId);
            emitted.Add(PublicEvent(item).DeepClone());
        }
        var next = offset + limit < _events.Count ? $"wclicur_events:{offset + limit}" : null;
        return Ok(new JsonObject { ["documentKind"] = "workflow-client-replay", ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["events"] = emitted, ["nextCursor"] = next, ["skippedDuplicates"] = skipped, ["cursor"] = next ?? $"wclicur_events:{offset + page.Count}", ["eventType"] = "dramenex.workflow.vnext.client.invoked" });
    }

    /// <summary>
    /// Public projection of a stored event. Every field is copied or cloned, so the returned object
    /// has no parent and can be added to a new array.
    /// </summary>
    private static JsonObject PublicEvent(JsonObject item) => new()
    {
        ["eventId"] = Str(item, "eventId"),
        ["type"] = Str(item, "type"),
        ["command"] = Str(item, "command"),
        ["requestId"] = Str(item, "requestId"),
        ["ok"] = item["ok"]?.DeepClone(),
        ["reason"] = item["reason"]?.DeepClone(),
        ["cursor"] = item["cursor"]?.DeepClone(),
        ["observedAt"] = item["observedAt"]?.DeepClone()
    };

    /// <summary>
    /// The event is recorded before sanitizing and before the leak check, so its ok and reason
    /// reflect the result as passed in. The body and error are rebuilt from raw text and
    /// re-wrapped, and storage is stamped as brokered-memory.
    /// </summary>
    private WorkflowClientPackageResult Finish((string RequestId, string Command, string? IdempotencyKey, bool Replay) extras, WorkflowClientPackageResult result)
    {
        if (extras.Command is not "events" and not "replay")
        {
            _seq++;
            _events.Add(new JsonObject { ["eventId"] = $"wevt_{_seq}", ["type"] = "dramenex.workflow.vnext.client.invoked", ["command"] = extras.Command, ["requestId"] = extras.RequestId, ["ok"] = result.Ok, ["reason"] = result.Reason, ["cursor"] = _seq, ["observedAt"] = Now });
        }
        JsonNode? body = result.Body is { } rawBody ? JsonNode.Parse(rawBody.GetRawText()) : null;
        JsonNode? errorNode = result.Error is { } rawError ? JsonNode.Parse(rawError.GetRawText()) : null;
        var sanitizedBody = body is null ? null : WorkflowClientPackage.Sanitize(body);
        var sanitizedError = errorNode is null ? null : WorkflowClientPackage.Sanitize(errorNode);
        var finished = new WorkflowClientPackageResult(
            result.Ok,
            result.HttpStatus,
            result.Reason,
            sanitizedBody is null ? null : WorkflowVNextClient.El(sanitizedBody),
            sanitizedError is null ? null : WorkflowVNextClient.El(sanitizedError),
            result.Etag,
            extras.RequestId,
            extras.Command,
            extras.IdempotencyKey,
            extras.Replay,
            "brokered-memory");
        var serialized = JsonSerializer.Serialize(finished);
        // The whole serialized result is scanned. If it looks like a leak, the result becomes a
        // 400 problem, coded raw_endpoint_forbidden when the text contains "/vnext/" and
        // secret_in_status otherwise. Only the request id and command are kept on that problem.
        if (WorkflowClientPackage.LooksLikeLeak(serialized))
        {
            return Problem(serialized.Contains("/vnext/", StringComparison.Ordinal) ? "raw_endpoint_forbidden" : "secret_in_status", "Guest views cannot include host paths, secrets, or raw endpoints.", "/", 400) with { RequestId = extras.RequestId, Command = extras.Command };
        }
        return finished;
    }

    /// <summary>
    /// A blank filter value returns the whole collection instead of nothing, so listing without an
    /// instance or run id shows every record.
    /// </summary>
    private IEnumerable<JsonObject> Filter(string collection, string key, string? value)
        => string.IsNullOrWhiteSpace(value) ? Arr(collection) : Arr(collection).Where(item => Str(item, key) == value);
    private static IEnumerable<JsonObject> Map(IEnumerable<JsonObject> items, Func<JsonObject, JsonObject> projector) => items.Select(projector);
    private static JsonObject PublicDefinition(JsonObject item) => new() { ["recordKind"] = "definition", ["id"] = Str(item, "id"), ["slug"] = Str(item, "slug"), ["name"] = Str(item, "name"), ["accountId"] = Str(item, "accountId"), ["etag"] = Str(item, "etag"), ["revision"] = item["revision"]?.DeepClone(), ["createdAt"] = item["createdAt"]?.DeepClone(), ["updatedAt"] = item["updatedAt"]?.DeepClone() };
    private static JsonObject PublicInstance(JsonObject item) => new() { ["recordKind"] = "configured-instance", ["id"] = Str(item, "id"), ["slug"] = Str(item, "slug"), ["definitionId"] = Str(item, "definitionId"), ["versionId"] = Str(item, "versionId"), ["etag"] = Str(item, "etag"), ["desiredState"] = Str(item, "desiredState"), ["observedState"] = Str(item, "observedState"), ["singleton"] = item["singleton"]?.DeepClone(), ["updatedAt"] = item["updatedAt"]?.DeepClone() };
    private static JsonObject PublicService(JsonObject item) => new() { ["recordKind"] = "service-activation", ["id"] = Str(item, "id"), ["instanceId"] = Str(item, "instanceId"), ["health"] = Str(item, "health"), ["processOwner"] = Str(item, "processOwner"), ["nextRetryAt"] = item["nextRetryAt"]?.DeepClone() };
    private static JsonObject PublicHuman(JsonObject item) => new() { ["recordKind"] = "human-task", ["id"] = Str(item, "id"), ["instanceId"] = Str(item, "instanceId"), ["taskKind"] = Str(item, "taskKind"), ["status"] = Str(item, "status"), ["assignee"] = Str(item, "assignee"), ["prompt"] = Str(item, "prompt") };
    /// <summary>
    /// Starts from a full deep clone and removes four private keys by name, so any other field on
    /// the record still goes out.
    /// </summary>
    private static JsonObject PublicRecord(JsonObject item)
    {
        var clone = item.DeepClone().AsObject();
        clone.Remove("privatePayload");
        clone.Remove("rawEvent");
        clone.Remove("rawResponse");
        clone.Remove("secret");
        return clone;
    }

    /// <summary>
    /// Throws if the named collection is absent. The list is new, but its items are the stored
    /// objects themselves.
    /// </summary>
    private List<JsonObject> Arr(string name) => _world[name]!.AsArray().Select(item => item!.AsObject()).ToList();
    /// <summary>
    /// Returns null when the object or the field is missing, or when the value is not a string, so
    /// a numeric id reads as null. Long behaves the same way for numbers.
    /// </summary>
    private static string? Str(JsonObject? obj, string name) => obj is JsonObject parent && parent[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    private static long? Long(JsonObject? obj, string name) => obj is JsonObject parent && parent[name] is JsonValue value && value.TryGetValue<long>(out var number) ? number : null;

    /// <summary>
    /// Body fields take precedence over headers. Each header is tried first under its given name
    /// and then in lower case. The etag is taken from etag, then ifMatch, then the If-Match header.
    /// </summary>
    private static (string? RequestId, string? IdempotencyKey, string? Etag) ReadTransport(JsonObject request)
    {
        var headers = request["headers"] as JsonObject;
        return (Str(request, "requestId") ?? Header("X-Dramenex-Request-Id"), Str(request, "idempotencyKey") ?? Header("Idempotency-Key"), Str(request, "etag") ?? Str(request, "ifMatch") ?? Header("If-Match"));
        string? Header(string name) => headers is null ? null : Str(headers, name) ?? Str(headers, name.ToLowerInvariant());
    }
    private static string Fingerprint(string command, JsonObject request) => JsonSerializer.Serialize(new { command, definitionId = Str(request, "definitionId"), instanceId = Str(request, "instanceId"), runId = Str(request, "runId"), slug = Str(request, "slug"), versionId = Str(request, "versionId") });
    private string NextId(string prefix) { _seq++; return $"{prefix}c{_seq}"; }
    /// <summary>
    /// The body is converted to a cloned element. The etag argument wins; otherwise the body's own
    /// etag field is used when the body is an object.
    /// </summary>
    private WorkflowClientPackageResult Ok(JsonNode? body, string? etag = null)
    {
        var element = WorkflowVNextClient.El(body);
        return new WorkflowClientPackageResult(true, 200, null, element.Clone(), null, etag ?? Str(body as JsonObject, "etag"));
    }

    /// <summary>
    /// An explicit status always wins. Otherwise the code chooses it, for example missing_etag
    /// gives 428 and etag_mismatch gives 409. The same code also picks the category: authorization,
    /// not-found, conflict or validation.
    /// </summary>
    private static WorkflowClientPackageResult Problem(string code, string message, string path, int? status = null)
    {
        var http = status ?? code switch { "missing_etag" => 428, "etag_mismatch" or "idempotency_conflict" => 409, "foreign_account" or "slug_not_found" => 404, "broad_client_profile" or "unauthorized_application_profile" or "wildcard_proxy_forbidden" or "private_endpoint_forbidden" or "raw_endpoint_forbidden" => 403, _ => 400 };
        var error = new JsonObject { ["category"] = code is "unauthorized_application_profile" or "broad_client_profile" or "wildcard_proxy_forbidden" or "private_endpoint_forbidden" or "raw_endpoint_forbidden" ? "authorization" : code is "foreign_account" or "slug_not_found" ? "not-found" : code is "missing_etag" or "etag_mismatch" or "idempotency_conflict" ? "conflict" : "validation", ["code"] = code, ["retryable"] = false, ["source"] = "api", ["message"] = message, ["path"] = path };
        var body = new JsonObject { ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["documentKind"] = "problem", ["httpStatus"] = http, ["error"] = error.DeepClone() };
        return new WorkflowClientPackageResult(false, http, code, WorkflowVNextClient.El(body).Clone(), WorkflowVNextClient.El(error).Clone());
    }

    /// <summary>
    /// Seeds a single-account world through a raw interpolated string, where {{...}} inserts the
    /// account id and timestamps offset from now. Revisions and etags start at fixed values, which
    /// clients must echo for their first update.
    /// </summary>
    private static JsonObject CreateDemoWorld(string accountId, long now) => JsonNode.Parse($$"""
    {
      "definitions": [{
        "recordKind": "definition",
        "id": "wdef_amazing",
        "slug": "my-amazing-wf",
        "name": "My Amazing Workflow",
        "accountId": "{{accountId}}",
        "etag": "W/\"definition:wdef_amazing:3\"",
        "revision": 3,
        "createdAt": {{now - 50000L}},
        "updatedAt": {{now - 5000L}}
      }],
      "drafts": [{
        "recordKind": "draft",
        "id": "wdraft_amazing",
        "definitionId": "wdef_amazing",
        "accountId": "{{accountId}}",
        "etag": "W/\"draft:wdraft_amazing:3\"",
        "revision": 3,
        "graph": { "nodes": [{ "id": "start", "kind": "log", "message": "ready" }], "edges": [] }
      }],
      "versions": [{
        "recordKind": "published-version",
        "id": "wver_amazing1",
        "definitionId": "wdef_amazing",
        "accountId": "{{accountId}}",
        "etag": "W/\"version:wver_amazing1:1\""
      }],
      "instances": [{
        "recordKind": "configured-instance",
        "id": "winst_amazing",
        "slug": "my-amazing-wf",
        "definitionId": "wdef_amazing",
        "versionId": "wver_amazing1",
        "accountId": "{{accountId}}",
        "etag": "W/\"instance:winst_amazing:4\"",
        "revision": 4,
        "desiredState": "running",
        "observedState": "running",
        "singleton": true,
        "createdAt": {{now - 30000L}},
        "updatedAt": {{now - 1000L}}
      }],
      "runs": [
        {
          "recordKind": "run",
          "id": "wrun_amazing1",
          "instanceId": "winst_amazing",
          "definitionId": "wdef_amazing",
          "versionId": "wver_amazing1",
          "accountId": "{{accountId}}",
          "state": "running",
          "startedAt": {{now - 2000L}},
          "createdAt": {{now - 2000L}}
        },
        {
          "recordKind": "run",
          "id": "wrun_amazing0",
          "instanceId": "winst_amazing",
          "accountId": "{{accountId}}",
          "state": "succeeded",
          "outcome": "success",
          "finishedAt": {{now - 80000L}}
        }
      ],
      "attempts": [{
        "recordKind": "node-attempt",
        "id": "wattempt_amazing1",
        "runId": "wrun_amazing1",
        "instanceId": "winst_amazing",
        "nodeId": "http",
        "accountId": "{{accountId}}",
        "state": "retry-scheduled",
        "attemptNumber": 2
      }],
      "services": [{
        "recordKind": "service-activation",
        "id": "wsact_amazing1",
        "instanceId": "winst_amazing",
        "accountId": "{{accountId}}",
        "desiredState": "running",
        "observedState": "running",
        "health": "healthy",
        "processOwner": "host:cell-a",
        "nextRetryAt": {{now + 45000L}}
      }],
      "timers": [{
        "recordKind": "durable-wait",
        "id": "wwait_amazing1",
        "instanceId": "winst_amazing",
        "runId": "wrun_amazing1",
        "accountId": "{{accountId}}",
        "status": "scheduled",
        "dueAt": {{now + 15000L}}
      }],
      "humanTasks": [{
        "recordKind": "human-task",
        "id": "whtask_amazing1",
        "instanceId": "winst_amazing",
        "runId": "wrun_amazing1",
        "accountId": "{{accountId}}",
        "taskKind": "approval",
        "status": "pending",
        "assignee": "user:ada",
        "prompt": "Approve the amazing run?"
      }],
      "logs": [{
        "recordKind": "log-record",
        "id": "wlog_amazing1",
        "runId": "wrun_amazing1",
        "instanceId": "winst_amazing",
        "accountId": "{{accountId}}",
        "level": "information",
        "message": "Run started"
      }],
      "leases": [{
        "recordKind": "concurrency-lease",
        "id": "wlease_amazing1",
        "instanceId": "winst_amazing",
        "accountId": "{{accountId}}",
        "owner": "runtime:cell-a"
      }],
      "schedules": [{
        "instanceId": "winst_amazing",
        "accountId": "{{accountId}}",
        "nextScheduleAt": {{now + 60000L}}
      }],
      "catalogs": [
        { "id": "nodes", "kind": "node-catalog" },
        { "id": "templates", "kind": "template-catalog" },
        { "id": "triggers", "kind": "trigger-catalog" }
      ]
    }
    """)!.AsObject();
}
