/*
 * Serves workflow client operations against an in-memory JSON world that is seeded at
 * construction, and returns result objects instead of throwing. Each public helper builds a
 * request object and passes it to Invoke. Invoke stamps the caller's identity defaults, then runs
 * shape, profile, boundary, ETag and account checks in a fixed order before Execute dispatches to
 * a handler. Handlers read collections through Arr, which hands back the live record nodes, so the
 * patches, revision bumps and new ETags made by Mutate persist for later calls on the same store.
 * Successful bodies are leak-scanned before return, and thrown WorkflowVNextClientException values
 * become problem results carrying their own status.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Each instance builds its own world, so changes made through one store are never seen by another.
/// </summary>
public sealed class WorkflowVNextClientStore
{
    /// <summary>
    /// Root object keyed by collection name; its array elements are the records that handlers read
    /// and patch in place.
    /// </summary>
    private readonly JsonObject _world;

    public WorkflowVNextClientStore(string accountId, string applicationId, string profile, string workspaceId, string projectId, long now)
    {
        // Profile falls back first to the profile registered for applicationId, then to
        // "workflow-observer". For example, a null profile with an unregistered application id
        // yields "workflow-observer".
        var activeProfile = profile ?? (applicationId is not null && WorkflowVNextClient.RegisteredApplications.TryGetValue(applicationId, out var inferred) ? inferred : null) ?? "workflow-observer";
        AccountId = accountId;
        Profile = activeProfile;
        // A missing application id is derived from the resolved profile, so the observer fallback
        // also picks an application.
        ApplicationId = applicationId ?? WorkflowVNextClient.ApplicationForProfile(activeProfile);
        WorkspaceId = workspaceId;
        ProjectId = projectId;
        Now = now;
        // Seeded records carry the account id "acc_demo", not accountId. Owned and RequireOwned
        // compare record owners with AccountId, so the seed data is visible only to a store built
        // for that account.
        _world = CreateDemoWorld("acc_demo", workspaceId, projectId, now);
    }

    public string AccountId { get; }
    public string ApplicationId { get; }
    public string Profile { get; }
    public string WorkspaceId { get; }
    public string ProjectId { get; }
    /// <summary>
    /// Now is the clock for every timestamp this store writes or reports.
    /// </summary>
    public long Now { get; }

    /// <summary>
    /// Merge copies extra's properties over the core object, so an extra "slug" replaces the slug
    /// argument; the same holds for every helper that takes extra.
    /// </summary>
    public WorkflowVNextClientResult LookupBySlug(string slug, JsonElement? extra = null) => Invoke("lookupWorkflowBySlug", Merge(extra, new JsonObject { ["slug"] = slug }));
    public WorkflowVNextClientResult StatusBySlug(string slug, JsonElement? extra = null) => Invoke("getWorkflowStatusBySlug", Merge(extra, new JsonObject { ["slug"] = slug }));
    public WorkflowVNextClientResult ListDefinitions(JsonElement? extra = null) => Invoke("listWorkflowDefinitions", extra);
    /// <summary>
    /// Obj drops null values, so a null definitionId leaves the key absent, and the handler then
    /// lists every owned version unfiltered.
    /// </summary>
    public WorkflowVNextClientResult ListVersions(string definitionId) => Invoke("listWorkflowVersions", Obj(("definitionId", definitionId)));
    public WorkflowVNextClientResult ListRuns(string instanceId) => Invoke("listWorkflowInstanceRuns", Obj(("instanceId", instanceId)));
    public WorkflowVNextClientResult ListAttempts(string runId) => Invoke("listWorkflowAttempts", Obj(("runId", runId)));
    public WorkflowVNextClientResult ListServices(string instanceId) => Invoke("listWorkflowServices", Obj(("instanceId", instanceId)));
    public WorkflowVNextClientResult ListTimers(string instanceId) => Invoke("listWorkflowTimers", Obj(("instanceId", instanceId)));
    public WorkflowVNextClientResult ListHumanTasks(string instanceId) => Invoke("listWorkflowHumanTasks", Obj(("instanceId", instanceId)));
    public WorkflowVNextClientResult ListLogs(string runId, JsonElement? extra = null) => Invoke("listWorkflowLogs", Merge(extra, Obj(("runId", runId))));
    public WorkflowVNextClientResult Inspect(string runId) => Invoke("inspectWorkflow", Obj(("runId", runId)));
    public WorkflowVNextClientResult ListCatalogs() => Invoke("listWorkflowCatalogs");
    public WorkflowVNextClientResult Health() => Invoke("getWorkflowHealth");
    public WorkflowVNextClientResult Pause(string instanceId, JsonElement? extra = null) => Invoke("pauseWorkflowInstance", Merge(extra, Obj(("instanceId", instanceId))));
    public WorkflowVNextClientResult UpdateInstance(string instanceId, JsonElement? extra = null) => Invoke("updateWorkflowInstance", Merge(extra, Obj(("instanceId", instanceId))));
    public WorkflowVNextClientResult UpdateDefinition(string definitionId, JsonElement? extra = null) => Invoke("updateWorkflowDefinition", Merge(extra, Obj(("definitionId", definitionId))));

    /// <summary>
    /// Only a JSON object request is used; arrays, scalars and null become an empty object. The
    /// element is cloned so the mutable copy does not depend on the caller's document.
    /// </summary>
    public WorkflowVNextClientResult Invoke(string operation, JsonElement? request = null)
    {
        var clone = request is { ValueKind: JsonValueKind.Object } value ? JsonObject.Create(value.Clone())! : new JsonObject();
        return Invoke(operation, clone);
    }

    public WorkflowVNextClientResult Invoke(string operation, JsonObject request)
    {
        var input = request ?? new JsonObject();
        // operation is always overwritten, while the identity fields below are set only when
        // absent or JSON null. A request may therefore carry its own accountId or profile, which
        // the later checks then judge.
        input["operation"] = operation;
        input["accountId"] ??= AccountId;
        input["applicationId"] ??= ApplicationId;
        input["profile"] ??= Profile;
        input["workspaceId"] ??= WorkspaceId;
        input["projectId"] ??= ProjectId;
        // ifMatch wins over If-Match when both are present; the value is deep-cloned because a
        // JsonNode can have only one parent.
        if (input["etag"] is null && input["ifMatch"] is not null) input["etag"] = input["ifMatch"]!.DeepClone();
        if (input["etag"] is null && input["If-Match"] is not null) input["etag"] = input["If-Match"]!.DeepClone();
        // Validators take a JsonElement, so the filled-in request is round-tripped through text
        // into a document for this call.
        using var document = JsonDocument.Parse(input.ToJsonString());
        try
        {
            var diagnostics = new List<WorkflowDiagnostic>();
            // The first failure wins, in this order: request shape (only the first diagnostic is
            // reported), known operation, profile denial, client boundary, profile privilege, ETag
            // presence, caller account.
            WorkflowVNextClient.ValidateClientRequest(document.RootElement, "/client", diagnostics);
            if (diagnostics.Count > 0) return Problem(diagnostics[0]);
            if (!WorkflowVNextClient.Operations.Any(item => item.Id == operation)) return Problem(WorkflowVNextClient.Error("unknown_operation", $"Unknown client operation '{operation}'.", "/operation"));
            // The Any check above guarantees a match; the spec's Privilege drives the profile
            // check below.
            var spec = WorkflowVNextClient.Operations.First(item => item.Id == operation);
            var denial = WorkflowVNextClient.ProfileDenial(Str(input, "profile"), Str(input, "applicationId"));
            if (denial is not null) return Problem(denial);
            var boundary = WorkflowVNextClient.InspectClientBoundary(document.RootElement);
            if (boundary is not null) return Problem(WorkflowVNextClient.Error(boundary.Code, boundary.Message, boundary.Path), 403);
            // Uses the request's profile, which differs from the store's Profile when the caller
            // supplied one; a missing privilege gives 403.
            if (!WorkflowVNextClient.ProfileActions[Str(input, "profile")!].Contains(spec.Privilege)) return Problem(WorkflowVNextClient.Error("unauthorized_application_profile", $"Profile '{Str(input, "profile")}' cannot call {operation}.", "/profile"), 403);
            // Blank or missing ETags for listed operations are rejected with 428 before any
            // handler runs; Mutate repeats this test itself for every write.
            if (WorkflowVNextClient.ExistingMutateOperations.Contains(operation) && string.IsNullOrWhiteSpace(Str(input, "etag"))) return Problem(WorkflowVNextClient.Error("missing_etag", "Mutating an existing workflow resource requires If-Match.", "/etag"), 428);
            var callerAccount = Str(input, "accountId");
            // Because accountId defaults to AccountId above, this fires only when the request
            // names another account, and it answers 404.
            if (callerAccount is not null && callerAccount != AccountId) return Problem(WorkflowVNextClient.Error("foreign_account", "Cross-account workflow access fails closed.", "/accountId"), 404);
            try
            {
                // Handlers report expected failures by throwing WorkflowVNextClientException,
                // which is caught below; a non-ok result is returned without the leak scan.
                var result = Execute(spec, input);
                if (!result.Ok) return result;
                if (result.Body is JsonElement body)
                {
                    // A successful body flagged by LeakScan is replaced by a problem whose status
                    // comes from the code mapping in Problem.
                    var leak = WorkflowVNextClient.LeakScan(body, "/");
                    if (leak is not null) return Problem(WorkflowVNextClient.Error(leak.Code, leak.Message, leak.Path));
                }
                return result;
            }
            catch (WorkflowVNextClientException ex)
            {
                // The exception's own status is passed, overriding Problem's code mapping.
                return Problem(WorkflowVNextClient.Error(ex.Code, ex.Message, ex.Path), ex.Status);
            }
        }
        finally { document.Dispose(); }
    }

    /// <summary>
    /// Maps each operation id to a handler: lists go through Page, single reads through
    /// RequireOwned, and writes through Mutate or Lifecycle, where start and resume both target
    /// "running". An id listed in Operations but without a case here falls through to
    /// unknown_operation with 400.
    /// </summary>
    private WorkflowVNextClientResult Execute(WorkflowVNextClientOperation spec, JsonObject request) => spec.Id switch
    {
        "listWorkflowDefinitions" => Page(Map(Owned("definitions"), PublicDefinition), "definitions", request),
        "getWorkflowDefinition" => Ok(PublicDefinition(RequireOwned("definitions", "id", Str(request, "definitionId"), "definitionId"))),
        "listWorkflowVersions" => Page(Filter("versions", "definitionId", Str(request, "definitionId")), "versions", request),
        "getWorkflowVersion" => Ok(RequireOwned("versions", "id", Str(request, "versionId"), "versionId")),
        "listWorkflowInstances" => Page(Map(Owned("instances"), PublicInstance), "instances", request),
        "getWorkflowInstance" => Ok(PublicInstance(RequireOwned("instances", "id", Str(request, "instanceId"), "instanceId"))),
        "updateWorkflowInstance" => Mutate("instances", "id", Str(request, "instanceId"), Str(request, "etag"), "instance", item => { if (request["desiredState"] is JsonValue v) item["desiredState"] = v.DeepClone(); item["updatedAt"] = Now; }, PublicInstance),
        "updateWorkflowDefinition" => Mutate("definitions", "id", Str(request, "definitionId"), Str(request, "etag"), "definition", item => { if (request["name"] is JsonValue v) item["name"] = v.DeepClone(); item["updatedAt"] = Now; }, PublicDefinition),
        "startWorkflowInstance" => Lifecycle(request, "running"),
        "stopWorkflowInstance" => Lifecycle(request, "stopped"),
        "pauseWorkflowInstance" => Lifecycle(request, "paused"),
        "resumeWorkflowInstance" => Lifecycle(request, "running"),
        "listWorkflowInstanceRuns" => Page(Filter("runs", "instanceId", Str(request, "instanceId")), "runs", request),
        "getWorkflowRun" => Ok(RequireOwned("runs", "id", Str(request, "runId"), "runId")),
        "listWorkflowAttempts" => Page(Filter("attempts", "runId", Str(request, "runId")), "attempts", request),
        "listWorkflowServices" => Page(Map(FilterNodes("services", "instanceId", Str(request, "instanceId")), PublicService), "services", request),
        "listWorkflowTimers" => Page(Filter("timers", "instanceId", Str(request, "instanceId")), "timers", request),
        "listWorkflowHumanTasks" => Page(Map(FilterNodes("humanTasks", "instanceId", Str(request, "instanceId")), PublicHuman), "humanTasks", request),
        "listWorkflowLogs" => Page(Filter("logs", "runId", Str(request, "runId")), "logs", request),
        "inspectWorkflow" => Ok(InspectRun(RequireOwned("runs", "id", Str(request, "runId"), "runId"))),
        "lookupWorkflowBySlug" => Ok(Lookup(Str(request, "slug")!, Str(request, "accountId") ?? AccountId)),
        "getWorkflowStatusBySlug" => Ok(Status(Str(request, "slug")!, Str(request, "accountId") ?? AccountId)),
        "listWorkflowCatalogs" => Ok(new JsonObject { ["catalogs"] = _world["catalogs"]!.DeepClone() }),
        "getWorkflowHealth" => Ok(new JsonObject { ["documentKind"] = "workflow-client-health", ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["status"] = "ok", ["observedAt"] = Now }),
        "validateWorkflowDocument" => ValidateDocument(request),
        _ => Problem(WorkflowVNextClient.Error("unknown_operation", $"Unknown client operation '{spec.Id}'.", "/operation"))
    };

    /// <summary>
    /// Always answers 200, and reports validity in the body as the valid flag plus diagnostics. A
    /// missing or JSON-null document yields a single invalid_client_document diagnostic.
    /// </summary>
    private WorkflowVNextClientResult ValidateDocument(JsonObject request)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        if (request["document"] is { } node)
        {
            // The node is serialised and reparsed because the validator reads a JsonElement.
            using var document = JsonDocument.Parse(node.ToJsonString());
            WorkflowVNextClient.ValidateClientDocument(document.RootElement, "/document", diagnostics);
        }
        else diagnostics.Add(WorkflowVNextClient.Error("invalid_client_document", "Client document must be an object.", "/document"));
        return Ok(new JsonObject { ["documentKind"] = "workflow-client-validation", ["valid"] = diagnostics.Count == 0, ["diagnostics"] = JsonSerializer.SerializeToNode(diagnostics) });
    }

    /// <summary>
    /// Resolves a slug to definition, version and instance ids within the caller's account; a
    /// matching instance or a matching definition is enough.
    /// </summary>
    private JsonObject Lookup(string slug, string caller)
    {
        // The pattern allows 1 to 80 characters starting with a letter or digit. For example,
        // "my-amazing-wf" passes, while "-wf" fails with 400.
        if (slug is null || !Regex.IsMatch(slug, "^[A-Za-z0-9][A-Za-z0-9_.-]{0,79}$")) throw new WorkflowVNextClientException("invalid_slug", "slug must match ^[A-Za-z0-9][A-Za-z0-9_.-]*$.", "/slug", 400);
        var instance = Arr("instances").FirstOrDefault(item => Str(item, "slug") == slug && Str(item, "accountId") == caller);
        var definition = Arr("definitions").FirstOrDefault(item => Str(item, "slug") == slug && Str(item, "accountId") == caller);
        if (instance is null && definition is null)
        {
            // Both outcomes are 404. The code tells a slug owned by another account
            // (foreign_account) from one that exists nowhere (slug_not_found).
            var exists = Arr("instances").Any(item => Str(item, "slug") == slug) || Arr("definitions").Any(item => Str(item, "slug") == slug);
            throw new WorkflowVNextClientException(exists ? "foreign_account" : "slug_not_found", exists ? "Cross-account slug lookup fails closed." : $"No workflow is visible for slug '{slug}'.", "/slug", 404);
        }
        // definitionId prefers the matched definition, then the instance's definitionId. versionId
        // prefers the instance's value, else the first record of the versions collection.
        // instanceId stays null when only a definition matched.
        return new JsonObject { ["documentKind"] = "workflow-slug-lookup", ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["slug"] = slug, ["definitionId"] = Str(definition, "id") ?? Str(instance, "definitionId"), ["versionId"] = Str(instance, "versionId") ?? Str(Arr("versions").FirstOrDefault(), "id"), ["instanceId"] = Str(instance, "id") };
    }

    /// <summary>
    /// Builds a status snapshot from the first record of each related collection for the resolved
    /// instance.
    /// </summary>
    private JsonObject Status(string slug, string caller)
    {
        // Lookup throws for unknown or foreign slugs, so an identity exists below. When its
        // instanceId is null, records that carry an instanceId never match, and the snapshot falls
        // back to defaults.
        var identity = Lookup(slug, caller); var instanceId = Str(identity, "instanceId");
        var instance = Arr("instances").FirstOrDefault(item => Str(item, "id") == instanceId);
        // currentRun is the instance's first run in collection order, whatever its state, and
        // lastRun is the first run that is neither running nor queued. With the seed data these
        // are wrun_amazing1 and wrun_amazing0.
        var current = Arr("runs").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var last = Arr("runs").FirstOrDefault(item => Str(item, "instanceId") == instanceId && Str(item, "state") is not "running" and not "queued");
        var wait = Arr("timers").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var schedule = Arr("schedules").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        var service = Arr("services").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        // Only a pending human task is reported.
        var human = Arr("humanTasks").FirstOrDefault(item => Str(item, "instanceId") == instanceId && Str(item, "status") == "pending");
        var lease = Arr("leases").FirstOrDefault(item => Str(item, "instanceId") == instanceId);
        // nextDueAt is the earliest of the schedule, retry and wait times that exist. With seed
        // values now+60000, now+45000 and now+15000 it is now+15000, and it is null when none
        // exist.
        var due = new[] { Long(schedule, "nextScheduleAt"), Long(service, "nextRetryAt"), Long(wait, "dueAt") }.Where(value => value.HasValue).Select(value => value!.Value).ToArray();
        // Owners are listed as lease owner, then service process owner, then task assignee,
        // skipping any that are absent.
        var owners = new JsonArray(); if (Str(lease, "owner") is { } ownerA) owners.Add(ownerA); if (Str(service, "processOwner") is { } ownerB) owners.Add(ownerB); if (Str(human, "assignee") is { } ownerC) owners.Add(ownerC);
        // Missing fields take defaults: both states become "configured", singleton false and
        // updatedAt Now. A run's startedAt falls back to its createdAt.
        return new JsonObject { ["documentKind"] = "workflow-status", ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["slug"] = Str(identity, "slug"), ["definitionId"] = Str(identity, "definitionId"), ["versionId"] = Str(identity, "versionId"), ["instanceId"] = instanceId, ["desiredState"] = Str(instance, "desiredState") ?? "configured", ["observedState"] = Str(instance, "observedState") ?? "configured", ["singleton"] = instance?["singleton"]?.GetValue<bool>() ?? false, ["singletonOccupied"] = lease is not null, ["currentOwners"] = owners, ["currentRun"] = current is null ? null : new JsonObject { ["id"] = Str(current, "id"), ["state"] = Str(current, "state"), ["startedAt"] = Long(current, "startedAt") ?? Long(current, "createdAt") }, ["lastRun"] = last is null ? null : new JsonObject { ["id"] = Str(last, "id"), ["state"] = Str(last, "state"), ["outcome"] = Str(last, "outcome"), ["finishedAt"] = Long(last, "finishedAt") }, ["nextScheduleAt"] = Long(schedule, "nextScheduleAt"), ["nextRetryAt"] = Long(service, "nextRetryAt"), ["nextWaitAt"] = Long(wait, "dueAt"), ["nextDueAt"] = due.Length == 0 ? (JsonNode?)null : due.Min(), ["pendingHumanTask"] = human is null ? null : new JsonObject { ["id"] = Str(human, "id"), ["taskKind"] = Str(human, "taskKind"), ["status"] = Str(human, "status") }, ["serviceHealth"] = Str(service, "health"), ["createdAt"] = Long(instance, "createdAt"), ["updatedAt"] = Long(instance, "updatedAt") ?? Now, ["observedAt"] = Now };
    }

    /// <summary>
    /// Copies the run's attempts into nodes; activeNodes is always empty.
    /// </summary>
    private JsonObject InspectRun(JsonObject run)
    {
        var runId = Str(run, "id");
        var attempts = Arr("attempts").Where(item => Str(item, "runId") == runId).Select(item => item.DeepClone()).ToList();
        return new JsonObject { ["documentKind"] = "run-inspection", ["runId"] = runId, ["instanceId"] = Str(run, "instanceId"), ["state"] = Str(run, "state"), ["nodes"] = new JsonArray(attempts.Select(item => item.DeepClone()).ToArray()), ["activeNodes"] = new JsonArray(), ["observedAt"] = Now };
    }

    /// <summary>
    /// Sets desiredState; observedState becomes "starting" for "running" and mirrors the target
    /// otherwise, so pausing sets both to "paused".
    /// </summary>
    private WorkflowVNextClientResult Lifecycle(JsonObject request, string desired) => Mutate("instances", "id", Str(request, "instanceId"), Str(request, "etag"), "instance", item => { item["desiredState"] = desired; item["observedState"] = desired == "running" ? "starting" : desired; item["updatedAt"] = Now; }, PublicInstance);
    /// <summary>
    /// Shared write path: locate the owned record, compare its ETag, patch the live record in
    /// place, then bump the revision and reissue the ETag.
    /// </summary>
    private WorkflowVNextClientResult Mutate(string collection, string key, string? id, string? etag, string kind, Action<JsonObject> patch, Func<JsonObject, JsonObject> projector)
    {
        // The key name doubles as the error path, so a missing id reports "/id" rather than the
        // request field name.
        var item = RequireOwned(collection, key, id, key);
        if (string.IsNullOrWhiteSpace(etag)) throw new WorkflowVNextClientException("missing_etag", "Mutating an existing workflow resource requires If-Match.", "/etag", 428);
        // The comparison is exact and ordinal, including the W/ prefix and quotes, so the caller
        // must echo the ETag verbatim. A mismatch gives 409 and leaves the record untouched.
        if (Str(item, "etag") != etag) throw new WorkflowVNextClientException("etag_mismatch", "If-Match does not match the current ETag.", "/etag", 409);
        patch(item);
        // A record without a revision counts as revision 1. For example, winst_amazing at revision
        // 4 becomes 5 with ETag W/"instance:winst_amazing:5", after which the old ETag fails with
        // 409.
        var revision = (item["revision"]?.GetValue<int>() ?? 1) + 1;
        item["revision"] = revision;
        item["etag"] = $"W/\"{kind}:{Str(item, "id")}:{revision}\"";
        // The result carries the new ETag, which the next write on this record must send.
        return Ok(projector(item), Str(item, "etag"));
    }

    /// <summary>
    /// Unknown ids and records of other accounts both give 404 foreign_account, so the response
    /// does not reveal which case applied.
    /// </summary>
    private JsonObject RequireOwned(string collection, string key, string? id, string path)
    {
        // Blank ids are rejected with 400 before any lookup.
        if (string.IsNullOrWhiteSpace(id)) throw new WorkflowVNextClientException("missing_id", $"Missing {path}.", $"/{path}", 400);
        var item = Arr(collection).FirstOrDefault(entry => Str(entry, key) == id);
        if (item is null || Str(item, "accountId") != AccountId) throw new WorkflowVNextClientException("foreign_account", "Workflow resource is not visible to this account.", $"/{path}", 404);
        return item;
    }

    /// <summary>
    /// Offset pagination using a cursor of the form wclicur_{name}:{offset}.
    /// </summary>
    private WorkflowVNextClientResult Page(IEnumerable<JsonObject> items, string name, JsonObject request)
    {
        // Items are deep-cloned, so the page holds copies rather than live world nodes.
        var all = items.Select(item => item.DeepClone()).ToList();
        // limit must be a positive integer; it is capped at 200 and defaults to 50, so 500 gives
        // 200 and 0 gives 50.
        var limit = request["limit"] is JsonValue value && value.TryGetValue<int>(out var parsed) && parsed > 0 ? Math.Min(parsed, 200) : 50;
        var offset = 0; var supplied = Str(request, "cursor");
        // A cursor counts only if it has the prefix, names this same collection and ends in an
        // integer; anything else restarts at offset 0.
        if (supplied is not null && supplied.StartsWith("wclicur_", StringComparison.Ordinal))
        {
            var rest = supplied["wclicur_".Length..];
            // The last colon splits name from offset, and it must not be at position 0, so the
            // name part is non-empty.
            var parts = rest.LastIndexOf(':');
            if (parts > 0 && rest[..parts] == name && int.TryParse(rest[(parts + 1)..], out var decoded)) offset = decoded;
        }
        var current = all.Skip(offset).Take(limit).ToList();
        // For example, 120 items with limit 50 give cursors at 50 and 100. The page from 100
        // returns 20 items with nextCursor null.
        var next = offset + limit < all.Count ? $"wclicur_{name}:{offset + limit}" : null;
        // The effective limit, after capping, is returned with the page.
        var dto = new JsonObject { [name] = new JsonArray(current.Select(item => item.DeepClone()).ToArray()), ["nextCursor"] = next, ["limit"] = limit };
        return Ok(dto);
    }

    /// <summary>
    /// Ownership filter shared by the list handlers; records without a string accountId are
    /// excluded.
    /// </summary>
    private IEnumerable<JsonObject> Owned(string collection) => Arr(collection).Where(item => Str(item, "accountId") == AccountId);
    /// <summary>
    /// A blank filter value applies no filter, so the list covers every owned record.
    /// </summary>
    private IEnumerable<JsonObject> Filter(string collection, string key, string? value) => string.IsNullOrWhiteSpace(value) ? Owned(collection) : Owned(collection).Where(item => Str(item, key) == value);
    /// <summary>
    /// Behaves identically to Filter.
    /// </summary>
    private IEnumerable<JsonObject> FilterNodes(string collection, string key, string? value) => Filter(collection, key, value);
    private static IEnumerable<JsonObject> Map(IEnumerable<JsonObject> items, Func<JsonObject, JsonObject> projector) => items.Select(projector);
    /// <summary>
    /// Public projections copy a fixed set of fields; anything else on the record, such as
    /// projectId here, stays out of responses.
    /// </summary>
    private static JsonObject PublicDefinition(JsonObject item) => new() { ["recordKind"] = "definition", ["id"] = Str(item, "id"), ["slug"] = Str(item, "slug"), ["name"] = Str(item, "name"), ["accountId"] = Str(item, "accountId"), ["workspaceId"] = Str(item, "workspaceId"), ["etag"] = Str(item, "etag"), ["revision"] = item["revision"]?.DeepClone(), ["createdAt"] = item["createdAt"]?.DeepClone(), ["updatedAt"] = item["updatedAt"]?.DeepClone() };
    private static JsonObject PublicInstance(JsonObject item) => new() { ["recordKind"] = "configured-instance", ["id"] = Str(item, "id"), ["slug"] = Str(item, "slug"), ["definitionId"] = Str(item, "definitionId"), ["versionId"] = Str(item, "versionId"), ["etag"] = Str(item, "etag"), ["desiredState"] = Str(item, "desiredState"), ["observedState"] = Str(item, "observedState"), ["singleton"] = item["singleton"]?.DeepClone(), ["updatedAt"] = item["updatedAt"]?.DeepClone() };
    private static JsonObject PublicService(JsonObject item) => new() { ["recordKind"] = "service-activation", ["id"] = Str(item, "id"), ["instanceId"] = Str(item, "instanceId"), ["health"] = Str(item, "health"), ["processOwner"] = Str(item, "processOwner"), ["nextRetryAt"] = item["nextRetryAt"]?.DeepClone() };
    private static JsonObject PublicHuman(JsonObject item) => new() { ["recordKind"] = "human-task", ["id"] = Str(item, "id"), ["instanceId"] = Str(item, "instanceId"), ["taskKind"] = Str(item, "taskKind"), ["status"] = Str(item, "status"), ["assignee"] = Str(item, "assignee"), ["prompt"] = Str(item, "prompt") };
    /// <summary>
    /// Returns a fresh list whose elements are the live record objects in _world, so changes to
    /// them persist; a missing collection throws.
    /// </summary>
    private List<JsonObject> Arr(string name) => _world[name]!.AsArray().Select(item => item!.AsObject()).ToList();
    /// <summary>
    /// Yields only string values; numbers, booleans, absent fields and a null object all give null.
    /// </summary>
    private static string? Str(JsonObject? obj, string name) => obj?[name] is JsonValue value && value.TryGetValue<string>(out var result) ? result : null;
    /// <summary>
    /// Reads integral numbers as long; strings and absent fields give null.
    /// </summary>
    private static long? Long(JsonObject? obj, string name) => obj?[name] is JsonValue value && value.TryGetValue<long>(out var result) ? result : null;
    /// <summary>
    /// Null values are skipped so that absent arguments stay absent in the request.
    /// </summary>
    private static JsonObject Obj(params (string, string?)[] pairs) { var result = new JsonObject(); foreach (var (key, value) in pairs) if (value is not null) result[key] = value; return result; }
    /// <summary>
    /// Properties from extra overwrite core's, and each is reparsed from raw text so the request
    /// owns independent nodes; a non-object extra is ignored.
    /// </summary>
    private static JsonObject Merge(JsonElement? extra, JsonObject core) { if (extra is { ValueKind: JsonValueKind.Object } value) foreach (var item in value.EnumerateObject()) core[item.Name] = JsonNode.Parse(item.Value.GetRawText()); return core; }
    /// <summary>
    /// Success is always 200. The ETag comes from the argument, else from the body's etag string,
    /// else it is absent.
    /// </summary>
    private WorkflowVNextClientResult Ok(JsonNode body, string? etag = null) => new(true, 200, null, WorkflowVNextClient.El(body).Clone(), null, etag ?? Str(body as JsonObject, "etag"));

    /// <summary>
    /// Turns a diagnostic into a failed result carrying both a problem body and a separate error
    /// element.
    /// </summary>
    private static WorkflowVNextClientResult Problem(WorkflowDiagnostic diagnostic, int? status = null)
    {
        // An explicit status wins. Otherwise the code decides: etag_mismatch gives 409, and any
        // unlisted code gives 400.
        var httpStatus = status ?? diagnostic.Code switch { "missing_etag" => 428, "etag_mismatch" => 409, "foreign_account" or "slug_not_found" => 404, "unauthorized_application_profile" or "broad_client_profile" or "wildcard_proxy_forbidden" or "private_endpoint_forbidden" => 403, _ => 400 };
        // The category follows the same grouping as the status: authorization, not-found,
        // conflict, else validation. retryable is always false.
        var error = new JsonObject { ["category"] = diagnostic.Code is "unauthorized_application_profile" or "broad_client_profile" or "wildcard_proxy_forbidden" or "private_endpoint_forbidden" ? "authorization" : diagnostic.Code is "foreign_account" or "slug_not_found" ? "not-found" : diagnostic.Code is "missing_etag" or "etag_mismatch" ? "conflict" : "validation", ["code"] = diagnostic.Code, ["retryable"] = false, ["source"] = "api", ["message"] = diagnostic.Message, ["path"] = diagnostic.Path };
        var body = new JsonObject { ["contract"] = "dramenex.workflow.vnext", ["contractVersion"] = 1, ["documentKind"] = "problem", ["httpStatus"] = httpStatus, ["error"] = error.DeepClone() };
        return new(false, httpStatus, diagnostic.Code, WorkflowVNextClient.El(body).Clone(), WorkflowVNextClient.El(error).Clone(), null);
    }

    /// <summary>
    /// Builds the seed world from a raw interpolated literal in which double braces interpolate and
    /// single braces are JSON. Timestamps are offsets from now, in the past for history and the
    /// future for due times. Run order matters to Status, because the running run comes first.
    /// </summary>
    private static JsonObject CreateDemoWorld(string accountId, string workspaceId, string projectId, long now) => (JsonNode.Parse($$"""
{
  "definitions": [{
    "recordKind": "definition",
    "id": "wdef_amazing",
    "slug": "my-amazing-wf",
    "name": "My Amazing Workflow",
    "accountId": "{{accountId}}",
    "workspaceId": "{{workspaceId}}",
    "projectId": "{{projectId}}",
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
    "etag": "W/\"draft:wdraft_amazing:3\""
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
    "workspaceId": "{{workspaceId}}",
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
""")!).AsObject();
}
