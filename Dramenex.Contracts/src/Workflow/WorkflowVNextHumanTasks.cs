/*
 * Validates, normalizes and authorizes human approval and choice tasks in a workflow graph.
 * ValidateGraph and ValidateRecord walk authored nodes and stored records and add coded error
 * diagnostics instead of throwing. NormalizeNode, ResolveChoices, RequireAuthorization and
 * ResolveExpiresAt do the same kinds of checks while building runtime values, but throw
 * WorkflowVNextHumanTaskException at the first problem. Authorize then decides whether a principal
 * may resolve a task, and SafeEvent writes the metadata-only update event. The shared rule sets,
 * size limits and regexes below hold the rules that both the validating path and the throwing path
 * apply.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Dramenex.Contracts.Extensions;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Canonical helpers for typed authorized human tasks. The platform pauses the run through
/// admission delay; the value only enters the graph through the task resolve API.
/// </summary>
public static class WorkflowVNextHumanTasks
{
    public const string EventType = "dramenex.workflow.vnext.human-task.updated";
    public const string IdPrefix = "whtask_";

    /// <summary>
    /// Graph node kinds that ValidateGraph and ValidateAuthorizationGraph inspect. The comparison
    /// is ordinal, so "Human-Approval" is not matched and such a node is skipped entirely.
    /// </summary>
    public static readonly IReadOnlySet<string> NodeKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "human-approval", "human-choice"
    };

    public static readonly IReadOnlySet<string> TaskKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "approval", "choice"
    };

    public static readonly IReadOnlySet<string> Statuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "pending", "resolved", "expired", "cancelled"
    };

    /// <summary>
    /// Includes "object" and "array", but ValueMatchesKind accepts neither. A choice of those kinds
    /// therefore passes only when it carries an inputSchema whose type matches.
    /// </summary>
    public static readonly IReadOnlySet<string> ValueKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "string", "number", "integer", "boolean", "enum", "object", "array"
    };

    public static readonly IReadOnlySet<string> ForbiddenValueKinds = new HashSet<string>(StringComparer.Ordinal)
    {
        "secret-handle", "provider-account", "resource"
    };

    public static readonly IReadOnlySet<string> TimeoutRoutes = new HashSet<string>(StringComparer.Ordinal)
    {
        "timeout", "no-response", "cancel"
    };

    public static readonly IReadOnlySet<string> ReminderChannels = new HashSet<string>(StringComparer.Ordinal)
    {
        "none", "notification"
    };

    /// <summary>
    /// ValidateDeviceFields checks these names only as top-level properties of a node or record.
    /// Nested occurrences are not looked for.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenDeviceFields = new HashSet<string>(StringComparer.Ordinal)
    {
        "connectionId", "deviceId", "socketId", "clientConnection", "sessionConnection"
    };

    public const string RunState = "awaiting-human-input";
    public const string PauseAdmissionAction = "delay-admission";
    public const string DefaultTimeoutRoute = "timeout";
    public const string DefaultReminderChannel = "none";
    /// <summary>
    /// Upper bound, in milliseconds, both for timeoutMs and for the gap between now and an absolute
    /// expiresAt in ResolveExpiresAt.
    /// </summary>
    public const long MaxExpirationMs = 2_592_000_000L;
    public const int MaxChoices = 16;
    public const int MaxPromptLength = 4000;
    public const int MaxInputBytes = 16_384;
    public const int ApprovalChoiceCount = 2;
    public static readonly IReadOnlyList<string> ApprovalChoiceIds = new[] { "approve", "reject" };
    /// <summary>
    /// Stable identifier shape for account, party and choice ids: an ASCII letter or digit first,
    /// then up to 199 of letters, digits, '_', '.', ':' or '-'. That gives 1 to 200 characters, so
    /// "user:42" matches and "_x" does not.
    /// </summary>
    private static readonly Regex OpaqueParty = new(
        "^[A-Za-z0-9][A-Za-z0-9_.:-]{0,199}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unlike OpaqueParty, the first character may also be punctuation, so ".key" or "-1" is an
    /// acceptable key of 1 to 200 characters.
    /// </summary>
    private static readonly Regex IdempotencyPattern = new(
        "^[A-Za-z0-9_.:-]{1,200}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored and case-insensitive, so a credential-like shape anywhere inside a longer prompt,
    /// label or value counts as a match.
    /// </summary>
    private static readonly Regex SecretShape = new(
        "github_pat_[A-Za-z0-9_]+|ghp_[A-Za-z0-9]+|gho_[A-Za-z0-9]+|sk_live_[A-Za-z0-9]+|sk-[A-Za-z0-9]+|xox[baprs]-[A-Za-z0-9-]+|-----BEGIN [A-Z ]+PRIVATE KEY-----|bearer\\s+[A-Za-z0-9._\\-]+",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive property matching.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>A two-choice approval presents exactly approve and reject.</summary>
    public static IReadOnlyList<WorkflowVNextHumanChoice> ApprovalChoices()
    {
        return
        [
            new WorkflowVNextHumanChoice(
                "approve",
                "Approve",
                "boolean",
                JsonSerializer.SerializeToElement(true)),
            new WorkflowVNextHumanChoice(
                "reject",
                "Reject",
                "boolean",
                JsonSerializer.SerializeToElement(false))
        ];
    }

    /// <summary>Resume token formed from the run and node ids.</summary>
    public static string ResumeToken(string runId, string nodeId)
    {
        // Joins with a colon, e.g. runId "r1" and nodeId "n2" give "r1:n2".
        return $"{runId}:{nodeId}";
    }

    /// <summary>Idempotency key for the task of a run node.</summary>
    public static string IdempotencyKey(string runId, string nodeId, string taskKind)
    {
        // For example, "r1", "n2" and "approval" give "r1:n2:approval". The task kind is usually
        // the output of TaskKindFromNode.
        return $"{runId}:{nodeId}:{taskKind}";
    }

    /// <summary>Weak revision tag for a task version.</summary>
    public static string ETag(string id, int version) => $"W/\"human-task:{id}:{version}\"";

    /// <summary>Maps a graph node kind onto the task record palette.</summary>
    public static string TaskKindFromNode(string? nodeKind) =>
        string.Equals(nodeKind, "human-choice", StringComparison.Ordinal) ? "choice" : "approval";

    /// <summary>
    /// Passes the optional seed records straight to the store constructor.
    /// </summary>
    public static WorkflowVNextHumanTaskStore CreateStore(
        IEnumerable<WorkflowVNextHumanTaskRecord>? records = null)
    {
        return new WorkflowVNextHumanTaskStore(records);
    }

    /// <summary>Normalizes an authored node into the portable storage shape (approval → two-choice).</summary>
    public static JsonElement NormalizeNode(JsonElement node)
    {
        // A missing kind is written as "human-approval" below, which matches the "approval" task
        // kind derived here from a null kind.
        var kind = StringProp(node, "kind");
        var taskKind = TaskKindFromNode(kind);
        var prompt = StringProp(node, "prompt") ?? "";
        // The inner using block disposes the writer, which flushes it before buffer.ToArray()
        // reads the bytes. Reading earlier could yield incomplete JSON.
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", kind ?? "human-approval");
            writer.WriteString("taskKind", taskKind);
            writer.WriteString("prompt", prompt);
            writer.WritePropertyName("choices");
            // ResolveChoices can throw WorkflowVNextHumanTaskException, so normalization fails on
            // bad choices. Approval nodes always store the canonical approve/reject pair, whatever
            // labels were authored.
            WriteChoices(writer, ResolveChoices(node, taskKind));
            // A top-level timeoutRoute takes precedence over onTimeout.port. An unknown route is
            // replaced by "timeout" rather than rejected, so e.g. "later" is stored as "timeout".
            var timeoutRoute = StringProp(node, "timeoutRoute") ??
                               NestedString(node, "onTimeout", "port") ?? DefaultTimeoutRoute;
            writer.WriteString(
                "timeoutRoute",
                TimeoutRoutes.Contains(timeoutRoute) ? timeoutRoute : DefaultTimeoutRoute);
            // Only int64 JSON numbers are copied. A string such as "1000" or a fraction is dropped
            // silently, and ValidateControl is what reports it.
            if (TryGetInt64(node, "timeoutMs", out var timeoutMs))
            {
                writer.WriteNumber("timeoutMs", timeoutMs);
            }

            if (TryGetInt64(node, "expiresAt", out var expiresAt))
            {
                writer.WriteNumber("expiresAt", expiresAt);
            }

            // Each of these optional sections is copied verbatim only when it is a JSON object.
            // Sections of any other kind are left out of the normalized node.
            if (node.TryGetProperty("authorized", out var authorized) &&
                authorized.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("authorized");
                authorized.WriteTo(writer);
            }

            if (node.TryGetProperty("assignment", out var assignment) &&
                assignment.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("assignment");
                assignment.WriteTo(writer);
            }

            if (node.TryGetProperty("resultSchema", out var resultSchema) &&
                resultSchema.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("resultSchema");
                resultSchema.WriteTo(writer);
            }

            if (node.TryGetProperty("reminders", out var reminders) &&
                reminders.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("reminders");
                reminders.WriteTo(writer);
            }

            if (node.TryGetProperty("escalation", out var escalation) &&
                escalation.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("escalation");
                escalation.WriteTo(writer);
            }

            writer.WriteEndObject();
        }

        // The document is disposed at the end of the method, so Clone gives a root element that
        // stays valid for the caller.
        using var document = JsonDocument.Parse(buffer.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>Deployment validation: well-formed choices, bounded expiration, no device bindings or inline secrets.</summary>
    public static void ValidateGraph(
        JsonElement graph,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        bool requireAuthorization = false,
        string? expectedAccountId = null)
    {
        // A graph that is not an object, or has no "nodes" array, produces no diagnostics at all.
        if (graph.ValueKind != JsonValueKind.Object ||
            !graph.TryGetProperty("nodes", out var nodes) ||
            nodes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // The index counts every array entry, including non-object ones that are skipped, so
            // paths point at the real position, e.g. "/graph/nodes/3".
            var nodePath = $"{path}/nodes/{index}";
            index++;
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var kind = StringProp(node, "kind");
            if (kind is not null && NodeKinds.Contains(kind))
            {
                // Passes through the authorization requirement and the expected owner account.
                // Other node kinds are ignored here.
                ValidateControl(node, nodePath, diagnostics, requireAuthorization, expectedAccountId);
            }
        }
    }

    /// <summary>
    /// Runs only the authorization part of node validation, always with required=true, so every
    /// human node must name an account and at least one party.
    /// </summary>
    public static void ValidateAuthorizationGraph(
        JsonElement graph, string path, string expectedAccountId, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object ||
            !graph.TryGetProperty("nodes", out var nodes) ||
            nodes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            var nodePath = $"{path}/nodes/{index}";
            index++;
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var kind = StringProp(node, "kind");
            if (kind is not null && NodeKinds.Contains(kind))
            {
                ValidateAuthorized(node, nodePath + "/authorized", diagnostics, true, expectedAccountId);
            }
        }
    }

    /// <summary>Validates one human-approval/human-choice node's control authoring.</summary>
    public static void ValidateControl(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Public entry point with authorization optional and no owner-account comparison.
        ValidateControl(node, path, diagnostics, false, null);
    }

    private static void ValidateControl(
        JsonElement node,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        bool requireAuthorization,
        string? expectedAccountId)
    {
        var kind = StringProp(node, "kind");
        var taskKind = TaskKindFromNode(kind);
        var prompt = StringProp(node, "prompt");
        // An empty or whitespace prompt is flagged only for human-choice nodes. An approval node
        // may leave the prompt out entirely.
        if (string.Equals(kind, "human-choice", StringComparison.Ordinal) && string.IsNullOrWhiteSpace(prompt))
        {
            diagnostics.Add(Error("missing_prompt", "human-choice nodes require a prompt.", path + "/prompt"));
        }

        // A present prompt is also length- and secret-checked. An empty "" on a human-choice node
        // therefore gets both missing_prompt and invalid_prompt, while "  " gets only
        // missing_prompt.
        if (prompt is not null)
        {
            ValidatePrompt(prompt, path + "/prompt", diagnostics);
        }

        // Choices are validated against the task kind. For approval that means the approve/reject
        // preset, for human-choice the 2 to MaxChoices rules.
        if (node.TryGetProperty("choices", out var choices))
        {
            ValidateChoices(choices, taskKind, path + "/choices", diagnostics);
        }
        else if (string.Equals(kind, "human-choice", StringComparison.Ordinal))
        {
            diagnostics.Add(Error("missing_choices", "human-choice nodes require choices.", path + "/choices"));
        }

        ValidateAuthorized(
            node, path + "/authorized", diagnostics, requireAuthorization, expectedAccountId);
        if (node.TryGetProperty("assignment", out var assignment) && assignment.ValueKind != JsonValueKind.Undefined)
        {
            ValidateAssignment(assignment, path + "/assignment", diagnostics);
        }

        // Gives a default (Undefined) element when onTimeout is missing or not an object.
        // StringProp returns null for that element instead of reading it.
        var onTimeout = NestedObject(node, "onTimeout");
        if (node.TryGetProperty("timeoutRoute", out _) || onTimeout.ValueKind == JsonValueKind.Object)
        {
            // The error is reported under /timeoutRoute even when the bad value came from
            // onTimeout.port.
            var timeoutRoute = StringProp(node, "timeoutRoute") ?? StringProp(onTimeout, "port");
            if (timeoutRoute is not null && !TimeoutRoutes.Contains(timeoutRoute))
            {
                diagnostics.Add(Error(
                    "unknown_timeout_route",
                    "timeout/no-response route must be timeout, no-response, or cancel.",
                    path + "/timeoutRoute"));
            }
        }

        // Presence is tested separately so a timeoutMs that is not an int64 number is reported.
        // For example "60000" as a string, 1.5, 0 and a value above MaxExpirationMs all fail.
        if (node.TryGetProperty("timeoutMs", out _) &&
            (!TryGetInt64(node, "timeoutMs", out var timeoutMs) || timeoutMs < 1 || timeoutMs > MaxExpirationMs))
        {
            diagnostics.Add(Error(
                "invalid_human_task_expiration",
                $"timeoutMs must be between 1 and {MaxExpirationMs}.",
                path + "/timeoutMs"));
        }

        // Only non-negativity is checked here. Whether the time is already past depends on the
        // clock and is checked later in ResolveExpiresAt.
        if (node.TryGetProperty("expiresAt", out _) &&
            (!TryGetInt64(node, "expiresAt", out var expiresAt) || expiresAt < 0))
        {
            diagnostics.Add(Error(
                "invalid_human_task_expiration",
                "expiresAt must be a non-negative unix millisecond timestamp.",
                path + "/expiresAt"));
        }

        if (node.TryGetProperty("resultSchema", out var resultSchema) && resultSchema.ValueKind != JsonValueKind.Undefined)
        {
            ValidateResultSchema(resultSchema, path + "/resultSchema", diagnostics);
        }

        if (node.TryGetProperty("reminders", out var reminders) && reminders.ValueKind != JsonValueKind.Undefined)
        {
            ValidateReminders(reminders, path + "/reminders", diagnostics);
        }

        if (node.TryGetProperty("escalation", out var escalation) && escalation.ValueKind != JsonValueKind.Undefined)
        {
            ValidateEscalation(escalation, path + "/escalation", diagnostics);
        }

        // Both scans run last and over the whole node, so device bindings and credential-like
        // strings or field names are caught in any section.
        ValidateDeviceFields(node, path, diagnostics);
        ValidateSecretObject(node, path, "secret_in_human_task", diagnostics);
    }

    /// <summary>Validates one persisted human-task record (storage and resolve response).</summary>
    public static void ValidateRecord(
        JsonElement document,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Absent fields are not reported. Only values that are present but outside the known sets
        // produce errors.
        var taskKind = StringProp(document, "taskKind");
        if (taskKind is not null && !TaskKinds.Contains(taskKind))
        {
            diagnostics.Add(Error("unknown_human_task_kind", "taskKind must be approval or choice.", path + "/taskKind"));
        }

        var status = StringProp(document, "status");
        if (status is not null && !Statuses.Contains(status))
        {
            diagnostics.Add(Error(
                "unknown_human_task_status", "status must be pending, resolved, expired, or cancelled.",
                path + "/status"));
        }

        var prompt = StringProp(document, "prompt");
        if (prompt is not null)
        {
            ValidatePrompt(prompt, path + "/prompt", diagnostics);
        }

        if (document.TryGetProperty("choices", out var choices) && choices.ValueKind != JsonValueKind.Undefined)
        {
            // A record without taskKind has its choices validated under the custom-choice rules.
            ValidateChoices(choices, taskKind ?? "choice", path + "/choices", diagnostics);
        }

        if (document.TryGetProperty("assignment", out var assignment) && assignment.ValueKind != JsonValueKind.Undefined)
        {
            ValidateAssignment(assignment, path + "/assignment", diagnostics);
        }

        if (document.TryGetProperty("authorized", out _))
        {
            // The whole record is passed because ValidateAuthorized looks up "authorized", or
            // assignment.authorized, on the element it is given.
            ValidateAuthorized(document, path + "/authorized", diagnostics, false);
        }

        if (document.TryGetProperty("expiresAt", out _) &&
            (!TryGetInt64(document, "expiresAt", out var expiresAt) || expiresAt < 0))
        {
            diagnostics.Add(Error(
                "invalid_human_task_expiration", "expiresAt must be a non-negative unix millisecond timestamp.",
                path + "/expiresAt"));
        }

        var timeoutRoute = StringProp(document, "timeoutRoute");
        if (timeoutRoute is not null && !TimeoutRoutes.Contains(timeoutRoute))
        {
            diagnostics.Add(Error(
                "unknown_timeout_route",
                "timeout/no-response route must be timeout, no-response, or cancel.",
                path + "/timeoutRoute"));
        }

        var runState = StringProp(document, "runState");
        // Checked only when both runState and status are present and status is "pending". Runs in
        // other statuses may hold any run state.
        if (runState is not null && status == "pending" && runState != RunState)
        {
            diagnostics.Add(Error(
                "invalid_human_task_run_state", "Pending human tasks put the run in awaiting-human-input.",
                path + "/runState"));
        }

        ValidateDeviceFields(document, path, diagnostics);
        // Only an object result is scanned for secrets. Top-level string or array results are not
        // checked here.
        if (document.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.Object)
        {
            ValidateSecretObject(result, path + "/result", "secret_in_human_task", diagnostics);
        }
    }

    /// <summary>Sanitized human-task metadata event; never carries prompts, inputs, or results.</summary>
    public static JsonElement SafeEvent(WorkflowVNextHumanTaskRecord task, long occurredAt, string accountId)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("type", EventType);
            writer.WriteString("subjectKind", "human-task");
            writer.WriteString("subjectId", task.Id);
            writer.WriteString("accountId", accountId);
            writer.WriteNumber("occurredAt", occurredAt);
            writer.WriteString("runId", task.RunId);
            writer.WriteString("attemptId", task.AttemptId);
            writer.WriteString("nodeId", task.NodeId);
            writer.WriteString("taskKind", task.TaskKind);
            writer.WriteString("status", task.Status);
            writer.WriteNumber("version", task.Version);
            writer.WriteString("runState", task.RunState);
            writer.WriteBoolean("resumed", task.Resumed);
            // resumePort is left out rather than written as null when the task has none.
            if (task.ResumePort is not null)
            {
                writer.WriteString("resumePort", task.ResumePort);
            }

            writer.WriteEndObject();
        }

        using var document = JsonDocument.Parse(buffer.ToArray());
        return document.RootElement.Clone();
    }

    public static WorkflowVNextHumanAuthorization RequireAuthorization(JsonElement node)
    {
        // If neither authorized nor assignment.authorized is an object, the node itself is read. A
        // top-level accountId and party lists on the node can then satisfy the checks.
        var authorized = node;
        // A top-level authorized object takes precedence over assignment.authorized, the same
        // order ValidateAuthorized uses.
        if (node.TryGetProperty("authorized", out var candidate) && candidate.ValueKind == JsonValueKind.Object)
        {
            authorized = candidate;
        }
        else if (node.TryGetProperty("assignment", out var assignment) &&
                 assignment.ValueKind == JsonValueKind.Object &&
                 assignment.TryGetProperty("authorized", out var nested) &&
                 nested.ValueKind == JsonValueKind.Object)
        {
            authorized = nested;
        }

        var accountId = StringProp(authorized, "accountId");
        // The account id must be non-blank and match the stable-identifier shape, or an exception
        // is thrown with code missing_authorization.
        if (string.IsNullOrWhiteSpace(accountId) || !OpaqueParty.IsMatch(accountId))
        {
            throw new WorkflowVNextHumanTaskException(
                "missing_authorization", "Human tasks require authorized.accountId.");
        }

        // StringList drops non-string and blank entries, so ["", 5] counts as an empty list and
        // does not satisfy the party requirement.
        var userIds = StringList(authorized, "userIds");
        var roleIds = StringList(authorized, "roleIds");
        var appIds = StringList(authorized, "appIds");
        if (userIds.Count == 0 && roleIds.Count == 0 && appIds.Count == 0)
        {
            throw new WorkflowVNextHumanTaskException(
                "missing_authorization", "Human tasks require authorized users, roles, or apps.");
        }

        return new WorkflowVNextHumanAuthorization(accountId, userIds, roleIds, appIds);
    }

    /// <summary>
    /// Returns an absolute unix-millisecond expiry, or null when neither field is a usable int64.
    /// An expiresAt equal to now is accepted.
    /// </summary>
    public static long? ResolveExpiresAt(JsonElement node, long now)
    {
        if (TryGetInt64(node, "expiresAt", out var expiresAt))
        {
            if (expiresAt < now)
            {
                throw new WorkflowVNextHumanTaskException("invalid_human_task_expiration", "expiresAt cannot be in the past.");
            }

            if (expiresAt - now > MaxExpirationMs)
            {
                throw new WorkflowVNextHumanTaskException(
                    "invalid_human_task_expiration", $"Expiration cannot exceed {MaxExpirationMs} ms.");
            }

            return expiresAt;
        }

        // Used only when expiresAt is absent or not an int64. For example, now 1,000 and timeoutMs
        // 500 return 1,500.
        if (TryGetInt64(node, "timeoutMs", out var timeoutMs))
        {
            if (timeoutMs < 1 || timeoutMs > MaxExpirationMs)
            {
                throw new WorkflowVNextHumanTaskException(
                    "invalid_human_task_expiration", $"timeoutMs must be between 1 and {MaxExpirationMs}.");
            }

            return now + timeoutMs;
        }

        return null;
    }

    /// <summary>
    /// Throwing counterpart of ValidateChoices. Callers get either a checked list or a
    /// WorkflowVNextHumanTaskException describing the first failure.
    /// </summary>
    internal static IReadOnlyList<WorkflowVNextHumanChoice> ResolveChoices(JsonElement node, string taskKind)
    {
        if (string.Equals(taskKind, "approval", StringComparison.Ordinal))
        {
            // Null or absent choices on an approval node simply mean the default preset.
            if (!node.TryGetProperty("choices", out var authored) ||
                authored.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            {
                return ApprovalChoices();
            }

            // Authored approval choices must match the preset but are then discarded. The
            // canonical true/false pair is returned, so authored labels and values never reach
            // storage.
            DemandApprovalPreset(ReadChoices(authored));
            return ApprovalChoices();
        }

        if (!node.TryGetProperty("choices", out var choices) || choices.ValueKind != JsonValueKind.Array)
        {
            throw new WorkflowVNextHumanTaskException(
                "missing_choices", "human-choice nodes require choices.");
        }

        var values = ReadChoices(choices);
        // Custom choices need between 2 and MaxChoices (16) entries, counted after ReadChoices has
        // accepted every item.
        if (values.Count < 2 || values.Count > MaxChoices)
        {
            throw new WorkflowVNextHumanTaskException(
                "invalid_human_choice", $"Custom choice requires 2 to {MaxChoices} typed values.");
        }

        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var choice in values)
        {
            // HashSet.Add returns false on a repeat, so the second occurrence of an id, compared
            // ordinally, triggers the exception.
            if (!ids.Add(choice.Id))
            {
                throw new WorkflowVNextHumanTaskException(
                    "duplicate_choice_id", "Duplicate choice id '" + choice.Id + "'.");
            }

            DemandTypedValue(choice);
        }

        return values;
    }

    private static void DemandApprovalPreset(IReadOnlyList<WorkflowVNextHumanChoice> choices)
    {
        // Checks run in this order: any inputSchema, then exactly two entries, then the id set.
        // For example, ["approve","approve"] passes the count but fails because the set {approve}
        // differs from {approve, reject}.
        if (choices.Any(c => c.InputSchema is not null))
        {
            throw new WorkflowVNextHumanTaskException(
                "invalid_approval_preset", "Approval choices cannot accept custom input.");
        }

        if (choices.Count != 2)
        {
            throw new WorkflowVNextHumanTaskException(
                "invalid_approval_preset", "Approval is a two-choice approve/reject preset.");
        }

        if (!choices.Select(c => c.Id).ToHashSet(StringComparer.Ordinal).SetEquals(ApprovalChoiceIds))
        {
            throw new WorkflowVNextHumanTaskException(
                "invalid_approval_preset", "Approval choices must be approve and reject.");
        }
    }

    private static void DemandTypedValue(WorkflowVNextHumanChoice choice)
    {
        // Either condition rejects. Forbidden kinds such as "resource" are also absent from
        // ValueKinds.
        if (ForbiddenValueKinds.Contains(choice.ValueKind) || !ValueKinds.Contains(choice.ValueKind))
        {
            throw new WorkflowVNextHumanTaskException(
                "unknown_choice_value_kind",
                "Choice values must be string, number, integer, boolean, or enum.");
        }

        // A choice with an input schema takes its value from the user later. Its authored value,
        // which may be JSON null, is not kind-checked, and the first schema diagnostic becomes the
        // exception.
        if (choice.InputSchema is { } schema)
        {
            var diagnostics = new List<WorkflowDiagnostic>();
            ValidateInputSchema(choice, schema, "/inputSchema", diagnostics);
            if (diagnostics.Count > 0)
            {
                throw new WorkflowVNextHumanTaskException(diagnostics[0].Code, diagnostics[0].Message);
            }

            return;
        }

        if (!ValueMatchesKind(choice.Value, choice.ValueKind, choice.EnumValues))
        {
            throw new WorkflowVNextHumanTaskException(
                "invalid_choice_value",
                $"Choice '{choice.Id}' value does not match valueKind '{choice.ValueKind}'.");
        }

        // Only string-kind values are scanned here. Labels are scanned in ValidateChoices.
        if (choice.ValueKind == "string" && LooksLikeSecret(choice.Value.GetString()))
        {
            throw new WorkflowVNextHumanTaskException("secret_in_human_task", "Human-task choices cannot carry secrets.");
        }
    }

    private static void ValidateChoices(
        JsonElement choices,
        string taskKind,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (choices.ValueKind != JsonValueKind.Array)
        {
            diagnostics.Add(Error("invalid_human_choice", "choices must be an array of typed values.", path));
            return;
        }

        // ReadChoices throws on malformed items, and such an exception becomes a single diagnostic
        // at the choices path. No per-choice checks follow in that case.
        try
        {
            var values = ReadChoices(choices);
            if (string.Equals(taskKind, "approval", StringComparison.Ordinal))
            {
                // Approval choices get only the preset check. Their values are not kind-checked or
                // scanned for secrets before the early return.
                if (values.Count != 2 ||
                    values.Any(c => c.InputSchema is not null) ||
                    !values.Select(c => c.Id).ToHashSet(StringComparer.Ordinal).SetEquals(ApprovalChoiceIds))
                {
                    diagnostics.Add(Error(
                        "invalid_approval_preset",
                        "Approval is a two-choice approve/reject preset.",
                        path));
                }

                return;
            }

            // A count error does not stop the loop, so per-choice problems are still reported
            // alongside it.
            if (values.Count < 2 || values.Count > MaxChoices)
            {
                diagnostics.Add(Error(
                    "invalid_human_choice",
                    $"Custom choice requires 2 to {MaxChoices} typed values.",
                    path));
            }

            var ids = new HashSet<string>(StringComparer.Ordinal);
            var index = 0;
            foreach (var choice in values)
            {
                // Paths use the position in the array, e.g. "/nodes/0/choices/2/id" for the third
                // choice.
                var choicePath = path + "/" + index;
                index++;
                if (!ids.Add(choice.Id))
                {
                    diagnostics.Add(Error("duplicate_choice_id", "Duplicate choice id '" + choice.Id + "'.", choicePath + "/id"));
                }

                if (ForbiddenValueKinds.Contains(choice.ValueKind) || !ValueKinds.Contains(choice.ValueKind))
                {
                    diagnostics.Add(Error(
                        "unknown_choice_value_kind",
                        "Choice values must be string, number, integer, boolean, or enum.",
                        choicePath + "/valueKind"));
                }
                else if (choice.InputSchema is { } schema)
                {
                    ValidateInputSchema(choice, schema, choicePath + "/inputSchema", diagnostics);
                }
                else if (!ValueMatchesKind(choice.Value, choice.ValueKind, choice.EnumValues))
                {
                    diagnostics.Add(Error(
                        "invalid_choice_value",
                        $"Choice '{choice.Id}' value does not match valueKind '{choice.ValueKind}'.",
                        choicePath + "/value"));
                }

                // The label and any string value are scanned whatever the value kind, so an enum
                // value is checked too.
                if (LooksLikeSecret(choice.Label) ||
                    (choice.Value.ValueKind == JsonValueKind.String && LooksLikeSecret(choice.Value.GetString())))
                {
                    diagnostics.Add(Error("secret_in_human_task", "Human-task choices cannot carry secrets.", choicePath));
                }
            }
        }
        catch (WorkflowVNextHumanTaskException ex)
        {
            diagnostics.Add(Error(ex.Code, ex.Message, path));
        }
    }

    private static IReadOnlyList<WorkflowVNextHumanChoice> ReadChoices(JsonElement choices)
    {
        List<WorkflowVNextHumanChoice> result = [];
        foreach (var item in choices.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw new WorkflowVNextHumanTaskException(
                    "invalid_human_choice", "Each choice must be an object.");
            }

            var id = StringProp(item, "id");
            // A missing label falls back to the id, so only a choice with neither id nor label
            // fails the label check.
            var label = StringProp(item, "label") ?? id;
            // An explicit valueKind wins. Otherwise the kind is inferred: 7 becomes "integer", 7.5
            // "number", true "boolean", and anything else, including a missing value, "string".
            var valueKind = StringProp(item, "valueKind") ??
                            InferValueKind(item.TryGetProperty("value", out var inferredValue) ? inferredValue : default);
            if (string.IsNullOrWhiteSpace(id) || !OpaqueParty.IsMatch(id))
            {
                throw new WorkflowVNextHumanTaskException("invalid_choice_id", "choice.id must be a stable identifier.");
            }

            if (string.IsNullOrWhiteSpace(label))
            {
                throw new WorkflowVNextHumanTaskException(
                    "invalid_human_choice", "Each choice requires a label.");
            }

            JsonElement? inputSchema =
                item.TryGetProperty("inputSchema", out var schema) ? schema.Clone() : null;
            // A missing value throws unless an inputSchema exists, in which case it is stored as
            // JSON null. Clone keeps the element valid after the caller's document is disposed.
            var value = item.TryGetProperty("value", out var v)
                ? v.Clone()
                : inputSchema is null
                    ? throw new WorkflowVNextHumanTaskException("invalid_choice_value", "Choice '" + id + "' requires a typed value.")
                    : JsonSerializer.SerializeToElement((object?)null);
            // Non-string and empty enum entries are dropped, so ["a", 1, ""] becomes ["a"].
            IReadOnlyList<string>? enumValues =
                item.TryGetProperty("enumValues", out var enumElement) && enumElement.ValueKind == JsonValueKind.Array
                    ? enumElement.EnumerateArray().Select(el => el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "")
                        .Where(text => text.Length > 0).ToArray()
                    : null;
            result.Add(new WorkflowVNextHumanChoice(id, label, valueKind ?? "string", value.Clone(), enumValues, inputSchema));
        }

        return result;
    }

    /// <summary>
    /// Writes properties in a fixed order: id, label, valueKind, optional inputSchema, value, and
    /// optional enumValues. value is always written, even as JSON null, and enumValues is omitted
    /// when empty.
    /// </summary>
    private static void WriteChoices(Utf8JsonWriter writer, IReadOnlyList<WorkflowVNextHumanChoice> choices)
    {
        writer.WriteStartArray();
        foreach (var choice in choices)
        {
            writer.WriteStartObject();
            writer.WriteString("id", choice.Id);
            writer.WriteString("label", choice.Label);
            writer.WriteString("valueKind", choice.ValueKind);
            if (choice.InputSchema is { } inputSchema)
            {
                writer.WritePropertyName("inputSchema");
                inputSchema.WriteTo(writer);
            }

            writer.WritePropertyName("value");
            choice.Value.WriteTo(writer);
            if (choice.EnumValues is { Count: > 0 })
            {
                writer.WritePropertyName("enumValues");
                writer.WriteStartArray();
                foreach (var value in choice.EnumValues)
                {
                    writer.WriteStringValue(value);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        writer.WriteEndArray();
    }

    private static void ValidatePrompt(string prompt, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Length is counted in UTF-16 characters, and the valid range is 1 to MaxPromptLength
        // (4000).
        if (prompt.Length > MaxPromptLength || prompt.Length == 0)
        {
            diagnostics.Add(Error(
                "invalid_prompt", $"prompt must be 1 to {MaxPromptLength} characters.", path));
        }

        if (LooksLikeSecret(prompt))
        {
            diagnostics.Add(Error("secret_in_human_task", "Human-task prompts cannot carry secrets.", path));
        }
    }

    /// <summary>
    /// Non-throwing authorization check. With required=false only values that are present are
    /// validated, and expectedAccountId adds an owner-account comparison.
    /// </summary>
    private static void ValidateAuthorized(
        JsonElement node,
        string path,
        List<WorkflowDiagnostic> diagnostics,
        bool required,
        string? expectedAccountId = null)
    {
        JsonElement? source = null;
        if (node.TryGetProperty("authorized", out var authorized) && authorized.ValueKind == JsonValueKind.Object)
        {
            source = authorized;
        }
        else if (node.TryGetProperty("assignment", out var assignment) &&
                 assignment.ValueKind == JsonValueKind.Object &&
                 assignment.TryGetProperty("authorized", out var nested) &&
                 nested.ValueKind == JsonValueKind.Object)
        {
            source = nested;
        }

        if (source is null)
        {
            if (required)
            {
                diagnostics.Add(Error(
                    "missing_authorization",
                    "Human tasks require authorized.accountId and at least one authorized user, role, or app.",
                    path));
            }

            return;
        }

        var accountId = StringProp(source.Value, "accountId");
        // Recorded so that the empty-party check below does not report a second
        // missing_authorization for the same object.
        var missingAccount = required && string.IsNullOrWhiteSpace(accountId);
        if (missingAccount)
        {
            diagnostics.Add(Error(
                "missing_authorization",
                "Human tasks require authorized.accountId and at least one authorized user, role, or app.",
                path + "/accountId"));
        }

        if (accountId is not null && !OpaqueParty.IsMatch(accountId))
        {
            diagnostics.Add(Error(
                "invalid_authorization", "authorized.accountId must be a stable identifier.",
                path + "/accountId"));
        }

        // The comparison runs only when both ids are present. A missing accountId is covered by
        // the required check instead.
        if (
            expectedAccountId is not null &&
            accountId is not null &&
            !string.Equals(accountId, expectedAccountId, StringComparison.Ordinal))
        {
            diagnostics.Add(Error(
                "human_task_authorization_account_mismatch",
                "Human-task authorization must target the version owner account.",
                path + "/accountId"));
        }

        ValidatePartyList(source.Value, "userIds", path + "/userIds", diagnostics);
        ValidatePartyList(source.Value, "roleIds", path + "/roleIds", diagnostics);
        ValidatePartyList(source.Value, "appIds", path + "/appIds", diagnostics);
        var userIds = StringList(source.Value, "userIds");
        var roleIds = StringList(source.Value, "roleIds");
        var appIds = StringList(source.Value, "appIds");
        // For example, a required, empty authorized object {} yields one error at /accountId and
        // none here. {"accountId":"acct1"} with no parties yields this error even when
        // authorization is optional.
        if (userIds.Count == 0 && roleIds.Count == 0 && appIds.Count == 0 &&
            (required || accountId is not null) &&
            !missingAccount)
        {
            diagnostics.Add(Error(
                "missing_authorization",
                "Human tasks require authorized.accountId and at least one authorized user, role, or app.",
                path));
        }
    }

    private static void ValidateAssignment(
        JsonElement assignment,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (assignment.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_assignment", "assignment must be an object.", path));
            return;
        }

        // Only string values are checked. A non-string userId is ignored here, and ReadAssignment
        // will also treat it as absent.
        foreach (var field in new[] { "userId", "roleId", "appId" })
        {
            var value = StringProp(assignment, field);
            if (value is not null && !OpaqueParty.IsMatch(value))
            {
                diagnostics.Add(Error(
                    "invalid_assignment", "assignment." + field + " must be a stable identifier.",
                    path + "/" + field));
            }
        }

        if (assignment.TryGetProperty("authorized", out var authorized) &&
            authorized.ValueKind == JsonValueKind.Object)
        {
            // Passes the assignment object because ValidateAuthorized looks up its "authorized"
            // child. The error path has "/authorized" appended.
            ValidateAuthorized(assignment, path + "/authorized", diagnostics, false);
        }
    }

    private static void ValidateResultSchema(
        JsonElement schema,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (schema.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_result_schema", "resultSchema must be an object.", path));
            return;
        }

        // Recursive scan of the whole schema for credential-like strings and secret-named fields.
        // The loop below also reports each secret-named direct property under its own path.
        ValidateSecretObject(schema, path, "secret_in_human_task", diagnostics);
        if (schema.TryGetProperty("properties", out var properties) &&
            properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                if (LooksLikeSecretName(property.Name))
                {
                    diagnostics.Add(Error(
                        "secret_in_human_task",
                        "Human-task result schema cannot declare secret fields.",
                        path + "/properties/" + property.Name));
                }
            }
        }
    }

    private static void ValidateInputSchema(
        WorkflowVNextHumanChoice choice,
        JsonElement schema,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // The schema must pass the shared bounded subset check. The pointer it returns is appended
        // to locate the offending part.
        var validation = ExtensionConfigurationValidation.ValidateValueSchema(schema);
        if (!validation.Ok)
        {
            diagnostics.Add(Error(
                "invalid_human_input_schema",
                "Input must use the shared bounded JSON Schema subset.",
                path + validation.Pointer));
        }

        // The schema type must equal the value kind, or "string" when the kind is "enum". For
        // example, kind "number" with type "integer" is a mismatch, and a schema with no type
        // always mismatches.
        if (StringProp(schema, "type") != (choice.ValueKind == "enum" ? "string" : choice.ValueKind))
        {
            diagnostics.Add(Error(
                "human_input_type_mismatch",
                "The input schema type must match the choice value kind.",
                path));
        }

        ValidateSecretObject(schema, path, "secret_in_human_task", diagnostics);
        RejectInputAuthority(schema, path, diagnostics);
    }

    /// <summary>
    /// Recurses through "properties" and "items". Each level rejects the x-dramenex extension,
    /// unsupported x-ui widgets, and x-secret or x-oauth unless explicitly false.
    /// </summary>
    private static void RejectInputAuthority(
        JsonElement schema,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (schema.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        if (schema.TryGetProperty("x-dramenex", out _))
        {
            diagnostics.Add(Error(
                "unsupported_human_input_widget",
                "Human input cannot declare semantic authority selectors.",
                path));
        }
        if (schema.TryGetProperty("x-ui", out var ui) &&
            ui.ValueKind == JsonValueKind.Object &&
            StringProp(ui, "widget") is { } widget &&
            widget is not ("string" or "multiline" or "number" or "integer" or "boolean" or "enum"))
        {
            diagnostics.Add(Error(
                "unsupported_human_input_widget",
                "Human input supports ordinary value fields, without resource or credential selectors.",
                path));
        }

        // Any value other than JSON false counts as a declaration, including true, strings and
        // objects.
        if (
            (schema.TryGetProperty("x-secret", out var human) && human.ValueKind != JsonValueKind.False) ||
            (schema.TryGetProperty("x-oauth", out var authority) && authority.ValueKind != JsonValueKind.False))
        {
            diagnostics.Add(Error(
                "secret_in_human_task",
                "Human input cannot declare credentials or authority selectors.",
                path));
        }

        if (schema.TryGetProperty("properties", out var properties) &&
            properties.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in properties.EnumerateObject())
            {
                // Secret-named properties are reported at the parent schema's path, not at the
                // property's own path.
                if (LooksLikeSecretName(property.Name))
                {
                    diagnostics.Add(Error(
                        "secret_in_human_task", "Human input cannot declare secret fields.", path));
                }

                RejectInputAuthority(
                    property.Value, path + "/properties/" + property.Name, diagnostics);
            }
        }

        if (schema.TryGetProperty("items", out var items))
        {
            RejectInputAuthority(items, path + "/items", diagnostics);
        }
    }

    /// <summary>
    /// Returns null when the submission is accepted, otherwise the first error code. The order is
    /// size, then secrets, then schema presence, then schema evaluation.
    /// </summary>
    internal static string? ValidateSubmittedInput(WorkflowVNextHumanChoice choice, JsonElement value)
    {
        // The raw JSON text is measured as it was received, whitespace included. A submission of
        // 16,385 UTF-8 bytes is rejected before any parsing work.
        if (Encoding.UTF8.GetByteCount(value.GetRawText()) > MaxInputBytes)
        {
            return "human_input_too_large";
        }

        var diagnostics = new List<WorkflowDiagnostic>();
        ValidateSecretObject(value, "/value", "secret_in_human_task", diagnostics);
        // A top-level secret-looking string returns its code directly. Nested secrets are found by
        // the recursive scan above, which ignores top-level strings only when they are not
        // strings.
        if (value.ValueKind == JsonValueKind.String && LooksLikeSecret(value.GetString()))
        {
            return "secret_in_human_task";
        }
        if (diagnostics.Count > 0)
        {
            return diagnostics[0].Code;
        }

        // Choices without an input schema accept no free input, so any submission against them
        // fails with this code.
        if (choice.InputSchema is not { } schema)
        {
            return "invalid_human_input_schema";
        }

        return ExtensionConfigurationValidation.EvaluateValue(schema, value).Ok ? null : "invalid_human_input";
    }

    private static void ValidateReminders(
        JsonElement reminders,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (reminders.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_reminders", "reminders must be an object.", path));
            return;
        }

        if (reminders.TryGetProperty("intervalMs", out _) &&
            (!TryGetInt64(reminders, "intervalMs", out var interval) || interval < 1))
        {
            diagnostics.Add(Error("invalid_reminders", "reminders.intervalMs must be a positive duration.", path + "/intervalMs"));
        }

        // maxCount must be a JSON number that fits an int32 and lies from 1 to 50. A string "3"
        // fails.
        if (reminders.TryGetProperty("maxCount", out var maxCount) &&
            (maxCount.ValueKind != JsonValueKind.Number ||
             !maxCount.TryGetInt32(out var count) || count < 1 || count > 50))
        {
            diagnostics.Add(Error("invalid_reminders", "reminders.maxCount must be between 1 and 50.", path + "/maxCount"));
        }

        var channel = StringProp(reminders, "channel");
        if (channel is not null && !ReminderChannels.Contains(channel))
        {
            diagnostics.Add(Error(
                "unknown_reminder_channel", "reminders.channel must be none or notification.", path + "/channel"));
        }
    }

    private static void ValidateEscalation(
        JsonElement escalation,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        if (escalation.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_escalation", "escalation must be an object.", path));
            return;
        }

        if (escalation.TryGetProperty("afterMs", out _) &&
            (!TryGetInt64(escalation, "afterMs", out var delay) || delay < 1))
        {
            diagnostics.Add(Error("invalid_escalation", "escalation.afterMs must be a positive duration.", path + "/afterMs"));
        }

        ValidatePartyList(escalation, "userIds", path + "/userIds", diagnostics);
        ValidatePartyList(escalation, "roleIds", path + "/roleIds", diagnostics);
        ValidatePartyList(escalation, "appIds", path + "/appIds", diagnostics);
    }

    private static void ValidatePartyList(
        JsonElement source,
        string name,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Absent and null lists are allowed. Any other non-array kind is one error for the whole
        // list.
        if (!source.TryGetProperty(name, out var list) || list.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return;
        }

        if (list.ValueKind != JsonValueKind.Array)
        {
            diagnostics.Add(Error("invalid_authorization", name + " must be an array of identifiers.", path));
            return;
        }

        var index = 0;
        foreach (var entry in list.EnumerateArray())
        {
            // Each bad entry is reported under its own index. For example, ["u1", 5] gives an
            // error only at ".../1".
            if (entry.ValueKind != JsonValueKind.String ||
                string.IsNullOrWhiteSpace(entry.GetString()) ||
                !OpaqueParty.IsMatch(entry.GetString()!))
            {
                diagnostics.Add(Error("invalid_authorization", name + " entries must be stable identifiers.", $"{path}/{index}"));
            }

            index++;
        }
    }

    private static void ValidateDeviceFields(
        JsonElement document,
        string path,
        List<WorkflowDiagnostic> diagnostics)
    {
        foreach (var field in ForbiddenDeviceFields)
        {
            if (document.TryGetProperty(field, out _))
            {
                diagnostics.Add(Error(
                    "device_bound_human_task", "'" + field + "' cannot bind a human task to a connection or device.",
                    path + "/" + field));
            }
        }
    }

    private static void ValidateSecretObject(
        JsonElement document,
        string path,
        string code,
        List<WorkflowDiagnostic> diagnostics)
    {
        // Walks arrays, objects and strings recursively. Numbers, booleans and null are never
        // flagged, and every hit is added under the caller's code.
        if (document.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in document.EnumerateArray())
            {
                ValidateSecretObject(item, path + "/" + index, code, diagnostics);
                index++;
            }

            return;
        }

        if (document.ValueKind == JsonValueKind.String && LooksLikeSecret(document.GetString()))
        {
            diagnostics.Add(Error(code, "Human-task payloads cannot carry secrets.", path));
            return;
        }

        if (document.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in document.EnumerateObject())
        {
            // A secret-looking property name is flagged and its value is not descended into. The
            // value of such a property therefore produces no further diagnostics.
            if (LooksLikeSecretName(property.Name))
            {
                diagnostics.Add(Error(code, "Human-task payloads cannot carry secret fields.", path + "/" + property.Name));
            }
            else if (property.Value.ValueKind == JsonValueKind.String && LooksLikeSecret(property.Value.GetString()))
            {
                diagnostics.Add(Error(code, "Human-task payloads cannot carry secrets.", path + "/" + property.Name));
            }
            else
            {
                ValidateSecretObject(property.Value, path + "/" + property.Name, code, diagnostics);
            }
        }
    }

    internal static bool ValueMatchesKind(
        JsonElement value,
        string valueKind,
        IReadOnlyList<string>? enumValues)
    {
        // Plain-value kind test. "integer" needs a number that fits an int64, so 1.5 fails while
        // "number" accepts it. "string" must be non-blank, "enum" must be one of the non-empty
        // enumValues, and object or array always fail.
        return valueKind switch
        {
            "boolean" => value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            "integer" => value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out _),
            "number" => value.ValueKind == JsonValueKind.Number,
            "string" => value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()),
            "enum" => value.ValueKind == JsonValueKind.String &&
                      enumValues is { Count: > 0 } &&
                      enumValues.Contains(value.GetString()!, StringComparer.Ordinal),
            _ => false
        };
    }

    public static bool SameValue(JsonElement left, JsonElement right)
    {
        // Structural comparison of two JSON values rather than a comparison of their raw text.
        return JsonElement.DeepEquals(left, right);
    }

    internal static string Canonical(JsonElement value)
    {
        return JsonSerializer.Serialize(value);
    }

    /// <summary>
    /// Never returns null: every kind other than number or boolean, including Undefined from a
    /// missing value, is treated as "string".
    /// </summary>
    private static string? InferValueKind(JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Number:
                return value.TryGetInt64(out _) ? "integer" : "number";
            case JsonValueKind.True:
            case JsonValueKind.False:
                return "boolean";
            default:
                return "string";
        }
    }

    /// <summary>
    /// Returns null when there is no assignment object or when it has none of the three string ids.
    /// Otherwise now is passed as the fourth argument.
    /// </summary>
    internal static WorkflowVNextHumanAssignment? ReadAssignment(JsonElement node, long now)
    {
        if (!node.TryGetProperty("assignment", out var assignment) || assignment.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var userId = StringProp(assignment, "userId");
        var roleId = StringProp(assignment, "roleId");
        var appId = StringProp(assignment, "appId");
        if (userId is null && roleId is null && appId is null)
        {
            return null;
        }

        return new WorkflowVNextHumanAssignment(userId, roleId, appId, now);
    }

    /// <summary>
    /// Unlike NormalizeNode, this returns the authored route without checking it against
    /// TimeoutRoutes. Only a missing route becomes "timeout".
    /// </summary>
    internal static string TimeoutRouteOf(JsonElement node)
    {
        return StringProp(node, "timeoutRoute") ?? NestedString(node, "onTimeout", "port") ?? DefaultTimeoutRoute;
    }

    internal static WorkflowVNextHumanReminders? ReadReminders(JsonElement node)
    {
        if (!node.TryGetProperty("reminders", out var reminders) || reminders.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Reminders without a positive int64 intervalMs are dropped entirely rather than given a
        // default.
        if (!TryGetInt64(reminders, "intervalMs", out var interval) || interval < 1)
        {
            return null;
        }

        // A missing maxCount defaults to 1. The 1 to 50 bound is enforced only by
        // ValidateReminders, not here.
        var count = 1;
        if (reminders.TryGetProperty("maxCount", out var maxCount) && maxCount.TryGetInt32(out var parsedCount))
        {
            count = parsedCount;
        }

        var channel = StringProp(reminders, "channel") ?? DefaultReminderChannel;
        // An unknown channel or a count below 1 drops the whole reminder configuration, returning
        // null.
        return ReminderChannels.Contains(channel) && count >= 1
            ? new WorkflowVNextHumanReminders(interval, count, channel)
            : null;
    }

    internal static WorkflowVNextHumanEscalation? ReadEscalation(JsonElement node)
    {
        if (!node.TryGetProperty("escalation", out var escalation) || escalation.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Escalation needs afterMs of at least 1. Party lists go through StringList, so non-string
        // and blank entries are dropped.
        return TryGetInt64(escalation, "afterMs", out var delay) && delay >= 1
            ? new WorkflowVNextHumanEscalation(
                delay, StringList(escalation, "userIds"), StringList(escalation, "roleIds"),
                StringList(escalation, "appIds"))
            : null;
    }

    internal static string? ObjectJson(JsonElement document, string name)
    {
        return document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value.GetRawText()
            : null;
    }

    public static bool IsIdempotencyKey(string key)
    {
        return IdempotencyPattern.IsMatch(key);
    }

    internal static bool LooksLikeSecret(string? text)
    {
        // Null, empty and whitespace-only text is never treated as a secret.
        return !string.IsNullOrWhiteSpace(text) && SecretShape.IsMatch(text);
    }

    internal static bool LooksLikeSecretName(string name)
    {
        // Names in the shared forbidden-field set are checked first. After that the test is a
        // case-insensitive substring match, so "ApiKey", "refreshToken" and "sessionCookie" all
        // match.
        if (WorkflowVNext.ForbiddenErrorFields.Contains(name))
        {
            return true;
        }

        foreach (var fragment in new[] { "secret", "token", "password", "authorization", "cookie", "credential", "apikey", "privatekey" })
        {
            if (name.Contains(fragment, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Authorization decision for a resolve attempt; null means admitted.</summary>
    public static string? Authorize(
        WorkflowVNextHumanAuthorization auth,
        WorkflowVNextHumanAssignment? assignment,
        WorkflowVNextHumanPrincipal principal)
    {
        // The account must match before anything else is looked at, so a principal from another
        // account always gets "wrong-account".
        if (!string.Equals(auth.AccountId, principal.AccountId, StringComparison.Ordinal))
        {
            return "wrong-account";
        }

        // A concrete assignment narrows who may resolve on top of the authorized lists. A failed
        // role assignment also returns "wrong-user".
        if (assignment?.UserId is not null &&
            !string.Equals(assignment.UserId, principal.UserId, StringComparison.Ordinal))
        {
            return "wrong-user";
        }

        if (assignment?.RoleId is not null &&
            (principal.RoleIds is null ||
             !principal.RoleIds.Contains(assignment.RoleId, StringComparer.Ordinal)))
        {
            return "wrong-user";
        }

        if (assignment?.AppId is not null &&
            !string.Equals(assignment.AppId, principal.AppId, StringComparison.Ordinal))
        {
            return "wrong-app";
        }

        // After the assignment checks pass, the principal must still match at least one authorized
        // user, role or app. For example, a principal with role "ops" is admitted when RoleIds
        // contains "ops".
        var userMatch = principal.UserId is not null &&
                        auth.UserIds.Contains(principal.UserId, StringComparer.Ordinal);
        var roleMatch = principal.RoleIds is not null &&
                        auth.RoleIds.Intersect(principal.RoleIds, StringComparer.Ordinal).Any();
        var appMatch = principal.AppId is not null &&
                       auth.AppIds.Contains(principal.AppId, StringComparer.Ordinal);
        if (userMatch || roleMatch || appMatch)
        {
            return null;
        }

        // On denial, app principals get "wrong-app" and all others get "wrong-user".
        return principal.AppId is not null ? "wrong-app" : "wrong-user";
    }

    private static IReadOnlyList<string> StringList(JsonElement document, string name)
    {
        if (!document.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            // Gives an empty list when the property is missing or is not an array.
            return Array.Empty<string>();
        }

        return value.EnumerateArray()
            .Where(item => item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
            .Select(item => item.GetString()!)
            .ToArray();
    }

    private static JsonElement NestedObject(JsonElement document, string name)
    {
        // Returns the default, Undefined element when the property is missing or not an object.
        // StringProp treats that element as having no properties.
        return document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object
            ? value
            : default;
    }

    private static string? NestedString(JsonElement document, string name, string child)
    {
        return StringProp(NestedObject(document, name), child);
    }

    private static bool TryGetInt64(JsonElement document, string name, out long value)
    {
        // out value is 0 on failure. Only a JSON number that fits an int64 succeeds, so "5" or 2.5
        // both fail.
        value = 0;
        return document.TryGetProperty(name, out var prop) &&
               prop.ValueKind == JsonValueKind.Number &&
               prop.TryGetInt64(out value);
    }

    private static string? StringProp(JsonElement document, string name)
    {
        // Checks that the element is an object first, so the Undefined element from NestedObject
        // yields null instead of being queried.
        return document.ValueKind == JsonValueKind.Object &&
               document.TryGetProperty(name, out var prop) &&
               prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;
    }

    /// <summary>
    /// Every diagnostic made here has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path)
        => new(code, message, "error", path);
}
