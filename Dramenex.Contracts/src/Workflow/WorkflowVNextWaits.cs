/*
 * Turns raw wait JSON into a normalized wait profile, works out when a wait falls due, and checks
 * wait nodes, graphs and stored wait records. NormalizeWait fills in defaults and copies the
 * recognised fields. ResolveDue normalizes again, picks a horizon and computes the due time per
 * kind, with help from ResolveTimestamp, TryReadUntil and WallToUtcMs; it throws
 * WorkflowVNextWaitException on bad input. The validators do not throw for bad input: they append
 * "error" diagnostics with slash-separated paths and keep going, so one node can collect several
 * errors. ValidateCapabilityGatedControl runs ValidateControl first and then adds stricter rules.
 * Shared state is limited to static readonly sets and regexes.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Dramenex.Contracts.Workflow;

/// <summary>Durable wait scheduling, normalization, and validation.</summary>
public static class WorkflowVNextWaits
{
    /// <summary>
    /// Thirty days in milliseconds, 2,592,000,000; this is the default and the largest horizon
    /// ResolveDue accepts, and the upper bound ValidateControl puts on durationMs.
    /// </summary>
    public const long MaxHorizonMs = 30L * 24 * 60 * 60 * 1000;
    /// <summary>
    /// 2^53 − 1, the largest integer a double holds exactly; the capability checks reject
    /// timestamps above it.
    /// </summary>
    private const long MaxSafeInteger = 9007199254740991L;
    public const long LeaseTtlMs = 30_000;
    /// <summary>
    /// Seven days in milliseconds, 604,800,000.
    /// </summary>
    public const long RetentionMs = 7L * 24 * 60 * 60 * 1000;
    public const string DefaultTimezone = "UTC";
    public const string DefaultClock = "utc";
    public const string DefaultConcurrencyPolicy = "release";
    public const string PauseAdmissionAction = "delay-admission";
    public const string EventType = "dramenex.workflow.vnext.wait.updated";
    public const string IdPrefix = "wwait_";

    /// <summary>
    /// Joins the two ids with a colon, e.g. "r1" and "n2" give "r1:n2"; the result passes
    /// ResumeTokenPattern only if both ids use its allowed characters.
    /// </summary>
    public static string ResumeToken(string runId, string nodeId) => runId + ":" + nodeId;

    /// <summary>
    /// Four colon-separated parts in fixed order, e.g. "r1:n2:duration:r1:n2" when the token comes
    /// from ResumeToken.
    /// </summary>
    public static string IdempotencyKey(string runId, string nodeId, string waitKind, string resumeToken) =>
        $"{runId}:{nodeId}:{waitKind}:{resumeToken}";

    /// <summary>
    /// The constructor arguments are positional: four false flags, then true, then consumesSlot, so
    /// their order must follow the record's parameter order.
    /// </summary>
    public static WorkflowVNextWaitResources ReleasedResources(bool consumesSlot) =>
        new(false, false, false, false, true, consumesSlot);

    /// <summary>Creates a wait store seeded with optional records.</summary>
    public static WorkflowVNextWaitStore CreateStore(IEnumerable<WorkflowVNextWaitRecord>? records = null) =>
        new(records);

    /// <summary>Normalized wait profile with defaults applied.</summary>
    public static JsonElement NormalizeWait(JsonElement? raw)
    {
        // Only a JSON object is used as a source; null, arrays or scalars count as absent, so
        // every field below takes its default.
        var source = raw is { ValueKind: JsonValueKind.Object } v ? v : (JsonElement?)null;
        // A missing, non-string or unrecognised kind becomes "duration", e.g. "kind":"sleep"
        // normalizes to a duration wait.
        var kind = source is { } s1 && StringProp(s1, "kind") is { } k && WaitKinds.Contains(k) ? k : "duration";
        var clock = source is { } s2 && StringProp(s2, "clock") is { } c && Clocks.Contains(c) ? c : DefaultClock;
        // The timezone is only checked for blank text here; unknown zone names pass through and
        // fail later in ValidateControl or WallToUtcMs.
        var timezone = source is { } s3 && StringProp(s3, "timezone") is { } tz && !string.IsNullOrWhiteSpace(tz) ? tz : DefaultTimezone;
        var policy = source is { } s4 && StringProp(s4, "concurrencyPolicy") is { } p && ConcurrencyPolicies.Contains(p) ? p : DefaultConcurrencyPolicy;

        // The writer is disposed by the inner using block before stream.ToArray is called, which
        // flushes its buffered output; reading the stream earlier could yield incomplete JSON.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("kind", kind);
            writer.WriteString("clock", clock);
            writer.WriteString("timezone", timezone);
            writer.WriteString("concurrencyPolicy", policy);
            // durationMs is kept only if it is an integer JSON number that fits in a long; "5000"
            // as a string or 1.5 is dropped silently.
            if (source is { } s5 && TryGetInt64(s5, "durationMs", out var duration)) writer.WriteNumber("durationMs", duration);
            // until and untilBinding are copied verbatim whatever their JSON kind; their checking
            // is left to ResolveDue and the validators.
            if (source is { } s6 && s6.TryGetProperty("until", out var until)) { writer.WritePropertyName("until"); until.WriteTo(writer); }
            if (source is { } s7 && TryGetInt64(s7, "dueAt", out var dueAt)) writer.WriteNumber("dueAt", dueAt);
            if (source is { } s8 && s8.TryGetProperty("untilBinding", out var binding)) { writer.WritePropertyName("untilBinding"); binding.WriteTo(writer); }
            if (source is { } s9 && StringProp(s9, "signal") is { } signal) writer.WriteString("signal", signal);
            if (source is { } s10 && StringProp(s10, "resumeToken") is { } token) writer.WriteString("resumeToken", token);
            // A non-object condition is dropped here, whereas ValidateControl reports it as
            // invalid_wait_condition.
            if (source is { } s11 && s11.TryGetProperty("condition", out var condition) && condition.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("condition");
                condition.WriteTo(writer);
            }
            writer.WriteEndObject();
        }

        // Clone detaches the root from the JsonDocument, which is disposed when the method
        // returns; without it the returned element would be unusable.
        using var document = JsonDocument.Parse(stream.ToArray());
        return document.RootElement.Clone();
    }

    /// <summary>Extract and normalize one wait object; non-waits and malformed nodes return null.</summary>
    public static JsonElement? ResolveWait(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object && StringProp(node, "kind") == "wait" && node.TryGetProperty("wait", out var wait) && wait.ValueKind == JsonValueKind.Object
            ? NormalizeWait(wait)
            : null;

    /// <summary>Resolve required due metadata without mutating run, credential, or transition state.</summary>
    public static WorkflowVNextWaitDue ResolveDue(JsonElement wait, long now, long? horizonMs = default)
    {
        // Normalizing again lets callers pass either a raw or an already normalized wait;
        // normalizing twice gives the same shape.
        var normalized = NormalizeWait(wait);
        var kind = StringProp(normalized, "kind") ?? "duration";
        var clock = StringProp(normalized, "clock") ?? DefaultClock;
        var timezone = StringProp(normalized, "timezone") ?? DefaultTimezone;
        // Any untilBinding on a timestamp wait stops scheduling, even if until or dueAt is also
        // present.
        if (kind == "timestamp" && normalized.TryGetProperty("untilBinding", out _)) throw new WorkflowVNextWaitException("unresolved_wait_binding", "Timestamp wait bindings must be resolved by the execution owner before scheduling.");

        // Only a caller horizon from 1 through MaxHorizonMs is kept; null, zero, negative or
        // larger values fall back to MaxHorizonMs. E.g. 60000 stays 60000, and forty days becomes
        // thirty.
        var caller = horizonMs is > 0 and <= MaxHorizonMs ? (ulong)horizonMs.Value : MaxHorizonMs;
        var effectiveHorizon = (long)caller;
        // The binding check runs before this one, so a bound timestamp wait reports the binding
        // error even when now is negative.
        if (now < 0) throw new WorkflowVNextWaitException("invalid_wait_schedule_time", "Wait scheduling time must be a non-negative unix millisecond timestamp.");
        long due;
        if (kind == "duration")
        {
            // A missing or negative durationMs fails here; 0 is allowed and makes the wait due at
            // now.
            if (!TryGetInt64(normalized, "durationMs", out var delay) || delay < 0)
                throw new WorkflowVNextWaitException("missing_wait_duration", "duration waits require durationMs.");
            // Example: now 1000, durationMs 5000, horizon 60000 gives due 6000; durationMs 70000
            // would throw.
            if (delay > effectiveHorizon) throw new WorkflowVNextWaitException("invalid_wait_horizon", $"durationMs cannot exceed {effectiveHorizon} ms.");
            due = AddScheduleTime(now, delay);
        }
        else if (kind == "timestamp")
        {
            // Past timestamps are allowed; only negative values or future ones more than the
            // horizon away are rejected. The due > now test comes first so the subtraction is done
            // only for future times.
            due = ResolveTimestamp(normalized, clock, timezone);
            if (due < 0 || (due > now && due - now > effectiveHorizon))
                throw new WorkflowVNextWaitException("invalid_wait_horizon", $"Wait due time cannot exceed the {effectiveHorizon} ms horizon.");
        }
        else
        {
            // Signal waits may also carry a timer fallback, bounded by the horizon.
            var delay = TryGetInt64(normalized, "durationMs", out var hinted) && SignalMsOk(hinted, effectiveHorizon) ? hinted : effectiveHorizon;
            // A signal wait with no durationMs, or one outside 1..horizon, falls back to the full
            // horizon, e.g. now + 2,592,000,000 by default. Unlike duration waits, a durationMs of
            // 0 is treated as absent here.
            due = AddScheduleTime(now, delay);
        }
        // The remaining delay is clamped at zero for past timestamps, e.g. now 10000 and due 4000
        // give 0.
        return new(due, Math.Max(0, due - now), timezone, clock, kind);

        static bool SignalMsOk(long value, long horizon) => value > 0 && value <= horizon;
    }

    /// <summary>
    /// A checked add turns overflow past long.MaxValue into the same invalid_wait_horizon error as
    /// a negative sum, so callers get one error code for both.
    /// </summary>
    private static long AddScheduleTime(long now, long delayMs)
    {
        try
        {
            var due = checked(now + delayMs);
            if (due < 0) throw new OverflowException();
            return due;
        }
        catch (OverflowException)
        {
            throw new WorkflowVNextWaitException("invalid_wait_horizon", "Wait due time exceeds the supported timestamp range.");
        }
    }

    /// <summary>Validates every wait node in a workflow graph.</summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A graph that is not an object, or has no nodes array, returns with no diagnostic.
        if (graph.ValueKind != JsonValueKind.Object || !graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array) return;
        var index = 0;
        foreach (var node in nodes.EnumerateArray())
        {
            // The index counts every node, not only waits, so paths such as "/g/nodes/3/wait"
            // match array positions.
            var nodePath = $"{path}/nodes/{index}";
            index += 1;
            // Non-object nodes and nodes of other kinds are skipped without a diagnostic.
            if (node.ValueKind == JsonValueKind.Object && StringProp(node, "kind") == "wait") ValidateControl(node, nodePath + "/wait", diagnostics);
        }
    }

    /// <summary>Validate a wait node inside the capability graph; unknown fields remain open.</summary>
    public static void ValidateControl(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // A missing or null wait gives missing_wait, and any other non-object gives invalid_wait;
        // both return early because the field checks below need an object.
        if (!node.TryGetProperty("wait", out var wait) || wait.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            diagnostics.Add(Error("missing_wait", "wait nodes require a wait object.", path));
            return;
        }
        if (wait.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_wait", "wait must be an object.", path));
            return;
        }

        // An absent kind is not reported, and the kind-specific checks further down then do not
        // run.
        var kind = StringProp(wait, "kind");
        if (kind is not null && !WaitKinds.Contains(kind)) diagnostics.Add(Error("unknown_wait_kind", "wait.kind must be duration, timestamp, or signal.", path + "/kind"));
        var clock = StringProp(wait, "clock");
        if (clock is not null)
        {
            // Restart-unsafe clock names get their own code; any other name outside Clocks gets
            // unknown_wait_clock.
            if (ForbiddenClocks.Contains(clock))
                diagnostics.Add(Error("invalid_wait_clock", "Wait clocks must survive restart. utc or wall only; monotonic/process clocks are forbidden.", path + "/clock"));
            else if (!Clocks.Contains(clock))
                diagnostics.Add(Error("unknown_wait_clock", "clock must be utc or wall.", path + "/clock"));
        }
        var timezone = StringProp(wait, "timezone");
        // Zone lookup depends on the host's time zone data, apart from the UTC aliases handled in
        // TryResolveTimeZone.
        if (timezone is not null && !TryResolveTimeZone(timezone, out _)) diagnostics.Add(Error("unknown_wait_timezone", $"Unknown IANA timezone '{timezone}'.", path + "/timezone"));
        // A durationMs that is present but not an integer number, e.g. "5000" or 1.5, or outside
        // 0..MaxHorizonMs, is flagged. This uses the fixed maximum, not a caller horizon.
        if (wait.TryGetProperty("durationMs", out _) && (!TryGetInt64(wait, "durationMs", out var duration) || duration < 0 || duration > MaxHorizonMs))
            diagnostics.Add(Error("invalid_wait_horizon", $"durationMs must be between 0 and {MaxHorizonMs}.", path + "/durationMs"));
        // A null until is ignored here; any other value must parse as non-negative unix ms or a
        // date string.
        if (wait.TryGetProperty("until", out var until) && until.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null && (!TryReadUntil(until, out var unit) || unit < 0))
            diagnostics.Add(Error("invalid_wait_until", "until must be unix milliseconds or an ISO-8601 timestamp.", path + "/until"));
        // dueAt must be an integer JSON number that is not negative; numeric strings are rejected
        // here, though TryReadUntil accepts them for until.
        if (wait.TryGetProperty("dueAt", out var dueAt) && (dueAt.ValueKind != JsonValueKind.Number || !dueAt.TryGetInt64(out var due) || due < 0))
            diagnostics.Add(Error("invalid_wait_dueAt", "dueAt must be a non-negative unix millisecond timestamp.", path + "/dueAt"));
        if (kind == "timestamp")
        {
            // Null counts as absent, so "until": null with a dueAt still counts as exactly one
            // source.
            bool present(string k) => wait.TryGetProperty(k, out var e) && e.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined;
            // Exactly one source must be present: none, or both until and dueAt, gives
            // invalid_wait_timestamp.
            if (new[] { present("until"), present("dueAt"), present("untilBinding") }.Count(value => value) != 1)
                diagnostics.Add(Error("invalid_wait_timestamp", "timestamp waits require exactly one of until, dueAt, or untilBinding.", path));
            // The binding is checked even when the count check above failed, so both errors can
            // appear together.
            if (present("untilBinding")) ValidateUntilBinding(wait.GetProperty("untilBinding"), path + "/untilBinding", diagnostics);
            // Flagged for timestamp waits whatever its value, because ResolveDue ignores
            // durationMs for timestamps.
            if (wait.TryGetProperty("durationMs", out _)) diagnostics.Add(Error("invalid_wait_timestamp", "durationMs is only valid for duration or signal waits.", path + "/durationMs"));
        }
        else if (kind is not null and not "timestamp")
        {
            // These three checks also run for unknown kinds, since any non-null kind other than
            // timestamp reaches this branch.
            if (wait.TryGetProperty("until", out var u) && u.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined) diagnostics.Add(Error("invalid_wait_timestamp", "until is only valid for timestamp waits.", path + "/until"));
            if (wait.TryGetProperty("dueAt", out var d) && d.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined) diagnostics.Add(Error("invalid_wait_timestamp", "dueAt is only valid for timestamp waits.", path + "/dueAt"));
            if (wait.TryGetProperty("untilBinding", out var b) && b.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined) diagnostics.Add(Error("invalid_wait_timestamp", "untilBinding is only valid for timestamp waits.", path + "/untilBinding"));
        }
        var signal = StringProp(wait, "signal");
        // The signal name is checked for every kind, not only signal waits; the comparison is
        // ordinal, so case matters.
        if (signal is not null && !ApprovedSignals.Contains(signal)) diagnostics.Add(Error("unknown_wait_signal", "signal must be an approved resume variant.", path + "/signal"));
        var policy = StringProp(wait, "concurrencyPolicy");
        if (policy is not null && !ConcurrencyPolicies.Contains(policy)) diagnostics.Add(Error("unknown_wait_concurrency_policy", "concurrencyPolicy must be release or hold-slot.", path + "/concurrencyPolicy"));
        var token = StringProp(wait, "resumeToken");
        // The token must be 1–200 characters from letters, digits, underscore, dot, colon and
        // hyphen.
        if (token is not null && !ResumeTokenPattern.IsMatch(token)) diagnostics.Add(Error("invalid_resume_token", "resumeToken must be a stable opaque identifier.", path + "/resumeToken"));
        // Having the key is enough to be flagged, whatever its value.
        if (wait.TryGetProperty("sleeping", out _) || wait.TryGetProperty("wasmInvocationId", out _) || wait.TryGetProperty("threadId", out _))
            diagnostics.Add(Error("unsafe_wait_resource", "Wait nodes cannot hold sleeping threads or WASM invocations.", path));
        // A null condition goes on to ValidateCondition and is reported as not an object.
        if (wait.TryGetProperty("condition", out var condition) && condition.ValueKind != JsonValueKind.Undefined)
            ValidateCondition(condition, path + "/condition", diagnostics);
    }

    /// <summary>
    /// Accepts two binding shapes, a "reference" with a ref string or a "typed-error" naming a node
    /// and field; anything else is reported on /kind.
    /// </summary>
    private static void ValidateUntilBinding(JsonElement binding, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (binding.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_wait_binding", "untilBinding must be a typed reference or typed-error operand.", path));
            return;
        }

        var kind = StringProp(binding, "kind");
        if (kind == "reference")
        {
            var reference = StringProp(binding, "ref");
            // Extra properties are reported, but checking goes on so the ref itself is also
            // validated.
            if (binding.EnumerateObject().Any(property => property.Name is not ("kind" or "ref")))
                diagnostics.Add(Error("invalid_wait_binding", "reference untilBinding accepts only kind and ref.", path));

            string? root = null, referencePath = null;
            // The ref must start with "$." and parse to one of five roots; any earlier false skips
            // TryParseReference.
            var syntaxOk = !string.IsNullOrWhiteSpace(reference)
                && reference.StartsWith("$.", StringComparison.Ordinal)
                && WorkflowValues.TryParseReference(reference, out root, out referencePath)
                && root is "trigger" or "input" or "instance" or "vars" or "nodes";
            // If syntaxOk is false the || short-circuits, so root is non-null whenever
            // HasSupportedWaitReferenceShape runs.
            if (!syntaxOk || !HasSupportedWaitReferenceShape(root!, referencePath))
            {
                diagnostics.Add(Error("invalid_wait_binding", "untilBinding requires a supported trigger, input, instance, variable, or node-output reference.", path + "/ref"));
                return;
            }

            // Only the path segments are scanned, not the root; e.g. a vars path "auth.apiKey" is
            // flagged.
            if (HasSensitiveWaitReferenceSegment(referencePath)) diagnostics.Add(Error("wait_binding_sensitive_path", "Timestamp wait bindings cannot read secret, password, credential, token, or API-key paths.", path + "/ref"));
            return;
        }

        if (kind == "typed-error")
        {
            // As with references, extra properties are reported and checking continues with nodeId
            // and field.
            if (binding.EnumerateObject().Any(property => property.Name is not ("kind" or "nodeId" or "field")))
                diagnostics.Add(Error("invalid_wait_binding", "typed-error untilBinding accepts only kind, nodeId, and field.", path));

            var nodeId = StringProp(binding, "nodeId");
            var field = StringProp(binding, "field");
            if (string.IsNullOrWhiteSpace(nodeId)) diagnostics.Add(Error("invalid_wait_binding", "typed-error untilBinding requires nodeId.", path + "/nodeId"));
            // Field checks are ordered: blank first, then message or details with their own code,
            // then anything other than retryAfter.
            if (string.IsNullOrWhiteSpace(field))
            {
                diagnostics.Add(Error("invalid_wait_binding", "typed-error untilBinding requires field.", path + "/field"));
            }
            else if (field is "message" or "details")
            {
                diagnostics.Add(Error("error_message_routing_forbidden", "Wait bindings cannot read TypedError.message or details.", path + "/field"));
            }
            else if (field != "retryAfter")
            {
                diagnostics.Add(Error("unknown_error_field", "Timestamp wait typed-error bindings support only retryAfter.", path + "/field"));
            }
            return;
        }

        // A missing or unrecognised binding kind is reported at /kind.
        diagnostics.Add(Error("invalid_wait_binding", "untilBinding kind must be reference or typed-error.", path + "/kind"));
    }

    /// <summary>
    /// Returns false for a bad path. A null path is allowed only for trigger, input and instance;
    /// vars and nodes need one.
    /// </summary>
    private static bool HasSupportedWaitReferenceShape(string root, string? path)
    {
        if (path is null) return root is "trigger" or "input" or "instance";
        // Each dot-separated segment must look like an identifier of up to 128 characters and
        // there can be at most 17; an empty segment as in "a..b" fails.
        var parts = path.Split('.');
        if (parts.Length is < 1 or > 17 || parts.Any(part => !Regex.IsMatch(part, "^[A-Za-z_][A-Za-z0-9_-]{0,127}$", RegexOptions.CultureInvariant))) return false;
        return root switch
        {
            "trigger" or "input" or "instance" => true,
            "vars" => parts.Length >= 1,
            "nodes" => parts.Length >= 2 && parts[1] == "output",
            _ => false,
        };
    }

    /// <summary>
    /// True when any segment contains a sensitive word, case-insensitive, e.g. "accessToken" or
    /// "api_key"; null paths give false.
    /// </summary>
    private static bool HasSensitiveWaitReferenceSegment(string? path) =>
        path?.Split('.').Any(segment => SensitiveWaitReferenceSegment.IsMatch(segment)) == true;

    /// <summary>Capability-gated validator for duration, timestamp, and approved signal waits.</summary>
    public static void ValidateCapabilityGatedControl(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Base diagnostics come first and accumulate, so one field can get two errors, e.g. kind
        // "sleep" gets both unknown_wait_kind and unsupported_wait_capability.
        ValidateControl(node, path, diagnostics);
        if (!node.TryGetProperty("wait", out var wait) || wait.ValueKind != JsonValueKind.Object) return;
        var kind = StringProp(wait, "kind");
        if (kind is not null and not "duration" and not "timestamp" and not "signal") diagnostics.Add(Error("unsupported_wait_capability", "The gated wait capability supports duration, timestamp, and approved signal waits.", path + "/kind"));
        var policy = StringProp(wait, "concurrencyPolicy");
        // hold-slot passes ValidateControl but is rejected here; only "release" is accepted.
        if (policy is not null and not DefaultConcurrencyPolicy) diagnostics.Add(Error("unsupported_wait_concurrency_policy", "The gated wait capability requires concurrencyPolicy 'release'.", path + "/concurrencyPolicy"));
        var timezone = StringProp(wait, "timezone");
        // This comparison is case-sensitive, unlike TryResolveTimeZone, so "utc" passes
        // ValidateControl but fails here for timestamp waits.
        if (kind == "timestamp" && timezone is not null && timezone is not (DefaultTimezone or "Etc/UTC" or "Z")) diagnostics.Add(Error("unsupported_wait_timezone", "The gated timestamp wait capability requires UTC timezone.", path + "/timezone"));

        if (kind == "signal")
        {
            if (StringProp(wait, "signal") is null) diagnostics.Add(Error("missing_wait_signal", "Published signal waits require one approved signal name.", path + "/signal"));
            // ResolveDue would use a signal's durationMs as a timer fallback; this gate rejects
            // any durationMs on signal waits.
            if (wait.TryGetProperty("durationMs", out _))
                diagnostics.Add(Error("unsupported_wait_signal_timeout", "Signal waits resume only through their matching authorized signal and do not support a timer timeout.", path + "/durationMs"));
            var signalClock = StringProp(wait, "clock");
            if (signalClock is not null && signalClock != DefaultClock) diagnostics.Add(Error("unsupported_wait_clock", "The gated signal wait capability requires the UTC clock.", path + "/clock"));
        }
        // The remaining checks apply only to timestamp waits.
        if (kind != "timestamp") return;
        var clock = StringProp(wait, "clock");
        if (clock is not null && clock != DefaultClock) diagnostics.Add(Error("unsupported_wait_clock", "The gated timestamp wait capability requires the UTC clock.", path + "/clock"));
        // The trimmed string is checked against the strict formats. A failing string with a Z or
        // ±hh:mm ending is reported as a bad format; one without is reported as ambiguous, since
        // its time zone is unknown.
        if (wait.TryGetProperty("until", out var until) && until.ValueKind == JsonValueKind.String)
        {
            var text = until.GetString()?.Trim();
            if (text is not null && !IsCapabilityTimestamp(text)) diagnostics.Add(Error(HasExplicitUtcOffset(text) ? "invalid_wait_timestamp_format" : "ambiguous_wait_timestamp", "Timestamp strings must be integer Unix milliseconds or ISO-8601 with Z or an explicit offset, optional seconds, and at most 7 fractional digits.", path + "/until"));
        }
        // Numeric until must be an integer no greater than 2^53 − 1, e.g. 1.5 is flagged; negative
        // values are left to ValidateControl.
        if (wait.TryGetProperty("until", out var numericUntil) && numericUntil.ValueKind == JsonValueKind.Number && (!numericUntil.TryGetInt64(out var untilMs) || untilMs > MaxSafeInteger))
            diagnostics.Add(Error("invalid_wait_timestamp_format", "Unix millisecond timestamps must be safe integers.", path + "/until"));
        // Non-integer dueAt values are already reported by ValidateControl, so only the
        // safe-integer bound is checked here.
        if (wait.TryGetProperty("dueAt", out var dueAt) && dueAt.ValueKind == JsonValueKind.Number && dueAt.TryGetInt64(out var dueMs) && dueMs > MaxSafeInteger)
            diagnostics.Add(Error("invalid_wait_timestamp_format", "Unix millisecond timestamps must be safe integers.", path + "/dueAt"));
    }

    /// <summary>
    /// Integer strings such as "+1000" are accepted if they fit in a long and do not exceed 2^53 −
    /// 1. ISO strings must match the strict pattern and also parse, so month 13 matches the regex
    /// but fails.
    /// </summary>
    private static bool IsCapabilityTimestamp(string text)
    {
        if (CapabilityIntegerTimestampPattern.IsMatch(text)) return long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value) && value <= MaxSafeInteger;
        return CapabilityIsoTimestampPattern.IsMatch(text) && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }

    /// <summary>
    /// Looks only at the ending; a lowercase "z" counts here, which makes such strings
    /// invalid_wait_timestamp_format rather than ambiguous.
    /// </summary>
    private static bool HasExplicitUtcOffset(string text) => text.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(text, "[+-]\\d{2}:\\d{2}$", RegexOptions.CultureInvariant);

    /// <summary>Validate a durable wait record projection from any future storage or transport.</summary>
    public static void ValidateRecord(JsonElement document, string path, List<WorkflowDiagnostic> diagnostics)
    {
        // Every field is optional here: absent fields are not reported, only present ones that are
        // wrong.
        var kind = StringProp(document, "waitKind");
        if (kind is not null && !WaitKinds.Contains(kind)) diagnostics.Add(Error("unknown_wait_kind", "waitKind must be duration, timestamp, or signal.", path + "/waitKind"));
        var status = StringProp(document, "status");
        if (status is not null && !WaitStatuses.Contains(status)) diagnostics.Add(Error("unknown_wait_status", "status must be scheduled, due, resumed, or cancelled.", path + "/status"));
        // dueAt must be an integer JSON number that is not negative; a numeric string is flagged.
        if (document.TryGetProperty("dueAt", out _) && (!TryGetInt64(document, "dueAt", out var due) || due < 0)) diagnostics.Add(Error("invalid_wait_dueAt", "dueAt must be a non-negative unix millisecond timestamp.", path + "/dueAt"));
        var timezone = StringProp(document, "timezone");
        if (timezone is not null && !TryResolveTimeZone(timezone, out _)) diagnostics.Add(Error("unknown_wait_timezone", $"Unknown IANA timezone '{timezone}'.", path + "/timezone"));
        var token = StringProp(document, "resumeToken");
        if (token is not null && !ResumeTokenPattern.IsMatch(token)) diagnostics.Add(Error("invalid_resume_token", "resumeToken must be a stable opaque identifier.", path + "/resumeToken"));
        // Each forbidden key gets its own diagnostic at its own path, whatever its value.
        foreach (var forbidden in new[] { "sleeping", "wasmInvocationId", "threadId" })
            if (document.TryGetProperty(forbidden, out _))
                diagnostics.Add(Error("unsafe_wait_resource", $"'{forbidden}' cannot appear on a durable-wait record.", path + $"/{forbidden}"));
    }

    /// <summary>
    /// Only top-level property names are checked, not nested objects or values. Matching is
    /// case-insensitive substring matching, so "accessToken" and "Secrets" are both flagged.
    /// </summary>
    private static void ValidateCondition(JsonElement condition, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (condition.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_wait_condition", "wait.condition must be an object.", path));
            return;
        }
        foreach (var property in condition.EnumerateObject())
            if (WorkflowVNext.ForbiddenErrorFields.Contains(property.Name)
                || property.Name.Contains("secret", StringComparison.OrdinalIgnoreCase)
                || property.Name.Contains("token", StringComparison.OrdinalIgnoreCase)
                || property.Name.Contains("password", StringComparison.OrdinalIgnoreCase))
                diagnostics.Add(Error("secret_in_wait_condition", "Wait resume conditions cannot carry secret fields.", path + "/" + property.Name));
    }

    // ------------------------------------------------------------- Internals ---

    private static long ResolveTimestamp(JsonElement wait, string clock, string timezone)
    {
        // dueAt takes precedence over until; it must be an integer JSON number, so a string dueAt
        // is passed over and until is tried next.
        if (TryGetInt64(wait, "dueAt", out var dueAt)) return dueAt;
        if (wait.TryGetProperty("until", out var until) && TryReadUntil(until, out var unit))
        {
            // A numeric until is unix ms whatever the clock or timezone.
            if (until.ValueKind == JsonValueKind.Number) return unit; // unix ms
            // Under the wall clock, date strings are read again in the wait's timezone; the utc
            // clock keeps TryReadUntil's result, which treats offset-free text as UTC.
            if (clock == "wall") return WallToUtcMs(until.GetString()!, timezone);
            return unit;
        }
        // Reached when there is neither an integer dueAt nor a readable until.
        throw new WorkflowVNextWaitException("missing_wait_until", "timestamp waits require until or dueAt.");
    }

    /// <summary>
    /// Tries, in order, a non-negative integer number, a non-negative integer string, then a date
    /// string; offset-free dates are read as UTC, e.g. "1000" gives 1000 ms.
    /// </summary>
    private static bool TryReadUntil(JsonElement until, out long unixMs)
    {
        unixMs = 0;
        if (until.ValueKind == JsonValueKind.Number && until.TryGetInt64(out unixMs) && unixMs >= 0) return true;
        if (until.ValueKind == JsonValueKind.String)
        {
            var text = until.GetString();
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Integer text is tried before date parsing, so a numeric string is never read as a
            // date.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out unixMs) && unixMs >= 0) return true;
            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var offset))
            {
                unixMs = offset.ToUnixTimeMilliseconds();
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A string with Z or ±hh:mm keeps its own offset and the timezone is ignored; otherwise the
    /// text is taken as local time in the named zone.
    /// </summary>
    private static long WallToUtcMs(string iso, string timezone)
    {
        var text = iso.Trim();
        if (text.EndsWith("Z", StringComparison.OrdinalIgnoreCase) || Regex.IsMatch(text, "[+-]\\d{2}:\\d{2}$"))
        {
            return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal).ToUnixTimeMilliseconds();
        }
        // An unknown zone throws here; ResolveDue does not check the timezone before this call.
        if (!TryResolveTimeZone(timezone, out var tz) || tz is null) throw new WorkflowVNextWaitException("unknown_wait_timezone", $"Unknown IANA timezone '{timezone}'.");
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) throw new WorkflowVNextWaitException("invalid_wait_until", $"until must be unix milliseconds or an ISO-8601 timestamp.");
        // Unspecified kind makes GetUtcOffset read the time as local to tz, and keeps the
        // DateTimeOffset constructor from rejecting an offset that disagrees with a Local or Utc
        // kind. E.g. 10:00 in a zone at UTC+02:00 gives 08:00 UTC.
        var unspecified = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        var offset = tz.GetUtcOffset(unspecified);
        return new DateTimeOffset(unspecified, offset).ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// "UTC", "Etc/UTC" and "Z" map to TimeZoneInfo.Utc without a lookup, ignoring case; other ids
    /// go to the system zone database. Exception types other than the two caught are not handled
    /// here.
    /// </summary>
    private static bool TryResolveTimeZone(string timezone, out TimeZoneInfo? tz)
    {
        tz = null;
        if (string.Equals(timezone, DefaultTimezone, StringComparison.OrdinalIgnoreCase)
            || string.Equals(timezone, "Etc/UTC", StringComparison.OrdinalIgnoreCase)
            || string.Equals(timezone, "Z", StringComparison.OrdinalIgnoreCase))
        {
            tz = TimeZoneInfo.Utc;
            return true;
        }
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(timezone); return true; }
        catch (TimeZoneNotFoundException) { return TimeZoneInfo.TryFindSystemTimeZoneById(timezone, out tz); }
        catch (InvalidTimeZoneException) { return false; }
    }

    /// <summary>
    /// Succeeds only for integer JSON numbers within long range; strings, fractions and missing
    /// properties return false with value 0.
    /// </summary>
    private static bool TryGetInt64(JsonElement document, string name, out long value)
    {
        value = 0;
        return document.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out value);
    }

    /// <summary>
    /// Non-string values give null, so "kind": 5 is treated as absent. document must be a JSON
    /// object, since JsonElement.TryGetProperty throws on other kinds.
    /// </summary>
    private static string? StringProp(JsonElement document, string name) =>
        document.TryGetProperty(name, out var val) && val.ValueKind == JsonValueKind.String ? val.GetString() : null;

    /// <summary>
    /// Every diagnostic from this class has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path) => new(code, message, "error", path);

    // ------------------------------------------------------------ Fields ---

    public static readonly IReadOnlySet<string> WaitKinds = new HashSet<string>(StringComparer.Ordinal) { "duration", "timestamp", "signal" };
    /// <summary>
    /// Record statuses, checked only by ValidateRecord.
    /// </summary>
    public static readonly IReadOnlySet<string> WaitStatuses = new HashSet<string>(StringComparer.Ordinal) { "scheduled", "due", "resumed", "cancelled" };
    public static readonly IReadOnlySet<string> Clocks = new HashSet<string>(StringComparer.Ordinal) { "utc", "wall" };
    /// <summary>
    /// Names here get invalid_wait_clock; names in neither this set nor Clocks get
    /// unknown_wait_clock.
    /// </summary>
    public static readonly IReadOnlySet<string> ForbiddenClocks = new HashSet<string>(StringComparer.Ordinal) { "monotonic", "process", "performance", "sleeping", "thread", "wasm", "hrtimer" };
    /// <summary>
    /// Ordinal comparison, so "Resume" is not approved.
    /// </summary>
    public static readonly IReadOnlySet<string> ApprovedSignals = new HashSet<string>(StringComparer.Ordinal) { "resume", "approved-resume", "provider-reset", "manual" };
    public static readonly IReadOnlySet<string> ConcurrencyPolicies = new HashSet<string>(StringComparer.Ordinal) { "release", "hold-slot" };
    private static readonly Regex ResumeTokenPattern = new("^[A-Za-z0-9_.:-]{1,200}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Unanchored and case-insensitive, so it matches inside longer segments; "api.?key" allows one
    /// optional character between the words, e.g. "api_key" or "apiKey".
    /// </summary>
    private static readonly Regex SensitiveWaitReferenceSegment = new("secret|password|credential|token|api.?key", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Needs date, hours and minutes; seconds are optional, with at most seven fractional digits,
    /// and the string must end in an uppercase Z or ±hh:mm.
    /// </summary>
    private static readonly Regex CapabilityIsoTimestampPattern = new("^\\d{4}-\\d{2}-\\d{2}T\\d{2}:\\d{2}(?::\\d{2}(?:\\.\\d{1,7})?)?(?:Z|[+-]\\d{2}:\\d{2})$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// A minus sign is not matched, so negative integer strings go to the ISO branch and fail
    /// there.
    /// </summary>
    private static readonly Regex CapabilityIntegerTimestampPattern = new("^\\+?\\d+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
