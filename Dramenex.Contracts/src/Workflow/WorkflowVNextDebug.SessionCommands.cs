/*
 * Holds the names, limits and a pure state machine for debugging a workflow run: command names,
 * session states, run kinds, node-kind sets and error codes. Apply reconciles a session against
 * the command (run cancellation, an expired lease), Evaluate routes the command to one evaluator
 * that returns a Fail or Ok decision, and Reduce copies an Ok decision into a new session record.
 * Read commands never change the session, and replay commands are gated by an idempotency
 * classification and a deterministic confirmation token. Runtime values shown to a debugger pass
 * through redaction bounded by size, depth and count. No method here reads a clock; time comes
 * only from command.Now.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public static class WorkflowVNextDebug
{
    /// <summary>
    /// Written as the AuditEvent of every audited Ok decision; failed and unaudited decisions carry
    /// null instead.
    /// </summary>
    public const string EventType = "dramenex.workflow.vnext.run.updated";
    /// <summary>
    /// Topic placed on the subscription that a subscribe command returns.
    /// </summary>
    public const string WakeTopic = "workflow.vnext.debug";
    public const string Channel = "debug";
    /// <summary>
    /// Prefix that EncodeCursor writes and TryDecodeCursor requires, compared ordinally.
    /// </summary>
    public const string CursorPrefix = "wdbgcur_";
    public const string ConfirmationPrefix = "wdbgwarn_";
    /// <summary>
    /// Lease length that Reduce adds to command.Now on a non-idempotent attach or on a heartbeat,
    /// so Now and LeaseExpiresAt must use this same unit; a Now of 1_000_000 gives a lease ending
    /// at 1_060_000.
    /// </summary>
    public const long DefaultLeaseMs = 60_000;
    public const string DefaultApplicationId = "app.dramenex-workflow-designer";

    /// <summary>
    /// Full list of accepted command names; Evaluate rejects any kind not in it before anything
    /// else runs.
    /// </summary>
    public static readonly IReadOnlyList<string> Commands =
    [
        "enable-debug","disable-debug","attach","detach","pause-before-node","clear-pause-before-node",
        "resume","step","inspect","subscribe","rerun-node","resume-checkpoint",
        "enable-production-interactive","cancel-debug","heartbeat"
    ];

    /// <summary>
    /// Must stay below Commands, because static readonly fields are initialised in textual order
    /// and Commands would still be null here otherwise. Matching is ordinal, so case must agree
    /// exactly.
    /// </summary>
    public static readonly IReadOnlySet<string> CommandSet = new HashSet<string>(Commands, StringComparer.Ordinal);

    /// <summary>
    /// Built from the const names declared below. Consts are compile-time values, so their later
    /// position does not matter, unlike for static readonly fields.
    /// </summary>
    public static readonly IReadOnlyList<string> SessionStates =
    [
        Detached, Attached, Paused, Stepping, Disconnected, TimedOut, Cancelled
    ];

    public static readonly IReadOnlySet<string> SessionStateSet = new HashSet<string>(SessionStates, StringComparer.Ordinal);

    public static readonly IReadOnlyList<string> RunKinds = [Draft, Test, Production];

    /// <summary>
    /// Used by InteractiveMode, so an owned draft or test session reports interactive mode on a
    /// repeat attach even when its stored mode is read-only.
    /// </summary>
    public static readonly IReadOnlySet<string> DraftOrTest = new HashSet<string>(StringComparer.Ordinal)
        { Draft, Test };

    /// <summary>
    /// Evaluate handles these before its cancelled-session checks, so inspect and subscribe still
    /// work on a cancelled session and never change it.
    /// </summary>
    public static readonly IReadOnlySet<string> ReadCommands = new HashSet<string>(StringComparer.Ordinal)
        { Inspect, Subscribe };

    public static readonly IReadOnlySet<string> BreakpointCommands = new HashSet<string>(StringComparer.Ordinal)
        { PauseBeforeNode, ClearPauseBeforeNode };

    public static readonly IReadOnlySet<string> ControlCommands = new HashSet<string>(StringComparer.Ordinal)
        { Attach, Detach, PauseBeforeNode, ClearPauseBeforeNode, Resume, Step, RerunNode, ResumeCheckpoint, Heartbeat };

    /// <summary>
    /// Node kinds that Classify reports as idempotent. These sets are checked in order (idempotent,
    /// then none, then unsafe), so a kind listed in more than one is decided by the earliest set.
    /// </summary>
    public static readonly IReadOnlySet<string> IdempotentNodeKinds = new HashSet<string>(StringComparer.Ordinal)
        { "condition", "log", "map", "filter", "variable", "initialize", "business-validation" };

    /// <summary>
    /// Kinds that Classify reports as 'none', which needs no confirmation.
    /// </summary>
    public static readonly IReadOnlySet<string> NoneEffectNodeKinds = new HashSet<string>(StringComparer.Ordinal)
        { "wait", "human-approval", "human-choice" };

    /// <summary>
    /// A non-null kind listed in none of the three sets also ends as unsafe in Classify; a null
    /// kind ends as unknown.
    /// </summary>
    public static readonly IReadOnlySet<string> UnsafeNodeKinds = new HashSet<string>(StringComparer.Ordinal)
        { "http-request", "mcp-tool", "filesystem", "target-command", "agent", "sub-workflow", "custom-code", "emit-event", "notify" };

    public const string EnableDebug = "enable-debug";
    public const string DisableDebug = "disable-debug";
    public const string Attach = "attach";
    public const string Detach = "detach";
    public const string PauseBeforeNode = "pause-before-node";
    public const string ClearPauseBeforeNode = "clear-pause-before-node";
    public const string Resume = "resume";
    public const string Step = "step";
    public const string Inspect = "inspect";
    public const string Subscribe = "subscribe";
    public const string RerunNode = "rerun-node";
    public const string ResumeCheckpoint = "resume-checkpoint";
    public const string EnableProductionInteractive = "enable-production-interactive";
    public const string CancelDebug = "cancel-debug";
    public const string Heartbeat = "heartbeat";

    public const string Detached = "detached";
    public const string Attached = "attached";
    public const string Paused = "paused";
    public const string Stepping = "stepping";
    public const string Disconnected = "disconnected";
    public const string TimedOut = "timed-out";
    public const string Cancelled = "cancelled";

    public const string Draft = "draft";
    public const string Test = "test";
    public const string Production = "production";

    public const string ReadOnly = "read-only";
    public const string Interactive = "interactive";

    // error codes
    public const string UnknownCommand = "unknown_debug_command";
    public const string DebugNotEnabled = "debug_not_enabled";
    public const string ProductionReadonly = "production_readonly";
    public const string InteractiveForbidden = "interactive_debug_forbidden";
    public const string UnsafeTarget = "unsafe_debug_target";
    public const string SideEffectConfirmationRequired = "side_effect_confirmation_required";
    public const string StepNotSupported = "step_not_supported";
    public const string DebuggerConflict = "debugger_conflict";
    public const string SessionTimeout = "debug_session_timeout";
    public const string DebugDisconnected = "debug_disconnected";
    public const string ServiceNotSteppable = "service_activation_not_steppable";
    public const string UpdateConflict = "debug_update_conflict";
    public const string DebugCancelled = "debug_cancelled";
    public const string MissingNode = "missing_debug_node";
    public const string NotAttached = "debug_not_attached";
    public const string WaitOrHumanNotSteppable = "wait_or_human_not_steppable";

    /// <summary>
    /// Null-tolerant ordinal lookup: 'Attach' with a capital letter is not a command.
    /// </summary>
    public static bool IsCommand(string value) => value is not null && CommandSet.Contains(value);
    public static bool IsSessionState(string value) => value is not null && SessionStateSet.Contains(value);

    /// <summary>
    /// Maps free-form run kinds onto draft, test or production, defaulting to production. Substring
    /// matching ignores case and draft is tested first: 'Draft-Test-1' gives draft and 'unit-TEST'
    /// gives test. Both 'prod' and 'Production' (not an exact ordinal match) end as production
    /// through the fallback.
    /// </summary>
    public static string NormalizeRunKind(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return Production;
        if (value.Contains(Draft, StringComparison.OrdinalIgnoreCase)) return Draft;
        if (value.Contains(Test, StringComparison.OrdinalIgnoreCase)) return Test;
        return RunKinds.Contains(value) ? value : Production;
    }

    /// <summary>
    /// Starts a session detached, read-only, not debug-enabled and without breakpoints. A null or
    /// unrecognised run kind becomes production, which then needs interactive permission before
    /// debug can be enabled.
    /// </summary>
    public static WorkflowVNextDebugSession Create(
        string runId, string? runKind = null, int graphRevision = 1,
        string? instanceId = null, string? workspaceId = null) =>
        new(runId, NormalizeRunKind(runKind), DebugEnabled: false, InteractiveVisible: false,
            ObservationMode: ReadOnly, State: Detached, DebuggerId: null, LeaseExpiresAt: null,
            PauseBeforeNodeIds: Array.Empty<string>(), GraphRevision: graphRevision,
            LastCommandId: null, InstanceId: instanceId, WorkspaceId: workspaceId);

    /// <summary>
    /// Format is prefix, number, colon, id: createdAt 1700 and id 'evt9' give 'wdbgcur_1700:evt9'.
    /// The id may itself contain colons, because decoding splits at the first one.
    /// </summary>
    public static string EncodeCursor(long createdAt, string id) => $"{CursorPrefix}{createdAt}:{id}";

    /// <summary>
    /// Out values are assigned first because C# requires them on every return path. Decoding fails
    /// when the prefix is missing, when the colon is missing or comes first, when the number part
    /// does not parse as a long, or when nothing follows the colon. 'wdbgcur_42:a:b' decodes to 42
    /// and 'a:b'.
    /// </summary>
    public static bool TryDecodeCursor(string? cursor, out long createdAt, out string id)
    {
        createdAt = 0; id = "";
        if (string.IsNullOrWhiteSpace(cursor) || !cursor.StartsWith(CursorPrefix, StringComparison.Ordinal))
            return false;
        var rest = cursor[CursorPrefix.Length..];
        var split = rest.IndexOf(':');
        if (split <= 0) return false;
        if (!long.TryParse(rest[..split], out createdAt)) return false;
        id = rest[(split + 1)..];
        return id.Length > 0;
    }

    /// <summary>
    /// Binds a confirmation to the run, node, classification and effect status. The seed joins them
    /// with colons, using '_' for a missing node and 'none' for a missing status, and is hashed
    /// with SHA-256. The first 8 bytes become 16 lowercase hex characters after the prefix. The
    /// same inputs always yield the same token, so a client can echo back the one it received; a
    /// change to any of the four inputs gives a different token.
    /// </summary>
    public static string ConfirmationToken(string runId, string? nodeId, string classification, string? effectStatus)
    {
        var seed = $"{runId}:{nodeId ?? "_"}:{classification}:{effectStatus ?? "none"}";
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        return ConfirmationPrefix + Convert.ToHexString(hash.AsSpan(0, 8)).ToLowerInvariant();
    }

    /// <summary>
    /// Idempotency classification. HTTP GET/HEAD treated idempotent; unsafe and unknown outcomes require confirmation.
    /// </summary>
    public static WorkflowVNextIdempotencyAnalysis AnalyzeIdempotency(
        string runId, string? nodeId, string? nodeKind, string? httpMethod,
        string? effectStatus, string? attemptState)
    {
        // Only the unsafe and unknown classifications require confirmation and forbid silent
        // replay; idempotent and none do not.
        var classification = Classify(nodeKind, httpMethod, effectStatus, attemptState);
        var confirm = classification is "unsafe" or "unknown";
        // A token is produced for every classification, but EvaluateReplay compares it only when
        // confirmation is required.
        var token = ConfirmationToken(runId, nodeId, classification, effectStatus);
        var warning = classification switch
        {
            "unsafe" => "Re-running this node may repeat non-idempotent side effects. Confirm to proceed; the action is audited.",
            "unknown" => "This node has an unknown side-effect outcome. Confirm before replay; silent replay is forbidden.",
            "idempotent" => "Replay is classified idempotent and is still audited.",
            _ => "No side-effect replay is implied."
        };
        return new WorkflowVNextIdempotencyAnalysis(classification, confirm, warning, token, ReplaySilentForbidden: confirm);
    }

    /// <summary>
    /// Each snapshot is passed to WorkflowVNextLogs.RedactSnapshot. The returned code is 'redacted'
    /// when ContainsSecret flags the raw JSON text of any input, otherwise 'none-required'; a null
    /// input counts as holding no secret.
    /// </summary>
    public static WorkflowVNextDebugInspect InspectRedacted(
        JsonElement? values, JsonElement? variables, JsonElement? ports)
    {
        var redactedValues = WorkflowVNextLogs.RedactSnapshot(values);
        var redactedVars = WorkflowVNextLogs.RedactSnapshot(variables);
        var redactedPorts = WorkflowVNextLogs.RedactSnapshot(ports);
        var redactionCode = ContainsSecretPayload(values) || ContainsSecretPayload(variables) || ContainsSecretPayload(ports)
            ? "redacted"
            : "none-required";
        return new WorkflowVNextDebugInspect(redactedValues, redactedVars, redactedPorts, redactionCode);
    }

    /// <summary>Return a size-bounded copy of runtime data with secrets and forbidden fields removed.</summary>
    public static WorkflowVNextDebugSafeValue RedactRuntimeValue(JsonElement? value)
    {
        // A missing value yields a null value with 'none-required'.
        if (value is not { } source) return new(null, "none-required");
        var state = new RuntimeValueRedactionState();
        using var stream = new MemoryStream();
        // The writer has its own using block so it is disposed, and therefore flushed, before
        // stream.Length is read; reading the length earlier could miss buffered bytes.
        using (var writer = new Utf8JsonWriter(stream))
            WriteRuntimeValue(writer, source, 0, state);
        // The limit applies to the already trimmed copy: anything above 16,384 bytes is dropped
        // whole as 'withheld' rather than cut.
        if (stream.Length > MaxRuntimeValueBytes)
            return new(null, "withheld");
        // The copy is parsed back and its root cloned, so the returned element stays valid after
        // this document is disposed.
        using var document = JsonDocument.Parse(stream.ToArray());
        return new(document.RootElement.Clone(), state.Redacted ? "redacted" : "none-required");
    }

    /// <summary>
    /// Bounds used by the runtime-value walk: 16 KiB of output, 256 visited elements, depth 8 below
    /// the root, 64 entries per object or array, and 1000 characters per string.
    /// </summary>
    private const int MaxRuntimeValueBytes = 16 * 1024;
    private const int MaxRuntimeValueNodes = 256;
    private const int MaxRuntimeValueDepth = 8;
    private const int MaxRuntimeCollectionItems = 64;
    private const int MaxRuntimeStringLength = 1000;

    /// <summary>
    /// Shared by the whole recursive walk. Nodes counts every element visited, including ones
    /// replaced by placeholders. Redacted records that anything was removed, cut or replaced.
    /// </summary>
    private sealed class RuntimeValueRedactionState
    {
        public int Nodes { get; set; }
        public bool Redacted { get; set; }
    }

    /// <summary>
    /// Recursively writes a trimmed copy of value; depth is 0 at the root and grows by one for each
    /// object or array level.
    /// </summary>
    private static void WriteRuntimeValue(Utf8JsonWriter writer, JsonElement value, int depth, RuntimeValueRedactionState state)
    {
        // The count rises before the limit test, so the 257th element visited, or any element at
        // depth 9, becomes the string '[omitted]' and its children are never visited.
        state.Nodes++;
        if (state.Nodes > MaxRuntimeValueNodes || depth > MaxRuntimeValueDepth)
        {
            state.Redacted = true;
            writer.WriteStringValue("[omitted]");
            return;
        }
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                var objectItems = 0;
                foreach (var property in value.EnumerateObject())
                {
                    // Checked before each property: after 64 written properties, or once the
                    // shared count has reached 256, a single '_omitted' property marks the cut and
                    // the remaining properties are skipped.
                    if (objectItems >= MaxRuntimeCollectionItems || state.Nodes >= MaxRuntimeValueNodes)
                    {
                        state.Redacted = true;
                        writer.WriteString("_omitted", "additional values omitted");
                        break;
                    }
                    // A property whose name is a forbidden error field or is flagged as secret is
                    // dropped along with its value, and it does not count toward the 64.
                    if (WorkflowVNextOutcomes.IsForbiddenErrorField(property.Name) || WorkflowVNextLogs.ContainsSecret(property.Name))
                    {
                        state.Redacted = true;
                        continue;
                    }
                    // A name longer than 128 characters is cut to 128, and its value is still
                    // written.
                    writer.WritePropertyName(property.Name.Length <= 128 ? property.Name : property.Name[..128]);
                    if (property.Name.Length > 128) state.Redacted = true;
                    WriteRuntimeValue(writer, property.Value, depth + 1, state);
                    objectItems++;
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                var arrayItems = 0;
                foreach (var item in value.EnumerateArray())
                {
                    // Same limits as for objects, but the marker is appended as a string element
                    // of the array.
                    if (arrayItems >= MaxRuntimeCollectionItems || state.Nodes >= MaxRuntimeValueNodes)
                    {
                        state.Redacted = true;
                        writer.WriteStringValue("[additional values omitted]");
                        break;
                    }
                    WriteRuntimeValue(writer, item, depth + 1, state);
                    arrayItems++;
                }
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                var text = value.GetString() ?? "";
                // A string flagged by ContainsSecret is replaced whole; any other string longer
                // than 1000 characters keeps only its first 1000.
                if (WorkflowVNextLogs.ContainsSecret(text))
                {
                    state.Redacted = true;
                    writer.WriteStringValue("[redacted]");
                }
                else
                {
                    if (text.Length > MaxRuntimeStringLength) { text = text[..MaxRuntimeStringLength]; state.Redacted = true; }
                    writer.WriteStringValue(text);
                }
                break;
            // Scalars are copied unchanged.
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
            case JsonValueKind.Null:
                value.WriteTo(writer);
                break;
            // Any other kind, such as an Undefined element, is written as null and marked
            // redacted.
            default:
                state.Redacted = true;
                writer.WriteNullValue();
                break;
        }
    }

    /// <summary>
    /// Tests the serialised text of the whole element at once, so a secret in any nested key or
    /// value counts.
    /// </summary>
    private static bool ContainsSecretPayload(JsonElement? value) =>
        value.HasValue && WorkflowVNextLogs.ContainsSecret(value.Value.GetRawText());

    /// <summary>
    /// Pure reducer entry point: evaluate then, when approved and not idempotent, reduce state.
    /// No I/O.
    /// </summary>
    public static WorkflowVNextDebugApplyResult Apply(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Reconcile runs here and again inside Evaluate; a second run on its own output returns it
        // unchanged, so both runs agree. Returning the reconciled session on failure keeps a
        // timeout or cancellation recorded even when the command is rejected.
        var reconciled = Reconcile(session, command);
        var decision = Evaluate(reconciled, command);
        if (!decision.Ok)
            return new WorkflowVNextDebugApplyResult(reconciled, decision);
        // An idempotent decision skips Reduce, so only LastCommandId and LastWarning change;
        // state, owner and lease stay as they were. For example, a repeat attach by the current
        // owner does not extend the lease, while a heartbeat does because it is never idempotent.
        if (decision.Idempotent)
            return new WorkflowVNextDebugApplyResult(
                reconciled with { LastCommandId = command.CommandId ?? reconciled.LastCommandId, LastWarning = decision.Analysis?.Warning ?? reconciled.LastWarning },
                decision);
        return new WorkflowVNextDebugApplyResult(Reduce(reconciled, command, decision), decision);
    }

    public static WorkflowVNextDebugDecision Evaluate(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Unknown kinds are rejected before reconciling, so the error reports the session state as
        // the caller gave it.
        if (!IsCommand(command.Kind))
            return Fail(session, command, UnknownCommand, "Unknown debug command '" + command.Kind + "'.", "/command");

        var reconciled = Reconcile(session, command);
        // Read commands are evaluated before the cancelled checks and always succeed as
        // idempotent.
        if (ReadCommands.Contains(command.Kind))
            return EvaluateRead(reconciled, command);

        // Once a session is cancelled, only cancel-debug and disable-debug are evaluated further,
        // and every other write command fails here. Reconcile turns a run-cancelled command into a
        // cancelled session, so this also covers commands sent after the run itself was cancelled.
        if (reconciled.State == Cancelled && command.Kind != CancelDebug && command.Kind != DisableDebug)
            return Fail(reconciled, command, DebugCancelled, "Debug session is cancelled.", "/command");

        var runCancelled = command.RunCancelled && command.Kind is not (CancelDebug or DisableDebug or Detach or Inspect or Subscribe);
        if (runCancelled)
            return Fail(reconciled, command, DebugCancelled, "The run is cancelled; debug control is closed.", "/command");

        // Each command kind has one evaluator; rerun-node and resume-checkpoint share the replay
        // checks.
        return command.Kind switch
        {
            EnableDebug => EvaluateEnable(reconciled, command),
            DisableDebug => EvaluateDisable(reconciled, command),
            EnableProductionInteractive => EvaluateProductionInteractive(reconciled, command),
            Attach => EvaluateAttach(reconciled, command),
            Detach => EvaluateDetach(reconciled, command),
            PauseBeforeNode => EvaluatePauseBefore(reconciled, command),
            ClearPauseBeforeNode => EvaluateClearPause(reconciled, command),
            Resume => EvaluateResume(reconciled, command),
            Step => EvaluateStep(reconciled, command),
            RerunNode => EvaluateReplay(reconciled, command),
            ResumeCheckpoint => EvaluateReplay(reconciled, command),
            CancelDebug => EvaluateCancel(reconciled, command),
            Heartbeat => EvaluateHeartbeat(reconciled, command),
            _ => Fail(reconciled, command, UnknownCommand, "Unknown debug command '" + command.Kind + "'.", "/command"),
        };
    }

    /// <summary>Apply lease expiry and crash disconnect before evaluating a command.</summary>
    public static WorkflowVNextDebugSession Reconcile(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // A cancelled session is final here: it neither times out nor changes on later reconciles.
        if (session.State == Cancelled) return session;
        // Run cancellation takes precedence over everything else and drops the owner and the
        // lease.
        if (command.RunCancelled)
            return session with { State = Cancelled, DebuggerId = null, LeaseExpiresAt = null };

        // An owned session whose lease has passed becomes timed-out and keeps its owner and lease
        // for the record. A Now of zero or less never expires a lease. With a lease of 1_060_000,
        // a Now of 1_060_001 times out, but a Now equal to the lease does not.
        if (session.State is Attached or Paused or Stepping && session.LeaseExpiresAt is { } leaseExpires &&
            command.Now > 0 && command.Now > leaseExpires)
        {
            return session with
            {
                State = TimedOut,
                DebuggerId = session.DebuggerId,
                LeaseExpiresAt = leaseExpires
            };
        }
        return session;
    }

    /// <summary>
    /// Durable boundary for pause/step: waiting/parked/completed attempt state OR post-node quiescence
    /// (caller set AtDurableBoundary). Never true while a node is mid-execution or non-quiescent.
    /// </summary>
    public static bool IsDurableDebugBoundary(string? attemptState, bool atDurableBoundary, bool inFlight)
    {
        // Checked in this order: in-flight work or a 'running' attempt is never a boundary, an
        // attempt state the lifecycle treats as durable always is, and otherwise the caller's flag
        // decides. A null attempt state with atDurableBoundary true therefore returns true.
        if (inFlight) return false;
        if (attemptState == "running") return false;
        if (attemptState is not null && WorkflowVNextLifecycle.IsDurableBoundary(attemptState)) return true;
        return atDurableBoundary;
    }

    /// <summary>
    /// Inspect returns redacted copies of the command's values, variables and ports and leaves the
    /// session untouched.
    /// </summary>
    private static WorkflowVNextDebugDecision EvaluateRead(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        if (command.Kind == Inspect)
        {
            var inspect = InspectRedacted(command.Values, command.Variables, command.Ports);
            return Ok(session, command, session.State, idempotent: true, inspect: inspect);
        }
        // Without a stored history cursor, a new cursor is built from command.Now and the run id,
        // so subscribes sent at different times can get different cursors.
        var cursor = session.HistoryCursor ?? EncodeCursor(command.Now, session.RunId);
        var sub = new WorkflowVNextDebugSubscription(cursor, WakeTopic, true);
        return Ok(session, command, session.State, idempotent: true, subscription: sub);
    }

    private static WorkflowVNextDebugDecision EvaluateEnable(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // A kind carried on the command overrides the session's kind, and Reduce persists it,
        // except that a production session stays production.
        var kind = session.RunKind == Production ? Production : NormalizeRunKind(command.RunKind ?? session.RunKind);
        // Production needs InteractivePermission even for a repeat; a session that is already
        // enabled, interactive and visible then succeeds as idempotent.
        if (kind == Production)
        {
            if (!command.InteractivePermission)
                return Fail(session, command, ProductionReadonly,
                    "Production runs are read-only by default. Enabling interactive debug requires permission.", "/command");
            if (session.DebugEnabled && session.ObservationMode == Interactive && session.InteractiveVisible)
                return Ok(session, command, session.State, idempotent: true, visible: true, mode: Interactive);
            // A non-idempotent enable targets Detached. Reduce keeps the debugger id and lease,
            // since only attach, detach, disable and cancel change those fields.
            return Ok(session, command, Detached, idempotent: false, visible: true, mode: Interactive, audit: true);
        }
        // For draft and test runs, visibility is not part of the idempotence check.
        if (session.DebugEnabled && session.ObservationMode == Interactive)
            return Ok(session, command, session.State, idempotent: true, visible: true, mode: Interactive);
        return Ok(session, command, Detached, idempotent: false, visible: true, mode: Interactive, audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateDisable(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Idempotent only when debug is already off, the session detached and read-only. Any other
        // session, a cancelled one included, moves to Detached with breakpoints cleared, and
        // Reduce drops the owner and the lease.
        if (!session.DebugEnabled && session.State == Detached && session.ObservationMode == ReadOnly)
            return Ok(session, command, Detached, idempotent: true, visible: false, mode: ReadOnly);
        return Ok(session, command, Detached, idempotent: false, visible: false, mode: ReadOnly, pauses: Array.Empty<string>(), audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateProductionInteractive(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Unlike enable-debug, this checks only the permission, not the run kind, and keeps the
        // current state.
        if (!command.InteractivePermission)
            return Fail(session, command, InteractiveForbidden,
                "Interactive production debug requires an explicit permission grant and is visible.", "/command");
        if (session.DebugEnabled && session.InteractiveVisible && session.ObservationMode == Interactive)
            return Ok(session, command, session.State, idempotent: true, visible: true, mode: Interactive);
        return Ok(session, command, session.State == Detached ? Detached : session.State,
            idempotent: false, visible: true, mode: Interactive, audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateAttach(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Checked in order: debug must be enabled, production must already be interactive, then a
        // debuggerId is required. A missing id reports the DebuggerConflict code on /debuggerId.
        if (!session.DebugEnabled)
            return Fail(session, command, DebugNotEnabled,
                "Attach requires an explicit debug-enabled draft, test, or permissioned production session.", "/command");
        if (session.RunKind == Production && session.ObservationMode != Interactive)
            return Fail(session, command, ProductionReadonly,
                "Production observation is read-only. Interactive attach requires permission and is visible.", "/command");
        if (string.IsNullOrWhiteSpace(command.DebuggerId))
            return Fail(session, command, DebuggerConflict, "attach requires a debuggerId.", "/debuggerId");

        var currentOwner = session.DebuggerId;
        // A different debugger is refused only while the owner has a lease that has not passed; a
        // Now of zero or less counts a present lease as live. An expired lease normally became
        // TimedOut in Reconcile already, and TimedOut is not an owned state, so foreign is then
        // false.
        bool foreign = session.State is Attached or Paused or Stepping &&
                       currentOwner is not null &&
                       !string.Equals(currentOwner, command.DebuggerId, StringComparison.Ordinal);
        if (foreign && session.State is not (TimedOut or Disconnected))
        {
            if (session.LeaseExpiresAt is { } ownerLease && (command.Now <= 0 || command.Now <= ownerLease))
                return Fail(session, command, DebuggerConflict, "Another debugger already owns this session.", "/debuggerId");
        }

        // The same debugger re-attaching within its lease is idempotent; visibility is reported
        // true for draft and test runs.
        if (session.State is Attached or Paused or Stepping &&
            string.Equals(session.DebuggerId, command.DebuggerId, StringComparison.Ordinal) &&
            session.LeaseExpiresAt is { } currentLease &&
            (command.Now <= 0 || command.Now <= currentLease))
        {
            return Ok(session, command, session.State, idempotent: true,
                visible: session.InteractiveVisible || session.RunKind != Production,
                mode: InteractiveMode(session));
        }

        // A fresh attach lands Paused only when breakpoints are armed and the caller reports a
        // durable boundary. The mode is forced to interactive, and Reduce stores the new owner, a
        // lease when Now is positive, and the client's graph revision.
        var target = session.PauseBeforeNodeIds.Count > 0 && command.AtDurableBoundary
            ? Paused : Attached;
        return Ok(session, command, target, idempotent: false, visible: true,
            mode: InteractiveMode(session, force: true), audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateDetach(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Disconnected counts as already detached. Because that decision is idempotent, Apply
        // leaves such a session unchanged apart from LastCommandId and LastWarning. Other states,
        // timed-out included, are detached, and Reduce clears the owner and the lease.
        if (session.State is Detached or Disconnected)
            return Ok(session, command, Detached, idempotent: true);
        return Ok(session, command, Detached, idempotent: false, audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluatePauseBefore(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Unsafe targets are checked first, before any enablement or node check, so they fail even
        // on a disabled session.
        if (HasUnsafe(command))
            return Fail(session, command, UnsafeTarget,
                "Debug pause cannot freeze threads, WASM invocations, or in-flight HTTP calls. Pause only at durable node boundaries.", "/unsafeTargets");
        // Fails only when debug is off and the mode is not interactive; either condition alone
        // lets the breakpoint through.
        if (!session.DebugEnabled && session.ObservationMode != Interactive)
            return Fail(session, command, DebugNotEnabled, "pause-before-node requires debug to be enabled.", "/command");
        if (string.IsNullOrWhiteSpace(command.NodeId))
            return Fail(session, command, MissingNode, "pause-before-node requires a nodeId.", "/nodeId");
        // Parsed as ServiceActivation && (NodeKind is null or 'service'), so a service activation
        // with any other node kind may still be paused.
        if (command.ServiceActivation && command.NodeKind is null or "service")
            return Fail(session, command, ServiceNotSteppable,
                "Service activations cannot be paused as a process. Pause handler-run nodes at durable boundaries.", "/command");
        // Runs only when the client sends a revision, which is compared with the one stored at the
        // last attach.
        if (GraphMismatch(session, command))
            return Fail(session, command, UpdateConflict, "The graph changed. Re-attach before mutating debug control.", "/graphRevision");

        var nodeIds = WithNode(session.PauseBeforeNodeIds, command.NodeId);
        var targetState = session.State;
        string? effect = "arm-breakpoint";
        // For an owned session, in-flight work keeps a Paused state, drops any other owned state
        // (Stepping included) to Attached, and asks for draining; otherwise a durable boundary
        // pauses at once. In every other case, detached sessions included, the breakpoint is only
        // armed and the state is kept. Attached, attempt 'running' and not in flight gives
        // Attached with 'arm-breakpoint'.
        if (session.State is Attached or Paused or Stepping)
        {
            if (command.InFlight)
            {
                targetState = session.State == Paused ? Paused : Attached;
                effect = "drain-to-durable-boundary";
            }
            else if (IsDurableDebugBoundary(command.AttemptState, command.AtDurableBoundary, command.InFlight))
            {
                targetState = Paused;
                effect = "pause-at-boundary";
            }
        }
        // Idempotent only when the node was already armed and the state would not change; repeated
        // arming is not audited.
        var idempotent = session.PauseBeforeNodeIds.Contains(command.NodeId, StringComparer.Ordinal)
                         && session.State == targetState;
        return Ok(session, command, targetState, idempotent: idempotent, pauses: nodeIds,
            audit: !idempotent, pauseEffect: effect);
    }

    private static WorkflowVNextDebugDecision EvaluateClearPause(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        if (string.IsNullOrWhiteSpace(command.NodeId))
            return Fail(session, command, MissingNode, "clear-pause-before-node requires a nodeId.", "/nodeId");
        // Clearing a node that is not armed succeeds as idempotent; unlike pause-before-node, no
        // enablement or graph check applies.
        if (!session.PauseBeforeNodeIds.Contains(command.NodeId, StringComparer.Ordinal))
            return Ok(session, command, session.State, idempotent: true, pauses: session.PauseBeforeNodeIds);
        var remaining = session.PauseBeforeNodeIds.Where(id => !string.Equals(id, command.NodeId, StringComparison.Ordinal)).ToArray();
        // Clearing the last breakpoint returns a paused session to attached (resume continues).
        var targetState = session.State == Paused && remaining.Length == 0 ? Attached : session.State;
        return Ok(session, command, targetState, idempotent: false, pauses: remaining, audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateResume(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        if (HasUnsafe(command))
            return Fail(session, command, UnsafeTarget,
                "Resume cannot freeze in-flight HTTP, WASM, or threads.", "/unsafeTargets");
        // Timeout and disconnect are tested before the general ownership check so the client gets
        // the more specific error code.
        if (session.State == TimedOut) return Fail(session, command, SessionTimeout, "Debug lease timed out. Re-attach before resume.", "/command");
        if (session.State == Disconnected) return Fail(session, command, DebugDisconnected, "Debugger disconnected. Re-attach before resume.", "/command");
        if (session.State is not (Paused or Attached or Stepping))
            return Fail(session, command, NotAttached, "resume requires an attached or paused debug session.", "/command");
        // Resuming an attached session is idempotent; a paused or stepping session goes to
        // Attached with its breakpoints kept.
        if (session.State == Attached)
            return Ok(session, command, Attached, idempotent: true);
        return Ok(session, command, Attached, idempotent: false, audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateStep(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        if (HasUnsafe(command))
            return Fail(session, command, UnsafeTarget,
                "Step cannot suspend in-flight HTTP, WASM, or threads.", "/unsafeTargets");
        if (session.State == TimedOut) return Fail(session, command, SessionTimeout, "Debug lease timed out. Re-attach before step.", "/command");
        if (session.State == Disconnected) return Fail(session, command, DebugDisconnected, "Debugger disconnected. Re-attach before step.", "/command");
        if (session.State is not (Attached or Paused or Stepping))
            return Fail(session, command, NotAttached, "step requires an attached debug session.", "/command");
        if (GraphMismatch(session, command))
            return Fail(session, command, UpdateConflict, "The graph changed. Re-attach before stepping.", "/graphRevision");
        if (command.ServiceActivation && command.NodeKind is null or "service")
            return Fail(session, command, ServiceNotSteppable,
                "Service activations are not single-node steppable. Step a handler-run node at a durable boundary.", "/command");
        // The step is refused while work is in flight or when no durable boundary is reported.
        if (command.InFlight || !IsDurableDebugBoundary(command.AttemptState, command.AtDurableBoundary, command.InFlight))
            return Fail(session, command, StepNotSupported,
                "Single-node step is only supported at a durable boundary. In-flight HTTP/WASM/thread work must finish first.", "/command");
        // Durable wait states can pass the boundary test yet still cannot be stepped through, so
        // they get their own error.
        if (command.AttemptState is "waiting" or "awaiting-human-input" or "retry-scheduled")
            return Fail(session, command, WaitOrHumanNotSteppable,
                "Wait and human nodes stay at their durable wait; they cannot be stepped through.", "/attemptState");
        if (string.IsNullOrWhiteSpace(command.NodeId))
            return Fail(session, command, MissingNode, "step requires a nodeId.", "/nodeId");

        // A successful step lands Paused with the 'step-one-node' effect, whether it started
        // attached, paused or stepping.
        return Ok(session, command, Paused, idempotent: false, audit: true, pauseEffect: "step-one-node");
    }

    private static WorkflowVNextDebugDecision EvaluateReplay(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Replay asks more than step does: debug enabled and interactive mode together, an owned
        // session, a nodeId and a matching graph revision.
        if (session.State == TimedOut) return Fail(session, command, SessionTimeout, "Debug lease timed out. Re-attach before replay.", "/command");
        if (session.State == Disconnected) return Fail(session, command, DebugDisconnected, "Debugger disconnected. Re-attach before replay.", "/command");
        if (!session.DebugEnabled || session.ObservationMode != Interactive)
            return Fail(session, command, DebugNotEnabled, "Re-run and checkpoint resume require interactive debug.", "/command");
        if (session.State is not (Attached or Paused or Stepping))
            return Fail(session, command, NotAttached, "Replay requires an attached debug session.", "/command");
        if (string.IsNullOrWhiteSpace(command.NodeId))
            return Fail(session, command, MissingNode, command.Kind + " requires a nodeId.", "/nodeId");
        if (GraphMismatch(session, command))
            return Fail(session, command, UpdateConflict, "The graph changed. Re-attach before replay.", "/graphRevision");

        // Classification uses the node data sent with the command, not data stored on the session.
        var analysis = AnalyzeIdempotency(session.RunId, command.NodeId, command.NodeKind,
            command.HttpMethod, command.EffectStatus, command.AttemptState);
        if (analysis.ConfirmationRequired)
        {
            // When confirmation is needed, the client must send ConfirmSideEffects together with
            // the exact token. A request without them fails here and returns the analysis, whose
            // token the client can echo. An http-request node with method POST, for example, is
            // unsafe and needs the token.
            if (!command.ConfirmSideEffects ||
                !string.Equals(command.ConfirmationToken, analysis.ConfirmationToken, StringComparison.Ordinal))
            {
                // Built directly instead of through Fail, so the decision carries Analysis with
                // its token and warning; the state is unchanged and nothing is audited.
                return new WorkflowVNextDebugDecision(
                    Ok: false, Idempotent: false, command.Kind, session.State, session.State,
                    true, Visible: session.InteractiveVisible, session.ObservationMode, session.PauseBeforeNodeIds,
                    Analysis: analysis, Inspect: null, Subscription: null,
                    Error(SideEffectConfirmationRequired, analysis.Warning, "/confirmSideEffects"),
                    AuditEvent: null, PauseEffect: null);
            }
        }

        // Replay keeps the current state, and Reduce records the analysis warning as the session's
        // LastWarning.
        return Ok(session, command, session.State, idempotent: false, visible: true, mode: Interactive, audit: true, analysis: analysis);
    }

    private static WorkflowVNextDebugDecision EvaluateCancel(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        // Cancel succeeds from any state and clears breakpoints; afterwards Evaluate accepts only
        // disable-debug, cancel-debug and read commands.
        if (session.State == Cancelled)
            return Ok(session, command, Cancelled, idempotent: true, visible: false, mode: ReadOnly, pauses: Array.Empty<string>());
        return Ok(session, command, Cancelled, idempotent: false, visible: false, mode: ReadOnly, pauses: Array.Empty<string>(), audit: true);
    }

    private static WorkflowVNextDebugDecision EvaluateHeartbeat(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command)
    {
        if (session.State == TimedOut)
            return Fail(session, command, SessionTimeout, "Debug lease timed out. Re-attach to continue.", "/command");
        if (session.State == Disconnected)
            return Fail(session, command, DebugDisconnected, "Debugger disconnected. Re-attach to continue.", "/command");

        // Only owned states accept a heartbeat.
        if (session.State is not (Attached or Paused or Stepping))
            return Fail(session, command, NotAttached, "heartbeat requires an attached debug session.", "/command");
        var owner = session.DebuggerId;
        var heartbeatOwner = command.DebuggerId;
        // A heartbeat without a debuggerId, or on a session with no owner, is accepted.
        if (owner is not null && heartbeatOwner is not null &&
            !string.Equals(owner, heartbeatOwner, StringComparison.Ordinal))
            return Fail(session, command, DebuggerConflict, "Heartbeat debuggerId does not match the attached debugger.", "/debuggerId");

        // Never idempotent, so Apply always runs Reduce, which renews the lease to Now plus 60,000
        // when Now is positive; heartbeats are not audited.
        return Ok(session, command, session.State, idempotent: false);
    }

    private static WorkflowVNextDebugSession Reduce(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command, WorkflowVNextDebugDecision decision)
    {
        // Builds the next session only from the current one, the command and an Ok decision.
        var pauses = decision.PauseNodeIds;
        // Any reduced command can change a draft or test session's kind through command.RunKind; a
        // production session stays production.
        var runKind = session.RunKind == Production ? Production : NormalizeRunKind(command.RunKind ?? session.RunKind);
        // Debug counts as enabled exactly when the decision's mode is interactive, except for
        // disable and cancel.
        var enabled = decision.ObservationMode == Interactive && command.Kind is not (DisableDebug or CancelDebug);

        string? debuggerId = command.Kind switch
        {
            Attach => command.DebuggerId,
            Detach or DisableDebug or CancelDebug => null,
            _ => session.DebuggerId
        };

        // The when guard covers both attach and heartbeat: with a Now of zero or less they fall
        // through to the last arm and keep the old lease.
        long? lease = command.Kind switch
        {
            Attach or Heartbeat when command.Now > 0 => command.Now + DefaultLeaseMs,
            Detach or DisableDebug or CancelDebug => null,
            _ => session.LeaseExpiresAt
        };

        // The graph revision is taken only on attach, which is why graph-mismatch errors ask the
        // client to re-attach.
        var graphRevision = command.Kind == Attach
            ? command.GraphRevision ?? session.GraphRevision
            : session.GraphRevision;

        return session with
        {
            RunKind = runKind,
            DebugEnabled = enabled,
            InteractiveVisible = decision.Visible,
            ObservationMode = decision.ObservationMode,
            State = decision.ToState,
            DebuggerId = debuggerId,
            LeaseExpiresAt = lease,
            PauseBeforeNodeIds = pauses,
            GraphRevision = graphRevision,
            LastCommandId = command.CommandId ?? session.LastCommandId,
            LastWarning = decision.Analysis?.Warning ?? session.LastWarning
        };
    }

    /// <summary>
    /// Order matters: an unknown outcome or a claimed effect overrides the node kind. For
    /// http-request, only exact uppercase GET or HEAD is idempotent, while 'get' or a null method
    /// is unsafe. A listed kind takes its set's class, an unlisted kind is unsafe, and a null kind
    /// is unknown.
    /// </summary>
    private static string Classify(string? nodeKind, string? httpMethod, string? effectStatus, string? attemptState)
    {
        if (string.Equals(attemptState, "outcome-unknown", StringComparison.Ordinal) ||
            string.Equals(effectStatus, "claimed", StringComparison.Ordinal))
            return "unknown";
        if (nodeKind == "http-request")
        {
            if (httpMethod is "GET" or "HEAD") return "idempotent";
            return "unsafe";
        }
        if (nodeKind is not null && IdempotentNodeKinds.Contains(nodeKind)) return "idempotent";
        if (nodeKind is not null && NoneEffectNodeKinds.Contains(nodeKind)) return "none";
        if (nodeKind is not null && UnsafeNodeKinds.Contains(nodeKind)) return "unsafe";
        return nodeKind is null ? "unknown" : "unsafe";
    }

    private static bool HasUnsafe(WorkflowVNextDebugCommand command)
    {
        // A null or empty list means no unsafe target; any one entry found in
        // WorkflowVNextLifecycle.UnsafePauseTargets is enough to fail.
        if (command.UnsafeTargets is null) return false;
        foreach (var target in command.UnsafeTargets)
            if (WorkflowVNextLifecycle.UnsafePauseTargets.Contains(target)) return true;
        return false;
    }

    /// <summary>
    /// A client that sends no revision is never in mismatch.
    /// </summary>
    private static bool GraphMismatch(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command) =>
        command.GraphRevision is { } clientRev && clientRev != session.GraphRevision;

    private static IReadOnlyList<string> WithNode(IReadOnlyList<string> existing, string nodeId)
    {
        // Returns the same list when the node is present; otherwise returns a new list with the
        // node appended, so order is insertion order and there are no duplicates.
        if (existing.Contains(nodeId, StringComparer.Ordinal)) return existing;
        var list = new List<string>(existing.Count + 1);
        list.AddRange(existing);
        list.Add(nodeId);
        return list;
    }

    private static string InteractiveMode(WorkflowVNextDebugSession session, bool force = false)
    {
        // force is passed on a fresh attach; otherwise a production session keeps its stored mode.
        if (force || session.ObservationMode == Interactive || DraftOrTest.Contains(session.RunKind))
            return Interactive;
        return session.ObservationMode;
    }

    /// <summary>
    /// Every optional argument falls back to the session's value. The unnamed boolean is true when
    /// the resulting mode is interactive, and audit selects EventType as the audit event.
    /// </summary>
    private static WorkflowVNextDebugDecision Ok(
        WorkflowVNextDebugSession session,
        WorkflowVNextDebugCommand command,
        string toState,
        bool idempotent,
        bool? visible = null,
        string? mode = null,
        IReadOnlyList<string>? pauses = null,
        WorkflowVNextIdempotencyAnalysis? analysis = null,
        WorkflowVNextDebugInspect? inspect = null,
        WorkflowVNextDebugSubscription? subscription = null,
        bool audit = false,
        string? pauseEffect = null) =>
        new(
            Ok: true, idempotent, command.Kind,
            FromState: session.State,
            ToState: toState,
            (mode ?? session.ObservationMode) == Interactive,
            Visible: visible ?? session.InteractiveVisible,
            ObservationMode: mode ?? session.ObservationMode,
            PauseNodeIds: pauses ?? session.PauseBeforeNodeIds,
            Analysis: analysis,
            Inspect: inspect,
            Subscription: subscription,
            Error: null,
            AuditEvent: audit ? EventType : null,
            PauseEffect: pauseEffect);

    /// <summary>
    /// Failures never move state or audit anything: ToState equals FromState and the session's
    /// mode, visibility and breakpoints are echoed back.
    /// </summary>
    private static WorkflowVNextDebugDecision Fail(WorkflowVNextDebugSession session, WorkflowVNextDebugCommand command, string code, string message, string path) =>
        new(
            Ok: false, Idempotent: false, command.Kind,
            FromState: session.State,
            ToState: session.State,
            session.ObservationMode == Interactive,
            Visible: session.InteractiveVisible,
            ObservationMode: session.ObservationMode,
            PauseNodeIds: session.PauseBeforeNodeIds,
            Analysis: null,
            Inspect: null,
            Subscription: null,
            Error(code, message, path),
            AuditEvent: null,
            PauseEffect: null);

    /// <summary>
    /// Every diagnostic built here carries the severity 'error'.
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) =>
        new(code, message, "error", path);
}
