using System.Buffers;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

// Another version of the agent records; the built copies are in AgentCallContract.cs and
// AgentExecuteBoundary.cs, whose shape the server calls.
#if WORKFLOW_AGENT_RECORDS_V2
public sealed record AgentPermission(string Name, string? Scope = null);

public sealed record AgentCausation(
    string? ParentRunId,
    string? ParentNodeId,
    string? ParentVersionId,
    string? ParentInstanceId,
    int Depth,
    IReadOnlyList<string> Path,
    string? CorrelationId);

public sealed record AgentExecuteRequest
{
    /// <summary>
    /// Defaults Authority to the closed authority instance, so a request built without setting it
    /// never carries a null authority.
    /// </summary>
    public AgentExecuteRequest() => Authority = ClosedWorkflowVNextInputAuthority.Instance;

    public string AccountId { get; init; } = "";
    public string? WorkspaceId { get; init; }
    public string? ProjectId { get; init; }
    public string? Profile { get; init; }
    public IReadOnlyList<string> ResourceKinds { get; init; } = Array.Empty<string>();
    public JsonElement? Input { get; init; }
    public long Now { get; init; }
    public bool ResultLost { get; init; }
    public string? ParentRunId { get; init; }
    public string? ParentNodeId { get; init; }
    public string? ParentVersionId { get; init; }
    public string? ParentInstanceId { get; init; }
    public IReadOnlyList<AgentPermission> ParentPermissions { get; init; } = Array.Empty<AgentPermission>();
    public AgentCausation? Causation { get; init; }
    public IWorkflowVNextInputAuthority Authority { get; init; }
    public string? CorrelationId { get; init; }
}

public sealed record AgentExecutionResult(
    bool Ok,
    string Type,
    string Outcome,
    string Status,
    string Completion,
    string? Reason = null,
    string? HandleId = null,
    string? SessionId = null,
    string? SubWorkflowRunId = null,
    string? SubWorkflowVersionId = null,
    string? SubWorkflowInstanceId = null,
    JsonElement? Output = null,
    JsonElement? Error = null,
    JsonElement? InputSnapshot = null,
    JsonElement? AuthoritySnapshot = null,
    JsonElement? Progress = null,
    JsonElement? Causation = null);

#endif

public sealed class WorkflowVNextAgentStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, RegisteredVersion> _versions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RegisteredInstance> _instances = new(StringComparer.Ordinal);
    private readonly Dictionary<string, AgentHandleState> _handles = new(StringComparer.Ordinal);
    private readonly List<long> _invocations = new();
    private int _seq;

    public IReadOnlyDictionary<string, AgentHandleState> Handles
    {
        // Returns a copy taken under the lock, so callers can enumerate it while other threads add
        // handles. The handle records inside it are the same instances the store holds.
        get { lock (_gate) return _handles.ToDictionary(item => item.Key, item => item.Value, StringComparer.Ordinal); }
    }

    public WorkflowVNextAgentStore RegisterVersion(
        string id,
        string accountId,
        string workspaceId,
        JsonElement? graph = null,
        IReadOnlyList<AgentPermission>? permissions = null,
        JsonElement? output = null,
        string? projectId = null)
    {
        lock (_gate)
        {
            // Graph and output are cloned so the stored elements stay usable after the caller's
            // JsonDocument is disposed. Registering an existing id replaces the earlier entry.
            _versions[id] = new RegisteredVersion(id, accountId, workspaceId, projectId, graph?.Clone(), permissions ?? [], output?.Clone());
        }

        return this;
    }

    public WorkflowVNextAgentStore RegisterInstance(
        string id,
        string accountId,
        string workspaceId,
        string versionId,
        IReadOnlyList<AgentPermission>? permissions = null,
        string? projectId = null)
    {
        lock (_gate)
        {
            _instances[id] = new RegisteredInstance(id, accountId, workspaceId, versionId, projectId, permissions ?? []);
        }

        return this;
    }

    public AgentExecutionResult SpawnAgent(JsonElement node, AgentExecuteRequest request)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextAgents.ValidateNode(node, "/nodes/0", diagnostics);
        // Completion is resolved before the diagnostics are checked, so even a validation failure
        // reports the node's completion mode.
        var completion = WorkflowVNextAgents.ResolveCompletion(node);
        if (diagnostics.Count > 0)
        {
            var diagnostic = diagnostics[0];
            // Only the first diagnostic decides the result. These two codes count as authorization
            // denials and every other code counts as a validation failure.
            var outcome = diagnostic.Code is "code_private_store" or "broad_client_profile" ? "denied" : "failed";
            return WorkflowVNextAgents.Fail("agent", outcome, diagnostic.Code, true, null, outcome == "denied" ? "authorization" : "validation", completion, false);
        }

        if (WorkflowVNextAgents.IsBroadClientProfile(request.Profile, null, request.ResourceKinds))
            return WorkflowVNextAgents.Fail("agent", "denied", "broad_client_profile", true, null, "authorization", completion, false);

        // Агент выбирается явно и работает только в перечисленных ресурсах текущей гостевой сессии.
        var projectId = WorkflowVNextAgents.StringProp(node, "projectId") ?? WorkflowVNextAgents.StringProp(node, "project") ?? request.ProjectId;
        var workspaceId = WorkflowVNextAgents.StringProp(node, "workspaceId") ?? WorkflowVNextAgents.StringProp(node, "workspace") ?? request.WorkspaceId;
        var targetId = WorkflowVNextAgents.StringProp(node, "targetId") ?? WorkflowVNextAgents.StringProp(node, "machine") ?? WorkflowVNextAgents.StringProp(node, "target");
        var providerAccountId = WorkflowVNextAgents.StringProp(node, "providerAccountId") ?? WorkflowVNextAgents.StringProp(node, "providerAccount") ?? WorkflowVNextAgents.StringProp(node, "provider");
        // Project, workspace and target are required. A provider account is optional and is
        // checked only when the node names one.
        if (string.IsNullOrWhiteSpace(projectId) || string.IsNullOrWhiteSpace(workspaceId) || string.IsNullOrWhiteSpace(targetId))
            return WorkflowVNextAgents.Fail("agent", "denied", "missing_enumerated_resource", true, null, "authorization", completion, false);

        var resources = new List<AgentResourceRef>
        {
            new("project", projectId!),
            new("workspace", workspaceId!),
            new("target", targetId!)
        };
        if (!string.IsNullOrWhiteSpace(providerAccountId)) resources.Add(new("provider-account", providerAccountId!));
        var authority = request.Authority ?? ClosedWorkflowVNextInputAuthority.Instance;
        // Resources are resolved in list order and the first one that is not Authorized stops the
        // spawn. Any state other than Foreign or Revoked is reported as unauthorized_resource.
        foreach (var resource in resources)
        {
            var resolution = authority.Resolve(request.AccountId, resource.Kind, resource.Id);
            if (resolution.State == WorkflowVNextInputRefState.Foreign)
                return WorkflowVNextAgents.Fail("agent", "denied", "foreign_resource", true, null, "authorization", completion, false);
            if (resolution.State == WorkflowVNextInputRefState.Revoked)
                return WorkflowVNextAgents.Fail("agent", "denied", "revoked_resource", true, null, "authorization", completion, false);
            if (resolution.State != WorkflowVNextInputRefState.Authorized)
                return WorkflowVNextAgents.Fail("agent", "denied", "unauthorized_resource", true, null, "authorization", completion, false);
        }

        // An input on the request wins over the node's own input.
        var input = FreezeInput(request.Input ?? (node.TryGetProperty("input", out var rawInput) ? rawInput : (JsonElement?)null));
        var authoritySnapshot = FreezeAuthority(request.AccountId, resources, WorkflowVNextAgents.ReadPermissions(node.TryGetProperty("permissions", out var permissions) ? permissions : default(JsonElement)));
        var timeoutMs = WorkflowVNextAgents.ResolveTimeoutMs(node);
        var now = request.Now;
        var handleId = NewHandle("wfsess_");
        // An agent session uses its handle id as its session id.
        var sessionId = handleId;
        var handle = new AgentHandleState(
            handleId,
            "agent",
            "running",
            completion,
            request.AccountId,
            sessionId,
            input,
            authoritySnapshot,
            default,
            default,
            default,
            default,
            null,
            now,
            now + timeoutMs,
            request.Causation?.Path ?? Array.Empty<string>(),
            request.Causation?.Depth ?? 0);
        // The handle is stored before the lost-result and timeout checks, because Mark and Timeout
        // look it up by id and would otherwise return unknown_handle.
        lock (_gate) _handles[handleId] = handle;

        if (request.ResultLost)
            return Mark(handleId, "outcome-unknown", "outcome-unknown", "outcome_unknown");

        // A timeout of zero or less marks the session timed-out at once, whatever the completion
        // mode.
        if (timeoutMs <= 0 || (now > 0 && now >= handle.DeadlineAt && completion == "sync"))
            return Timeout(handleId, now);

        if (completion == "async")
        {
            // Async sessions stay running. The caller later settles them through Complete,
            // Timeout, Cancel or OutcomeUnknown using the returned handle id.
            return new AgentExecutionResult(true, "agent", "success", "running", completion, HandleId: handleId, SessionId: sessionId,
                Output: HandleOutput(handleId, sessionId, "running"), InputSnapshot: input, AuthoritySnapshot: authoritySnapshot);
        }

        return Complete(handleId, HandleOutput(handleId, sessionId, "succeeded"), now);
    }

    public AgentExecutionResult InvokeSubWorkflow(JsonElement node, AgentExecuteRequest request)
    {
        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextAgents.ValidateNode(node, "/nodes/0", diagnostics);
        if (diagnostics.Count > 0) return WorkflowVNextAgents.Fail("sub-workflow", "failed", diagnostics[0].Code, true, null, "validation", "sync", false);
        if (WorkflowVNextAgents.IsBroadClientProfile(request.Profile, null, request.ResourceKinds))
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "broad_client_profile", true, null, "authorization", "sync", false);

        // The target is taken from subWorkflow, then instanceId, then versionId. The same value is
        // tried first as an instance id and then as a version id.
        var requestedVersion = WorkflowVNextAgents.StringProp(node, "subWorkflow") ?? WorkflowVNextAgents.StringProp(node, "instanceId") ?? WorkflowVNextAgents.StringProp(node, "versionId");
        var versionId = WorkflowVNextAgents.StringProp(node, "versionId");
        var instanceId = WorkflowVNextAgents.StringProp(node, "instanceId");
        RegisteredVersion? version = null;
        RegisteredInstance? instance = null;
        lock (_gate)
        {
            if (instanceId != null) _instances.TryGetValue(instanceId, out instance);
            else if (requestedVersion != null) _instances.TryGetValue(requestedVersion, out instance);
            // A found instance fixes the version through its own VersionId. The node's versionId
            // and the requested id are tried only when that gives nothing.
            if (instance != null) _versions.TryGetValue(instance.VersionId, out version);
            if (version == null && versionId != null) _versions.TryGetValue(versionId, out version);
            if (version == null && requestedVersion != null) _versions.TryGetValue(requestedVersion, out version);
        }

        if (version == null && instance == null)
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "unknown_subworkflow", true, null, "not-found", "sync", false);
        // The instance's account and workspace take precedence over the version's. The
        // null-forgiving operator holds because the check above rules out both being null.
        var accountId = instance?.AccountId ?? version!.AccountId;
        var workspaceId = instance?.WorkspaceId ?? version!.WorkspaceId;
        if (!string.Equals(accountId, request.AccountId, StringComparison.Ordinal))
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "foreign_workflow", true, null, "authorization", "sync", false);
        // The workspace must match only when the request names one.
        if (!string.IsNullOrWhiteSpace(request.WorkspaceId) && !string.Equals(workspaceId, request.WorkspaceId, StringComparison.Ordinal))
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "foreign_workflow", true, null, "authorization", "sync", false);

        var childId = instance?.Id ?? version!.Id;
        // With no causation given, the parent is treated as a root: depth 0 and an empty path.
        var parentCausation = request.Causation ?? new AgentCausation(request.ParentRunId, request.ParentNodeId, request.ParentVersionId, request.ParentInstanceId, 0, Array.Empty<string>(), request.CorrelationId);
        // A parent at depth 8 or more may not start another sub-workflow.
        if (parentCausation.Depth >= 8)
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "causation_depth", true, null, "rate-limit", "sync", false);

        // Both the instance id and the version id are checked, because both are appended to the
        // path below.
        if (parentCausation.Path.Contains(childId, StringComparer.Ordinal) || (version != null && parentCausation.Path.Contains(version.Id, StringComparer.Ordinal)))
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "subworkflow_cycle", true, null, "validation", "sync", false);

        lock (_gate)
        {
            // The rate window is shared by the whole store, not kept per account. For example, at
            // now = 100000 entries older than 40000 are dropped. If 32 or more remain, the call is
            // refused.
            const long rateWindowMs = 60_000;
            const int rateLimit = 32;
            _invocations.RemoveAll(item => item < request.Now - rateWindowMs);
            if (_invocations.Count >= rateLimit)
                return WorkflowVNextAgents.Fail("sub-workflow", "denied", "rate_limited", true, null, "rate-limit", "sync", true);
            // The slot is taken before the permission checks below, so a call denied there still
            // counts against the window.
            _invocations.Add(request.Now);
        }

        // The instance's permissions replace the version's only when the instance lists at least
        // one. An instance whose version is not registered keeps its own empty list.
        var childPermissions = instance?.Permissions is { Count: > 0 } instancePermissions ? instancePermissions : version?.Permissions ?? instance!.Permissions;
        var parentPermissions = request.ParentPermissions ?? Array.Empty<AgentPermission>();
        // An empty child permission list skips the grant check.
        if (childPermissions.Count > 0 && !WorkflowVNextAgents.ChildPermissionsGranted(parentPermissions, [.. childPermissions]))
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "permission_denied", true, null, "authorization", "sync", false);
        // A broad permission on either side is refused even after the grant check has passed.
        if (parentPermissions.Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name)) ||
            childPermissions.Any(item => WorkflowVNextAgents.IsBroadPermission(item.Name)))
            return WorkflowVNextAgents.Fail("sub-workflow", "denied", "broad_client_profile", true, null, "authorization", "sync", false);

        var rawInput = request.Input ?? (node.TryGetProperty("input", out var inputElement) ? inputElement : default);
        JsonElement? input = FreezeInput(rawInput);
        // The child graph evaluates the raw input rather than the frozen snapshot. A redacted
        // result then replaces the snapshot.
        if (version?.Graph is { ValueKind: JsonValueKind.Object } childGraph)
        {
            var evaluation = WorkflowVNextInputs.EvaluateRun(childGraph, null, rawInput, request.AccountId, request.Authority);
            if (!evaluation.Ok)
                return WorkflowVNextAgents.Fail("sub-workflow", "failed", evaluation.Diagnostics[0].Code, true, null, "validation", "sync", false);
            if (evaluation.Redacted is { } redacted) input = redacted;
        }

        var causation = WorkflowVNextAgents.NextCausation(parentCausation, childId, request.ParentRunId, request.ParentNodeId);
        if (version != null)
            causation = WorkflowVNextAgents.NextCausation(causation, version.Id, request.ParentRunId, request.ParentNodeId);
        var causationSnapshot = CausationJson(causation);
        var runId = NewHandle("wrun_");
        // Without a registered output, the result echoes the frozen input snapshot.
        var output = version?.Output ?? input;
        var handleId = NewHandle("wfinv_");
        // Sub-workflow handles are stored already succeeded. Their authority snapshot lists no
        // resources, only the intersection of parent and child permissions.
        var handle = new AgentHandleState(
            handleId,
            "sub-workflow",
            "succeeded",
            WorkflowVNextAgents.ResolveCompletion(node),
            request.AccountId,
            null,
            input,
            FreezeAuthority(request.AccountId, Array.Empty<AgentResourceRef>(), WorkflowVNextAgents.IntersectPermissions(parentPermissions, childPermissions)),
            default,
            output,
            default,
            "success",
            null,
            request.Now,
            request.Now + WorkflowVNextAgents.ResolveTimeoutMs(node),
            causation.Path,
            causation.Depth);
        lock (_gate) _handles[handleId] = handle;
        if (request.ResultLost) return Mark(handleId, "outcome-unknown", "outcome-unknown", "outcome_unknown");

        // The run id appears only in this result. The handle does not keep it.
        return new AgentExecutionResult(true, "sub-workflow", "success", "succeeded", handle.Completion,
            HandleId: handleId, ChildRunId: runId, VersionId: version?.Id, InstanceId: instance?.Id, Output: output,
            InputSnapshot: input, AuthoritySnapshot: handle.AuthoritySnapshot, Causation: causationSnapshot);
    }

    public AgentExecutionResult Cancel(string handleId, long now)
    {
        lock (_gate)
        {
            if (!_handles.TryGetValue(handleId, out var handle))
                return WorkflowVNextAgents.Fail("agent", "failed", "unknown_handle", true, null, "not-found", "sync", false);
            // A handle that already succeeded is returned unchanged instead of being marked
            // cancelled.
            if (handle.Outcome == "success")
                return ToResult(handle);
        }

        return Mark(handleId, "cancelled", "cancelled", "cancelled", now);
    }

    public AgentExecutionResult Timeout(string handleId, long now) => Mark(handleId, "timed-out", "timed-out", "agent_timeout", now);

    public AgentExecutionResult ReportProgress(string handleId, int percent, string? message, long now)
    {
        lock (_gate)
        {
            if (!_handles.TryGetValue(handleId, out var handle))
                return WorkflowVNextAgents.Fail("agent", "failed", "unknown_handle", true, null, "not-found", "sync", false);
            // Progress is ignored for a handle that has a non-success outcome and is no longer
            // running. Running and succeeded handles still accept it.
            if (handle.Outcome is not null and not "success" && handle.Status != "running")
                return ToResult(handle);
            var progress = WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                // Percent is clamped, so 150 is stored as 100 and -5 as 0. A blank message is left
                // out.
                writer.WriteNumber("percent", Math.Clamp(percent, 0, 100));
                if (!string.IsNullOrWhiteSpace(message)) writer.WriteString("message", message);
                writer.WriteNumber("at", now);
                writer.WriteEndObject();
            });
            handle = handle with { Progress = progress };
            _handles[handleId] = handle;
            return ToResult(handle);
        }
    }

    public AgentExecutionResult Complete(string handleId, JsonElement output, long now)
    {
        lock (_gate)
        {
            if (!_handles.TryGetValue(handleId, out var handle))
                return WorkflowVNextAgents.Fail("agent", "failed", "unknown_handle", true, null, "not-found", "sync", false);
            // A handle that already timed out or was cancelled is returned unchanged instead of
            // being marked succeeded.
            if (handle.Outcome is "timed-out" or "cancelled")
                return ToResult(handle);
            // The output is cloned so it outlives the caller's document.
            handle = handle with { Status = "succeeded", Outcome = "success", Output = output.Clone() };
            _handles[handleId] = handle;
            return ToResult(handle);
        }
    }

    public AgentExecutionResult OutcomeUnknown(string handleId, long now) => Mark(handleId, "outcome-unknown", "outcome-unknown", "outcome_unknown", now);

    private AgentExecutionResult Mark(string handleId, string status, string outcome, string reason, long now = 0)
    {
        lock (_gate)
        {
            if (!_handles.TryGetValue(handleId, out var handle))
                return WorkflowVNextAgents.Fail("agent", "failed", "unknown_handle", true, null, "not-found", "sync", false);
            // Maps the outcome to the error kind carried by the typed error. Any outcome not
            // listed here becomes "execution".
            var error = outcome switch { "outcome-unknown" => "outcome-unknown", "timed-out" => "timeout", "cancelled" => "cancelled", _ => "execution" };
            handle = handle with
            {
                Status = status,
                Outcome = outcome,
                Reason = reason,
                // Уход сессии не переносит сентинелы наружу; кроме outcome и причины возвращается только типизированная ошибка. (req-retry-001)
                Error = WorkflowVNextAgents.TypedError(error, reason, outcome, false, "node")
            };
            _handles[handleId] = handle;
            return ToResult(handle);
        }
    }

    /// <summary>
    /// Ok is true for every stored handle, so callers read failure from Outcome and Status. A null
    /// outcome is reported as "success".
    /// </summary>
    private static AgentExecutionResult ToResult(AgentHandleState handle) => new(
        true,
        handle.Kind,
        handle.Outcome ?? "success",
        handle.Status,
        handle.Completion,
        handle.Reason,
        handle.HandleId,
        handle.SessionId,
        Output: handle.Output,
        Error: handle.Error,
        InputSnapshot: handle.InputSnapshot,
        AuthoritySnapshot: handle.AuthoritySnapshot,
        Progress: handle.Progress);

    /// <summary>
    /// Only object inputs are kept. Null, missing, array or scalar input becomes an empty "values"
    /// object.
    /// </summary>
    private static JsonElement FreezeInput(JsonElement? input) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        writer.WriteBoolean("immutable", true);
        writer.WriteString("redaction", "none-required");
        writer.WritePropertyName("values");
        if (input is { ValueKind: JsonValueKind.Object } inputValue) inputValue.WriteTo(writer);
        else { writer.WriteStartObject(); writer.WriteEndObject(); }
        writer.WriteEndObject();
    });

    private static JsonElement FreezeAuthority(string accountId, IReadOnlyList<AgentResourceRef> resources, IReadOnlyList<AgentPermission> permissions) =>
        WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteBoolean("immutable", true);
            writer.WriteString("accountId", accountId);
            writer.WritePropertyName("resources");
            writer.WriteStartArray();
            foreach (var resource in resources)
            {
                writer.WriteStartObject();
                writer.WriteString("kind", resource.Kind);
                writer.WriteString("id", resource.Id);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WritePropertyName("permissions");
            writer.WriteStartArray();
            foreach (var permission in permissions)
            {
                writer.WriteStartObject();
                writer.WriteString("name", permission.Name);
                if (permission.Scope != null) writer.WriteString("scope", permission.Scope);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        });

    private static JsonElement CausationJson(AgentCausation causation) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        if (causation.ParentRunId != null) writer.WriteString("parentRunId", causation.ParentRunId);
        if (causation.ParentNodeId != null) writer.WriteString("parentNodeId", causation.ParentNodeId);
        writer.WriteNumber("depth", causation.Depth);
        writer.WritePropertyName("path");
        writer.WriteStartArray();
        foreach (var entry in causation.Path) writer.WriteStringValue(entry);
        writer.WriteEndArray();
        if (causation.CorrelationId != null) writer.WriteString("correlationId", causation.CorrelationId);
        writer.WriteEndObject();
    });

    private static JsonElement HandleOutput(string handleId, string sessionId, string status) => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        writer.WriteString("handleId", handleId);
        writer.WriteString("sessionId", sessionId);
        writer.WriteString("status", status);
        writer.WriteEndObject();
    });

    private string NewHandle(string prefix)
    {
        // One counter serves every prefix, so ids are unique across kinds. The first id is
        // "wfsess_00000001", and past 99999999 the number simply grows longer.
        lock (_gate) return prefix + (++_seq).ToString("D8");
    }

    private sealed record RegisteredVersion(
        string Id,
        string AccountId,
        string WorkspaceId,
        string? ProjectId,
        JsonElement? Graph,
        IReadOnlyList<AgentPermission> Permissions,
        JsonElement? Output);

    private sealed record RegisteredInstance(
        string Id,
        string AccountId,
        string WorkspaceId,
        string VersionId,
        string? ProjectId,
        IReadOnlyList<AgentPermission> Permissions);

    /// <summary>
    /// Snapshot elements in this record are shared with every result built from it.
    /// </summary>
    public sealed record AgentHandleState(
        string HandleId,
        string Kind,
        string Status,
        string Completion,
        string AccountId,
        string? SessionId,
        JsonElement? InputSnapshot,
        JsonElement? AuthoritySnapshot,
        JsonElement? Progress,
        JsonElement? Output,
        JsonElement? Error,
        string? Outcome,
        string? Reason,
        long CreatedAt,
        long DeadlineAt,
        IReadOnlyList<string> Path,
        int Depth);
}
