/*
 * Exposes a fixed set of agent tools that let a project-triage session read and change Project
 * Intelligence records through session-scoped HTTP routes on the shared-memory server. Read tools
 * send bounded GET requests and hand the response text back. Write tools all go through
 * ApplyOperationAsync: it filters the arguments against each tool's allowed fields and parses them
 * into a maintenance action. It then checks numeric estimates and LANVEDOR prerequisites against
 * the user's own request text, and posts an operation whose id is a hash of the session, source
 * message, expected revision and action. Every request first passes TryConnection, which requires
 * a live execution grant bound to this project, session, workspace and execution environment.
 * After a POST, the outcome is confirmed by reading the receipt back by operation id when the POST
 * response alone is not conclusive.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Tools;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Scoped, idempotent Project Intelligence tools for headless triage sessions.
/// Every request resolves its target under the session's authenticated project
/// and routes invalid revisions or replayed operation identities to the server.
/// </summary>
internal sealed class ProjectIntelligenceTriageToolProvider : ICodeAgentToolProvider
{
    /// <summary>
    /// Upper bound on bytes read from any response body; ReadBoundedTextAsync throws past it.
    /// Internal lookups also pass it as their character cap, so dependency and estimate-target
    /// reads are never cut at the smaller tool-output limit.
    /// </summary>
    private const int MaxResponseBytes = 128 * 1024;
    /// <summary>
    /// Character cap on text returned to the model; Bound cuts longer text and appends
    /// "[truncated]".
    /// </summary>
    private const int MaxToolOutputChars = 24 * 1024;
    /// <summary>
    /// Built once in the constructor and returned unchanged by GetTools, so every caller sees the
    /// same instances in the same order.
    /// </summary>
    private readonly IReadOnlyList<ToolDefinition> _tools;

    /// <summary>
    /// Read tools get a hand-written JSON schema and a direct executor from BuildTool. Maintenance
    /// writes come from BuildActionTool, which assembles the schema from ActionProperties and
    /// routes execution to ApplyOperationAsync with the action type string. The claims tool is
    /// produced by its own builder, and the decision tool is a write built by BuildTool.
    /// </summary>
    public ProjectIntelligenceTriageToolProvider() => _tools =
    [
        BuildTool(
            "project_intelligence_list_work",
            "Read current project work items and revisions, or resolve one exact server-generated LANVEDOR code or workItemId. Use the returned exact workItemId and current revision for updates, archives, and Undo. Never guess or fuzzy-match an identity. Read-only.",
            "list or resolve project work",
            """{ "type": "object", "properties": { "limit": { "type": "integer", "minimum": 1, "maximum": 128 }, "reference": { "type": "string", "minLength": 1, "maxLength": 200 } }, "additionalProperties": false }""",
            write: false,
            execute: ListWorkAsync),
        BuildTool(
            "project_intelligence_list_records",
            "List current Feature, Area, work item, or todo records in this project to discover exact IDs and revisions. Continue with afterRecordId=nextCursor until the name is found or nextCursor is null; never assume the first page is complete. Use project_intelligence_get_record on one exact result before an update. If a title has multiple matches, ask which one; never infer an ID. Read-only.",
            "discover project records",
            """{ "type": "object", "required": ["recordKind"], "properties": { "recordKind": { "type": "string", "enum": ["feature", "area", "work_item", "work_step"] }, "limit": { "type": "integer", "minimum": 1, "maximum": 128 }, "afterRecordId": { "type": "string", "minLength": 1, "maxLength": 200 } }, "additionalProperties": false }""",
            write: false,
            execute: ListRecordsAsync),
        BuildTool(
            "project_intelligence_get_record",
            "Read one exact current project record by kind and id. Use this to verify a resolved target and its revision before changing it. Read-only.",
            "read project record",
            """{ "type": "object", "required": ["recordKind", "recordId"], "properties": { "recordKind": { "type": "string", "minLength": 1, "maxLength": 64 }, "recordId": { "type": "string", "minLength": 1, "maxLength": 200 } }, "additionalProperties": false }""",
            write: false,
            execute: GetRecordAsync),
        BuildActionTool(
            "project_intelligence_create_work",
            "Create one Task, Bug, or explicit Release. Do not supply an id: the server generates the workItemId and display code. Use stepTitles for requested todos. If the user says this work depends on LANVEDOR codes, FIRST call project_intelligence_list_work once per LANVEDOR code, then include EVERY returned exact current workItemId/revision pair in dependsOn. A create missing explicitly requested prerequisites is rejected; putting them in description does not link them. Omit dependsOn only when no dependency was requested. Pass estimateDurationMinutes or estimateCostUsd only for explicit numeric planning estimates in the user's request, never provider charges. Omit unknown amounts entirely: zero is an actual estimate, not a placeholder. queueAtTop defaults to true. expectedRevision must be 0. Priority ranges from 0 (highest) to 5 (lowest).",
            "create project work",
            "work.create",
            ["workKind", "title", "description", "priority", "tags", "scope", "stepTitles", "dependsOn", "estimateDurationMinutes", "estimateCostUsd", "queueAtTop"],
            ["workKind", "title"]),
        BuildActionTool(
            "project_intelligence_update_work",
            "Update one exact existing Task, Bug, or Release after reading its current workItemId and revision. For checklist changes, supply the full desired stepItems list: retain an existing step by its exact stepId and expectedRevision after reading that step, with its desired title; omit stepId and expectedRevision for a new step. The list order becomes the todo order. Omit stepItems to preserve the checklist, or [] to clear it. The server retains existing step IDs, execution state, verification, and evidence; removed entries remain in revision history. stepTitles is only for work creation. If the user asks to add LANVEDOR prerequisites, FIRST resolve EACH code with project_intelligence_list_work(reference), then provide ALL exact current workItemId/revision pairs in dependsOn; description text never creates links. dependsOn replaces prerequisites only when supplied; [] explicitly clears them. Explicit numeric estimate fields change the planning estimate; an omitted amount retains its prior value. Omit unknown amounts entirely: zero is an actual estimate, not a placeholder.",
            "update project work",
            "work.update",
            ["workItemId", "title", "description", "priority", "tags", "scope", "stepItems", "dependsOn", "estimateDurationMinutes", "estimateCostUsd"],
            ["workItemId"]),
        BuildActionTool(
            "project_intelligence_archive_work",
            "Archive one exact existing work item after reading its current workItemId and revision.",
            "archive project work",
            "work.archive",
            ["workItemId"],
            ["workItemId"]),
        BuildActionTool(
            "project_intelligence_undo_work",
            "Undo one exact prior work operation. Read the operation receipt and current work revision first; use that receipt's operationId as targetOperationId.",
            "undo project work",
            "work.undo",
            ["workItemId", "targetOperationId"],
            ["workItemId", "targetOperationId"]),
        BuildActionTool(
            "project_intelligence_create_general_area",
            "Create the server-defined canonical General Area only when an explicitly requested Feature needs an area and project_intelligence_list_records confirms this project has no current Area. This records taxonomy placement, not a shipped capability. The server generates the exact area ID and revision; use the applied receipt for feature creation. expectedRevision must be 0. Do not use this to reorganize an existing project's taxonomy.",
            "create General project area",
            "area.create",
            [],
            []),
        BuildActionTool(
            "project_intelligence_create_feature",
            "Create a canonical Feature, not a work item. Do not supply a featureId: the server generates it. Read the current Area to obtain scope.areaId and areaRevision. To include Tasks or Bugs, create them first, then supply exact returned workItemId and workItemRevision pairs in workLinks. queueAtTop defaults to true; expectedRevision must be 0.",
            "create project feature",
            "feature.create",
            ["title", "description", "scope", "areaRevision", "workLinks", "queueAtTop"],
            ["title", "scope", "areaRevision"]),
        BuildActionTool(
            "project_intelligence_update_feature",
            "Update one exact canonical Feature after reading its current featureId and revision. Supply workLinks only to replace its links, using exact current work item revisions.",
            "update project feature",
            "feature.update",
            ["featureId", "title", "description", "workLinks"],
            ["featureId"]),
        BuildTool(
            "project_intelligence_get_operation",
            "Resolve one prior maintenance operation by exact operationId and return its persisted receipt. Read-only.",
            "resolve project operation receipt",
            """{ "type": "object", "required": ["operationId"], "properties": { "operationId": { "type": "string", "minLength": 1, "maxLength": 160 } }, "additionalProperties": false }""",
            write: false,
            execute: GetOperationAsync),
        BuildTool(
            "project_intelligence_list_session_operations",
            "List durable maintenance receipts produced in this triage session for reconnect, history, and Undo. Read-only.",
            "list session maintenance history",
            """{ "type": "object", "properties": { "limit": { "type": "integer", "minimum": 1, "maximum": 100 }, "cursor": { "type": "string", "maxLength": 512 } }, "additionalProperties": false }""",
            write: false,
            execute: ListOperationsAsync),
        ProjectIntelligenceCurrentClaimsTool.Build(),
        BuildTool(
            "project_intelligence_record_decision",
            "Record one proposed Project Intelligence decision using this persisted user turn as its provenance. The server supplies account, project, workspace, and session scope from the triage grant. The proposal remains pending review and never adopts a rule or fact.",
            "record proposed decision",
            """{ "type": "object", "required": ["title", "summary"], "properties": { "title": { "type": "string", "minLength": 1, "maxLength": 240 }, "summary": { "type": "string", "minLength": 1, "maxLength": 4000 } }, "additionalProperties": false }""",
            write: true,
            execute: RecordDecisionAsync),
    ];

    /// <summary>
    /// Returns the cached list instead of rebuilding it, so repeated calls allocate nothing.
    /// </summary>
    public IReadOnlyList<ToolDefinition> GetTools() => _tools;

    /// <summary>
    /// The schema text is parsed and its root cloned, so the returned element no longer depends on
    /// the JsonDocument. The write flag sets both ReadOnly and Effect together, so the two can
    /// never disagree. The title is fixed and ignores the call input.
    /// </summary>
    private static ToolDefinition BuildTool(
        string name,
        string description,
        string title,
        string schema,
        bool write,
        Func<JsonElement, ToolCallContext, Task<string>> execute) => new()
        {
            Name = name,
            Description = description,
            ParametersSchema = JsonDocument.Parse(schema).RootElement.Clone(),
            ReadOnly = !write,
            Effect = write ? ToolEffectKind.WorkspaceWrite : ToolEffectKind.ReadOnly,
            TitleFactory = _ => title,
            Execute = execute,
        };

    /// <summary>
    /// Every action tool requires expectedRevision in addition to its own required fields. Property
    /// schemas are copied by name from ActionProperties, and JsonElement.GetProperty throws
    /// KeyNotFoundException for a name not defined there, so a misspelled field fails when the
    /// provider is constructed. Example: the archive tool allows {expectedRevision, workItemId} and
    /// requires both.
    /// </summary>
    private static ToolDefinition BuildActionTool(
        string name,
        string description,
        string title,
        string actionType,
        string[] fields,
        string[] required)
    {
        // expectedRevision is added to the allowed set so that ApplyOperationAsync does not report
        // it as an unknown field.
        var allowed = new HashSet<string>(fields, StringComparer.Ordinal) { "expectedRevision" };
        // Ordinal set, so "WorkItemId" does not satisfy a required "workItemId".
        var requiredFields = new HashSet<string>(required, StringComparer.Ordinal);
        // Ordinal keys, so property names keep the exact casing the tool call must use.
        var properties = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        // expectedRevision is inserted first. Dictionary.Add throws if a field list repeats a
        // name, including expectedRevision itself.
        foreach (var field in new[] { "expectedRevision" }.Concat(fields))
            properties.Add(field, ActionProperties.GetProperty(field).Clone());
        // additionalProperties=false in the advertised schema is enforced again at run time by the
        // unknown-field check in ApplyOperationAsync.
        var schema = JsonSerializer.SerializeToElement(new
        {
            type = "object",
            required = new[] { "expectedRevision" }.Concat(required).ToArray(),
            properties,
            additionalProperties = false,
        }, WebJson);
        // The Execute closure captures the action type and both field sets; the sets are only read
        // at call time, so all calls share them.
        return new ToolDefinition
        {
            Name = name,
            Description = description,
            ParametersSchema = schema,
            ReadOnly = false,
            Effect = ToolEffectKind.WorkspaceWrite,
            TitleFactory = _ => title,
            Execute = (input, context) => ApplyOperationAsync(input, context, actionType, allowed, requiredFields),
        };
    }

    /// <summary>
    /// Without a reference, this lists up to limit work_item records. With a reference, it resolves
    /// that single identity through maintenance/work-items/. Bodies from 400, 409 and 404 responses
    /// are passed through as-is, so the model sees the server's reason instead of a generic
    /// "unavailable" wrapper.
    /// </summary>
    private static async Task<string> ListWorkAsync(JsonElement input, ToolCallContext context)
    {
        // A missing or non-string reference reads as null and selects list mode.
        var reference = ReadString(input, "reference");
        // A fractional number such as 2.5 does not fit ReadInt, so it falls back to the default of
        // 128.
        var limit = ReadInt(input, "limit") ?? 128;
        // Range check for an explicit integer limit; for example, 0 or 200 is rejected before any
        // request is made.
        if (limit is < 1 or > 128) return Error("invalid_limit", "Limit must be between 1 and 128.");
        // A reference is sent only after the shared validator accepts it; anything else is
        // rejected locally, with no server call.
        if (reference is not null && !ProjectIntelligenceMaintenanceRequestValidation.IsWorkItemReference(reference))
            return Error("invalid_reference", "Supply one exact server-generated code or work-item id.");
        // Each branch goes through GetJsonOutputAsync, which applies the connection check, the
        // 8-second timeout and the output cap.
        return reference is null
            ? await GetJsonOutputAsync(context, $"records?kind=work_item&limit={limit}", MaxToolOutputChars).ConfigureAwait(false)
            : await GetJsonOutputAsync(context, "maintenance/work-items/" + reference, MaxToolOutputChars, HttpStatusCode.BadRequest, HttpStatusCode.Conflict, HttpStatusCode.NotFound).ConfigureAwait(false);
    }

    /// <summary>
    /// Validation runs synchronously and returns completed tasks. Only the final read is
    /// asynchronous. The default page size here is 32, unlike the 128 of ListWorkAsync.
    /// </summary>
    private static Task<string> ListRecordsAsync(JsonElement input, ToolCallContext context)
    {
        // Extra arguments are rejected by name, so a stray field such as "reference" is reported
        // instead of ignored.
        if (input.ValueKind != JsonValueKind.Object || !HasOnlyFields(input, "recordKind", "limit", "afterRecordId")) return Task.FromResult(Error("invalid_record_list_fields", "Only recordKind, limit, and afterRecordId are accepted."));
        var recordKind = ReadString(input, "recordKind");
        // The pattern admits exactly four kinds; a missing kind reads as null and is rejected too.
        if (recordKind is not ("feature" or "area" or "work_item" or "work_step")) return Task.FromResult(Error("invalid_record_kind", "Choose feature, area, work_item, or work_step."));
        // Null when the field is absent or is not an Int32 integer.
        var limit = ReadInt(input, "limit");
        // && binds tighter than ||, so this rejects a limit that is present but not an integer
        // (e.g. 2.5), or any integer outside 1..128. An absent limit leaves null, which matches
        // neither range and passes.
        if (input.TryGetProperty("limit", out _) && !limit.HasValue || limit is < 1 or > 128) return Task.FromResult(Error("invalid_limit", "Limit must be an integer from 1 to 128."));
        // The cursor is the nextCursor of a previous page and is echoed back exactly.
        var cursor = ReadString(input, "afterRecordId");
        // A present cursor must be a nonblank string of at most 200 characters with no control
        // characters; a non-string value reads as null and fails the blank test.
        if (input.TryGetProperty("afterRecordId", out _) && (string.IsNullOrWhiteSpace(cursor) || cursor.Length > 200 || cursor.Any(char.IsControl))) return Task.FromResult(Error("invalid_record_cursor", "afterRecordId must be the exact nonempty nextCursor returned by the previous page."));
        // The record kind is one of the four literals checked above, so it is interpolated without
        // escaping.
        var path = $"records?kind={recordKind}&limit={limit ?? 32}";
        // The cursor is user-supplied text, so it is URL-encoded before it is appended to the
        // query.
        if (cursor is not null) path += "&afterRecordId=" + Uri.EscapeDataString(cursor);
        // Any failure status is wrapped as "unavailable", because no status codes are passed
        // through here.
        return GetJsonOutputAsync(context, path, MaxToolOutputChars);
    }

    /// <summary>
    /// Both kind and id go through the same reference validator. The kind is not limited to the
    /// four values accepted by ListRecordsAsync, so any kind that passes the validator is sent. A
    /// failure status comes back as the "unavailable" wrapper.
    /// </summary>
    private static async Task<string> GetRecordAsync(JsonElement input, ToolCallContext context)
    {
        // Non-string or missing values read as null and fail validation below.
        var kind = ReadString(input, "recordKind");
        var id = ReadString(input, "recordId");
        // One check covers both fields, so the model gets a single error whether the kind, the id
        // or both are bad.
        if (!ProjectIntelligenceMaintenanceRequestValidation.IsWorkItemReference(kind)
            || !ProjectIntelligenceMaintenanceRequestValidation.IsWorkItemReference(id))
            return Error("record_identity_required", "A record kind and exact record id are required.");
        // The response is cut to the tool-output cap.
        return await GetJsonOutputAsync(context, $"records/{kind}/{id}", MaxToolOutputChars).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends one proposed decision to the session's decisions route, using the provider tool-call
    /// id as the idempotency key, so repeating the same call reuses that key. The returned receipt
    /// must match this context's account, project, session and workspace, and must not be bound to
    /// a work item. The result is a plain-text summary, not JSON.
    /// </summary>
    private static async Task<string> RecordDecisionAsync(JsonElement input, ToolCallContext context)
    {
        // Establishes the base URL, bearer token and grant; on failure the error JSON is returned
        // and nothing is sent.
        if (!TryConnection(context, out var baseUrl, out var token, out var projectId, out var executionGrant, out var error)) return error;
        // Unlike the read helpers, this path has no fallback HttpClient: a shared client and an
        // account id are both required.
        if (context.SharedMemoryHttpClient is null || string.IsNullOrWhiteSpace(context.AccountId))
            return Error("project_connection_unavailable", "A shared HTTP client and trusted account scope are required for canonical decision capture.");
        // These two context values become the provenance and the idempotency key of the request.
        var sourceMessageId = context.SourceMessageId;
        var toolCallId = context.ToolCallId;
        // Title and summary are trimmed before the length checks, so "  x  " counts as one
        // character.
        var title = ReadString(input, "title")?.Trim();
        var summary = ReadString(input, "summary")?.Trim();
        // Both ids must be present and at most 200 characters before any request is built.
        if (string.IsNullOrWhiteSpace(sourceMessageId) || sourceMessageId.Length > 200 || string.IsNullOrWhiteSpace(toolCallId) || toolCallId.Length > 200)
            return Error("persisted_source_message_required", "Decision capture requires the current persisted user-message id and provider tool-call id.");
        // The limits mirror the advertised schema: a title of 1 to 240 characters and a summary of
        // 1 to 4,000.
        if (string.IsNullOrWhiteSpace(title) || title.Length > 240 || string.IsNullOrWhiteSpace(summary) || summary.Length > 4000)
            return Error("invalid_decision_capture", "Supply a title up to 240 characters and a summary up to 4,000 characters.");

        // The POST goes to <base>/v1/sessions/<escaped session>/project-intelligence/decisions and
        // carries both the bearer token and the grant header.
        using var request = Authorized(
            HttpMethod.Post,
            SessionRoute(baseUrl, context.SessionId, "decisions"),
            token,
            executionGrant);
        // Serialized with WebJson, so the body property names are camelCase.
        request.Content = JsonContent.Create(new
        {
            sourceMessageId,
            idempotencyKey = toolCallId,
            title,
            summary,
        }, options: WebJson);
        // This method has no try/catch, so a transport failure, a cancellation or an oversized
        // body propagates to the caller as an exception.
        using var response = await context.SharedMemoryHttpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            context.CancellationToken).ConfigureAwait(false);
        // ReadBoundedTextAsync enforces the 128 KiB byte cap while reading.
        var text = await ReadBoundedTextAsync(response.Content, context.CancellationToken).ConfigureAwait(false);
        // A non-success response is reported as rejected, with the numeric status and at most
        // 1,000 characters of the server text.
        if (!response.IsSuccessStatusCode)
            return JsonSerializer.Serialize(new
            {
                status = "rejected",
                code = "decision_capture_rejected",
                statusCode = (int)response.StatusCode,
                message = Limit(text, 1000),
            }, WebJson);
        // Records are matched case-insensitively through the Web serializer defaults.
        ProjectIntelligenceDecisionCaptureReceipt? receipt;
        // Malformed JSON becomes a specific error instead of an exception.
        try { receipt = JsonSerializer.Deserialize<ProjectIntelligenceDecisionCaptureReceipt>(text, WebJson); }
        catch (JsonException) { return Error("invalid_decision_capture_receipt", "The server returned an unreadable decision receipt."); }
        // Each identity field must equal its context value exactly; both WorkItemId and
        // WorkItemRevision must be null. Each of the three ids must be nonblank, with a revision
        // of at least 1. A receipt with DecisionRevision 0, for example, is rejected.
        if (receipt is null || receipt.Code != "accepted" || receipt.AccountId != context.AccountId || receipt.ProjectId != context.ProjectId
            || receipt.SessionId != context.SessionId || receipt.WorkspaceId != context.WorkspaceId || receipt.WorkItemId is not null
            || receipt.WorkItemRevision is not null || string.IsNullOrWhiteSpace(receipt.DecisionId) || receipt.DecisionRevision is null || receipt.DecisionRevision < 1
            || string.IsNullOrWhiteSpace(receipt.SourceId) || receipt.SourceRevision is null || receipt.SourceRevision < 1
            || string.IsNullOrWhiteSpace(receipt.EvidenceId) || receipt.EvidenceRevision is null || receipt.EvidenceRevision < 1)
            return Error("invalid_decision_capture_receipt", "The server receipt did not match this unbound triage session.");
        // Example output: "Recorded proposed decision d1@1; source s1@2; evidence e1@1. Pending
        // review."
        return $"Recorded proposed decision {receipt.DecisionId}@{receipt.DecisionRevision}; " +
               $"source {receipt.SourceId}@{receipt.SourceRevision}; evidence {receipt.EvidenceId}@{receipt.EvidenceRevision}. Pending review.";
    }

    /// <summary>
    /// The write pipeline in order: connection and source ids, argument shape, unknown and missing
    /// fields, a normalized action object, field kinds, ParseAction, expectedRevision, an optional
    /// target read, estimate evidence, dependency evidence, then a deterministic operation id. It
    /// then POSTs, with bounded retries and receipt read-back. Every rejection before the POST
    /// returns before any write request is made.
    /// </summary>
    private static async Task<string> ApplyOperationAsync(
        JsonElement input,
        ToolCallContext context,
        string actionType,
        IReadOnlySet<string> allowedFields,
        IReadOnlySet<string> requiredFields)
    {
        // If the grant or connection is not valid, the method returns here, before any argument
        // checks.
        if (!TryConnection(context, out var baseUrl, out var token, out var projectId, out var executionGrant, out var error)) return error;
        // The session and message ids feed both the operation id and the request source; all three
        // context ids must be present before anything is sent.
        if (string.IsNullOrWhiteSpace(context.SessionId) || string.IsNullOrWhiteSpace(context.SourceMessageId)
            || string.IsNullOrWhiteSpace(context.ToolCallId))
            return JsonSerializer.Serialize(new { status = "rejected", code = "persisted_source_message_required", message = "This operation has no verified persisted user-message id or stable tool-call id. No project change was attempted." }, WebJson);
        // The later field checks enumerate properties, which needs an object.
        if (input.ValueKind != JsonValueKind.Object) return Error("invalid_action", "Tool arguments must be a JSON object.");
        // Distinct removes repeated names, since a JSON object can carry the same property twice;
        // each unknown name is then reported once.
        var unknown = input.EnumerateObject()
            .Select(property => property.Name)
            .Where(name => !allowedFields.Contains(name))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // The rejection names the offending fields in both the message and a separate array.
        if (unknown.Length > 0)
            return JsonSerializer.Serialize(new
            {
                status = "rejected",
                code = "invalid_action_fields",
                message = $"The {actionType} tool does not accept: {string.Join(", ", unknown)}. Call the specific tool with only its advertised fields; read returned ids and revisions before linking or updating.",
                fields = unknown,
            }, WebJson);
        // Only presence is checked here; value kinds and contents are checked further down.
        var missingRequired = requiredFields.Where(field => !input.TryGetProperty(field, out _)).ToArray();
        // For example, calling undo without targetOperationId yields "The work.undo tool requires:
        // targetOperationId."
        if (missingRequired.Length > 0)
            return Error("required_action_fields_missing", $"The {actionType} tool requires: {string.Join(", ", missingRequired)}.");
        // A mutable copy of the arguments. The input is known to be an object, so AsObject cannot
        // fail here.
        var object_ = JsonNode.Parse(input.GetRawText())!.AsObject();
        // expectedRevision travels on the operation request, not in the action, and the action's
        // HasOnlyFields checks would reject it.
        object_.Remove("expectedRevision");
        // The tool-specific type is injected here, so the model never supplies it; a "type"
        // argument was already rejected as unknown.
        object_["type"] = actionType;
        // Kind checks run before ParseAction so that the error can name the field and the expected
        // kind, e.g. "field scope must be a JSON object", where ParseAction would only return
        // null.
        foreach (var (field, kind) in new[] { ("scope", JsonValueKind.Object), ("workLinks", JsonValueKind.Array), ("dependsOn", JsonValueKind.Array), ("stepTitles", JsonValueKind.Array), ("stepItems", JsonValueKind.Array) })
            if (input.TryGetProperty(field, out var property) && property.ValueKind != kind)
                return Error("invalid_action_field_type", $"The {actionType} field {field} must be a JSON {kind.ToString().ToLowerInvariant()} of the advertised shape.");
        // TryGetDecimal fails for numbers outside the decimal range, so such a value is rejected
        // instead of being rounded.
        foreach (var field in new[] { "estimateDurationMinutes", "estimateCostUsd" })
            if (input.TryGetProperty(field, out var property) && (property.ValueKind != JsonValueKind.Number || !property.TryGetDecimal(out _)))
                return Error("invalid_action_field_type", $"The {actionType} field {field} must be a JSON number of the advertised range.");
        // The object is re-parsed into a JsonElement for ParseAction. The document can be disposed
        // afterwards because the action holds only strings, numbers and lists that were already
        // read out.
        using var actionDocument = JsonDocument.Parse(object_.ToJsonString());
        // A null result from ParseAction stands for any shape or field-set mismatch for this type.
        var action = ParseAction(actionDocument.RootElement);
        if (action is null) return Error("invalid_action", $"The {actionType} fields are incomplete or invalid. Use this tool's schema and exact current record revisions.");
        // ReadLong yields null for a missing or fractional value such as 1.5, and that is rejected
        // below.
        var expectedRevision = ReadLong(input, "expectedRevision");
        // Zero is allowed here; the create tool descriptions ask for 0.
        if (expectedRevision is null || expectedRevision < 0) return Error("expected_revision_required", "A non-negative expectedRevision is required.");
        // Set only for updates that carry estimates, and reused later by the dependency check to
        // avoid a second read.
        EstimateTarget? estimateTarget = null;
        // For an update, the estimate evidence is located by the stored record's title and display
        // code, not by argument text.
        if (actionType == "work.update" && (action.EstimateDurationMinutes is not null || action.EstimateCostUsd is not null))
        {
            // The record must be current and at exactly the supplied expectedRevision; a stale
            // revision makes this null.
            estimateTarget = await ResolveEstimateTargetAsync(context, action.WorkItemId!, expectedRevision.Value).ConfigureAwait(false);
            // If the record cannot be confirmed, no write is attempted.
            if (estimateTarget is null)
                return Error("estimate_target_read_failed", "Numeric estimate changes require the exact current work record and revision. Read the current Task or Bug and retry; no write was attempted.");
        }
        // Amounts must be stated in the user's own turn; for creates, the action title locates the
        // evidence.
        var estimateError = ValidateEstimateEvidence(action, context.SourceUserText, estimateTarget);
        if (estimateError is not null) return estimateError;
        // Only work creates and updates carry dependsOn, so only these are checked for explicit
        // prerequisites.
        if (actionType is "work.create" or "work.update")
        {
            // The estimate target read earlier is passed in so that an update reads the work
            // record at most once.
            var dependencyError = await ValidateDependencyEvidenceAsync(context, action, expectedRevision.Value, estimateTarget).ConfigureAwait(false);
            if (dependencyError is not null) return dependencyError;
        }
        // Launch preferences are forwarded only for work.create with QueueAtTop true. ParseAction
        // sets true when queueAtTop is omitted, and forces false for updates.
        var launchPreferences = actionType == "work.create" && action.QueueAtTop ? context.ProjectIntelligenceLaunchPreferences : null;
        // Identical session, message, revision and action always give the same id, so a repeated
        // tool call replays the same operation instead of creating a second one.
        var operationId = CreateOperationId(context, expectedRevision.Value, action);
        // The source pairs this session with the persisted user message, and SerializeReceipt
        // later checks both against the receipt.
        var request = new ProjectIntelligenceMaintenanceOperationRequest(operationId, expectedRevision.Value,
            new ProjectIntelligenceMaintenanceSource(context.SessionId, context.SourceMessageId),
            action, launchPreferences);
        // Serialized once; every retry below sends the identical body, and therefore the same
        // operation id.
        var body = JsonSerializer.Serialize(request, WebJson);
        // A receipt is present only when the body parsed and the status was a success or 400, 409
        // or 404.
        var result = await PostAsync(context, "maintenance/operations", token, executionGrant, body).ConfigureAwait(false);
        // One immediate re-POST when the server reports the operation still in progress; the same
        // operation id lets the server match it.
        if (result.Receipt is { Status: "in_progress" })
        {
            result = await PostAsync(context, "maintenance/operations", token, executionGrant, body).ConfigureAwait(false);
        }
        // Any receipt, including one from a 400, 409 or 404 response, is returned once its
        // identity is verified.
        if (result.Receipt is not null) return SerializeReceipt(result.Receipt, operationId, request.Source);
        // A conflict without a parseable receipt is reported as a revision conflict, carrying the
        // operation id.
        if (result.StatusCode == HttpStatusCode.Conflict)
            return JsonSerializer.Serialize(new { operationId, status = "conflict", code = "revision_conflict", source = request.Source, type = action.Type }, WebJson);
        // Client errors without a receipt are definite rejections, so no read-back follows. A
        // Forbidden produced by a failed TryConnection inside PostAsync also lands here.
        if (result.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound or HttpStatusCode.UnprocessableEntity)
            return JsonSerializer.Serialize(new { operationId, status = "rejected", code = "maintenance_request_rejected", source = request.Source, type = action.Type, statusCode = (int)result.StatusCode, message = Limit(result.Json, 2000) }, WebJson);

        // The remaining cases are transport failures, 5xx, or other codes where the write may or
        // may not have happened, so the receipt is looked up by operation id.
        var resolvePath = "maintenance/operations/" + operationId;
        // Reads maintenance/operations/<id> for this session, with its own 8-second timeout.
        var resolved = await TryGetReceiptAsync(context, resolvePath, token, executionGrant).ConfigureAwait(false);
        // A settled receipt found by lookup is treated the same as one returned by the POST.
        if (resolved.Receipt is not null && resolved.Receipt.Status is not "in_progress") return SerializeReceipt(resolved.Receipt, operationId, request.Source);
        // If the server has no record yet, or still reports in_progress, the same body is posted
        // once more and then read back once more.
        if (resolved.StatusCode == HttpStatusCode.NotFound || resolved.Receipt?.Status == "in_progress")
        {
            // Re-sending the identical body keeps the same operation id, so this cannot create a
            // second operation under a new id.
            result = await PostAsync(context, "maintenance/operations", token, executionGrant, body).ConfigureAwait(false);
            // A receipt from the second POST is returned after the same identity check.
            if (result.Receipt is not null) return SerializeReceipt(result.Receipt, operationId, request.Source);
            // Last read-back; even an in_progress receipt from this read is returned.
            resolved = await TryGetReceiptAsync(context, resolvePath, token, executionGrant).ConfigureAwait(false);
            // Returned regardless of status at this point.
            if (resolved.Receipt is not null) return SerializeReceipt(resolved.Receipt, operationId, request.Source);
        }
        // Reached when no receipt could be read at all; the model is told to resolve the operation
        // id before retrying.
        return JsonSerializer.Serialize(new { operationId, status = "outcome_unknown", code = "receipt_unavailable", source = request.Source, type = action.Type, message = "The server outcome could not be confirmed. Do not report this change as applied; resolve the operation by operationId before retrying manually." }, WebJson);
    }

    /// <summary>
    /// Reads one stored receipt by operation id. The id is validated before the connection check,
    /// so a malformed id is rejected even when no connection exists. Unlike ApplyOperationAsync,
    /// the receipt is not compared with any source.
    /// </summary>
    private static async Task<string> GetOperationAsync(JsonElement input, ToolCallContext context)
    {
        // A missing or non-string id reads as null.
        var operationId = ReadString(input, "operationId");
        // IsOperationId decides the accepted id format.
        if (string.IsNullOrWhiteSpace(operationId) || !ProjectIntelligenceMaintenanceRequestValidation.IsOperationId(operationId)) return Error("invalid_operation_id", "A valid operation id is required.");
        // Runs only after the id has passed validation.
        if (!TryConnection(context, out var baseUrl, out var token, out var projectId, out var executionGrant, out var error)) return error;
        // The id has already been validated and is appended without further escaping.
        var path = "maintenance/operations/" + operationId;
        // The GET result carries the parsed receipt, the raw text and the status.
        var result = await TryGetReceiptAsync(context, path, token, executionGrant).ConfigureAwait(false);
        // Whenever a body was read, even an empty one or one from an error status, it is returned
        // bounded. Only a failed lookup with no body falls back to SerializeStatus.
        return result.Json is not null ? Bound(result.Json) : SerializeStatus(operationId, result.StatusCode);
    }

    /// <summary>
    /// Lists this session's maintenance receipts one page at a time. The default page size is 50,
    /// and an opaque cursor from a previous page is passed through.
    /// </summary>
    private static async Task<string> ListOperationsAsync(JsonElement input, ToolCallContext context)
    {
        // A fractional limit does not fit ReadInt and becomes the default of 50.
        var limit = ReadInt(input, "limit") ?? 50;
        // Allowed range: 1 to 100.
        if (limit < 1 || limit > 100) return Error("invalid_limit", "Limit must be between 1 and 100.");
        if (!TryConnection(context, out var baseUrl, out var token, out var projectId, out var executionGrant, out var error)) return error;
        // The route is scoped by session id, so only this session's receipts are listed.
        var sessionId = context.SessionId;
        if (string.IsNullOrWhiteSpace(sessionId)) return Error("session_required", "A session id is required to list its receipts.");
        // A query string that is appended after "?" below.
        var path = $"limit={limit}";
        var cursor = ReadString(input, "cursor");
        // A blank cursor is dropped; any other cursor is URL-encoded.
        if (!string.IsNullOrWhiteSpace(cursor)) path += "&cursor=" + Uri.EscapeDataString(cursor);
        // Any failure status is wrapped as "unavailable".
        return await GetJsonOutputAsync(context, "maintenance/operations?" + path, MaxToolOutputChars).ConfigureAwait(false);
    }

    /// <summary>
    /// Takes the normalized object (the arguments plus "type") and returns null for any shape
    /// problem. Nested arrays are validated first, shared scalars are read next, and then the
    /// switch picks the constructor for the type. Each arm also requires HasOnlyFields for its own
    /// field list, so a field valid for one action but present on another fails.
    /// </summary>
    private static ProjectIntelligenceMaintenanceAction? ParseAction(JsonElement node)
    {
        // When present, queueAtTop must be a JSON boolean; 1 or "true" is rejected.
        if (node.TryGetProperty("queueAtTop", out var queueAtTop) && queueAtTop.ValueKind is not
            (JsonValueKind.True or JsonValueKind.False)) return null;
        // Every step title must be a JSON string.
        if (node.TryGetProperty("stepTitles", out var stepElement) &&
            (stepElement.ValueKind != JsonValueKind.Array || stepElement.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String)))
            return null;
        // Each step item must be an object containing only title, stepId and expectedRevision,
        // with a string title. A present stepId must be a string, and a present expectedRevision
        // must be an integer.
        if (node.TryGetProperty("stepItems", out var stepItems) &&
            (stepItems.ValueKind != JsonValueKind.Array || stepItems.EnumerateArray().Any(item =>
                item.ValueKind != JsonValueKind.Object || !HasOnlyFields(item, "title", "stepId", "expectedRevision") || ReadString(item, "title") is null ||
                (item.TryGetProperty("stepId", out _) && ReadString(item, "stepId") is null) ||
                (item.TryGetProperty("expectedRevision", out _) && ReadLong(item, "expectedRevision") is null))))
            return null;
        // Each work link must be an object with exactly the id string and an integer revision;
        // extra keys fail.
        if (node.TryGetProperty("workLinks", out var linksElement) &&
            (linksElement.ValueKind != JsonValueKind.Array || linksElement.EnumerateArray().Any(item =>
                item.ValueKind != JsonValueKind.Object || !HasOnlyFields(item, "workItemId", "workItemRevision") || ReadString(item, "workItemId") is null || ReadLong(item, "workItemRevision") is null)))
            return null;
        // Same shape rule as workLinks, which later lets ReadDependencies read the revision with a
        // non-null assertion.
        if (node.TryGetProperty("dependsOn", out var dependsOnElement) &&
            (dependsOnElement.ValueKind != JsonValueKind.Array || dependsOnElement.EnumerateArray().Any(item =>
                item.ValueKind != JsonValueKind.Object || !HasOnlyFields(item, "workItemId", "workItemRevision") || ReadString(item, "workItemId") is null || ReadLong(item, "workItemRevision") is null)))
            return null;
        // Set by ApplyOperationAsync; a blank value returns null.
        var type = ReadString(node, "type");
        if (string.IsNullOrWhiteSpace(type)) return null;
        // Fields absent for a given type read as null and are simply not passed to its
        // constructor.
        var workKind = ReadString(node, "workKind");
        var workItemId = ReadString(node, "workItemId");
        var targetOperationId = ReadString(node, "targetOperationId");
        var title = ReadString(node, "title");
        // An absent description and JSON null both become null. A string stays as it is. Any other
        // kind becomes the "\0" marker, which is rejected just below, so a description that is
        // exactly one NUL character is rejected too.
        var description = node.TryGetProperty("description", out var descriptionElement)
            ? descriptionElement.ValueKind == JsonValueKind.Null ? null : descriptionElement.ValueKind == JsonValueKind.String ? descriptionElement.GetString() : "\0"
            : null;
        if (description == "\0") return null;
        // A fractional priority reads as null, the same as an omitted one.
        var priority = ReadInt(node, "priority");
        // Stays null when tags is absent, so the action can tell an omitted list from an empty
        // one.
        IReadOnlyList<string>? tags = null;
        if (node.TryGetProperty("tags", out var tagsElement))
        {
            // A tags value that is not an array fails the whole action.
            if (tagsElement.ValueKind != JsonValueKind.Array) return null;
            var values = new List<string>();
            // Any non-string element fails the whole action instead of being skipped.
            foreach (var item in tagsElement.EnumerateArray())
                if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } value) return null;
                else values.Add(value);
            // An empty array yields an empty list, not null.
            tags = values;
        }
        // Built only when scope is supplied.
        ProjectIntelligenceWorkScopeSelection? scope = null;
        if (node.TryGetProperty("scope", out var scopeElement))
        {
            // The scope object may hold only productIds and areaId.
            if (scopeElement.ValueKind != JsonValueKind.Object || !HasOnlyFields(scopeElement, "productIds", "areaId")) return null;
            // Null when productIds is absent; an empty array gives an empty list.
            IReadOnlyList<string>? productIds = null;
            if (scopeElement.TryGetProperty("productIds", out var products))
            {
                if (products.ValueKind != JsonValueKind.Array) return null;
                var values = new List<string>();
                // All product ids must be strings, checked with the same rule as tags.
                foreach (var item in products.EnumerateArray())
                    if (item.ValueKind != JsonValueKind.String || item.GetString() is not { } value) return null;
                    else values.Add(value);
                productIds = values;
            }
            // Stays null both when areaId is absent and when it is JSON null.
            string? areaId = null;
            if (scopeElement.TryGetProperty("areaId", out var areaElement))
            {
                // A string or JSON null is accepted; a number or any other kind fails.
                if (areaElement.ValueKind == JsonValueKind.String) areaId = areaElement.GetString();
                else if (areaElement.ValueKind != JsonValueKind.Null) return null;
            }
            // A scope with neither field yields a selection with both values null.
            scope = new ProjectIntelligenceWorkScopeSelection(productIds, areaId);
        }
        // For work.create and feature.create, QueueAtTop is true when queueAtTop is absent and
        // otherwise takes its boolean value. work.update passes false, so ApplyOperationAsync
        // never attaches launch preferences to an update. An unknown type, or a known type with
        // foreign fields, falls to null.
        return type switch
        {
            "work.create" when HasOnlyFields(node, "type", "workKind", "title", "description", "priority", "tags", "scope", "stepTitles", "dependsOn", "estimateDurationMinutes", "estimateCostUsd", "queueAtTop") =>
                new ProjectIntelligenceMaintenanceAction(type, workKind, null, null, title, description, priority, tags, scope, null, null, null,
                    ReadStepTitles(node), !node.TryGetProperty("queueAtTop", out var queueAtTopElement) || ReadBool(node, "queueAtTop"), ReadDecimal(node, "estimateDurationMinutes"), ReadDecimal(node, "estimateCostUsd"), ReadDependencies(node)),
            "work.update" when HasOnlyFields(node, "type", "workItemId", "title", "description", "priority", "tags", "scope", "stepItems", "dependsOn", "estimateDurationMinutes", "estimateCostUsd") =>
                new ProjectIntelligenceMaintenanceAction(type, null, workItemId, null, title, description, priority, tags, scope, null, null, null, null,
                    false, ReadDecimal(node, "estimateDurationMinutes"), ReadDecimal(node, "estimateCostUsd"), ReadDependencies(node), ReadStepItems(node)),
            "area.create" when HasOnlyFields(node, "type") =>
                new ProjectIntelligenceMaintenanceAction(type, null, null, null, null, null, null, null, null, null, null, null, null,
                    false, null, null, null),
            "feature.create" when HasOnlyFields(node, "type", "title", "description", "scope", "areaRevision", "workLinks", "queueAtTop") =>
                new ProjectIntelligenceMaintenanceAction(type, null, null, null, title, description, null, null, scope, null, ReadLong(node, "areaRevision"), ReadWorkLinks(node),
                    null, !node.TryGetProperty("queueAtTop", out var queueAtTopElement) || ReadBool(node, "queueAtTop"), null, null, null),
            "feature.update" when HasOnlyFields(node, "type", "featureId", "title", "description", "workLinks") =>
                new ProjectIntelligenceMaintenanceAction(type, null, null, null, title, description, null, null, null, ReadString(node, "featureId"), null, ReadWorkLinks(node)),
            "work.archive" when HasOnlyFields(node, "type", "workItemId") =>
                new ProjectIntelligenceMaintenanceAction(type, null, workItemId, null, null, null, null, null, null, null, null, null),
            "work.undo" when HasOnlyFields(node, "type", "workItemId", "targetOperationId") =>
                new ProjectIntelligenceMaintenanceAction(type, null, workItemId, targetOperationId, null, null, null, null, null, null, null, null, null, false, null, null, null),
            _ => null,
        };
    }

    /// <summary>
    /// When the original user turn explicitly names LANVEDOR prerequisites for this
    /// target, dependsOn must contain exactly those records, each resolved to
    /// its current revision in this project.
    /// </summary>
    private static async Task<string?> ValidateDependencyEvidenceAsync(
        ToolCallContext context,
        ProjectIntelligenceMaintenanceAction action,
        long expectedRevision,
        EstimateTarget? target)
    {
        // With no user text, or no dependency cue naming a LANVEDOR code anywhere in the request,
        // nothing is required and any supplied dependsOn passes this check.
        if (string.IsNullOrWhiteSpace(context.SourceUserText)) return null;
        // Only the text after the "User request:" marker counts as the user's words.
        var requestText = UserRequestText(context.SourceUserText);
        // If no clause in the request pairs a dependency cue with a LANVEDOR code, dependencies
        // are not enforced for this call.
        if (ExplicitDependencyCodes(requestText).Count == 0) return null;

        // The codes that dependsOn must match exactly.
        HashSet<string> requestedCodes;
        // A create has no stored record yet, so its target is located by the action title within
        // the request text.
        if (action.Type == "work.create")
        {
            // A blank title leaves nothing to anchor on, so no requirement is applied.
            if (string.IsNullOrWhiteSpace(action.Title)) return null;
            // The title must occur exactly once as a whole word; "Alpha" appearing twice is
            // ambiguous.
            var mentions = FindExactMentions(requestText, action.Title);
            // Zero mentions or several mentions both reject the create before any write.
            if (mentions.Count != 1)
                return Error("dependency_target_ambiguous", "Explicit LANVEDOR prerequisites are present, but this new work title does not identify one exact user-requested item. Clarify the target before creating work; no write was attempted.");
            // The codes are limited to the clause that belongs to this title.
            requestedCodes = ExplicitDependencyCodesForCreateTarget(requestText, mentions[0]);
            // Codes exist elsewhere in the request, but none belong to this title, so nothing is
            // required.
            if (requestedCodes.Count == 0) return null;
        }
        else
        {
            // Reuses the record already read for estimates; otherwise it is read now and must be
            // at expectedRevision.
            target ??= await ResolveEstimateTargetAsync(context, action.WorkItemId!, expectedRevision).ConfigureAwait(false);
            // Without a confirmed current record, the requested codes cannot be attributed to this
            // target.
            if (target is null)
                return Error("dependency_target_read_failed", "Requested prerequisites require the exact current dependent work record and revision. No write was attempted.");
            // Only clauses that mention the target's title or display code before the cue
            // contribute codes.
            requestedCodes = ExplicitDependencyCodes(requestText, target);
            // No clause is about this target, so nothing is required.
            if (requestedCodes.Count == 0) return null;
        }

        // The requested codes are listed in ordinal order, so LANVEDOR-10 and LANVEDOR-2 appear as "LANVEDOR-10,
        // LANVEDOR-2".
        if (action.DependsOn is not { Count: > 0 })
            return Error("explicit_dependencies_missing", "The user explicitly requested prerequisites " + string.Join(", ", requestedCodes.OrderBy(code => code, StringComparer.Ordinal)) + ". Resolve each exact code with project_intelligence_list_work(reference), then retry with every returned current workItemId and revision in dependsOn. Description text does not create dependency links.");

        // Count equality and the matched.Add check below together forbid repeats. For requested
        // {LANVEDOR-1, LANVEDOR-2}, two entries that both resolve to LANVEDOR-1 pass the count but fail on the
        // second Add.
        if (action.DependsOn.Count != requestedCodes.Count)
            return Error("dependency_reference_mismatch", "dependsOn must contain exactly the user's requested LANVEDOR prerequisites, each once. Resolve the exact codes and current revisions before retrying.");
        // Collects the display codes confirmed so far; a second entry with the same code fails the
        // Add below.
        var matched = new HashSet<string>(StringComparer.Ordinal);
        // Each entry is resolved on the server one at a time, and the first failure returns.
        foreach (var dependency in action.DependsOn)
        {
            // Entries with an invalid id are rejected before any request is made.
            if (!ProjectIntelligenceMaintenanceRequestValidation.IsWorkItemReference(dependency.WorkItemId))
                return Error("dependency_reference_mismatch", "A prerequisite has an invalid workItemId.");
            // The id is URL-encoded but colons are put back, so an id with a colon is sent with
            // the colon literal in the path segment.
            var escaped = Uri.EscapeDataString(dependency.WorkItemId).Replace("%3A", ":", StringComparison.OrdinalIgnoreCase);
            // MaxResponseBytes as the character cap means the body is never truncated. A failure
            // status arrives as "unavailable" JSON and then fails the "found" check below.
            var json = await GetJsonOutputAsync(context, "maintenance/work-items/" + escaped, MaxResponseBytes).ConfigureAwait(false);
            ProjectIntelligenceMaintenanceWorkItemResolution? resolution;
            // Unreadable JSON is treated as a failed resolution, not an exception.
            try { resolution = JsonSerializer.Deserialize<ProjectIntelligenceMaintenanceWorkItemResolution>(json, WebJson); }
            catch (JsonException) { resolution = null; }
            // The resolved work item, or null when the resolution is missing or has none.
            var item = resolution?.WorkItem;
            // Every condition must hold: status "found", exactly one match, and the reference
            // echoed back unchanged. The item must have the same id and the supplied revision, be
            // unarchived, and belong to this account and project. Its display code must be one of
            // the requested codes and not one already matched.
            if (resolution?.Status != "found" || resolution.MatchCount != 1 || resolution.Reference != dependency.WorkItemId ||
                item is null || item.WorkItemId != dependency.WorkItemId || item.Revision != dependency.WorkItemRevision ||
                item.Archived || item.Scope.AccountId != context.AccountId || item.Scope.ProjectId != context.ProjectId ||
                item.DisplayCode is null || !requestedCodes.Contains(item.DisplayCode) || !matched.Add(item.DisplayCode))
                return Error("dependency_reference_mismatch", "A prerequisite did not resolve to an exact current LANVEDOR code, workItemId, revision, and project scope from the user request. No write was attempted.");
        }
        // With equal counts and unique matches, this holds whenever the loop finishes, and it
        // guards the final result.
        return matched.SetEquals(requestedCodes)
            ? null
            : Error("dependency_reference_mismatch", "dependsOn does not match the explicitly requested LANVEDOR prerequisites. No write was attempted.");
    }

    /// <summary>
    /// A create may refer to sibling work items in the same request. Their
    /// LANVEDOR codes can be dependencies of this target, so limit matching to the
    /// same local dependency clause instead of borrowing a code named later
    /// about another created item.
    /// </summary>
    private static HashSet<string> ExplicitDependencyCodesForCreateTarget(string requestText, Match title)
    {
        // Bounds the clause containing the title. start moves past every clause boundary before
        // the title; end stops at the first boundary at or after it. endLength records that
        // boundary's width so the following clause can start after it.
        var start = 0;
        var end = requestText.Length;
        var endLength = 0;
        // Boundaries are visited left to right, and the loop stops at the first one past the
        // title.
        foreach (Match boundary in EstimateClauseBoundary.Matches(requestText))
        {
            // The loop breaks at the first boundary at or after the title, so end and endLength
            // describe that boundary.
            if (boundary.Index < title.Index) start = boundary.Index + boundary.Length;
            else { end = boundary.Index; endLength = boundary.Length; break; }
        }
        // Used only to test whether the title's own clause declares the work ("create task ...").
        var sameClause = requestText[start..end];
        // Only text after the title counts, and it stops at the next task or bug name. In "task
        // Alpha depends on LANVEDOR-1 and task Beta depends on LANVEDOR-2", Alpha gets only LANVEDOR-1.
        var afterTarget = title.Index + title.Length;
        // The next task or bug name after the title ends this title's span, provided it falls
        // before the clause end.
        var nextWork = NamedWorkStart.Match(requestText, afterTarget);
        // Without a later name inside the clause, the span runs to the clause end.
        var clauseEnd = nextWork.Success && nextWork.Index < end ? nextWork.Index : end;
        // Only the text after the title counts, so a cue that comes before the title contributes
        // nothing.
        var local = ExplicitDependencyCodes(requestText[afterTarget..clauseEnd]);
        // Codes stated in the title's own span win, and no later clause is consulted.
        if (local.Count > 0) return local;
        // Some natural prose says "Create task A. B depends on A." To keep
        // ambiguous multi-create requests conservative, only honor this
        // immediate successor clause when the request has one target
        // declaration and the current target lacks its own exact dependency
        // predicate. The next work declaration ends the search.
        if (SingleWorkDeclaration.Matches(requestText).Count != 1 || NamedWorkStart.Matches(requestText).Count > 1 ||
            !SingleWorkDeclaration.IsMatch(sameClause) || endLength == 0) return local;
        // Start of the clause that follows the title's clause, just past the boundary recorded in
        // endLength.
        var missingSuccessorEnd = end + endLength;
        // At most three following clauses are examined, and a new work declaration or a named task
        // or bug ends the search. "Create task Alpha. Keep it small. It depends on LANVEDOR-4." yields
        // LANVEDOR-4 from the second clause after the title.
        for (var step = 0; step < 3 && missingSuccessorEnd < requestText.Length; step++)
        {
            // Finds where the candidate clause ends.
            var boundary = EstimateClauseBoundary.Match(requestText, missingSuccessorEnd);
            // The last clause runs to the end of the text.
            var nextEnd = boundary.Success ? boundary.Index : requestText.Length;
            // Trimmed so that the start-anchored pattern below can match after a space or newline.
            var clause = requestText[missingSuccessorEnd..nextEnd].Trim();
            // Another work declaration or named task or bug belongs to a different target, so the
            // search stops.
            if (SingleWorkDeclaration.IsMatch(clause) || NamedWorkStart.IsMatch(clause)) break;
            // Only clauses that begin with "it depends on" or "this task/bug/release/work depends
            // on" are attributed back to the single declared target.
            if (Regex.IsMatch(clause, @"^(?:it|this\s+(?:task|bug|release|work))\s+depends?\s+on\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return ExplicitDependencyCodes(clause);
            // Stop at the end of the text.
            if (!boundary.Success) break;
            // Skips past the boundary to the next clause.
            missingSuccessorEnd = nextEnd + boundary.Length;
        }
        // Still empty at this point, so no codes are required.
        return local;
    }

    // Natural requests may exactly repeat an exact LANVEDOR code after the
    // dependency cue ("depends on LANVEDOR-3 and LANVEDOR-2 and LANVEDOR-1"), so capture
    // every same-clause code instead of borrowing a later replacement clause.
    private static HashSet<string> ExplicitDependencyCodes(string requestText, EstimateTarget? target = null)
    {
        // Splits on clause boundaries, skips negated clauses, and takes the first dependency cue
        // in each clause. With a target, it keeps only clauses that mention the target's title or
        // display code before the cue. Every code after the cue is collected.
        var result = new HashSet<string>(StringComparer.Ordinal);
        // Split removes the boundaries, so each element is one clause.
        foreach (var clause in EstimateClauseBoundary.Split(requestText))
        {
            // "Do not depend on LANVEDOR-2" names a code but is skipped entirely.
            if (DependencyNegation.IsMatch(clause)) continue;
            // Only the first cue in a clause is used; codes before it are ignored.
            var cue = DependencyCue.Match(clause);
            if (!cue.Success) continue;
            // Example: with target display code LANVEDOR-2, "LANVEDOR-2 depends on LANVEDOR-3"
            // yields {LANVEDOR-3}, while "Alpha depends on LANVEDOR-3" counts only if Alpha is the
            // target's title.
            if (target is not null &&
                FindExactMentions(clause[..cue.Index], target.Title).Count == 0 &&
                (string.IsNullOrWhiteSpace(target.DisplayCode) ||
                FindExactMentions(clause[..cue.Index], target.DisplayCode).Count == 0))
                continue;
            // Codes are upper-cased, so "depends on lanvedor-3 and LANVEDOR-2" gives {LANVEDOR-3, LANVEDOR-2}.
            foreach (Match code in DisplayCodeStart.Matches(clause, cue.Index + cue.Length))
                result.Add(code.Value.ToUpperInvariant());
        }
        // Ordinal set with upper-cased codes, so repeats collapse.
        return result;
    }

    /// <summary>
    /// Reads the work record and accepts it only if every identity field matches. accountId,
    /// projectId, recordKind "work_item", recordId and revision must equal the context and the
    /// arguments, isCurrent must be true, and the payload's workItemId and revision must agree. It
    /// returns the payload title and optional display code, or null.
    /// </summary>
    private static async Task<EstimateTarget?> ResolveEstimateTargetAsync(ToolCallContext context, string workItemId, long expectedRevision)
    {
        // A blank id gives null without any request.
        if (string.IsNullOrWhiteSpace(workItemId)) return null;
        // Same encoding rule as the dependency lookup: the id is encoded but colons are kept
        // literal.
        var escapedId = Uri.EscapeDataString(workItemId).Replace("%3A", ":", StringComparison.OrdinalIgnoreCase);
        // A UTF-8 body of at most MaxResponseBytes bytes decodes to no more than that many
        // characters, so Bound never truncates this read.
        var json = await GetJsonOutputAsync(context, "records/work_item/" + escapedId, MaxResponseBytes).ConfigureAwait(false);
        try
        {
            // An error wrapper from GetJsonOutputAsync parses but fails the field checks below, so
            // it also gives null.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // ReadLong yields null for a missing revision, which never equals expectedRevision.
            if (ReadString(root, "accountId") != context.AccountId || ReadString(root, "projectId") != context.ProjectId ||
                ReadString(root, "recordKind") != "work_item" || ReadString(root, "recordId") != workItemId ||
                ReadLong(root, "revision") != expectedRevision ||
                !root.TryGetProperty("isCurrent", out var current) || current.ValueKind != JsonValueKind.True ||
                !root.TryGetProperty("payload", out var payload) || ReadString(payload, "workItemId") != workItemId ||
                ReadLong(payload, "revision") != expectedRevision)
                return null;
            // The title anchors the later search of the request text.
            var title = ReadString(payload, "title");
            // A record without a title cannot anchor evidence, so it is rejected.
            return string.IsNullOrWhiteSpace(title) ? null : new EstimateTarget(title, ReadString(payload, "displayCode"));
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null when neither estimate field was supplied. Otherwise, each supplied amount must
    /// equal the only amount of its kind found in this target's evidence text. Example: "Create
    /// task Alpha, estimate 2 hours" gives the duration set {120}, so 120 passes and 2 is rejected.
    /// </summary>
    private static string? ValidateEstimateEvidence(ProjectIntelligenceMaintenanceAction action, string? sourceUserText, EstimateTarget? target)
    {
        // No estimate fields means nothing to verify.
        if (action.EstimateDurationMinutes is null && action.EstimateCostUsd is null) return null;
        // An estimate cannot be verified without the user's text, so it is rejected.
        if (string.IsNullOrWhiteSpace(sourceUserText))
            return Error("explicit_estimate_source_required", "A numeric planning estimate requires the original user turn text. Omit estimate fields when that text is unavailable.");
        // The same "User request:" split as in the dependency check.
        var requestText = UserRequestText(sourceUserText);
        // The stored title and display code take precedence; a create falls back to the action
        // title, and then to the work item id.
        var evidence = FindEstimateEvidence(target?.Title ?? action.Title, target?.DisplayCode, action.WorkItemId, requestText);
        // Zero amounts, or two different amounts such as "2 hours or 90 minutes" ({120, 90}), both
        // reject. A set with one element must contain the exact value.
        if (action.EstimateDurationMinutes is { } minutes && (ExplicitDurationMinutes(evidence) is not { Count: 1 } durations || !durations.Contains(minutes)))
            return Error("estimate_not_supported_by_user_request", "estimateDurationMinutes must match one unambiguous numeric time estimate explicitly supplied for this work item in the user request. Omit it when the user did not provide that amount.");
        // Cost follows the same single-amount rule, in dollars, with no unit conversion.
        if (action.EstimateCostUsd is { } cost && (ExplicitCostUsd(evidence) is not { Count: 1 } costs || !costs.Contains(cost)))
            return Error("estimate_not_supported_by_user_request", "estimateCostUsd must match one unambiguous numeric USD planning estimate explicitly supplied for this work item in the user request. Omit it when the user did not provide that amount.");
        // Both supplied amounts are supported by the user's text.
        return null;
    }

    /// <summary>
    /// Returns the text after the first "User request:\n", or the whole text when the marker is
    /// absent. Example: "Context...\nUser request:\nCreate task X" gives "Create task X".
    /// </summary>
    private static string UserRequestText(string sourceUserText)
    {
        const string Separator = "User request:\n";
        // Ordinal search, so the marker must match exactly, including case.
        var separator = sourceUserText.IndexOf(Separator, StringComparison.Ordinal);
        return separator < 0 ? sourceUserText : sourceUserText[(separator + Separator.Length)..];
    }

    /// <summary>
    /// Chooses the slice of the request text that may supply this item's estimates; an empty string
    /// means no estimate is allowed. A display code wins when the request contains any code at all.
    /// Otherwise a unique title (or id) mention is used, and with no mention the whole request
    /// counts only when it names no task or bug.
    /// </summary>
    private static string FindEstimateEvidence(string? title, string? displayCode, string? workItemId, string requestText)
    {
        // Null when the target has no display code.
        var codeMentions = !string.IsNullOrWhiteSpace(displayCode) ? FindExactMentions(requestText, displayCode) : null;
        // When the request names a display code, never let a colliding title
        // substitute another item's estimate. Create payloads without a code may
        // still use an exact unique title mention.
        if (!string.IsNullOrWhiteSpace(displayCode) && DisplayCodeStart.IsMatch(requestText))
        {
            // If the request contains codes but not exactly one mention of this code, no evidence
            // is available, so a title that collides with another item's title cannot supply a
            // figure.
            if (codeMentions is not { Count: 1 }) return string.Empty;
            // Evidence starts after the single code mention.
            return EstimateEvidenceAfterMention(requestText, codeMentions[0]);
        }
        // Title before work item id.
        var identifier = !string.IsNullOrWhiteSpace(title) ? title : workItemId;
        // No identifier means no evidence.
        if (string.IsNullOrWhiteSpace(identifier)) return string.Empty;
        // Whole-word, case-insensitive matches only.
        var mentions = FindExactMentions(requestText, identifier);
        // A title mentioned twice is ambiguous, so no evidence.
        if (mentions.Count > 1) return string.Empty;
        // No mention at all of the title or id.
        if (mentions.Count == 0)
        {
            // Without an exact mention, the whole request is evidence only
            // when it declares no named Task or Bug.
            return NamedWorkStart.IsMatch(requestText) ? string.Empty : requestText;
        }
        // Exactly one mention anchors the evidence.
        return EstimateEvidenceAfterMention(requestText, mentions[0]);
    }

    /// <summary>
    /// A case-insensitive literal match that is not touching a letter or digit on either side.
    /// "Alpha" matches in "task alpha." but not in "Alphabet" or "Alpha2".
    /// </summary>
    private static MatchCollection FindExactMentions(string text, string name) =>
        Regex.Matches(text, @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Evidence is the text after the mention, up to the next task or bug name, the next LANVEDOR code,
    /// or the clause end. A negation anywhere in the clause discards it.
    /// </summary>
    private static string EstimateEvidenceAfterMention(string requestText, Match mention)
    {
        // Despite its name, beforeMention below holds the whole clause that contains the mention,
        // and the cue regexes are tested against that clause.
        var start = 0;
        var end = requestText.Length;
        // Boundaries are visited left to right, exactly as in the dependency clause search.
        foreach (Match boundary in EstimateClauseBoundary.Matches(requestText))
        {
            if (boundary.Index < mention.Index) start = boundary.Index + boundary.Length;
            else { end = boundary.Index; break; }
        }
        // The full clause around the mention, bounded by the boundaries found above.
        var beforeMention = requestText[start..end];
        // Any negation in the clause, such as "don't estimate", discards the clause.
        if (EstimateNegation.IsMatch(beforeMention)) return string.Empty;

        // The evidence starts right after the mention.
        var mentionEnd = mention.Index + mention.Length;
        // A later task or bug name inside the clause ends this item's evidence.
        var nextWork = NamedWorkStart.Match(requestText, mentionEnd);
        var wordBoundary = nextWork.Success && nextWork.Index < end ? nextWork.Index : end;
        // A later LANVEDOR code ends it too, so another item's figure is not taken.
        var nextCode = DisplayCodeStart.Match(requestText, mentionEnd);
        if (nextCode.Success && nextCode.Index < wordBoundary) wordBoundary = nextCode.Index;
        // No text between the mention and the next stop, so nothing after the mention can be this
        // item's.
        if (wordBoundary <= mentionEnd) return string.Empty;

        // The candidate evidence, from just after the mention to the nearest stop.
        var afterMention = requestText[mentionEnd..wordBoundary];
        // The cue may sit before the mention, as in "Estimate task Alpha at 3 hours", where " at 3
        // hours" alone has no cue word.
        var allowsTimeEstimate = DurationEstimateBeforeAmount.IsMatch(beforeMention) || DurationEstimateAfterAmount.IsMatch(beforeMention);
        var allowsCostEstimate = CostEstimateBeforeAmount.IsMatch(beforeMention) || CostEstimateAfterAmount.IsMatch(beforeMention);
        // The synthetic "Estimate duration "/"Estimate cost " prefix restores the clause's cue, so
        // the per-clause cue test in ExplicitDurationMinutes or ExplicitCostUsd passes on the
        // trimmed text.
        if (allowsTimeEstimate || allowsCostEstimate)
            return (allowsTimeEstimate ? "Estimate duration " : string.Empty) +
                (allowsCostEstimate ? "Estimate cost " : string.Empty) + afterMention;
        // Otherwise only a single declared work item may take its estimate
        // from the immediately following clause, e.g. "Create the Task ...
        // I estimate this task at $7."
        if (!SingleWorkDeclaration.IsMatch(beforeMention) || NamedWorkStart.Matches(requestText).Count != 1 ||
            DisplayCodeStart.Matches(requestText).Count > 1 || end == requestText.Length) return string.Empty;
        // The successor clause must begin at the boundary that ended the mention's clause.
        var endBoundary = EstimateClauseBoundary.Match(requestText, end);
        // Re-matching from end must land on that same boundary; otherwise there is no adjacent
        // clause.
        if (!endBoundary.Success || endBoundary.Index != end) return string.Empty;
        // The next clause starts after the boundary characters.
        var successorStart = endBoundary.Index + endBoundary.Length;
        var successorBoundary = EstimateClauseBoundary.Match(requestText, successorStart);
        // The successor clause runs to the next boundary or to the end of the text.
        var successorEnd = successorBoundary.Success ? successorBoundary.Index : requestText.Length;
        // Trimmed so that the start-anchored FollowingWorkEstimate can match.
        var successor = requestText[successorStart..successorEnd].Trim();
        return FollowingWorkEstimate.IsMatch(successor) && !EstimateNegation.IsMatch(successor)
            && !ExampleOrNegatedEstimate.IsMatch(successor)
            && !NamedWorkStart.IsMatch(successor) && !DisplayCodeStart.IsMatch(successor) ? successor : string.Empty;
    }


    /// <summary>
    /// A cue word, then up to 100 characters without a sentence terminator, then an amount with a
    /// minute or hour unit, e.g. "budget about 3 hrs".
    /// </summary>
    private static readonly Regex DurationEstimateBeforeAmount = new(@"\b(?:estimate(?:d)?|budget|allow|plan(?:ning)?\s+for|expect(?:ed)?|takes?|duration|effort|timebox(?:d)?)\b[^\r\n;.!?]{0,100}?\b(?<amount>\d+(?:\.\d+)?)\s*(?<unit>minutes?|mins?|hours?|hrs?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An amount and unit first, then a cue within 40 characters, e.g. "90 minutes of effort".
    /// </summary>
    private static readonly Regex DurationEstimateAfterAmount = new(@"\b(?<amount>\d+(?:\.\d+)?)\s*(?<unit>minutes?|mins?|hours?|hrs?)\b[^\r\n;.!?]{0,40}?\b(?:estimate|budget|duration|effort|timebox)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A cost cue followed by "$7", "$ 7.50" or "7 USD"/"7 dollars"; both alternatives capture into
    /// the same named group, amount.
    /// </summary>
    private static readonly Regex CostEstimateBeforeAmount = new(@"\b(?:estimate(?:d)?|budget|allow|plan(?:ning)?\s+for|expect(?:ed)?|cost|price|spend)\b[^\r\n;.!?]{0,100}?(?:\$\s*(?<amount>\d+(?:\.\d+)?)|\b(?<amount>\d+(?:\.\d+)?)\s*(?:USD|dollars?)\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An amount first and then a cost cue within 40 characters, e.g. "$7 budget".
    /// </summary>
    private static readonly Regex CostEstimateAfterAmount = new(@"(?:\$\s*(?<amount>\d+(?:\.\d+)?)|\b(?<amount>\d+(?:\.\d+)?)\s*(?:USD|dollars?)\b)[^\r\n;.!?]{0,40}?\b(?:estimate|budget|cost|price|spend)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A period followed by a digit is not a boundary, so "1.5 hours" stays in one clause; other
    /// periods, semicolons, "!", "?" and line breaks split clauses.
    /// </summary>
    private static readonly Regex EstimateClauseBoundary = new(@"\.(?!\d)|[;!?]|\r?\n", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Matches phrases such as "don't estimate", "never set", "no estimate" and "no cost or time
    /// estimates".
    /// </summary>
    private static readonly Regex EstimateNegation = new(@"\b(?:do\s+not|don't|never)\s+(?:invent|estimate|record|set|add)\b|\bno\s+(?:cost\s+or\s+time\s+)?estimates?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Pulls every amount and unit from a clause that has already passed a duration cue test.
    /// </summary>
    private static readonly Regex DurationAmount = new(@"\b(?<amount>\d+(?:\.\d+)?)\s*(?<unit>minutes?|mins?|hours?|hrs?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Pulls every dollar or USD amount from a clause that has already passed a cost cue test.
    /// </summary>
    private static readonly Regex CostAmount = new(@"(?:\$\s*(?<amount>\d+(?:\.\d+)?)|\b(?<amount>\d+(?:\.\d+)?)\s*(?:USD|dollars?)\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// "task" or "bug" followed by a word that is not one of the listed connectives: "task Alpha"
    /// and 'bug "Crash' match, "task at 2 hours" does not.
    /// </summary>
    private static readonly Regex NamedWorkStart = new(@"\b(?:task|bug)\s+(?!(?:at|with|for|to|is|has|and|or)\b)[\p{L}\p{N}""'\u201C]", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Positive numbers without a leading zero, in any case. It matches "lanvedor-12" but not "LANVEDOR-0" or
    /// "LANVEDOR-012".
    /// </summary>
    private static readonly Regex DisplayCodeStart = new(@"\bLANVEDOR-[1-9]\d*\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A create/update/amend verb, an optional one/a/the, and a singular kind word: "create a bug"
    /// matches; "create two tasks" does not, because both the count word and the plural break the
    /// pattern.
    /// </summary>
    private static readonly Regex SingleWorkDeclaration = new(@"\b(?:create|update|amend)\s+(?:(?:one|a|the)\s+)?(?:task|bug|release)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private static readonly Regex FollowingWorkEstimate = new(@"^(?:my|the)\s+(?:(?:remaining|planning)\s+)*estimate\s+for\s+this\s+(?:task|bug|release)\b|^i\s+(?:estimate|budget)\s+this\s+(?:task|bug|release)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Hedges that void a successor clause, including "example", "hypothetical" and "not $5".
    /// </summary>
    private static readonly Regex ExampleOrNegatedEstimate = new(@"\b(?:example|hypothetical|ignore|do\s+not\s+use|don't\s+use|not\s+(?:a\s+)?real\s+estimate|not\s+\$?\d+(?:\.\d+)?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Dependency cues: "depends on", "depend on", "prerequisite(s)", "prerequisites to add" and
    /// "blocked by".
    /// </summary>
    private static readonly Regex DependencyCue = new(@"\b(?:depends?\s+on|prerequisites?(?:\s+to\s+add)?|blocked\s+by)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Negated cues such as "without dependencies" or "no prerequisites" exclude the whole clause.
    /// </summary>
    private static readonly Regex DependencyNegation = new(@"\b(?:do\s+not|don't|never|no|without)\s+(?:depend\s+on|dependencies|prerequisites?)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Scans each clause that carries a duration cue and has no negation, then adds every duration
    /// amount in it, converted to minutes. Example: "estimate 1.5 hours" adds 90.
    /// </summary>
    private static HashSet<decimal> ExplicitDurationMinutes(string text)
    {
        var result = new HashSet<decimal>();
        // Clause by clause, so a cue in one sentence does not admit amounts from another.
        foreach (var clause in EstimateClauseBoundary.Split(text))
        {
            // The cue must be in the same clause as the amounts it admits.
            if (EstimateNegation.IsMatch(clause) || (!DurationEstimateBeforeAmount.IsMatch(clause) && !DurationEstimateAfterAmount.IsMatch(clause))) continue;
            // Every amount in an admitted clause counts, so two amounts in one clause make the set
            // ambiguous for ValidateEstimateEvidence.
            foreach (Match match in DurationAmount.Matches(clause))
                if (decimal.TryParse(match.Groups["amount"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount))
                {
                    // The unit decides the conversion to minutes.
                    var unit = match.Groups["unit"].Value;
                    // Covers "hour", "hours", "hr" and "hrs"; everything else is minutes.
                    var isHours = unit.StartsWith("hour", StringComparison.OrdinalIgnoreCase) ||
                        unit.StartsWith("hr", StringComparison.OrdinalIgnoreCase);
                    // 87,600 hours times 60 is 5,256,000 minutes, the schema maximum, so both
                    // units share one ceiling.
                    var maximum = isHours ? 87600M : 5256000M;
                    // Amounts above the ceiling are dropped instead of being clamped.
                    if (amount <= maximum) result.Add(isHours ? amount * 60M : amount);
                }
        }
        // The distinct minute values found.
        return result;
    }

    /// <summary>
    /// The cost counterpart of ExplicitDurationMinutes, with no unit conversion; amounts above
    /// 1,000,000 (the schema maximum) are dropped.
    /// </summary>
    private static HashSet<decimal> ExplicitCostUsd(string text)
    {
        var result = new HashSet<decimal>();
        // The same clause split as the duration scan.
        foreach (var clause in EstimateClauseBoundary.Split(text))
        {
            // The clause must carry a cost cue and no negation.
            if (EstimateNegation.IsMatch(clause) || (!CostEstimateBeforeAmount.IsMatch(clause) && !CostEstimateAfterAmount.IsMatch(clause))) continue;
            // Dollar-sign and USD/dollar forms are both parsed with the invariant culture.
            foreach (Match match in CostAmount.Matches(clause))
                if (decimal.TryParse(match.Groups["amount"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) && amount <= 1_000_000M)
                    result.Add(amount);
        }
        // The distinct dollar values found.
        return result;
    }

    /// <summary>
    /// False when the field is absent or not the literal true.
    /// </summary>
    private static bool ReadBool(JsonElement node, string name) =>
        node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// ParseAction has already confirmed that every element is a string, so each GetString result
    /// is non-null.
    /// </summary>
    private static IReadOnlyList<string>? ReadStepTitles(JsonElement node) =>
        node.TryGetProperty("stepTitles", out var value)
            ? value.EnumerateArray().Select(item => item.GetString()!).ToArray()
            : null;

    /// <summary>
    /// A step without stepId and expectedRevision carries nulls in both, which marks it as a new
    /// step.
    /// </summary>
    private static IReadOnlyList<ProjectIntelligenceMaintenanceStepItem>? ReadStepItems(JsonElement node) =>
        node.TryGetProperty("stepItems", out var value)
            ? value.EnumerateArray().Select(item => new ProjectIntelligenceMaintenanceStepItem(ReadString(item, "title"), ReadString(item, "stepId"), ReadLong(item, "expectedRevision"))).ToArray()
            : null;

    /// <summary>
    /// ParseAction required an integer workItemRevision on every link, so the non-null assertion
    /// holds for validated input.
    /// </summary>
    private static IReadOnlyList<ProjectIntelligenceMaintenanceWorkLink>? ReadWorkLinks(JsonElement node) =>
        node.TryGetProperty("workLinks", out var value)
            ? value.EnumerateArray().Select(item => new ProjectIntelligenceMaintenanceWorkLink(ReadString(item, "workItemId"), ReadLong(item, "workItemRevision")!.Value)).ToArray()
            : null;

    /// <summary>
    /// The same validated shape as work links, producing dependency entries.
    /// </summary>
    private static IReadOnlyList<ProjectIntelligenceMaintenanceDependency>? ReadDependencies(JsonElement node) =>
        node.TryGetProperty("dependsOn", out var value)
            ? value.EnumerateArray().Select(item => new ProjectIntelligenceMaintenanceDependency(ReadString(item, "workItemId"), ReadLong(item, "workItemRevision")!.Value)).ToArray()
            : null;

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; input nested deeper than 24
    /// levels makes deserialization throw JsonException, which callers map to null or an error.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web) { MaxDepth = 24 };

    /// <summary>
    /// The master list of property schemas for the action tools; BuildActionTool copies only the
    /// names each tool lists. The duration and cost maxima equal the caps used in
    /// ExplicitDurationMinutes and ExplicitCostUsd.
    /// </summary>
    private static readonly JsonElement ActionProperties = JsonDocument.Parse("""
    {
      "expectedRevision": { "type": "integer", "minimum": 0 },
      "workKind": { "type": "string", "enum": ["task", "bug", "release"] },
      "workItemId": { "type": "string", "minLength": 1, "maxLength": 200 },
      "featureId": { "type": "string", "minLength": 1, "maxLength": 200 },
      "areaRevision": { "type": "integer", "minimum": 1 },
      "workLinks": { "type": "array", "maxItems": 64, "items": { "type": "object", "required": ["workItemId", "workItemRevision"], "properties": { "workItemId": { "type": "string", "minLength": 1, "maxLength": 200 }, "workItemRevision": { "type": "integer", "minimum": 1 } }, "additionalProperties": false } },
      "dependsOn": { "type": "array", "maxItems": 128, "items": { "type": "object", "required": ["workItemId", "workItemRevision"], "properties": { "workItemId": { "type": "string", "minLength": 1, "maxLength": 200 }, "workItemRevision": { "type": "integer", "minimum": 1 } }, "additionalProperties": false } },
      "stepTitles": { "type": "array", "minItems": 1, "maxItems": 32, "items": { "type": "string", "minLength": 1, "maxLength": 500 } },
      "stepItems": { "type": "array", "maxItems": 32, "items": { "type": "object", "required": ["title"], "properties": { "title": { "type": "string", "minLength": 1, "maxLength": 500 }, "stepId": { "type": "string", "minLength": 1, "maxLength": 200 }, "expectedRevision": { "type": "integer", "minimum": 1 } }, "additionalProperties": false } },
      "queueAtTop": { "type": "boolean" },
      "targetOperationId": { "type": "string", "minLength": 1, "maxLength": 160 },
      "title": { "type": "string", "minLength": 1, "maxLength": 240 },
      "description": { "type": ["string", "null"], "maxLength": 4000 },
      "priority": { "type": "integer", "minimum": 0, "maximum": 5 },
      "estimateDurationMinutes": { "type": "number", "minimum": 0, "maximum": 5256000 },
      "estimateCostUsd": { "type": "number", "minimum": 0, "maximum": 1000000 },
      "tags": { "type": "array", "maxItems": 32, "items": { "type": "string", "minLength": 1, "maxLength": 64 } },
      "scope": { "type": "object", "properties": { "productIds": { "type": "array", "maxItems": 50, "items": { "type": "string", "minLength": 1, "maxLength": 100 } }, "areaId": { "type": ["string", "null"], "maxLength": 200 } }, "additionalProperties": false }
    }
    """).RootElement.Clone();

    /// <summary>
    /// Sends an authorized GET to the session route and returns the response text cut to maxChars.
    /// A failure status not listed in returnBodiesFor becomes an "unavailable" JSON wrapper. A
    /// transport error, timeout or oversized body becomes a "project_read_failed" wrapper. Only
    /// cancellation by the caller's own token is rethrown.
    /// </summary>
    private static async Task<string> GetJsonOutputAsync(
        ToolCallContext context,
        string path,
        int maxChars,
        params HttpStatusCode[] returnBodiesFor)
    {
        // The project id out value is discarded; only the base URL, token and grant are needed
        // here.
        if (!TryConnection(context, out var baseUrl, out var token, out _, out var executionGrant, out var error)) return error;
        var sessionId = context.SessionId;
        // The path may already carry a query string and is appended unchanged.
        var url = SessionRoute(baseUrl, sessionId, path);
        using var request = Authorized(HttpMethod.Get, url, token, executionGrant);
        // A private client with an 8-second timeout is created only when the context has no shared
        // one.
        var httpClient = context.SharedMemoryHttpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        // ownsHttp is null for a shared client, so only a client created here is disposed.
        using var ownsHttp = context.SharedMemoryHttpClient is null ? httpClient : null;
        try
        {
            // A linked source, so either the caller's cancellation or the 8-second limit stops the
            // request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            // ResponseHeadersRead lets ReadBoundedTextAsync enforce the size limit while
            // streaming.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            // Throws InvalidDataException on oversize, which the general catch turns into an error
            // wrapper.
            var text = await ReadBoundedTextAsync(response.Content, timeout.Token).ConfigureAwait(false);
            // Success bodies and pass-through statuses are both returned through Bound; the
            // wrapper carries at most 1,000 characters of server text.
            return !response.IsSuccessStatusCode && !returnBodiesFor.Contains(response.StatusCode)
                ? JsonSerializer.Serialize(new { status = "unavailable", statusCode = (int)response.StatusCode, message = Limit(text, 1000) }, WebJson)
                : Bound(text, maxChars);
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested) { throw; }
        catch (Exception exception) { return JsonSerializer.Serialize(new { status = "unavailable", code = "project_read_failed", message = Limit(exception.Message, 300) }, WebJson); }
    }

    /// <summary>
    /// Posts a body and returns the parsed receipt with the raw text and status. The receipt is
    /// kept only when the body parses and the status is a success or 400, 409 or 404. A transport
    /// failure or internal timeout returns all nulls, which ApplyOperationAsync treats as an
    /// unconfirmed outcome.
    /// </summary>
    private static async Task<PostResult> PostAsync(
        ToolCallContext context,
        string path,
        string token,
        CodeAgentProjectIntelligenceExecutionGrant executionGrant,
        string body)
    {
        // The connection is re-checked before every POST, so a grant that expired mid-pipeline
        // yields Forbidden with the error text and no request.
        if (!TryConnection(context, out var baseUrl, out _, out _, out var bodyGrant, out var error)) return new(null, error, HttpStatusCode.Forbidden);
        var sessionId = context.SessionId;
        // Created before the try, so the catch can dispose it if sending fails.
        var request = Authorized(HttpMethod.Post, SessionRoute(baseUrl, sessionId, path), token, executionGrant);
        // The body is sent as already-serialized UTF-8 JSON.
        request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // Write calls get a 10-second budget, two seconds longer than reads.
        var httpClient = context.SharedMemoryHttpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        using var ownsHttp = context.SharedMemoryHttpClient is null ? httpClient : null;
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(10));
            // The request is disposed on every path through the try.
            using (request)
            using (var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
            {
                var text = await ReadBoundedTextAsync(response.Content, timeout.Token).ConfigureAwait(false);
                // Null for an empty or unparseable body.
                var receipt = DeserializeReceipt(text);
                // A receipt from other statuses, such as 500, is discarded so the caller falls
                // through to read-back.
                return receipt is { } && (response.IsSuccessStatusCode ||
                    response.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.Conflict or HttpStatusCode.NotFound)
                    ? new(receipt, text, response.StatusCode) : new(null, text, response.StatusCode);
            }
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested) { throw; }
        catch (Exception) { request.Dispose(); return new(null, null, null); }
    }

    /// <summary>
    /// GETs a receipt path and returns the parse attempt, the text and the status whatever the
    /// status code. A failed connection check returns Forbidden with no text; an exception returns
    /// all nulls.
    /// </summary>
    private static async Task<GetReceiptResult> TryGetReceiptAsync(
        ToolCallContext context,
        string path,
        string token,
        CodeAgentProjectIntelligenceExecutionGrant executionGrant)
    {
        // Unlike PostAsync, this keeps no error text; the caller sees only the Forbidden status.
        if (!TryConnection(context, out var baseUrl, out _, out _, out var receiptGrant, out _)) return new(null, null, HttpStatusCode.Forbidden);
        var sessionId = context.SessionId;
        // The same fallback client and 8-second timeout as GetJsonOutputAsync.
        var httpClient = context.SharedMemoryHttpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        using var ownsHttp = context.SharedMemoryHttpClient is null ? httpClient : null;
        try
        {
            // The caller's token and the 8-second limit are combined into one.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.CancellationToken);
            timeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var request = Authorized(HttpMethod.Get, SessionRoute(baseUrl, sessionId, path), token, executionGrant);
            // The headers are read first; the body is streamed with the size limit.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false);
            var text = await ReadBoundedTextAsync(response.Content, timeout.Token).ConfigureAwait(false);
            // The receipt may be null even for a 200 response if its body does not parse.
            return new(DeserializeReceipt(text), text, response.StatusCode);
        }
        catch (OperationCanceledException) when (context.CancellationToken.IsCancellationRequested) { throw; }
        catch (Exception) { return new(null, null, null); }
    }

    /// <summary>
    /// A receipt is returned only when its operation id and its source session and message ids
    /// equal what was sent; anything else is reported as outcome_unknown with code
    /// receipt_identity_mismatch.
    /// </summary>
    private static string SerializeReceipt(ProjectIntelligenceMaintenanceOperationReceipt receipt, string operationId,
        ProjectIntelligenceMaintenanceSource source)
    {
        // A missing Source on the receipt gives null ids, which never equal the sent values.
        if (!string.Equals(receipt.OperationId, operationId, StringComparison.Ordinal) ||
            !string.Equals(receipt.Source?.SessionId, source.SessionId, StringComparison.Ordinal) ||
            !string.Equals(receipt.Source?.MessageId, source.MessageId, StringComparison.Ordinal))
            return JsonSerializer.Serialize(new { operationId, status = "outcome_unknown", code = "receipt_identity_mismatch" }, WebJson);
        // The verified receipt is re-serialized with WebJson.
        return JsonSerializer.Serialize(receipt, WebJson);
    }

    /// <summary>
    /// Blank or malformed text gives null instead of an exception.
    /// </summary>
    private static ProjectIntelligenceMaintenanceOperationReceipt? DeserializeReceipt(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return JsonSerializer.Deserialize<ProjectIntelligenceMaintenanceOperationReceipt>(text, WebJson); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Only a 404 maps to not_found; every other status, including null, maps to unavailable.
    /// </summary>
    private static string SerializeStatus(string operationId, HttpStatusCode? status) =>
        JsonSerializer.Serialize(new { operationId, status = status == HttpStatusCode.NotFound ? "not_found" : "unavailable", code = status == HttpStatusCode.NotFound ? "operation_receipt_not_found" : "receipt_lookup_failed" }, WebJson);

    /// <summary>
    /// Produces "pi-maint:" followed by 64 lowercase hex characters of SHA-256. The hash input is
    /// the session id, source message id, invariant-culture expected revision and WebJson action,
    /// joined by "\n". Any change to the action's serialized fields or field order changes the id.
    /// </summary>
    private static string CreateOperationId(ToolCallContext context, long expectedRevision,
        ProjectIntelligenceMaintenanceAction action)
    {
        const string separator = "\n";
        // Each part is written in a fixed order with a fixed separator, so equal inputs always
        // hash the same.
        var canonical = string.Join(separator,
            context.SessionId, context.SourceMessageId, expectedRevision.ToString(CultureInfo.InvariantCulture),
            JsonSerializer.Serialize(action, WebJson));
        // Lowercased so the id text is the same across runtimes.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
        return "pi-maint:" + hash;
    }

    /// <summary>
    /// Validates the connection and the triage grant. It requires a server URL, bearer token,
    /// project id and session id, and a project-triage session purpose. The grant must have an id
    /// and token and must not be expired by UTC milliseconds. Its project, session, workspace and
    /// execution environment must equal the context's, and it must not bind a work item. On failure
    /// the grant output is nulled and error holds rejection JSON; on success error is empty.
    /// </summary>
    private static bool TryConnection(ToolCallContext context, out string baseUrl, out string token, out string projectId,
        out CodeAgentProjectIntelligenceExecutionGrant? executionGrant, out string error)
    {
        // Trailing slashes are trimmed so that SessionRoute can add "/v1/..." without doubling
        // them.
        baseUrl = context.SharedMemoryServerUrl?.TrimEnd('/') ?? string.Empty;
        token = context.SharedMemoryBearerToken ?? string.Empty;
        // The project id is trimmed before the ordinal comparison with the grant.
        projectId = context.ProjectId?.Trim() ?? string.Empty;
        executionGrant = context.ProjectIntelligenceExecutionGrant;
        // All conditions are combined into one test, so any single mismatch produces the same
        // generic error.
        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(token) || string.IsNullOrWhiteSpace(projectId) ||
            string.IsNullOrWhiteSpace(context.SessionId) || !ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(context.SessionPurpose) ||
            executionGrant is null || string.IsNullOrWhiteSpace(executionGrant.GrantId) || string.IsNullOrWhiteSpace(executionGrant.Token) ||
            executionGrant.ExpiresAtUnixMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ||
            !string.Equals(executionGrant.ProjectId, projectId, StringComparison.Ordinal) ||
            !string.Equals(executionGrant.SessionId, context.SessionId, StringComparison.Ordinal) ||
            !string.Equals(executionGrant.WorkspaceId, context.WorkspaceId, StringComparison.Ordinal) ||
            !string.Equals(executionGrant.ExecutionEnvironmentId, context.ExecutionEnvironmentId, StringComparison.Ordinal) ||
            executionGrant.WorkItemId is not null)
        {
            // The grant is cleared on failure so that callers do not use a rejected grant.
            executionGrant = null;
            error = Error("project_connection_unavailable", "A current session-bound triage grant and authenticated project connection are required.");
            return false;
        }
        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Only the session id is URL-encoded; the path and any query string are inserted unchanged.
    /// </summary>
    private static string SessionRoute(string baseUrl, string? sessionId, string path) =>
        $"{baseUrl}/v1/sessions/{Uri.EscapeDataString(sessionId!)}/project-intelligence/{path}";

    /// <summary>
    /// Adds the bearer token and the execution grant header; TryAddWithoutValidation stores the
    /// grant token without header-format checks.
    /// </summary>
    private static HttpRequestMessage Authorized(
        HttpMethod method,
        string url,
        string token,
        CodeAgentProjectIntelligenceExecutionGrant executionGrant)
    {
        // The Authorization header is set in the object initializer.
        var request = new HttpRequestMessage(method, url)
            { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
        request.Headers.TryAddWithoutValidation(
            "X-Dramenex-Project-Intelligence-Execution-Grant",
            executionGrant.Token);
        return request;
    }

    /// <summary>
    /// Rejects a declared Content-Length over 128 KiB up front, then counts bytes while copying in
    /// 8 KiB chunks, so a body without a declared length is still capped. The bytes are decoded as
    /// UTF-8.
    /// </summary>
    private static async Task<string> ReadBoundedTextAsync(HttpContent content, CancellationToken cancellationToken)
    {
        // Checks the declared length before reading any bytes.
        if (content.Headers.ContentLength is > MaxResponseBytes)
            throw new InvalidDataException("response_too_large");
        var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        using (var buffer = new MemoryStream())
        {
            // Reads in 8 KiB chunks.
            var chunk = new byte[8192];
            while (true)
            {
                var read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
                // A read of zero bytes means the end of the stream.
                if (read == 0) break;
                // Checked before writing, so the buffer never holds more than the limit.
                if (buffer.Length + read > MaxResponseBytes) throw new InvalidDataException("response_too_large");
                buffer.Write(chunk, 0, read);
            }
            // Invalid UTF-8 sequences become replacement characters instead of throwing.
            return Encoding.UTF8.GetString(buffer.ToArray());
        }
    }

    /// <summary>
    /// Null becomes "{}" and empty text stays empty; text within maxChars is returned unchanged.
    /// Example: 30,000 characters with the default cap of 24,576 return the first 24,576 followed
    /// by "\n[truncated]".
    /// </summary>
    private static string Bound(string text, int maxChars = MaxToolOutputChars) =>
        string.IsNullOrEmpty(text) || text.Length <= maxChars ? text ?? "{}" : text[..maxChars] + "\n[truncated]";

    /// <summary>
    /// The common rejection shape: {"status":"rejected","code":...,"message":...}.
    /// </summary>
    private static string Error(string code, string message) =>
        JsonSerializer.Serialize(new { status = "rejected", code, message }, WebJson);

    /// <summary>
    /// Null when the node is not an object, the field is absent, or the value is not a string.
    /// </summary>
    private static string? ReadString(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    /// <summary>
    /// Integer values within Int32 range yield a number; fractional or out-of-range numbers yield
    /// null.
    /// </summary>
    private static int? ReadInt(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// Like ReadInt but with the Int64 range; used for revisions.
    /// </summary>
    private static long? ReadLong(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : null;

    /// <summary>
    /// The value kind is checked first; numbers outside the decimal range yield null.
    /// </summary>
    private static decimal? ReadDecimal(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object && node.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var amount) ? amount : null;

    /// <summary>
    /// Keeps at most length characters from the start; null stays null.
    /// </summary>
    private static string? Limit(string? value, int length) => value is null ? null : value[..Math.Min(value.Length, length)];

    /// <summary>
    /// True when every property name is in the allowed list. Missing names are fine, so an empty
    /// object passes. Every caller checks that the node is an object before calling.
    /// </summary>
    private static bool HasOnlyFields(JsonElement node, params string[] allowed)
    {
        // Ordinal comparison, so property casing must match exactly.
        var names = allowed.ToHashSet(StringComparer.Ordinal);
        return node.EnumerateObject().All(property => names.Contains(property.Name));
    }

    /// <summary>
    /// The server's decision receipt. Revisions are nullable so that a missing value can be told
    /// apart from a number and rejected.
    /// </summary>
    private sealed record ProjectIntelligenceDecisionCaptureReceipt(
        string Code,
        string AccountId,
        string ProjectId,
        string SessionId,
        string WorkspaceId,
        string? WorkItemId,
        string DecisionId,
        long? DecisionRevision,
        string SourceId,
        long? SourceRevision,
        string EvidenceId,
        long? EvidenceRevision,
        long? WorkItemRevision);

    /// <summary>
    /// The title and display code of the stored work record; used to locate estimate evidence and
    /// dependency clauses for updates.
    /// </summary>
    private sealed record EstimateTarget(string Title, string? DisplayCode);

    /// <summary>
    /// All three values are null after a transport failure; Json holds the body text even when the
    /// receipt was not accepted.
    /// </summary>
    private sealed record PostResult(ProjectIntelligenceMaintenanceOperationReceipt? Receipt, string? Json, HttpStatusCode? StatusCode);

    /// <summary>
    /// The result of a receipt lookup; StatusCode is Forbidden when the connection check fails and
    /// null after an exception.
    /// </summary>
    private sealed record GetReceiptResult(ProjectIntelligenceMaintenanceOperationReceipt? Receipt, string? Json, HttpStatusCode? StatusCode);
}
