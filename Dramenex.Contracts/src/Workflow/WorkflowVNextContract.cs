/*
 * Checks JSON documents against the workflow vNext contract and returns a result that holds every
 * diagnostic found, rather than stopping at the first. Validate sends each document down one of
 * three paths: event payloads (a string type with no recordKind), problem documents
 * (documentKind=problem), or records. Snapshot records are checked one at a time and then across
 * records for references, ownership and outcome routing. Every checker appends to one shared
 * diagnostics list and gives a JSON-pointer style path. The result is a failure whenever any entry
 * has severity "error", and feature-specific graph, node and record rules are handed to the
 * sibling WorkflowVNext* validators after the structural checks here.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Structural validator for workflow vNext smart records and events.
///
/// Reports diagnostics rather than throwing on document-level problems so
/// callers can collect every violation at once.
/// </summary>
public static class WorkflowVNextContract
{
    /// <summary>
    /// Parses raw text and validates it. Malformed JSON becomes a single invalid_json diagnostic
    /// carrying the parser message instead of an exception. Only JsonException is caught here.
    /// </summary>
    public static WorkflowValidationResult ValidateText(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            // Clone is needed because the using disposes the JsonDocument when this method
            // returns, while the success result keeps the element. A cloned element does not
            // depend on the parsed document's buffer.
            return Validate(document.RootElement.Clone());
        }
        catch (JsonException exception)
        {
            return WorkflowValidationResult.Failure(new[]
            {
                Error("invalid_json", exception.Message)
            });
        }
    }

    /// <summary>
    /// Entry point for an already parsed element, and the order of checks matters. Events are
    /// detected before the v1 and contract checks, so an event payload never needs contract fields.
    /// A v1 document stops at once with one diagnostic. Problems and records must both pass the
    /// contract checks first.
    /// </summary>
    public static WorkflowValidationResult Validate(JsonElement document)
    {
        if (document.ValueKind != JsonValueKind.Object)
        {
            return WorkflowValidationResult.Failure(new[]
            {
                Error("not_object", "Workflow vNext document must be an object.")
            });
        }

        // A document with a string type and no string recordKind is treated as an event. A record
        // that also has a type field still goes through record validation.
        if (IsEventPayload(document))
        {
            return ValidateEvent(document);
        }

        // This list is shared by every check below. Each check appends to it and none removes
        // entries.
        var diagnostics = new List<WorkflowDiagnostic>();
        // A rejected v1 document gets only this diagnostic. No contract or record checks run, so
        // the caller sees one actionable error.
        if (LooksLikeV1(document))
        {
            diagnostics.Add(Error("v1_document_rejected", "workflow-v1 documents are not vNext records. Migrate explicitly.", "/schemaVersion"));
            return Failure(diagnostics);
        }

        // Contract problems are collected but do not stop validation. A record with a wrong
        // contractVersion still gets all its record-level diagnostics in the same pass.
        RequireContract(document, diagnostics, "");
        var documentKind = StringProp(document, "documentKind");
        // Problem documents take their own branch and return from it. Their recordKind is only
        // reported as present, never validated as a record.
        if (documentKind == "problem")
        {
            ValidateProblem(document, diagnostics);
            // Success still receives the diagnostics list, so any entries whose Severity is not
            // "error" travel with a successful result.
            return diagnostics.Exists(item => item.Severity == "error") ? Failure(diagnostics) : WorkflowValidationResult.Success(document, diagnostics);
        }

        // An unrecognised documentKind is reported, but validation continues as a record, so the
        // caller also learns about recordKind problems in the same pass.
        if (documentKind is not null)
        {
            diagnostics.Add(Error("unknown_document_kind", "Unknown documentKind. Records use recordKind; API problems use documentKind=problem.", "/documentKind"));
        }

        var recordKind = RequireString(document, "recordKind", diagnostics, "/recordKind");
        // Without a recordKind no per-kind rules can be chosen, so validation stops here and
        // returns the missing_recordKind diagnostic from RequireString.
        if (recordKind is null)
        {
            return Failure(diagnostics);
        }

        // Unknown kinds also stop validation, because forbidden-field lists, id prefixes and
        // per-kind checks are all keyed by recordKind.
        if (!WorkflowVNext.RecordKinds.Contains(recordKind))
        {
            diagnostics.Add(Error("unknown_record_kind", $"Unknown recordKind '{recordKind}'.", "/recordKind"));
            return Failure(diagnostics);
        }

        ValidateForbiddenFields(document, recordKind, "", diagnostics);
        // A top-level snapshot does not go through ValidateRecord, so its own id, owner and etag
        // are not checked. Only its records array is.
        if (recordKind == "snapshot")
        {
            ValidateSnapshot(document, diagnostics);
        }
        else
        {
            ValidateRecord(document, recordKind, "", diagnostics);
        }

        return diagnostics.Exists(item => item.Severity == "error") ? Failure(diagnostics) : WorkflowValidationResult.Success(document, diagnostics);
    }

    /// <summary>
    /// Validates an event envelope: type, subjectKind, subjectId and accountId must be non-blank
    /// strings, and occurredAt must be a JSON number. Each missing field adds its own
    /// missing_&lt;name&gt; diagnostic, so one call can report all five. Callers may use it
    /// directly, and Validate also sends here any object with a string type and no string
    /// recordKind.
    /// </summary>
    public static WorkflowValidationResult ValidateEvent(JsonElement document)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        // Needed when this is called directly. From Validate, the element is already known to be
        // an object.
        if (document.ValueKind != JsonValueKind.Object)
        {
            return WorkflowValidationResult.Failure(new[] { Error("not_object", "Event payload must be an object.") });
        }

        // The type value is kept for the vocabulary checks below. The other envelope fields are
        // only checked for presence and kind.
        var type = RequireString(document, "type", diagnostics, "/type");
        RequireString(document, "subjectKind", diagnostics, "/subjectKind");
        RequireString(document, "subjectId", diagnostics, "/subjectId");
        RequireString(document, "accountId", diagnostics, "/accountId");
        RequireInt64(document, "occurredAt", diagnostics, "/occurredAt");

        // The three type checks are exclusive and run in order. A legacy v1 type gets
        // rejected_legacy_event_type. Any other type missing from EventTypes gets
        // unknown_event_type. Only a listed type is then tested for the dramenex.workflow.vnext.
        // prefix, so a listed type without it yields invalid_event_namespace.
        if (type is not null)
        {
            if (WorkflowVNext.LegacyEventTypesRejected.Contains(type))
            {
                diagnostics.Add(Error("rejected_legacy_event_type", $"v1 event type '{type}' is not a vNext event.", "/type"));
            }
            else if (!WorkflowVNext.EventTypes.Contains(type))
            {
                diagnostics.Add(Error("unknown_event_type", $"Unknown vNext event type '{type}'.", "/type"));
            }
            else if (!type.StartsWith("dramenex.workflow.vnext.", StringComparison.Ordinal))
            {
                diagnostics.Add(Error("invalid_event_namespace", "Event type must use dramenex.workflow.vnext.*", "/type"));
            }
        }

        return diagnostics.Exists(item => item.Severity == "error") ? Failure(diagnostics) : WorkflowValidationResult.Success(document, diagnostics);
    }

    /// <summary>
    /// First pass over a snapshot: each record is checked on its own, and its id and kind are
    /// indexed. A second pass then resolves cross-record references. Two passes let a record refer
    /// to one that appears later in the array.
    /// </summary>
    private static void ValidateSnapshot(JsonElement document, List<WorkflowDiagnostic> diagnostics)
    {
        // The records property must exist, be an array and hold at least one element. An empty
        // array gets the same missing_records error as an absent one.
        if (!document.TryGetProperty("records", out var records) || records.ValueKind != JsonValueKind.Array || records.GetArrayLength() < 1)
        {
            diagnostics.Add(Error("missing_records", "A snapshot must contain records.", "/records"));
            return;
        }

        // byId keeps the first record seen for each id (TryAdd). kindById is overwritten by each
        // later record with that id, so after duplicates it holds the last record's kind. Both use
        // ordinal comparison, so ids that differ only in case are distinct.
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var kindById = new Dictionary<string, string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var record in records.EnumerateArray())
        {
            // The index advances before any continue, so each diagnostic path such as /records/3
            // matches the element's position even when earlier elements were skipped.
            var path = "/records/" + index;
            index++;
            if (record.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("invalid_record", "Each snapshot record must be an object.", path));
                continue;
            }

            // Every nested record must carry its own contract and contractVersion, with paths
            // prefixed, for example /records/0/contract.
            RequireContract(record, diagnostics, path);
            var recordKind = RequireString(record, "recordKind", diagnostics, path + "/recordKind");
            if (recordKind is null)
            {
                continue;
            }

            // Nested snapshots are rejected before the per-record checks, so a snapshot is never
            // validated recursively.
            if (recordKind == "snapshot")
            {
                diagnostics.Add(Error("nested_snapshot", "Snapshots cannot contain snapshots.", path + "/recordKind"));
                continue;
            }

            ValidateForbiddenFields(record, recordKind, path, diagnostics);
            ValidateRecord(record, recordKind, path, diagnostics);
            // Only records whose id is a JSON string are indexed. A record with a missing or
            // non-string id already got missing_id from ValidateRecord but cannot be referenced by
            // others. Ids that fail the opaque pattern are still indexed.
            if (record.TryGetProperty("id", out var idValue) && idValue.ValueKind == JsonValueKind.String)
            {
                var id = idValue.GetString()!;
                if (!byId.TryAdd(id, record))
                {
                    diagnostics.Add(Error("duplicate_id", $"Duplicate record id '{id}'.", path + "/id"));
                }

                kindById[id] = recordKind;
            }

        }

        // Runs after every record is indexed, so a reference to a record later in the array still
        // resolves.
        ValidateSnapshotReferences(records, byId, kindById, diagnostics);
    }

    /// <summary>
    /// Second pass over the snapshot. For each record, it checks that reference fields point at
    /// existing records of the right kind and that owners match. It also applies rules that need
    /// another record's content, such as the version a run, instance or activation is bound to.
    /// Non-object records and records without a string recordKind are skipped, and the index still
    /// advances so paths stay positional.
    /// </summary>
    private static void ValidateSnapshotReferences(JsonElement records, Dictionary<string, JsonElement> byId, Dictionary<string, string> kinds, List<WorkflowDiagnostic> diagnostics)
    {
        var index = 0;
        foreach (var record in records.EnumerateArray())
        {
            var path = "/records/" + index;
            index++;
            if (record.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var kind = StringProp(record, "recordKind");
            if (kind is null)
            {
                continue;
            }

            // definitionId is checked on every kind. RequireRef ignores records that lack the
            // field, so this only constrains records that carry one.
            RequireRef(record, "definitionId", "definition", byId, kinds, path, diagnostics);
            if (kind == "configured-instance")
            {
                RequireRef(record, "versionId", "published-version", byId, kinds, path, diagnostics);
            }

            // Runs and service activations both point at an instance and a version. Each reference
            // is checked on its own, so both can be reported.
            if (kind is "run" or "service-activation")
            {
                RequireRef(record, "instanceId", "configured-instance", byId, kinds, path, diagnostics);
                RequireRef(record, "versionId", "published-version", byId, kinds, path, diagnostics);
            }

            if (kind == "node-attempt")
            {
                RequireRef(record, "runId", "run", byId, kinds, path, diagnostics);
            }

            if (kind is "human-task" or "durable-wait")
            {
                RequireRef(record, "runId", "run", byId, kinds, path, diagnostics);
                RequireRef(record, "attemptId", "node-attempt", byId, kinds, path, diagnostics);
            }

            // For a lease, the instance reference is checked here, and the lease details are
            // compared against other records by the concurrency validator.
            if (kind == "concurrency-lease")
            {
                RequireRef(record, "instanceId", "configured-instance", byId, kinds, path, diagnostics);
                WorkflowVNextConcurrency.ValidateSnapshotLease(record, byId, path, diagnostics);
            }

            // Ownership is compared for every record kind, using whichever of definitionId,
            // versionId, instanceId and runId the record carries.
            ValidateOwnershipMatch(record, byId, path, diagnostics);
            if (kind == "service-activation")
            {
                ValidateServiceProfile(record, byId, path, diagnostics);
                WorkflowVNextProfiles.ValidateActivationHealth(record, path, diagnostics);
                WorkflowVNextSupervisor.ValidateActivation(record, path, diagnostics);
            }

            if (kind == "configured-instance")
            {
                ValidateInstanceTriggerMatch(record, byId, path, diagnostics);
                WorkflowVNextInputs.ValidateInstanceAgainstVersion(record, byId, path, diagnostics);
            }
            // The version-profile comparison needs the version record itself, so it runs only when
            // versionId is a string that resolves in byId. The inputs comparison receives byId and
            // is called whenever versionId is present.
            if (kind == "run" && record.TryGetProperty("versionId", out var runVersion))
            {
                var versionId = runVersion.ValueKind == JsonValueKind.String ? runVersion.GetString() : null;
                if (versionId is not null && byId.TryGetValue(versionId, out var versionRecord))
                {
                    WorkflowVNextProfiles.ValidateRunAgainstVersion(record, versionRecord, path, diagnostics);
                }
                WorkflowVNextInputs.ValidateRunAgainstVersion(record, byId, path, diagnostics);
            }

            // ValidateSnapshotOutcomeRouting returns at once for runs, so only node attempts are
            // actually checked there.
            if (kind is "node-attempt" or "run")
            {
                ValidateSnapshotOutcomeRouting(record, kind, byId, path, diagnostics);
            }
        }
    }

    /// <summary>
    /// Applies single-record rules. Identity applies to every kind passed in. Owner is required
    /// only for definition, configured-instance, run and service-activation. Slug, etag, graph and
    /// trigger are checked only when present, and the remaining rules are chosen by recordKind,
    /// often handed to a feature validator. The same method serves top-level records (path "") and
    /// snapshot members (path "/records/&lt;n&gt;").
    /// </summary>
    private static void ValidateRecord(JsonElement document, string recordKind, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (recordKind is not "snapshot") ValidateIdentity(document, recordKind, path, diagnostics);
        if (recordKind is "definition" or "configured-instance" or "run" or "service-activation")
        {
            ValidateOwner(document, path, diagnostics);
        }

        // slug is optional, but once present it must be a valid string, so "slug": null reports
        // missing_slug.
        if (document.TryGetProperty("slug", out _)) ValidateSlug(document, path, diagnostics);
        // etag is likewise optional, but when present it must match the record's kind, id and
        // revision or content hash.
        if (document.TryGetProperty("etag", out _))
        {
            ValidateETag(document, recordKind, path, diagnostics);
        }

        if (document.TryGetProperty("graph", out var graph) && graph.ValueKind == JsonValueKind.Object)
        {
            // Only published versions require human-task authorization in their graph; graphs on
            // other kinds pass false.
            ValidateGraph(graph, path + "/graph", diagnostics, recordKind == "published-version");
        }

        if (document.TryGetProperty("trigger", out var trigger) && trigger.ValueKind == JsonValueKind.Object)
        {
            // A record-level trigger is checked without a profile, so trigger/profile
            // compatibility is checked only for the trigger inside a graph.
            ValidateTrigger(trigger, path + "/trigger", diagnostics, null);
        }

        if (recordKind == "published-version")
        {
            // immutable must be the JSON literal true. A string "true" or a missing property both
            // fail.
            if (!document.TryGetProperty("immutable", out var immutable) || immutable.ValueKind != JsonValueKind.True)
            {
                diagnostics.Add(Error("version_not_immutable", "Published versions must set immutable=true.", path + "/immutable"));
            }
        }

        if (recordKind == "node-attempt")
        {
            ValidateNodeAttempt(document, path, diagnostics);
        }

        if (recordKind == "run")
        {
            ValidateRunOutcome(document, path, diagnostics);
            WorkflowVNextInputs.ValidateRunRecord(document, path, diagnostics);
        }

        if (recordKind == "configured-instance")
        {
            WorkflowVNextInputs.ValidateInstanceRecord(document, path, diagnostics);
            WorkflowVNextLifecycle.ValidateInstanceRecord(document, path, diagnostics);
            // A property found by TryGetProperty never has kind Undefined, so any present
            // concurrency value, including null, is passed to ValidatePolicy.
            if (document.TryGetProperty("concurrency", out var concurrency) && concurrency.ValueKind != JsonValueKind.Undefined)
            {
                WorkflowVNextConcurrency.ValidatePolicy(concurrency, path + "/concurrency", diagnostics);
            }
        }

        if (recordKind == "log-record")
        {
            WorkflowVNextLogs.ValidateRecord(document, path, diagnostics);
        }

        if (recordKind == "durable-wait")
        {
            WorkflowVNextWaits.ValidateRecord(document, path, diagnostics);
        }

        if (recordKind == "human-task")
        {
            WorkflowVNextHumanTasks.ValidateRecord(document, path, diagnostics);
        }

        if (recordKind == "service-activation")
        {
            WorkflowVNextProfiles.ValidateActivationHealth(document, path, diagnostics);
            WorkflowVNextSupervisor.ValidateActivation(document, path, diagnostics);
        }

        if (WorkflowVNextConcurrency.IsKind(recordKind))
        {
            WorkflowVNextConcurrency.ValidateLease(document, path, diagnostics);
        }
    }

    /// <summary>
    /// An id must pass three checks: it is a non-blank string matching OpaqueIdPattern, it does not
    /// begin with any rejected legacy prefix, and it begins with the prefix configured for its
    /// recordKind when one exists. Each stage returns after its error, so at most one id diagnostic
    /// is reported.
    /// </summary>
    private static void ValidateIdentity(JsonElement document, string recordKind, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var id = RequireString(document, "id", diagnostics, path + "/id");
        if (id is null) return;
        // For example, "run_A1b2" matches: two to ten lowercase letters, an underscore, then
        // letters or digits. "Run_1", "r_1" and "run-1" do not match.
        if (!OpaqueIdPattern.IsMatch(id))
        {
            diagnostics.Add(Error("invalid_id", "id must be an opaque prefixed identifier.", path + "/id"));
            return;
        }

        // Legacy prefixes are checked before the kind's expected prefix, so the more specific
        // legacy_id_prefix message wins. Only the first matching rejected prefix is reported.
        foreach (var prefix in WorkflowVNext.RejectedIdPrefixes)
        {
            if (id.StartsWith(prefix, StringComparison.Ordinal))
            {
                diagnostics.Add(Error("legacy_id_prefix", $"Primary id '{id}' uses rejected legacy prefix '{prefix}'. Store it on a legacy* alias.", path + "/id"));
                return;
            }
        }

        // Kinds with no entry in IdPrefixes accept any prefix that passed the checks above.
        if (WorkflowVNext.IdPrefixes.TryGetValue(recordKind, out var expected) && !id.StartsWith(expected, StringComparison.Ordinal))
        {
            diagnostics.Add(Error("invalid_id", $"id for {recordKind} must start with '{expected}'.", path + "/id"));
        }
    }

    /// <summary>
    /// Requires owner to be an object with non-blank accountId, projectId and workspaceId. A
    /// missing or non-object owner yields only missing_owner, not the three field errors.
    /// </summary>
    private static void ValidateOwner(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!document.TryGetProperty("owner", out var owner) || owner.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("missing_owner", "Workspace-owned records require owner.accountId/projectId/workspaceId.", path + "/owner"));
            return;
        }

        RequireString(owner, "accountId", diagnostics, path + "/owner/accountId");
        RequireString(owner, "projectId", diagnostics, path + "/owner/projectId");
        RequireString(owner, "workspaceId", diagnostics, path + "/owner/workspaceId");
    }

    /// <summary>
    /// A slug starts with an ASCII letter or digit, then may use letters, digits, underscore, dot
    /// and hyphen. "my-flow.v2" matches; "-flow" and "my flow" do not. Length is limited
    /// separately.
    /// </summary>
    private static readonly Regex SlugPattern = new("^[A-Za-z0-9][A-Za-z0-9_.-]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Primary ids are 2 to 10 lowercase ASCII letters, one underscore, then one or more ASCII
    /// letters or digits.
    /// </summary>
    private static readonly Regex OpaqueIdPattern = new("^[a-z]{2,10}_[A-Za-z0-9]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Weak ETags are W/ followed by a double-quoted body of letters, digits and _ . : -.
    /// ValidateETag compares that body with the exact expected text.
    /// </summary>
    private static readonly Regex ETagPattern = new("^W/\"[A-Za-z0-9_.:-]+\"$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static void ValidateSlug(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var slug = RequireString(document, "slug", diagnostics, path + "/slug");
        // Length is counted in UTF-16 code units, so an 81-character slug fails even if it matches
        // the pattern.
        if (slug is not null && (slug.Length > 80 || !SlugPattern.IsMatch(slug)))
        {
            diagnostics.Add(Error("invalid_slug", "slug must match ^[A-Za-z0-9][A-Za-z0-9_.-]*$ and be at most 80 characters.", path + "/slug"));
        }
    }

    /// <summary>
    /// Checks the weak ETag in two stages: first its shape via ETagPattern, then its content
    /// against the record. Published versions expect
    /// "published-version:&lt;id&gt;:&lt;contentHash&gt;". Other kinds expect
    /// "&lt;recordKind&gt;:&lt;id&gt;:&lt;revision&gt;", but only when revision is an Int32;
    /// otherwise only the shape is checked. Without a string id, the content is not compared at
    /// all.
    /// </summary>
    private static void ValidateETag(JsonElement document, string recordKind, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var etag = RequireString(document, "etag", diagnostics, path + "/etag");
        if (etag is null)
        {
            return;
        }

        if (!ETagPattern.IsMatch(etag))
        {
            diagnostics.Add(Error("etag_mismatch_shape", "etag must look like W/\"recordKind:id:token\".", path + "/etag"));
            return;
        }

        var id = StringProp(document, "id");
        if (id is null)
        {
            return;
        }

        // Strips the three characters W/" and the closing quote. For W/"run:run_ab12:7" the inner
        // text is run:run_ab12:7, which matches a run with id run_ab12 and revision 7.
        var inner = etag[3..^1];
        if (recordKind == "published-version")
        {
            var contentHash = StringProp(document, "contentHash");
            // If contentHash is missing or not a string, concatenation treats null as empty, so
            // the expected body ends with a colon: published-version:<id>:.
            var expected = "published-version:" + id + ":" + contentHash;
            if (!string.Equals(inner, expected, StringComparison.Ordinal))
            {
                diagnostics.Add(Error("etag_mismatch_shape", "Published version ETag must be W/\"published-version:<id>:<contentHash>\".", path + "/etag"));
            }

            return;
        }

        // revision is read as an Int32, and the expected body uses its decimal form, so revision
        // 12 gives "<recordKind>:<id>:12".
        if (document.TryGetProperty("revision", out var revision) && revision.TryGetInt32(out var rev))
        {
            var expected = $"{recordKind}:{id}:{rev}";
            if (!string.Equals(inner, expected, StringComparison.Ordinal))
            {
                diagnostics.Add(Error("etag_mismatch_shape", "ETag must be W/\"" + recordKind + ":<id>:<revision>\".", path + "/etag"));
            }
        }
    }

    /// <summary>
    /// Validates a workflow graph in stages: name and executionProfile, the single trigger,
    /// policies, nodes, edges and parallel nodes. It then hands the same graph to each feature
    /// validator in a fixed order. Diagnostics from all stages accumulate, so a graph with missing
    /// nodes still gets its trigger and policy errors. requireHumanTaskAuthorization is forwarded
    /// only to the human-task validator.
    /// </summary>
    private static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics, bool requireHumanTaskAuthorization = false)
    {
        RequireString(graph, "name", diagnostics, path + "/name");
        var profile = RequireString(graph, "executionProfile", diagnostics, path + "/executionProfile");
        if (profile is not null)
        {
            // Profiles and trigger kinds are separate vocabularies. A value from the trigger
            // vocabulary gets the specific collision error instead of unknown_execution_profile.
            if (WorkflowVNext.TriggerKinds.Contains(profile))
            {
                diagnostics.Add(Error("trigger_profile_collision", "executionProfile cannot be a trigger kind.", path + "/executionProfile"));
            }
            else if (!WorkflowVNext.ExecutionProfiles.Contains(profile))
            {
                diagnostics.Add(Error("unknown_execution_profile", $"Unknown execution profile '{profile}'.", path + "/executionProfile"));
            }
        }

        // A missing or non-object trigger is reported. Otherwise the trigger is checked against
        // the declared profile, which is null when executionProfile was missing or blank; a null
        // profile disables the compatibility check.
        if (!graph.TryGetProperty("trigger", out var trigger) || trigger.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("missing_trigger", "A graph must declare exactly one trigger.", path + "/trigger"));
        }
        else
        {
            ValidateTrigger(trigger, path + "/trigger", diagnostics, profile);
        }

        // Policies are optional. An absent unhandledFailurePolicy passes because
        // ValidateUnhandledFailurePolicy ignores null.
        if (graph.TryGetProperty("policies", out var policies) && policies.ValueKind == JsonValueKind.Object)
        {
            ValidateUnhandledFailurePolicy(StringProp(policies, "unhandledFailurePolicy"), path + "/policies/unhandledFailurePolicy", diagnostics);
            if (policies.TryGetProperty("concurrency", out var concurrency) && concurrency.ValueKind != JsonValueKind.Undefined)
            {
                WorkflowVNextConcurrency.ValidatePolicy(concurrency, path + "/policies/concurrency", diagnostics);
            }
        }

        // nodeIds stays empty when nodes are missing, so every edge endpoint in such a graph is
        // reported as dangling_edge.
        var nodeIds = new HashSet<string>(StringComparer.Ordinal);
        // default gives an element of kind Undefined, which is what ValidateEdges receives when
        // the graph has no nodes array.
        JsonElement nodes = default;
        var hasNodeArray = graph.TryGetProperty("nodes", out nodes) && nodes.ValueKind == JsonValueKind.Array;
        if (!hasNodeArray || nodes.GetArrayLength() < 1)
        {
            diagnostics.Add(Error("missing_nodes", "A graph must declare at least one node.", path + "/nodes"));
        }
        else
        {
            nodeIds = ValidateNodes(nodes, path + "/nodes", diagnostics);
        }

        JsonElement? edges = null;
        if (graph.TryGetProperty("edges", out var edgesValue) && edgesValue.ValueKind == JsonValueKind.Array)
        {
            // Edges are checked against the node ids collected above, so ValidateNodes must run
            // first.
            ValidateEdges(edgesValue, nodeIds, nodes, path + "/edges", diagnostics);
            edges = edgesValue;
        }

        // Parallel nodes are checked whenever nodes is an array, even an empty one. edges is null
        // when the graph has none, so fork branch derivation then finds no success edges.
        if (graph.TryGetProperty("nodes", out var parallelNodes) && parallelNodes.ValueKind == JsonValueKind.Array)
        {
            ValidateParallelGraph(parallelNodes, edges, path + "/nodes", diagnostics);
        }

        // Each feature validator reads the graph itself. They all run even when earlier structural
        // errors were found.
        WorkflowVNextConditions.Validate(graph, path, diagnostics);
        WorkflowVNextDataflow.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextRetry.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextWaits.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextForeach.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextJoins.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextModules.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextCompensation.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextInputs.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextProfiles.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextAgents.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextHumanTasks.ValidateGraph(graph, path, diagnostics, requireHumanTaskAuthorization);
        WorkflowVNextBudgets.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextReceipts.ValidateGraph(graph, path, diagnostics);
        WorkflowVNextSchedules.ValidateGraph(graph, path, diagnostics);
    }

    /// <summary>
    /// Checks a trigger kind in three ordered steps. It must not be an execution profile name. It
    /// must be a known trigger kind. When a profile is given and has an entry in ProfileTriggers,
    /// the kind must be in that profile's allowed set. Every step returns or ends after reporting,
    /// so a trigger gets at most one kind diagnostic.
    /// </summary>
    private static void ValidateTrigger(JsonElement trigger, string path, List<WorkflowDiagnostic> diagnostics, string? expectedProfile)
    {
        var kind = RequireString(trigger, "kind", diagnostics, path + "/kind");
        if (kind is null)
        {
            return;
        }

        if (WorkflowVNext.ExecutionProfiles.Contains(kind))
        {
            diagnostics.Add(Error("trigger_profile_collision", "trigger.kind cannot be an execution profile.", path + "/kind"));
            return;
        }

        if (!WorkflowVNext.TriggerKinds.Contains(kind))
        {
            diagnostics.Add(Error("unknown_trigger_kind", $"Unknown trigger kind '{kind}'.", path + "/kind"));
            return;
        }

        // A profile with no ProfileTriggers entry places no restriction on the trigger.
        if (expectedProfile is not null && WorkflowVNext.ProfileTriggers.TryGetValue(expectedProfile, out var allowed) && !allowed.Contains(kind))
        {
            diagnostics.Add(Error("unsupported_trigger_profile", $"executionProfile '{expectedProfile}' does not support trigger '{kind}'.", path + "/kind"));
        }
    }

    /// <summary>
    /// Validates each node in order and returns the set of node ids seen, which ValidateEdges uses.
    /// A node must be an object with a non-blank id and kind. Duplicate ids are reported on the
    /// second and later occurrences, and a rejected or unknown kind stops that node's checks. Known
    /// kinds then get their required fields from NodeRequiredFields and their kind-specific rules,
    /// some delegated to feature validators.
    /// </summary>
    private static HashSet<string> ValidateNodes(JsonElement nodes, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var nodePath = path + "/" + index;
            index++;
            if (node.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("invalid_node", "Each node must be an object.", nodePath));
                continue;
            }

            var id = RequireString(node, "id", diagnostics, nodePath + "/id");
            // ids.Add returns false on repeats, so the first occurrence is accepted and each later
            // one is reported at its own path. Comparison is ordinal.
            if (id is not null && !ids.Add(id))
            {
                diagnostics.Add(Error("duplicate_node_id", "Duplicate node id '" + id + "'.", nodePath + "/id"));
            }

            // A node without a kind is skipped after its id is recorded, so edges to it still
            // resolve.
            var kind = RequireString(node, "kind", diagnostics, nodePath + "/kind");
            if (kind is null)
            {
                continue;
            }

            // Rejected v1 aliases are tested before the known-kind test, so they get the migration
            // message rather than unknown_node_kind.
            if (WorkflowVNext.RejectedNodeKinds.Contains(kind))
            {
                diagnostics.Add(Error("rejected_legacy_node_kind", "Node kind '" + kind + "' is a rejected v1 alias. Use the vNext kind.", nodePath + "/kind"));
                continue;
            }

            // A kind is known if it is workflow-extension-node, is listed in NodeKinds, or is
            // claimed by the foreach, join or module validators.
            if (kind != "workflow-extension-node" && !WorkflowVNext.NodeKinds.Contains(kind) && !WorkflowVNextForeach.IsNodeKind(kind) && !WorkflowVNextJoins.IsNodeKind(kind) && !WorkflowVNextModules.IsNodeKind(kind))
            {
                diagnostics.Add(Error("unknown_node_kind", "Unknown node kind '" + kind + "'.", nodePath + "/kind"));
                continue;
            }

            // Required fields use HasValue, so null, a blank string or an absent property all
            // count as missing. The code is built from the field name: an http-request without url
            // gets missing_url at /nodes/<n>/url.
            if (NodeRequiredFields.TryGetValue(kind, out var required))
            {
                foreach (var field in required)
                {
                    if (!HasValue(node, field))
                    {
                        diagnostics.Add(Error("missing_" + field, kind + " nodes require '" + field + "'.", nodePath + "/" + field));
                    }
                }
            }

            // Value-selection validation runs only for map nodes whose map object has a string
            // kind that WorkflowVNextValueSelection recognises. Other map configurations get no
            // extra checks here.
            if (kind == "map" && node.TryGetProperty("map", out var mapConfig) && mapConfig.ValueKind == JsonValueKind.Object && mapConfig.TryGetProperty("kind", out var mapKind) && mapKind.ValueKind == JsonValueKind.String && WorkflowVNextValueSelection.IsValueSelectionKind(mapKind.GetString()!))
            {
                diagnostics.AddRange(WorkflowVNextValueSelection.Validate(mapConfig, nodePath + "/map"));
                diagnostics.AddRange(WorkflowVNextValueSelectionShapes.ValidateDeclaration(node, nodePath));
            }

            // Filesystem nodes have four rules: the operation must be one of five names, a present
            // path must be a non-blank string, a write needs string content, and handle or folder
            // selectors are refused.
            if (kind == "filesystem")
            {
                // A missing operation is already reported by the required-field check, so only
                // present values are tested against the allowed list.
                if (HasValue(node, "operation"))
                {
                    var operation = StringProp(node, "operation");
                    if (operation is not ("read" or "list" or "write" or "create" or "delete"))
                    {
                        diagnostics.Add(Error("unsupported_filesystem_operation", "Filesystem operation must be read, list, write, create, or delete.", nodePath + "/operation"));
                    }
                }

                // HasValue already excludes blank strings, so this catches a present non-string
                // path such as a number or an object.
                if (HasValue(node, "path") && (!node.TryGetProperty("path", out var filePath) || filePath.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(filePath.GetString())))
                {
                    diagnostics.Add(Error("invalid_filesystem_path", "Filesystem path must be a non-empty string.", nodePath + "/path"));
                }

                // content only needs to be a JSON string, so an empty string satisfies a write.
                if (StringProp(node, "operation") == "write" && (!node.TryGetProperty("content", out var fileContent) || fileContent.ValueKind != JsonValueKind.String))
                {
                    diagnostics.Add(Error("file_content_required", "Filesystem write requires string content.", nodePath + "/content"));
                }

                // A selector is refused when present with any value other than null or an empty
                // string. "folder": "" passes, while "folder": "docs" or "handle": 3 gets
                // workflow_action_resource_mismatch.
                foreach (var selector in new[] { "handle", "folder" })
                {
                    if (node.TryGetProperty(selector, out var selectorValue) && selectorValue.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null &&
                        (selectorValue.ValueKind != JsonValueKind.String || selectorValue.GetString()!.Length > 0))
                    {
                        diagnostics.Add(Error("workflow_action_resource_mismatch", "Filesystem nodes are bound to the workflow workspace and cannot select a separate folder handle.", nodePath + "/" + selector));
                    }
                }
            }

            // stateSchema, when present, must be an object. The required-field check separately
            // reports it when it is absent, null or blank.
            if (kind == "initialize")
            {
                if (node.TryGetProperty("stateSchema", out var stateSchema) && stateSchema.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Object))
                {
                    diagnostics.Add(Error("state_schema_invalid", "Initialize nodes require a stateSchema object.", nodePath + "/stateSchema"));
                }

                // schemaVersion is optional, but when present it must be an Int32 of at least 1,
                // so 0, -1, 1.5 and "2" all fail. The Number test comes before TryGetInt32, which
                // throws for non-number elements.
                if (node.TryGetProperty("schemaVersion", out var schemaVersion))
                {
                    if (schemaVersion.ValueKind != JsonValueKind.Number || !schemaVersion.TryGetInt32(out var version) || version < 1)
                    {
                        diagnostics.Add(Error("state_schema_version_invalid", "schemaVersion must be a positive integer.", nodePath + "/schemaVersion"));
                    }
                }
            }

            // Every known node may set unhandledFailurePolicy, and an absent value passes.
            ValidateUnhandledFailurePolicy(StringProp(node, "unhandledFailurePolicy"), nodePath + "/unhandledFailurePolicy", diagnostics);
            // Further rules for these kinds are delegated. Each validator receives the node path,
            // so its diagnostics land under /nodes/<n>.
            if (kind == "http-request")
            {
                WorkflowVNextHttp.ValidateNode(node, nodePath, diagnostics);
            }
            if (kind == "workflow-extension-node")
            {
                WorkflowVNextExtensionNodeContract.ValidateNode(node, nodePath, diagnostics);
            }
            if (kind == "business-validation")
            {
                WorkflowVNextInputs.ValidateNode(node, nodePath, diagnostics);
            }

            if (kind is "agent" or "sub-workflow")
            {
                WorkflowVNextAgents.ValidateNode(node, nodePath, diagnostics);
            }
        }

        return ids;
    }

    /// <summary>
    /// Finds nodes whose kind is "parallel" and validates their parallel config, passing a lookup
    /// of all nodes by id so join and branch references can resolve. The lookup is built first, so
    /// a join may reference a fork declared after it. With duplicate ids, the later node wins.
    /// </summary>
    private static void ValidateParallelGraph(JsonElement nodes, JsonElement? edges, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var id = StringProp(node, "id");
            if (id is not null)
            {
                byId[id] = node;
            }
        }

        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // The path points at the node's parallel property, for example /nodes/2/parallel, so
            // config diagnostics such as /nodes/2/parallel/role line up with the JSON.
            var nodePath = path + "/" + index + "/parallel";
            index++;
            if (node.ValueKind != JsonValueKind.Object || StringProp(node, "kind") != "parallel")
            {
                continue;
            }

            ValidateParallelConfig(node, nodePath, diagnostics, byId, edges);
        }
    }

    /// <summary>
    /// Checks one parallel node's config: role and joinPolicy from fixed sets, maxConcurrency
    /// between 1 and 64, the optional failureAggregation, resultOrdering, branchTimeoutMs and
    /// fanOut, then role-specific rules. Joins must name an existing parallel fork. Forks must get
    /// branches from declared branches, success edges or fanOut. byId and edges are optional so it
    /// can run outside a graph; without byId, node references are not resolved, and without edges
    /// no success targets are found.
    /// </summary>
    public static void ValidateParallelConfig(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics, IReadOnlyDictionary<string, JsonElement>? byId = null, JsonElement? edges = null)
    {
        // Missing and null parallel are treated alike. No further checks run, because every rule
        // reads from the parallel object.
        if (!node.TryGetProperty("parallel", out var parallel) || parallel.ValueKind == JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_parallel", "parallel nodes require a parallel fork/join object.", path));
            return;
        }

        if (parallel.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_parallel", "parallel must be an object.", path));
            return;
        }

        // A missing role is reported, but checking continues. With no role, neither the join nor
        // the fork rules below apply.
        var role = StringProp(parallel, "role");
        if (role is null || !WorkflowVNext.ParallelRoles.Contains(role))
        {
            diagnostics.Add(Error("unknown_parallel_role", "parallel.role must be fork, join, or fork-join.", path + "/role"));
        }

        var policy = StringProp(parallel, "joinPolicy");
        if (policy is null || !WorkflowVNext.JoinPolicies.Contains(policy))
        {
            diagnostics.Add(Error("unknown_join_policy", "joinPolicy must be all, all-settled, or first-success.", path + "/joinPolicy"));
        }

        // Missing, non-numeric and non-Int32 values such as 2.5 or 10000000000 give
        // missing_maxConcurrency. An Int32 outside the range gives invalid_maxConcurrency, so 0
        // and 65 fail while 64 passes.
        if (!TryGetPositiveInt(parallel, "maxConcurrency", out var maxConcurrency))
        {
            diagnostics.Add(Error("missing_maxConcurrency", "parallel.maxConcurrency is required so branch work stays bounded.", path + "/maxConcurrency"));
        }
        else if (maxConcurrency is < 1 or > 64)
        {
            diagnostics.Add(Error("invalid_maxConcurrency", "maxConcurrency must be between 1 and 64.", path + "/maxConcurrency"));
        }

        var failureAggregation = StringProp(parallel, "failureAggregation");
        if (failureAggregation is not null && !WorkflowVNext.FailureAggregations.Contains(failureAggregation))
        {
            diagnostics.Add(Error("unknown_failure_aggregation", "failureAggregation must be first or all.", path + "/failureAggregation"));
        }

        var resultOrdering = StringProp(parallel, "resultOrdering");
        if (resultOrdering is not null && !WorkflowVNext.ResultOrderings.Contains(resultOrdering))
        {
            diagnostics.Add(Error("unknown_result_ordering", "resultOrdering must be declaration or stable-id.", path + "/resultOrdering"));
        }

        // A present branchTimeoutMs must be an Int32 of at least 1. Null, strings and fractions
        // fail through TryGetPositiveInt, and 0 or negatives fail through the bound.
        if (parallel.TryGetProperty("branchTimeoutMs", out var branchTimeoutMs) &&
            branchTimeoutMs.ValueKind != JsonValueKind.Undefined)
        {
            if (!TryGetPositiveInt(parallel, "branchTimeoutMs", out var parsedMs) || parsedMs < 1)
            {
                diagnostics.Add(Error("invalid_branchTimeoutMs", "branchTimeoutMs must be a positive integer.", path + "/branchTimeoutMs"));
            }
        }

        // An explicit null fanOut is treated as absent. Any other value, including a non-object,
        // is passed to ValidateFanOut.
        if (parallel.TryGetProperty("fanOut", out var fanOut) &&
            fanOut.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            ValidateFanOut(fanOut, path + "/fanOut", diagnostics);
        }

        // Joins need forkNodeId, and when byId is available it must name a node whose kind is
        // parallel. Either lookup failure returns, which also ends the method, since the join
        // branch is the last step.
        if (role == "join")
        {
            var forkNodeId = StringProp(parallel, "forkNodeId");
            if (string.IsNullOrWhiteSpace(forkNodeId))
            {
                diagnostics.Add(Error("missing_forkNodeId", "join nodes require forkNodeId.", path + "/forkNodeId"));
            }
            else if (byId is not null)
            {
                if (!byId.TryGetValue(forkNodeId, out var forkNode))
                {
                    diagnostics.Add(Error("unknown_fork_node", "forkNodeId '" + forkNodeId + "' does not match a node id.", path + "/forkNodeId"));
                    return;
                }

                if (StringProp(forkNode, "kind") != "parallel")
                {
                    diagnostics.Add(Error("unknown_fork_node", "forkNodeId must reference a parallel node.", path + "/forkNodeId"));
                    return;
                }
            }
        }
        else if (role is "fork" or "fork-join")
        {
            // Branches are declared by nodeId on branches[], or derived from success edges and fan-out.
            var declaredBranches = 0;
            // declaredBranches counts every array entry, including non-objects, so any entry
            // satisfies the branch rule below. Only object entries are checked for id and nodeId.
            if (parallel.TryGetProperty("branches", out var branches) && branches.ValueKind == JsonValueKind.Array)
            {
                var branchIndex = 0;
                foreach (var branch in branches.EnumerateArray())
                {
                    declaredBranches++;
                    if (branch.ValueKind != JsonValueKind.Object)
                    {
                        branchIndex++;
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(StringProp(branch, "id")))
                    {
                        diagnostics.Add(Error("missing_branch_id", "Each declared branch requires id.", path + "/branches/" + branchIndex + "/id"));
                    }

                    var nodeId = StringProp(branch, "nodeId");
                    // nodeId is optional on a branch and is resolved only when a non-empty node
                    // lookup was supplied.
                    if (nodeId is not null && byId is not null && byId.Count > 0 && !byId.ContainsKey(nodeId))
                    {
                        diagnostics.Add(Error("unknown_branch_node", "Branch nodeId '" + nodeId + "' does not match a node id.", path + "/branches/" + branchIndex + "/nodeId"));
                    }

                    branchIndex++;
                }
            }

            // Success targets come from edges whose from is this node's id and whose port is
            // success or absent.
            var successTargets = SuccessTargets(StringProp(node, "id"), edges);
            // Only an object fanOut counts here. A non-object fanOut already got invalid_fan_out
            // above and still leaves the fork without branches.
            var hasFanOut = parallel.TryGetProperty("fanOut", out var fanOutForFork) && fanOutForFork.ValueKind == JsonValueKind.Object;
            // For example, a fork with no branches array, no fanOut and only a failure edge gets
            // missing_parallel_branches.
            if (!hasFanOut && declaredBranches == 0 && successTargets.Count == 0)
            {
                diagnostics.Add(Error("missing_parallel_branches", "A fork requires declared branches, success edges, or bounded fan-out.", path));
            }
        }
    }

    /// <summary>
    /// Requires fanOut to be an object with a non-blank collection string and an Int32 limit
    /// between 1 and 1000. A missing or non-Int32 limit returns after missing_fan_out_limit. An
    /// Int32 limit of 0 or 1001 gets invalid_fan_out_limit.
    /// </summary>
    private static void ValidateFanOut(JsonElement fanOut, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (fanOut.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_fan_out", "fanOut must be an object.", path));
            return;
        }

        if (string.IsNullOrWhiteSpace(StringProp(fanOut, "collection")))
        {
            diagnostics.Add(Error("missing_fan_out_collection", "fanOut.collection is required.", path + "/collection"));
        }

        if (!TryGetPositiveInt(fanOut, "limit", out var limit))
        {
            diagnostics.Add(Error("missing_fan_out_limit", "fanOut.limit is required so collection fan-out stays bounded.", path + "/limit"));
            return;
        }

        if (limit < 1 || limit > 1000)
        {
            diagnostics.Add(Error("invalid_fan_out_limit", "fanOut.limit must be between 1 and 1000.", path + "/limit"));
        }
    }

    /// <summary>
    /// Lists the to ids of edges that leave nodeId on the success port; an edge with no string port
    /// counts as success. For edges
    /// [{from:"f",to:"a"},{from:"f",to:"b",port:"failure"},{from:"g",to:"c"}] and nodeId "f", the
    /// result is ["a"]. The list is empty when nodeId is null or no edges array was given.
    /// </summary>
    private static List<string> SuccessTargets(string? nodeId, JsonElement? edges)
    {
        var targets = new List<string>();
        if (nodeId is null || !edges.HasValue || edges.Value.ValueKind != JsonValueKind.Array)
        {
            return targets;
        }

        foreach (var edge in edges.Value.EnumerateArray())
        {
            if (edge.ValueKind != JsonValueKind.Object || !string.Equals(StringProp(edge, "from"), nodeId, StringComparison.Ordinal))
            {
                continue;
            }

            var port = StringProp(edge, "port") ?? "success";
            if (port != "success")
            {
                continue;
            }

            var to = StringProp(edge, "to");
            if (to is not null)
            {
                targets.Add(to);
            }
        }

        return targets;
    }

    /// <summary>
    /// Reads an Int32 number property and returns true for any Int32 value, including zero and
    /// negatives, so callers apply their own bounds. value is 0 when it returns false. The Number
    /// test must come before TryGetInt32, which throws on other kinds.
    /// </summary>
    private static bool TryGetPositiveInt(JsonElement obj, string name, out int value)
    {
        value = 0;
        return obj.TryGetProperty(name, out var raw)
            && raw.ValueKind == JsonValueKind.Number
            && raw.TryGetInt32(out value);
    }

    /// <summary>
    /// Checks each edge. It must be an object with non-blank from and to that name collected node
    /// ids. Its port, which defaults to success when absent, must be a standard node port or an
    /// output declared on the source node. Both endpoints are checked, so one edge can report two
    /// dangling_edge errors.
    /// </summary>
    private static void ValidateEdges(JsonElement edges, HashSet<string> nodeIds, JsonElement nodes, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var index = 0;
        foreach (var edge in edges.EnumerateArray())
        {
            var edgePath = path + "/" + index;
            index++;
            if (edge.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("invalid_edge", "Each edge must be an object.", edgePath));
                continue;
            }

            var from = RequireString(edge, "from", diagnostics, edgePath + "/from");
            var to = RequireString(edge, "to", diagnostics, edgePath + "/to");
            if (from is not null && !nodeIds.Contains(from))
            {
                diagnostics.Add(Error("dangling_edge", "Edge from '" + from + "' does not match a node id.", edgePath + "/from"));
            }

            if (to is not null && !nodeIds.Contains(to))
            {
                diagnostics.Add(Error("dangling_edge", "Edge to '" + to + "' does not match a node id.", edgePath + "/to"));
            }

            var port = StringProp(edge, "port") ?? "success";
            // The dataflow check receives the raw nodes element and the from id, which is null
            // when from was missing or blank.
            if (!WorkflowVNext.NodePorts.Contains(port) && !WorkflowVNextDataflow.IsDeclaredNodePort(nodes, from, port))
            {
                diagnostics.Add(Error("unknown_port", "Port '" + port + "' is not an outcome port or a declared output on the source node.", edgePath + "/port"));
            }
        }
    }

    /// <summary>
    /// Null means the policy is unset and passes. Any other value must be in
    /// UnhandledFailurePolicies.
    /// </summary>
    private static void ValidateUnhandledFailurePolicy(string? value, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (value is not null && !WorkflowVNext.UnhandledFailurePolicies.Contains(value))
        {
            diagnostics.Add(Error("unknown_unhandled_failure_policy", "unhandledFailurePolicy must be abort or continue.", path));
        }
    }

    /// <summary>
    /// A problem document must not also carry a recordKind or the secret-like top-level fields, and
    /// it must carry a valid TypedError under error. A missing error becomes a default element,
    /// which ValidateTypedError treats as absent and, because it is required, reports as
    /// missing_typed_error.
    /// </summary>
    private static void ValidateProblem(JsonElement document, List<WorkflowDiagnostic> diagnostics)
    {
        if (StringProp(document, "recordKind") is not null)
        {
            diagnostics.Add(Error("mixed_document_kind", "Problem documents cannot also be records.", "/recordKind"));
        }

        ValidateForbiddenProblemFields(document, "", diagnostics);
        ValidateTypedError(document.TryGetProperty("error", out var error) ? error : default, "/error", diagnostics, required: true);
    }

    /// <summary>
    /// Checks a fixed list of property names on this object only; nested objects are not searched.
    /// TryGetProperty is case-sensitive, so only these exact spellings match. Used for both problem
    /// documents and typed errors.
    /// </summary>
    private static void ValidateForbiddenProblemFields(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var forbidden in new[] { "secret", "rawResponse", "rawBody", "authorization", "cookie", "password", "token" })
        {
            if (document.TryGetProperty(forbidden, out _))
            {
                // At the root path "" the location is "/secret"; for a typed error at "/error" it
                // becomes "/error/secret".
                var location = string.IsNullOrEmpty(path) ? "/" + forbidden : path + "/" + forbidden;
                diagnostics.Add(Error("secret_in_error", "'" + forbidden + "' cannot appear on a problem or typed error.", location));
            }
        }
    }

    /// <summary>
    /// Checks a run's outcome against its state. A non-terminal run may not have an outcome
    /// property at all, though a present error is still checked as optional. A terminal run may
    /// omit outcome. When it has one, the outcome must be a known node outcome other than
    /// suppressed, must agree with the state through OutcomeByTerminalState, and must satisfy the
    /// error rules for that outcome.
    /// </summary>
    private static void ValidateRunOutcome(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var state = StringProp(document, "state");
        if (!WorkflowVNextOutcomes.IsTerminalRunState(state))
        {
            // Presence alone is the test, so even "outcome": null on an in-progress run is
            // reported.
            if (document.TryGetProperty("outcome", out _))
            {
                diagnostics.Add(Error("premature_outcome", "In-progress runs cannot have a terminal outcome.", path + "/outcome"));
            }

            if (document.TryGetProperty("error", out var progressError))
            {
                ValidateTypedError(progressError, path + "/error", diagnostics, required: false);
            }

            return;
        }

        var outcome = StringProp(document, "outcome");
        // Unlike node attempts, a terminal run without an outcome is accepted, and only its
        // optional error is checked.
        if (string.IsNullOrWhiteSpace(outcome))
        {
            if (document.TryGetProperty("error", out var unknownError))
            {
                ValidateTypedError(unknownError, path + "/error", diagnostics, required: false);
            }

            return;
        }

        if (outcome == "suppressed")
        {
            diagnostics.Add(Error("run_suppressed_outcome", "suppressed is a node-attempt outcome, not a run outcome.", path + "/outcome"));
            return;
        }

        if (!WorkflowVNext.NodeOutcomes.Contains(outcome))
        {
            diagnostics.Add(Error("unknown_outcome", "Unknown outcome '" + outcome + "'.", path + "/outcome"));
            return;
        }

        // Run terminal state must agree with the outcome.
        if (WorkflowVNext.OutcomeByTerminalState.TryGetValue(state!, out var expected) && outcome != expected)
        {
            diagnostics.Add(Error("outcome_state_mismatch", $"Run state '{state}' requires outcome '{expected}'.", path + "/outcome"));
        }

        // The error rules run even after a state mismatch, so both problems can be reported for
        // one run.
        ValidateOutcomeError(document, outcome, path, diagnostics);
    }

    /// <summary>
    /// Checks a node attempt's outcome against its state. A non-terminal attempt may not have an
    /// outcome property. A terminal attempt needs finishedAt, present with any value, and a known,
    /// non-blank outcome. It then goes through the error rules and, for failure-like outcomes, the
    /// routing rules.
    /// </summary>
    private static void ValidateNodeAttempt(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var state = StringProp(document, "state");
        if (!WorkflowVNextOutcomes.IsTerminalRunState(state))
        {
            if (document.TryGetProperty("outcome", out _))
            {
                diagnostics.Add(Error("premature_outcome", "In-progress attempts cannot have a terminal outcome.", path + "/outcome"));
            }

            return;
        }

        if (!document.TryGetProperty("finishedAt", out _))
        {
            diagnostics.Add(Error("missing_finishedAt", "Terminal attempts require finishedAt.", path + "/finishedAt"));
        }

        var outcome = StringProp(document, "outcome");
        // A missing or unknown outcome stops the checks here, since both the error rules and the
        // routing rules depend on it.
        if (string.IsNullOrWhiteSpace(outcome))
        {
            diagnostics.Add(Error("missing_outcome", "Every terminal attempt has exactly one outcome.", path + "/outcome"));
            return;
        }

        if (!WorkflowVNext.NodeOutcomes.Contains(outcome))
        {
            diagnostics.Add(Error("unknown_outcome", "Unknown outcome '" + outcome + "'.", path + "/outcome"));
            return;
        }

        // The error rules run before routing, and each adds its diagnostics independently.
        ValidateOutcomeError(document, outcome, path, diagnostics);

        // A failed/denied/timed-out attempt must name where the run goes next.
        ValidateFailureRouting(document, outcome, path, diagnostics);
    }

    /// <summary>
    /// Applies the error rules for an outcome. A string error is always rejected. Error-bearing
    /// outcomes need a valid TypedError. success and skipped may carry at most an explicit null.
    /// Other outcomes may carry an optional TypedError.
    /// </summary>
    private static void ValidateOutcomeError(JsonElement document, string outcome, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Checked first so a string error gets one diagnostic instead of also being reported by
        // ValidateTypedError.
        if (document.TryGetProperty("error", out var rawError) && rawError.ValueKind == JsonValueKind.String)
        {
            diagnostics.Add(Error("string_error_rejected", "error must be a TypedError object, not a string.", path + "/error"));
            return;
        }

        if (WorkflowVNext.ErrorBearingOutcomes.Contains(outcome))
        {
            // An absent error becomes a default element and is reported as missing_typed_error.
            ValidateTypedError(document.TryGetProperty("error", out var errorValue) ? errorValue : default, path + "/error", diagnostics, required: true);
        }
        else
        {
            // success/skipped cannot carry an error.
            if ((outcome == "success" || outcome == "skipped") && document.TryGetProperty("error", out var unexpected) && unexpected.ValueKind != JsonValueKind.Null)
            {
                diagnostics.Add(Error("unexpected_error_on_success", "Outcome '" + outcome + "' cannot carry an error.", path + "/error"));
            }
            else if (document.TryGetProperty("error", out var optional))
            {
                // Reached for success or skipped with a null error, and for other outcomes outside
                // ErrorBearingOutcomes. A null error passes as absent.
                ValidateTypedError(optional, path + "/error", diagnostics, required: false);
            }
        }
    }

    /// <summary>
    /// Checks the routing object of an attempt whose outcome is failed, suppressed, timed-out or
    /// denied; routing.kind must be one of five fixed values. The unhandled-policy kind needs a
    /// valid policy, and suppressed must pair with continue in both directions. A port kind cannot
    /// go with suppressed. Kinds other than unhandled-policy and success-port need targetNodeId.
    /// </summary>
    private static void ValidateFailureRouting(JsonElement document, string outcome, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (outcome is not ("failed" or "suppressed" or "timed-out" or "denied"))
        {
            return;
        }

        if (!document.TryGetProperty("routing", out var routing) || routing.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("missing_failure_routing", "Failed, denied, timed-out, and suppressed attempts require routing.", path + "/routing"));
            return;
        }

        var kind = StringProp(routing, "kind");
        // A missing kind arrives here as null and is reported with an empty name in the message.
        // No further routing checks run.
        if (kind is null || !new[] { "success-port", "failure-port", "cancel-port", "timeout-port", "unhandled-policy" }.Contains(kind))
        {
            diagnostics.Add(Error("unknown_failure_routing", "Unknown routing kind '" + kind + "'.", path + "/routing/kind"));
            return;
        }

        if (kind == "unhandled-policy")
        {
            var policy = StringProp(routing, "policy");
            if (policy is null || !WorkflowVNext.UnhandledFailurePolicies.Contains(policy))
            {
                diagnostics.Add(Error("missing_unhandled_failure_policy", "Unhandled failure routing requires policy abort or continue.", path + "/routing/policy"));
            }

            // The pairing holds both ways: suppressed with abort or with no policy fails, and
            // failed, timed-out or denied with continue fails. For example, outcome failed with
            // policy continue gets continue_requires_suppressed at the outcome path.
            if (outcome == "suppressed" && policy != "continue")
            {
                diagnostics.Add(Error("suppressed_requires_continue", "suppressed requires unhandledFailurePolicy=continue.", path + "/routing/policy"));
            }

            if (outcome != "suppressed" && policy == "continue")
            {
                diagnostics.Add(Error("continue_requires_suppressed", "unhandled continue without a failure port must use outcome suppressed.", path + "/outcome"));
            }
        }
        else if (outcome == "suppressed")
        {
            // A connected failure/timeout port handles the error; outcome
            // cannot be suppressed in that case.
            diagnostics.Add(Error("suppressed_with_failure_port", "A connected failure or timeout port handles the error; outcome cannot be suppressed.", path + "/outcome"));
        }

        // Reached for every valid kind, so failure-port, cancel-port and timeout-port all need a
        // non-blank targetNodeId, while success-port does not.
        if (kind is not "unhandled-policy" and not "success-port" && string.IsNullOrWhiteSpace(StringProp(routing, "targetNodeId")))
        {
            diagnostics.Add(Error("missing_routing_target", "Port routing requires targetNodeId.", path + "/routing/targetNodeId"));
        }
    }

    /// <summary>
    /// Validates a TypedError value. Undefined (an absent property passed as default) and null
    /// count as missing and are reported only when required. Otherwise the value must be an object
    /// without secret-like fields, with category, source and redaction from known sets, a lowercase
    /// code and a boolean retryable. If details is present, it must be an object whose values are
    /// all scalars. Each check adds its own diagnostic, so one call can report several.
    /// </summary>
    private static void ValidateTypedError(JsonElement value, string path, List<WorkflowDiagnostic> diagnostics, bool required)
    {
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            if (required)
            {
                diagnostics.Add(Error("missing_typed_error", "A typed error is required for this outcome.", path));
            }

            return;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            diagnostics.Add(Error("string_error_rejected", "error must be a TypedError object, not a string.", path));
            return;
        }

        if (value.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_typed_error", "TypedError must be an object.", path));
            return;
        }

        // Both the fixed problem list and IsForbiddenErrorField are applied to the error's own
        // properties. Keys inside details are checked separately below.
        ValidateForbiddenProblemFields(value, path, diagnostics);
        foreach (var property in value.EnumerateObject())
        {
            if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name))
            {
                diagnostics.Add(Error("secret_in_error", "'" + property.Name + "' cannot appear on a typed error.", path + "/" + property.Name));
            }
        }

        var category = RequireString(value, "category", diagnostics, path + "/category");
        if (category is not null && !WorkflowVNext.ErrorCategories.Contains(category))
        {
            diagnostics.Add(Error("unknown_error_category", "Unknown error category '" + category + "'.", path + "/category"));
        }

        var code = RequireString(value, "code", diagnostics, path + "/code");
        // A code starts with a lowercase letter, followed by lowercase letters, digits,
        // underscore, dot, colon or hyphen. "http.timeout" and "db:conn-lost" pass; "HTTP_500" and
        // "5xx" fail.
        if (code is not null && !Regex.IsMatch(code, "^[a-z][a-z0-9_.:-]*$"))
        {
            diagnostics.Add(Error("invalid_error_code", "error.code must be a stable lowercase identifier.", path + "/code"));
        }

        // retryable must be the JSON literal true or false, so the string "false" is rejected.
        if (!value.TryGetProperty("retryable", out var retryable) || retryable.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            diagnostics.Add(Error("missing_retryable", "TypedError.retryable is required.", path + "/retryable"));
        }

        var source = RequireString(value, "source", diagnostics, path + "/source");
        if (source is not null && !WorkflowVNext.ErrorSources.Contains(source))
        {
            diagnostics.Add(Error("unknown_error_source", "Unknown error source '" + source + "'.", path + "/source"));
        }

        var redaction = RequireString(value, "redaction", diagnostics, path + "/redaction");
        if (redaction is not null && !WorkflowVNext.RedactionStatuses.Contains(redaction))
        {
            diagnostics.Add(Error("unknown_redaction_status", "Unknown redaction status '" + redaction + "'.", path + "/redaction"));
        }

        if (value.TryGetProperty("details", out var details))
        {
            // A non-object details ends validation of this error, after all the field checks above
            // have already run.
            if (details.ValueKind != JsonValueKind.Object)
            {
                diagnostics.Add(Error("invalid_error_details", "details must be a scalar object.", path + "/details"));
                return;
            }

            foreach (var detail in details.EnumerateObject())
            {
                if (WorkflowVNextOutcomes.IsForbiddenErrorField(detail.Name))
                {
                    diagnostics.Add(Error("secret_in_error", "'" + detail.Name + "' cannot appear in error details.", path + "/details/" + detail.Name));
                }

                // Values may be strings, numbers, booleans or null. An object or array value is
                // rejected even when its key is allowed.
                if (detail.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                {
                    diagnostics.Add(Error("unsafe_error_details", "Error details cannot contain nested objects or raw payloads.", path + "/details/" + detail.Name));
                }
            }
        }
    }

    /// <summary>
    /// Applies only to terminal node attempts in a snapshot. It follows runId to the run, then the
    /// run's versionId to the published version, and finds the attempt's node in that version's
    /// graph. It then compares the recorded outcome and routing.kind with what that graph implies.
    /// Any unresolved link in the chain ends the check without a diagnostic.
    /// </summary>
    private static void ValidateSnapshotOutcomeRouting(JsonElement record, string kind, Dictionary<string, JsonElement> byId, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A terminal attempt carries its owning graph's frozen node and
        // edges; the routing kind must follow from them.
        var state = StringProp(record, "state");
        if (kind != "node-attempt" || !WorkflowVNextOutcomes.IsTerminalRunState(state))
        {
            return;
        }

        var runId = StringProp(record, "runId");
        if (runId is null || !byId.TryGetValue(runId, out var run))
        {
            return; // dangling references are reported by the ref check
        }

        var versionId = StringProp(run, "versionId");
        if (versionId is null || !byId.TryGetValue(versionId, out var version))
        {
            return;
        }

        if (!version.TryGetProperty("graph", out var graph) || graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // Edges are optional. A missing or non-array edges value is replaced with default, so it
        // is passed on as null below.
        if (!graph.TryGetProperty("edges", out var edgesValue) || edgesValue.ValueKind != JsonValueKind.Array)
        {
            edgesValue = default;
        }

        var nodeId = StringProp(record, "nodeId");
        JsonElement? ownerNode = null;
        // The first node whose id equals the attempt's nodeId is used; with duplicate node ids,
        // later ones are ignored.
        foreach (var candidate in nodes.EnumerateArray())
        {
            if (string.Equals(StringProp(candidate, "id"), nodeId, StringComparison.Ordinal))
            {
                ownerNode = candidate;
                break;
            }
        }

        // When the chain resolves but the graph lacks the attempt's node, this is reported, since
        // routing cannot be derived.
        if (ownerNode is null)
        {
            diagnostics.Add(Error("unknown_attempt_node", "Attempt node '" + nodeId + "' is not in the published graph.", path + "/nodeId"));
            return;
        }

        JsonElement? edgesElement = edgesValue.ValueKind == JsonValueKind.Array ? edgesValue : null;
        var connected = WorkflowVNextOutcomes.ConnectedPorts(StringProp(record, "nodeId"), edgesElement);
        var recordOutcome = StringProp(record, "outcome");
        // Repeats the suppressed rule from ValidateFailureRouting, but uses the graph's actual
        // connected ports instead of the recorded routing kind.
        if (recordOutcome == "suppressed" && (connected.Ports.Contains("failure") || connected.Ports.Contains("timeout")))
        {
            diagnostics.Add(Error("suppressed_with_failure_port", "A connected failure or timeout port handles the error; outcome cannot be suppressed.", path + "/outcome"));
        }

        // expectedOutcome may be null, meaning the graph does not pin one. A mismatch is reported
        // only when both sides are known.
        var expectedOutcome = WorkflowVNextOutcomes.ExpectedAttemptOutcome(StringProp(record, "state"), ownerNode, edgesElement, graph);
        if (expectedOutcome is not null && recordOutcome is not null && recordOutcome != expectedOutcome)
        {
            diagnostics.Add(Error("outcome_routing_mismatch", "Graph routing expects outcome '" + expectedOutcome + "' for this attempt.", path + "/outcome"));
        }

        // Without a recorded outcome there is nothing to resolve routing for.
        if (recordOutcome is null)
        {
            return;
        }

        var expected = WorkflowVNextOutcomes.ResolveFailureRouting(ownerNode, edgesElement, graph, recordOutcome);
        var recordedKind = record.TryGetProperty("routing", out var routing) ? StringProp(routing, "kind") : null;
        // A missing routing or routing.kind is not compared here. ValidateFailureRouting reports
        // it when the outcome needs routing.
        if (recordedKind is not null && recordedKind != expected.Kind)
        {
            // When the graph handles the error through a connected port but the record claims
            // unhandled-policy, this more specific diagnostic replaces the generic mismatch.
            if (expected.Handled && recordedKind == "unhandled-policy")
            {
                diagnostics.Add(Error("failure_port_handles_error", "A connected failure port handles the error; unhandledFailurePolicy is not applied.", path + "/routing/kind"));
                return;
            }

            diagnostics.Add(Error("outcome_routing_mismatch", "Graph routing expects '" + expected.Kind + "'.", path + "/routing/kind"));
        }
    }

    /// <summary>
    /// Looks up the fields that must not appear on this recordKind and reports each one present,
    /// whatever its value. Kinds with no ForbiddenFields entry have no restriction.
    /// </summary>
    private static void ValidateForbiddenFields(JsonElement document, string recordKind, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (!WorkflowVNext.ForbiddenFields.TryGetValue(recordKind, out var forbidden))
        {
            return;
        }

        foreach (var field in forbidden)
        {
            if (document.TryGetProperty(field, out _))
            {
                diagnostics.Add(Error("dual_lifecycle_field", $"'{field}' is not allowed on {recordKind}; that meaning belongs on another record.", path + "/" + field));
            }
        }
    }

    /// <summary>
    /// Checks one reference; absent or non-string fields are skipped. An id not in the snapshot and
    /// an id of the wrong kind both give dangling_reference. For example, a run whose instanceId
    /// names a run record is told the id must be a configured-instance.
    /// </summary>
    private static void RequireRef(JsonElement record, string field, string expectedKind, Dictionary<string, JsonElement> byId, Dictionary<string, string> kinds, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var value = StringProp(record, field);
        if (value is null)
        {
            return;
        }

        if (!byId.ContainsKey(value))
        {
            diagnostics.Add(Error("dangling_reference", field + " '" + value + "' is not in this snapshot.", path + "/" + field));
            return;
        }

        // kinds is consulted only after byId has found the id. With duplicate ids, it holds the
        // last record's kind.
        if (kinds.TryGetValue(value, out var actual) && actual != expectedKind)
        {
            diagnostics.Add(Error("dangling_reference", $"{field} '{value}' must be a {expectedKind}.", path + "/" + field));
        }
    }

    /// <summary>
    /// Compares the record's owner key with the owner key of each record it references through
    /// definitionId, versionId, instanceId and runId. Pairs are skipped when either side lacks a
    /// full key or the reference does not resolve. For example, "acct_a/ws_1" against "acct_a/ws_2"
    /// gives ownership_mismatch on that field.
    /// </summary>
    private static void ValidateOwnershipMatch(JsonElement record, Dictionary<string, JsonElement> byId, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var ownerKey = OwnerKey(record);
        if (ownerKey is null)
        {
            return;
        }

        foreach (var field in new[] { "definitionId", "versionId", "instanceId", "runId" })
        {
            var value = StringProp(record, field);
            if (value is not null && byId.TryGetValue(value, out var target))
            {
                var targetKey = OwnerKey(target);
                if (targetKey is not null && !string.Equals(ownerKey, targetKey, StringComparison.Ordinal))
                {
                    diagnostics.Add(Error("ownership_mismatch", field + " points at a record owned by another account/workspace.", path + "/" + field));
                }
            }
        }
    }

    /// <summary>
    /// Requires the version bound by a service activation to have executionProfile "service"; a
    /// missing profile also fails. Unresolved versions, or versions without a graph object, are
    /// skipped.
    /// </summary>
    private static void ValidateServiceProfile(JsonElement activation, Dictionary<string, JsonElement> byId, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var versionId = StringProp(activation, "versionId");
        if (versionId is null || !byId.TryGetValue(versionId, out var version))
        {
            return;
        }

        if (!version.TryGetProperty("graph", out var graph) || graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var profile = StringProp(graph, "executionProfile");
        if (profile != "service")
        {
            diagnostics.Add(Error("service_activation_requires_service_profile", "Service activations cannot bind a job version.", path + "/versionId"));
        }
    }

    /// <summary>
    /// Compares an instance's trigger.kind with its published version's graph trigger.kind. Nothing
    /// is reported when either side is absent or the version does not resolve.
    /// </summary>
    private static void ValidateInstanceTriggerMatch(JsonElement instance, Dictionary<string, JsonElement> byId, string path, List<WorkflowDiagnostic> diagnostics)
    {
        var versionId = StringProp(instance, "versionId");
        var triggerKind = instance.TryGetProperty("trigger", out var trigger) ? StringProp(trigger, "kind") : null;
        if (versionId is null || triggerKind is null || !byId.TryGetValue(versionId, out var version))
        {
            return;
        }

        if (!version.TryGetProperty("graph", out var graph) || graph.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        var graphTrigger = graph.TryGetProperty("trigger", out var gt) ? StringProp(gt, "kind") : null;
        if (graphTrigger is not null && graphTrigger != triggerKind)
        {
            diagnostics.Add(Error("trigger_kind_mismatch", "Instance trigger kind must match the published version trigger kind.", path + "/trigger/kind"));
        }
    }

    /// <summary>
    /// Requires contract to be exactly "dramenex.workflow.vnext" and contractVersion to be the
    /// integer 1. Path "" yields "/contract" and "/contractVersion"; "/records/4" yields
    /// "/records/4/contract".
    /// </summary>
    private static void RequireContract(JsonElement document, List<WorkflowDiagnostic> diagnostics, string path)
    {
        var prefix = string.IsNullOrEmpty(path) ? "" : path;
        var contractPath = string.IsNullOrEmpty(prefix) ? "/contract" : prefix + "/contract";
        var versionPath = string.IsNullOrEmpty(prefix) ? "/contractVersion" : prefix + "/contractVersion";

        var contract = StringProp(document, "contract");
        if (contract is null)
        {
            diagnostics.Add(Error("missing_contract", "contract is required.", contractPath));
        }
        else if (contract != "dramenex.workflow.vnext")
        {
            diagnostics.Add(Error("unknown_contract", "contract must be dramenex.workflow.vnext.", contractPath));
        }

        // The string "1", a missing value and any other number all fail. The Number test guards
        // TryGetInt32, which throws on non-numbers.
        if (!document.TryGetProperty("contractVersion", out var version) || version.ValueKind != JsonValueKind.Number || !version.TryGetInt32(out var v) || v != 1)
        {
            diagnostics.Add(Error("invalid_contract_version", "contractVersion must be 1.", versionPath));
        }
    }

    /// <summary>
    /// A document counts as v1 only when schemaVersion is the number 1 and there is no string
    /// contract. A document with both schemaVersion 1 and a contract goes on to normal validation.
    /// </summary>
    private static bool LooksLikeV1(JsonElement document)
    {
        // v1 documents carried schemaVersion and had no contract field.
        return document.TryGetProperty("schemaVersion", out var schema) && schema.ValueKind == JsonValueKind.Number && schema.TryGetInt32(out var value) && value == 1 && StringProp(document, "contract") is null;
    }

    /// <summary>
    /// For example, {"type":"x","recordKind":"run"} is validated as a record, while {"type":"x"} is
    /// validated as an event.
    /// </summary>
    private static bool IsEventPayload(JsonElement document) => StringProp(document, "type") is not null && StringProp(document, "recordKind") is null;

    /// <summary>
    /// Builds "accountId/workspaceId" from the owner object. projectId is not part of the key, so
    /// records in different projects of one workspace still match. Returns null if either part is
    /// missing or not a string.
    /// </summary>
    private static string? OwnerKey(JsonElement document)
    {
        if (!document.TryGetProperty("owner", out var owner) || owner.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var account = StringProp(owner, "accountId");
        var workspace = StringProp(owner, "workspaceId");
        return account is not null && workspace is not null ? account + "/" + workspace : null;
    }

    /// <summary>
    /// True when the property exists with a non-null value that is not a blank string, so 0, false,
    /// {} and [] all count as having a value.
    /// </summary>
    private static bool HasValue(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value))
        {
            return false;
        }

        return value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            && (value.ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(value.GetString()));
    }

    /// <summary>
    /// Non-string values read as null, so to callers a number in a string field looks the same as
    /// an absent field.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) => document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Returns the string when it is present and non-blank. Absent, non-string and whitespace-only
    /// values all give missing_&lt;name&gt;, so "id": 5 reports missing_id rather than a type
    /// error.
    /// </summary>
    private static string? RequireString(JsonElement document, string name, List<WorkflowDiagnostic> diagnostics, string path)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()))
        {
            diagnostics.Add(Error("missing_" + name, name + " is required.", path));
            return null;
        }

        return value.GetString();
    }

    /// <summary>
    /// Only the JSON Number kind is checked, so fractional values pass, and no value is returned.
    /// </summary>
    private static void RequireInt64(JsonElement document, string name, List<WorkflowDiagnostic> diagnostics, string path)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number)
        {
            diagnostics.Add(Error("missing_" + name, name + " is required.", path));
        }
    }

    /// <summary>
    /// Failure results are built from the collected list, which may also contain entries that are
    /// not errors.
    /// </summary>
    private static WorkflowValidationResult Failure(List<WorkflowDiagnostic> diagnostics) => new(false, diagnostics);

    /// <summary>
    /// Every diagnostic created in this class has severity "error", so any one of them makes the
    /// result a failure.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string? path = null) => new(code, message, "error", path);

    /// <summary>
    /// Required fields per node kind, checked with HasValue in ValidateNodes; a missing field
    /// produces missing_&lt;field&gt;. Kinds not listed need only id and kind. Keys are ordinal, so
    /// kind names must match exactly.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> NodeRequiredFields = new Dictionary<string, string[]>(StringComparer.Ordinal)
    {
        ["custom-code"] = ["code"],
        ["mcp-tool"] = ["tool"],
        ["filesystem"] = ["operation", "path"],
        ["target-command"] = ["command", "targetId"],
        ["agent"] = ["agent"],
        ["sub-workflow"] = ["subWorkflow"],
        ["filter"] = ["filter"],
        ["map"] = ["map"],
        ["variable"] = ["variable"],
        ["initialize"] = ["stateSchema"],
        ["emit-event"] = ["eventType"],
        ["notify"] = ["message"],
        ["http-request"] = ["method", "url"],
        ["condition"] = ["condition"],
        ["switch"] = ["switch"],
        ["sdk-action"] = ["operation"],
        ["retry"] = ["retry"],
        ["wait"] = ["wait"],
        ["human-approval"] = ["prompt"],
        ["human-choice"] = ["choices"],
        ["log"] = ["message", "level"],
        ["business-validation"] = ["validation"],
        ["parallel"] = ["parallel"],
        ["foreach"] = ["foreach"],
        ["join"] = ["join"],
        ["module"] = ["module"],
    };
}
