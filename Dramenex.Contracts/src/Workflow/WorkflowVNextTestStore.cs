/*
 * Runs one workflow test request at a time against a simulated, non-production execution and
 * decides whether later publishing is allowed. RunTest takes a lock and hands the request to
 * RunOne. RunOne works through a fixed sequence of denial checks: spec validation, secrets,
 * production flags, client boundary, profile, isolation, version pin, graph and mocks. It then
 * builds a simulation request for a preflight store, derives an "actual" document from the
 * simulation steps, and diffs it against the spec's "expect" block. Every outcome is wrapped in a
 * TestDecision carrying a publish hint. EvaluatePublishGate later folds a batch of those decisions
 * into one publish verdict.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Holds the account, application, profile and clock defaults that fill in whatever a request
/// leaves out, plus a counter used to number test-run reports.
/// </summary>
public sealed class WorkflowVNextTestStore
{
    /// <summary>
    /// Lock object that RunTest holds for a whole run, so only one RunOne executes at a time per
    /// instance.
    /// </summary>
    readonly object _gate = new();
    readonly string _accountId;
    readonly string _applicationId;
    readonly string _profile;
    /// <summary>
    /// Fallback clock value, used when neither the spec's clock object nor a numeric request "now"
    /// supplies one.
    /// </summary>
    readonly long _now;
    /// <summary>
    /// Incremented once for each run that reaches report building, so report ids start at
    /// wtestrun_00000001. Denied runs and failed simulations do not consume a number.
    /// </summary>
    int _seq;

    public WorkflowVNextTestStore(string accountId, string applicationId, string profile, long now)
    {
        _accountId = accountId;
        _applicationId = applicationId;
        _profile = profile;
        _now = now;
    }

    /// <summary>
    /// Each request is handled independently; the only state shared between calls is the report
    /// counter.
    /// </summary>
    public TestDecision RunTest(JsonElement request)
    {
        lock (_gate)
        {
            return RunOne(request);
        }
    }

    /// <summary>
    /// Any failed test marked required blocks publishing; failed optional tests are only listed. An
    /// empty list, or one where every item passed, yields the allowed result with both reference
    /// lists empty. Example: one required failure plus two optional failures gives publish_blocked,
    /// with one entry in the first list and two in the second. This method reads only its argument
    /// and does not take the lock.
    /// </summary>
    public PublishGateDecision EvaluatePublishGate(IReadOnlyList<TestDecision> results)
    {
        var required = results.Where(item => item.Required && !item.Ok).ToList();
        var optional = results.Where(item => !item.Required && !item.Ok).ToList();
        if (required.Count > 0)
        {
            return new(
                false,
                "publish_blocked",
                "publish_blocked",
                "denied",
                false,
                false,
                Refs(required),
                Refs(optional),
                WorkflowVNextTests.TypedError("publish_blocked"));
        }

        return new(true, "allowed", "publish_ok", "success", false, false, Refs([]), Refs(optional), null);
    }

    /// <summary>
    /// The checks below run in a fixed order, and the first that fails supplies the denial reason.
    /// Reordering them changes which code a caller sees when a request breaks several rules at
    /// once.
    /// </summary>
    TestDecision RunOne(JsonElement request)
    {
        // Only the exact string "designer" selects the designer surface; a missing or any other
        // value means headless.
        var surface = WorkflowVNextTests.StringProp(request, "surface") == "designer" ? "designer" : "headless";
        var spec = UnwrapSpec(request);
        var diagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextTests.ValidateTestSpec(spec, "/spec", diagnostics);
        // A test counts as required unless the spec explicitly says required: false, so an absent
        // flag means required.
        var required = WorkflowVNextTests.BoolProp(spec, "required") != false;
        if (diagnostics.Count > 0)
        {
            // Only the first diagnostic's code becomes the reason, but every diagnostic is
            // returned as a diff entry.
            return Deny(diagnostics[0].Code, surface, required, DiagnosticDiffs(diagnostics));
        }

        // The whole raw request is scanned, and the accountId string is also tested on its own.
        if (WorkflowVNextTests.ContainsSecretValue(request) || WorkflowVNextTests.LooksLikeSecret(WorkflowVNextTests.StringProp(request, "accountId")))
        {
            return Deny("secret_in_test", surface, required);
        }

        // A production flag on either the request or the spec is enough to deny.
        if (WorkflowVNextTests.BoolProp(request, "production") == true || WorkflowVNextTests.BoolProp(spec, "production") == true)
        {
            return Deny("production_test_forbidden", surface, required);
        }

        if (WorkflowVNextTests.BoolProp(request, "authorizeLiveSecrets") == true)
        {
            return Deny("live_secret_unauthorized", surface, required);
        }

        var boundary = WorkflowVNextClient.InspectClientBoundary(request);
        if (boundary is not null)
        {
            return Deny(boundary.Code, surface, required);
        }

        // The application comes from the request, then the constructor value, then the surface
        // default. Profile resolution depends on this id when no profile is given.
        var applicationId = WorkflowVNextTests.StringProp(request, "applicationId") ?? _applicationId ?? DefaultApplication(surface);
        var profile = ResolveProfile(WorkflowVNextTests.StringProp(request, "profile") ?? _profile, applicationId, surface);
        var profileError = WorkflowVNextClient.ProfileDenial(profile, applicationId);
        if (profileError is not null)
        {
            return Deny(profileError.Code, surface, required);
        }

        // The resolved profile must be listed in ProfileActions and include the "lifecycle"
        // action. A profile with no entry there is denied the same way as one without the action.
        if (!WorkflowVNextClient.ProfileActions.TryGetValue(profile, out var actions) || !actions.Contains("lifecycle", StringComparer.Ordinal))
        {
            return Deny("unauthorized_application_profile", surface, required);
        }

        var isolationError = IsolationDenial(spec, request);
        if (isolationError is not null)
        {
            return Deny(isolationError, surface, required);
        }

        // Pin check example: spec pin "v2" with request workflowVersionId "v3" is a mismatch. If
        // the spec has no pin, any non-blank request pin also mismatches, because null never
        // equals it. A blank request pin skips the check.
        var pin = WorkflowVNextTests.StringProp(spec, "workflowVersionId");
        var pinned = WorkflowVNextTests.StringProp(request, "workflowVersionId") ?? WorkflowVNextTests.StringProp(request, "versionId");
        if (!string.IsNullOrWhiteSpace(pinned) && pinned != pin)
        {
            return Deny("version_pin_mismatch", surface, required);
        }

        // The spec's graph object wins over one placed directly on the request; a graph that is
        // not an object is denied.
        var graph = ObjectProp(spec, "graph") ?? ObjectProp(request, "graph");
        if (graph is not { ValueKind: JsonValueKind.Object })
        {
            return Deny("invalid_graph", surface, required);
        }

        // Clock precedence: a spec clock object is read with LongProp, passing _now as the
        // fallback. Otherwise a request "now" that fits in an Int64 is used, and failing that,
        // _now.
        var now = spec.TryGetProperty("clock", out var clock) && clock.ValueKind == JsonValueKind.Object
            ? WorkflowVNextTests.LongProp(clock, "now", _now)
            : request.TryGetProperty("now", out var requestNow) && requestNow.ValueKind == JsonValueKind.Number && requestNow.TryGetInt64(out var value)
                ? value
                : _now;
        var (fake, recorded) = MockedResponses(ObjectProp(spec, "mockedCapabilities"));
        var missingMock = MissingUnsafeMock(graph.Value, fake, recorded);
        // A node without a mock only blocks integration tests: spec kind "integration", or an
        // environment requirement "mocked-capabilities". Unit tests go on to simulation with the
        // gap.
        var integration = WorkflowVNextTests.StringProp(spec, "kind") == "integration" || HasRequirement(ObjectProp(spec, "environment"), "mocked-capabilities");
        if (missingMock is not null && integration)
        {
            return Deny(
                "missing_mocked_capability",
                surface,
                required,
                SnapshotArray(writer => WriteDiff(writer, "/mockedCapabilities/" + missingMock, "mocked-capability", null)));
        }

        // The preflight store and the simulation document both take the request's accountId if
        // present, otherwise the constructor account. The document bundles graph, grants, config,
        // resources and the split fake and recorded responses.
        var simulated = WorkflowVNextPreflight.CreateStore(WorkflowVNextTests.StringProp(request, "accountId") ?? _accountId, applicationId, profile, now)
            .Simulate(WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("mode", "simulation");
                writer.WriteString("accountId", WorkflowVNextTests.StringProp(request, "accountId") ?? _accountId);
                writer.WriteString("profile", profile);
                writer.WriteString("applicationId", applicationId);
                writer.WriteNumber("now", now);
                writer.WritePropertyName("graph");
                graph.Value.WriteTo(writer);
                WriteCopied(writer, "grants", ObjectOrArray(request, spec, "grants"));
                WriteCopied(writer, "config", ObjectOrArray(request, spec, "config"));
                WriteCopied(writer, "resources", ObjectOrArray(request, spec, "resources"));
                writer.WritePropertyName("fakeResponses");
                fake.WriteTo(writer);
                writer.WritePropertyName("recordedResponses");
                recorded.WriteTo(writer);
                writer.WriteEndObject();
            }));
        if (!simulated.Ok)
        {
            // A failed simulation still returns a fingerprint, test id and pin, but no diffs and
            // no report.
            return Fail(simulated.Reason ?? "simulation_failed", surface, required, pin, spec, now, graph.Value, null, null);
        }

        var actual = DeriveActual(graph.Value, simulated, spec, now);
        var diffs = new List<JsonElement>();
        var expected = ObjectProp(spec, "expect") ?? EmptyObject();
        DiffValue("/expect", expected, actual, diffs);
        // Forbidden side effects are added as diffs whether or not the spec's expect block
        // mentions them, so they always fail the test.
        diffs.AddRange(ForbiddenDiffs(spec, simulated));
        var fingerprint = FingerprintOf(spec, graph.Value, now);
        var seq = Interlocked.Increment(ref _seq);
        // The report is built before the secret scan so the scan sees exactly what would be
        // returned. On a hit the report is discarded and the run is denied instead.
        var report = BuildReport(seq, spec, pin, WorkflowVNextTests.StringProp(request, "accountId") ?? _accountId, profile, surface, now, actual, diffs);
        if (WorkflowVNextTests.ContainsSecretValue(report) || diffs.Any(WorkflowVNextTests.ContainsSecretValue))
        {
            return Deny("secret_in_test", surface, required);
        }

        // Any diff at all, from the expectation comparison or from forbidden side effects, turns
        // the run into assertion_failed.
        if (diffs.Count > 0)
        {
            return Fail("assertion_failed", surface, required, pin, spec, now, graph.Value, SnapshotFromList(diffs), report, fingerprint);
        }

        return new(
            true,
            "passed",
            "test_ok",
            "success",
            false,
            false,
            "test",
            "non-production",
            surface,
            fingerprint,
            required,
            WorkflowVNextTests.StringProp(spec, "id"),
            pin,
            report,
            SnapshotFromList([]),
            PublishHint(required, true),
            null);
    }

    /// <summary>
    /// Returns the first isolation rule the spec environment or request breaks, or null. A missing
    /// environment or clock object is passed to BoolProp as a default element. Only explicit values
    /// matter: isolated:false, clock fake:false, liveHttp:true or liveSecrets:true.
    /// </summary>
    static string? IsolationDenial(JsonElement spec, JsonElement request)
    {
        var env = ObjectProp(spec, "environment");
        // Either the spec environment or the request can switch isolation off, and either one is
        // enough to deny.
        if (WorkflowVNextTests.BoolProp(env.GetValueOrDefault(), "isolated") == false || WorkflowVNextTests.BoolProp(request, "isolated") == false)
        {
            return "isolation_required";
        }

        // The real-clock check reads only the spec's clock; a request-level flag is not consulted
        // here.
        var clock = ObjectProp(spec, "clock");
        if (WorkflowVNextTests.BoolProp(clock.GetValueOrDefault(), "fake") == false)
        {
            return "real_clock_forbidden";
        }

        if (WorkflowVNextTests.BoolProp(env.GetValueOrDefault(), "liveHttp") == true || WorkflowVNextTests.BoolProp(request, "liveHttp") == true)
        {
            return "live_http_forbidden";
        }

        if (WorkflowVNextTests.BoolProp(env.GetValueOrDefault(), "liveSecrets") == true || WorkflowVNextTests.BoolProp(request, "liveSecrets") == true)
        {
            return "live_secret_unauthorized";
        }

        // An environment requirement naming live-http or live-network is treated the same as the
        // liveHttp flag.
        if (env is { } powerEnv && powerEnv.TryGetProperty("requirements", out var requirements) && requirements.ValueKind == JsonValueKind.Array
            && requirements.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() is "live-http" or "live-network"))
        {
            return "live_http_forbidden";
        }

        return null;
    }

    /// <summary>
    /// Splits the spec's mockedCapabilities map into fake and recorded responses keyed by
    /// capability name. Null entries are dropped. An object with "response" or "source" is an
    /// envelope: its response is used, or the object minus its source and supported keys. The
    /// envelope goes to recorded only when source is "recorded". Any other value is used unchanged
    /// as a fake. Example: {"a":{"source":"recorded","response":{"ok":true}},"b":{"status":1}}
    /// gives recorded {"a":{"ok":true}} and fake {"b":{"status":1}}.
    /// </summary>
    static (JsonElement Fake, JsonElement Recorded) MockedResponses(JsonElement? mocked)
    {
        var fake = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var recorded = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (mocked is { ValueKind: JsonValueKind.Object } values)
        {
            foreach (var property in values.EnumerateObject())
            {
                if (property.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
                {
                    continue;
                }

                if (property.Value.ValueKind == JsonValueKind.Object
                    && (property.Value.TryGetProperty("response", out _) || property.Value.TryGetProperty("source", out _)))
                {
                    var response = property.Value.TryGetProperty("response", out var wrapped) ? wrapped : StripMockMeta(property.Value);
                    if (WorkflowVNextTests.StringProp(property.Value, "source") == "recorded")
                    {
                        recorded[property.Name] = response;
                    }
                    else
                    {
                        fake[property.Name] = response;
                    }

                    continue;
                }

                fake[property.Name] = property.Value;
            }
        }

        return (ObjectFrom(fake), ObjectFrom(recorded));
    }

    /// <summary>
    /// Copies an envelope object without its source and supported keys, for envelopes that carry a
    /// source but no response. Example: {"source":"fake","supported":true,"code":200} becomes
    /// {"code":200}.
    /// </summary>
    static JsonElement StripMockMeta(JsonElement value)
    {
        if (value.TryGetProperty("response", out var response))
        {
            return response;
        }

        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject())
            {
                if (property.Name is not ("source" or "supported"))
                {
                    writer.WritePropertyName(property.Name);
                    property.Value.WriteTo(writer);
                }
            }

            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Returns the id of the first node whose kind IsUnsafeNodeKind accepts and that has no
    /// response to use. A node is covered by a fake or recorded entry under its id, or by an inline
    /// simulate object with a response. A graph without a nodes array returns null.
    /// </summary>
    static string? MissingUnsafeMock(JsonElement graph, JsonElement fake, JsonElement recorded)
    {
        if (!graph.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        foreach (var node in nodes.EnumerateArray())
        {
            if (!WorkflowVNextReceipts.IsUnsafeNodeKind(WorkflowVNextTests.StringProp(node, "kind")))
            {
                continue;
            }

            // A node without an id is looked up under the empty name.
            var id = WorkflowVNextTests.StringProp(node, "id") ?? "";
            if (fake.TryGetProperty(id, out _) || recorded.TryGetProperty(id, out _))
            {
                continue;
            }

            if (!node.TryGetProperty("simulate", out var simulate) || simulate.ValueKind != JsonValueKind.Object || !simulate.TryGetProperty("response", out _))
            {
                return id;
            }
        }

        return null;
    }

    /// <summary>
    /// Builds the document that expectations are compared against, with nodes, outputs, logs and
    /// state. Nodes and outputs come from the simulation steps. Logs come from the graph's declared
    /// log nodes, not from execution. State echoes the clock and the spec's fixture inputs and
    /// events.
    /// </summary>
    static JsonElement DeriveActual(JsonElement graph, PreflightDecision simulated, JsonElement spec, long now)
    {
        var nodes = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var outputs = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        var logs = new List<JsonElement>();
        if (simulated.Simulation is { } simulation && simulation.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
        {
            foreach (var step in steps.EnumerateArray())
            {
                // Steps are keyed by nodeId, so a later step with the same id replaces an earlier
                // one.
                var id = WorkflowVNextTests.StringProp(step, "nodeId") ?? "";
                var output = step.TryGetProperty("output", out var value) ? value : default;
                nodes[id] = WorkflowVNextAgents.SnapshotObject(writer =>
                {
                    writer.WriteStartObject();
                    // Every recorded step is reported as successful with wouldSend false; actual
                    // sends are caught separately by ForbiddenDiffs.
                    writer.WriteString("status", "success");
                    writer.WriteString("source", WorkflowVNextTests.StringProp(step, "source") ?? "fake");
                    if (output.ValueKind != JsonValueKind.Undefined)
                    {
                        writer.WritePropertyName("output");
                        output.WriteTo(writer);
                    }

                    writer.WriteBoolean("wouldSend", false);
                    writer.WriteEndObject();
                });
                if (output.ValueKind != JsonValueKind.Undefined)
                {
                    // Steps without an output appear under nodes but get no outputs entry.
                    outputs[id] = output;
                }
            }
        }

        if (graph.TryGetProperty("nodes", out var declaredNodes) && declaredNodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in declaredNodes.EnumerateArray())
            {
                if (WorkflowVNextTests.StringProp(node, "kind") != "log")
                {
                    continue;
                }

                logs.Add(WorkflowVNextAgents.SnapshotObject(writer =>
                {
                    writer.WriteStartObject();
                    writer.WriteString("nodeId", WorkflowVNextTests.StringProp(node, "id") ?? "");
                    // Missing log fields default to level "info" and an empty message.
                    writer.WriteString("level", WorkflowVNextTests.StringProp(node, "level") ?? "info");
                    writer.WriteString("message", WorkflowVNextTests.StringProp(node, "message") ?? "");
                    writer.WriteEndObject();
                }));
            }
        }

        var fixtures = ObjectProp(spec, "fixtures");
        // Fixture inputs must be an object and events an array; anything else is replaced by an
        // empty container so the state shape stays fixed.
        var inputs = fixtures is { } fx && fx.TryGetProperty("inputs", out var values) && values.ValueKind == JsonValueKind.Object
            ? values
            : EmptyObject();
        var events = fixtures is { } fxEvents && fxEvents.TryGetProperty("events", out var items) && items.ValueKind == JsonValueKind.Array
            ? items
            : EmptyArray();
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WritePropertyName("nodes");
            ObjectFrom(nodes).WriteTo(writer);
            writer.WritePropertyName("outputs");
            ObjectFrom(outputs).WriteTo(writer);
            writer.WritePropertyName("logs");
            writer.WriteStartArray();
            foreach (var log in logs)
            {
                log.WriteTo(writer);
            }

            writer.WriteEndArray();
            writer.WritePropertyName("state");
            writer.WriteStartObject();
            writer.WriteNumber("clock", now);
            writer.WritePropertyName("inputs");
            inputs.WriteTo(writer);
            writer.WritePropertyName("events");
            events.WriteTo(writer);
            writer.WriteEndObject();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Produces one expected-false, actual-true diff for each forbidden signal. These are a
    /// wouldSend flag on the decision or simulation root, the decision's production flag, and each
    /// step whose own or receipt wouldSend is true. Step diffs use the path
    /// /steps/&lt;nodeId&gt;/wouldSend.
    /// </summary>
    static IEnumerable<JsonElement> ForbiddenDiffs(JsonElement spec, PreflightDecision simulated)
    {
        var diffs = new List<JsonElement>();
        if (simulated.WouldSend || (simulated.Simulation is { } root && WorkflowVNextTests.BoolProp(root, "wouldSend") == true))
        {
            diffs.Add(ScalarDiff("/wouldSend", false, true));
        }

        if (simulated.Production)
        {
            diffs.Add(ScalarDiff("/production", false, true));
        }

        if (simulated.Simulation is { } simulation && simulation.TryGetProperty("steps", out var steps) && steps.ValueKind == JsonValueKind.Array)
        {
            foreach (var step in steps.EnumerateArray())
            {
                var node = WorkflowVNextTests.StringProp(step, "nodeId") ?? "";
                if (WorkflowVNextTests.BoolProp(step, "wouldSend") == true
                    || (step.TryGetProperty("receipt", out var receipt) && WorkflowVNextTests.BoolProp(receipt, "wouldSend") == true))
                {
                    diffs.Add(ScalarDiff("/steps/" + node + "/wouldSend", false, true));
                }
            }
        }

        return diffs;
    }

    /// <summary>
    /// Compares recursively, walking only what the expectation names. Keys present in actual but
    /// absent from expected are ignored, but array lengths must match. Example: expected [1,2]
    /// against actual [1] adds a diff at /1 with actual null. Expected {"a":1} against actual
    /// {"a":1,"b":2} adds nothing.
    /// </summary>
    static void DiffValue(string path, JsonElement expected, JsonElement actual, List<JsonElement> diffs)
    {
        // Undefined counts as scalar. An expected object whose actual side is missing is therefore
        // reported as a single diff at that path, not one diff per child key.
        if (IsScalar(expected) || IsScalar(actual))
        {
            if (!ScalarEqual(expected, actual))
            {
                diffs.Add(ScalarDiff(path, expected, actual));
            }

            return;
        }

        if (expected.ValueKind == JsonValueKind.Array || actual.ValueKind == JsonValueKind.Array)
        {
            // When only one side is an array, the other counts as length zero, so every item on
            // the array side becomes a diff.
            var expectedCount = expected.ValueKind == JsonValueKind.Array ? expected.GetArrayLength() : 0;
            var actualCount = actual.ValueKind == JsonValueKind.Array ? actual.GetArrayLength() : 0;
            var count = Math.Max(expectedCount, actualCount);
            for (var index = 0; index < count; index++)
            {
                var expectedItem = expected.ValueKind == JsonValueKind.Array && index < expectedCount ? expected[index] : default;
                var actualItem = actual.ValueKind == JsonValueKind.Array && index < actualCount ? actual[index] : default;
                DiffValue(path + "/" + index, expectedItem, actualItem, diffs);
            }

            return;
        }

        // At the root only the four known sections are compared. Any other key under expect is
        // ignored rather than failing.
        if (path == "/expect" && expected.ValueKind == JsonValueKind.Object)
        {
            foreach (var name in new[] { "nodes", "outputs", "logs", "state" })
            {
                if (!expected.TryGetProperty(name, out var expectedItem))
                {
                    continue;
                }

                var actualItem = actual.ValueKind == JsonValueKind.Object && actual.TryGetProperty(name, out var value) ? value : default;
                DiffValue(path + "/" + name, expectedItem, actualItem, diffs);
            }

            return;
        }

        // Reached when expected is undefined or null and actual is not an object; there is nothing
        // further to compare.
        if (expected.ValueKind != JsonValueKind.Object)
        {
            return;
        }

        foreach (var property in expected.EnumerateObject())
        {
            var actualValue = actual.ValueKind == JsonValueKind.Object && actual.TryGetProperty(property.Name, out var value) ? value : default;
            DiffValue(path + "/" + property.Name, property.Value, actualValue, diffs);
        }
    }

    static bool IsScalar(JsonElement value)
    {
        return value.ValueKind is JsonValueKind.Undefined or JsonValueKind.String or JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null;
    }

    /// <summary>
    /// Null and missing compare equal to each other. Numbers compare by raw text, so 1 and 1.0
    /// count as different.
    /// </summary>
    static bool ScalarEqual(JsonElement left, JsonElement right)
    {
        if ((left.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) && (right.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null))
        {
            return true;
        }

        if (left.ValueKind != right.ValueKind)
        {
            return false;
        }

        return left.ValueKind switch
        {
            JsonValueKind.String => left.GetString() == right.GetString(),
            JsonValueKind.Number => left.GetRawText() == right.GetRawText(),
            JsonValueKind.True or JsonValueKind.False => left.GetBoolean() == right.GetBoolean(),
            _ => true
        };
    }

    /// <summary>
    /// Diff entries never carry nested values: arrays and objects collapse to a kind word, and
    /// secret-looking strings are masked by WriteRedacted.
    /// </summary>
    static JsonElement ScalarDiff(string path, JsonElement expected, JsonElement actual)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("path", path);
            WriteRedacted(writer, "expected", expected);
            WriteRedacted(writer, "actual", actual);
            writer.WriteEndObject();
        });
    }

    static JsonElement ScalarDiff(string path, bool expected, bool actual)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("path", path);
            writer.WriteBoolean("expected", expected);
            writer.WriteBoolean("actual", actual);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Example: expected {"x":1} against actual "sk_live_abc" writes expected "object" and actual
    /// "[redacted]". A missing value is written as null.
    /// </summary>
    static void WriteRedacted(Utf8JsonWriter writer, string name, JsonElement value)
    {
        writer.WritePropertyName(name);
        switch (value.ValueKind)
        {
            case JsonValueKind.Undefined or JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            case JsonValueKind.String:
            {
                var text = value.GetString();
                writer.WriteStringValue(IsSecretText(text) ? "[redacted]" : text);
                break;
            }
            case JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False:
                value.WriteTo(writer);
                break;
            case JsonValueKind.Array:
                writer.WriteStringValue("array");
                break;
            default:
                writer.WriteStringValue("object");
                break;
        }
    }

    /// <summary>
    /// Writes a diff whose expected side is a label rather than a value; a null actual is written
    /// as JSON null.
    /// </summary>
    static void WriteDiff(Utf8JsonWriter writer, string path, string expected, string? actual)
    {
        writer.WriteStartObject();
        writer.WriteString("path", path);
        writer.WriteString("expected", expected);
        if (actual is null)
        {
            writer.WriteNull("actual");
        }
        else
        {
            writer.WriteString("actual", actual);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// A string is treated as secret if LooksLikeSecret accepts it or it contains either fixed
    /// marker; null and empty strings never are.
    /// </summary>
    static bool IsSecretText(string? value)
    {
        return !string.IsNullOrEmpty(value)
            && (WorkflowVNextTests.LooksLikeSecret(value) || value.Contains("sk_live_", StringComparison.Ordinal) || value.Contains("sk_live_dramenex2512canaryNEVER", StringComparison.Ordinal));
    }

    /// <summary>
    /// If the request has no spec object, the request itself serves as the spec, so spec and
    /// request lookups then read the same properties.
    /// </summary>
    static JsonElement UnwrapSpec(JsonElement request)
    {
        return request.ValueKind == JsonValueKind.Object && request.TryGetProperty("spec", out var spec) && spec.ValueKind == JsonValueKind.Object ? spec : request;
    }

    static string? DefaultApplication(string surface)
    {
        return surface == "designer" ? "app.dramenex-workflow-designer" : "app.dramenex-workflow-runtime";
    }

    /// <summary>
    /// A non-blank explicit profile is trimmed and used. Otherwise the application's registered
    /// profile is used, and failing that the surface default.
    /// </summary>
    static string? ResolveProfile(string? profile, string? applicationId, string surface)
    {
        if (!string.IsNullOrWhiteSpace(profile))
        {
            return profile.Trim();
        }

        if (applicationId is not null && WorkflowVNextClient.RegisteredApplications.TryGetValue(applicationId, out var registered))
        {
            return registered;
        }

        return surface == "designer" ? "workflow-designer" : "workflow-runtime";
    }

    static bool HasRequirement(JsonElement? env, string name)
    {
        if (env is { } value && value.TryGetProperty("requirements", out var requirements) && requirements.ValueKind == JsonValueKind.Array)
        {
            return requirements.EnumerateArray().Any(item => item.ValueKind == JsonValueKind.String && item.GetString() == name);
        }

        return false;
    }

    /// <summary>
    /// Returns the named property only when both the document and the property are JSON objects;
    /// anything else gives null.
    /// </summary>
    static JsonElement? ObjectProp(JsonElement document, string name)
    {
        return document.ValueKind == JsonValueKind.Object && document.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Object ? value : null;
    }

    /// <summary>
    /// The request's own value wins over the spec's; only objects and arrays qualify.
    /// </summary>
    static JsonElement? ObjectOrArray(JsonElement request, JsonElement spec, string name)
    {
        if (request.ValueKind == JsonValueKind.Object && request.TryGetProperty(name, out var direct) && direct.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            return direct;
        }

        if (spec.ValueKind == JsonValueKind.Object && spec.TryGetProperty(name, out var nested) && nested.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
        {
            return nested;
        }

        return null;
    }

    /// <summary>
    /// Missing values are written as empty containers, an object for config and an array for grants
    /// and resources, so the simulation document always has all three keys.
    /// </summary>
    static void WriteCopied(Utf8JsonWriter writer, string name, JsonElement? value)
    {
        writer.WritePropertyName(name);
        if (value is { ValueKind: JsonValueKind.Object or JsonValueKind.Array } item)
        {
            item.WriteTo(writer);
            return;
        }

        if (name == "config")
        {
            writer.WriteStartObject();
            writer.WriteEndObject();
            return;
        }

        writer.WriteStartArray();
        writer.WriteEndArray();
    }

    static JsonElement ObjectFrom(Dictionary<string, JsonElement> items)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            foreach (var (name, value) in items)
            {
                writer.WritePropertyName(name);
                value.WriteTo(writer);
            }

            writer.WriteEndObject();
        });
    }

    static JsonElement EmptyObject() => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartObject();
        writer.WriteEndObject();
    });

    static JsonElement EmptyArray() => WorkflowVNextAgents.SnapshotObject(writer =>
    {
        writer.WriteStartArray();
        writer.WriteEndArray();
    });

    /// <summary>
    /// Serializes the elements as one JSON array, in list order.
    /// </summary>
    static JsonElement SnapshotFromList(List<JsonElement> items)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartArray();
            foreach (var item in items)
            {
                item.WriteTo(writer);
            }

            writer.WriteEndArray();
        });
    }

    static JsonElement SnapshotArray(Action<Utf8JsonWriter> writeItems)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartArray();
            writeItems(writer);
            writer.WriteEndArray();
        });
    }

    /// <summary>
    /// Each validation diagnostic becomes a diff whose expected side is the diagnostic code; a
    /// diagnostic without a path is placed at /spec.
    /// </summary>
    static JsonElement DiagnosticDiffs(List<WorkflowDiagnostic> diagnostics)
    {
        return SnapshotFromList(diagnostics.Select(item => WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("path", item.Path ?? "/spec");
            writer.WriteString("expected", item.Code);
            writer.WriteNull("actual");
            writer.WriteEndObject();
        })).ToList());
    }

    /// <summary>
    /// Collects the inputs that define a test run: spec id, pin, fixtures, clock, mocks,
    /// expectations, graph and the effective now. The report id, account and surface are left out,
    /// so reruns with the same inputs get the same fingerprint. A missing clock object is replaced
    /// by {now, fake:true}.
    /// </summary>
    static JsonElement FingerprintPayload(JsonElement spec, JsonElement graph, long now)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("id", WorkflowVNextTests.StringProp(spec, "id") ?? "");
            writer.WriteString("workflowVersionId", WorkflowVNextTests.StringProp(spec, "workflowVersionId") ?? "");
            writer.WritePropertyName("fixtures");
            (ObjectProp(spec, "fixtures") ?? EmptyObject()).WriteTo(writer);
            writer.WritePropertyName("clock");
            if (ObjectProp(spec, "clock") is { } clock)
            {
                clock.WriteTo(writer);
            }
            else
            {
                writer.WriteStartObject();
                writer.WriteNumber("now", now);
                writer.WriteBoolean("fake", true);
                writer.WriteEndObject();
            }

            writer.WritePropertyName("mockedCapabilities");
            (ObjectProp(spec, "mockedCapabilities") ?? EmptyObject()).WriteTo(writer);
            writer.WritePropertyName("expect");
            (ObjectProp(spec, "expect") ?? EmptyObject()).WriteTo(writer);
            writer.WritePropertyName("graph");
            graph.WriteTo(writer);
            writer.WriteNumber("now", now);
            writer.WriteEndObject();
        });
    }

    static string FingerprintOf(JsonElement spec, JsonElement graph, long now)
    {
        // The payload is canonicalized before hashing so that equivalent inputs produce one
        // fingerprint.
        return WorkflowVNextTests.Sha256(WorkflowVNextTests.Canonicalize(FingerprintPayload(spec, graph, now)));
    }

    /// <summary>
    /// The report always declares a test environment, no production, no sends and a fake clock,
    /// whatever the simulation returned. Forbidden behaviour appears only through the diffs.
    /// </summary>
    JsonElement BuildReport(int seq, JsonElement spec, string? pin, string accountId, string profile, string surface, long now, JsonElement actual, List<JsonElement> diffs)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("recordKind", "workflow-test-run");
            writer.WriteString("id", "wtestrun_" + seq.ToString("D8"));
            writer.WriteString("testId", WorkflowVNextTests.StringProp(spec, "id") ?? "");
            if (pin is not null)
            {
                writer.WriteString("workflowVersionId", pin);
            }

            writer.WriteString("accountId", accountId);
            writer.WriteString("profile", profile);
            writer.WriteString("surface", surface);
            writer.WriteString("kind", WorkflowVNextTests.StringProp(spec, "kind") == "integration" ? "integration" : "unit");
            // Uses the same rule as RunOne: required unless the spec says false.
            writer.WriteBoolean("required", WorkflowVNextTests.BoolProp(spec, "required") != false);
            writer.WriteString("environment", "test");
            writer.WriteBoolean("production", false);
            writer.WriteString("banner", "non-production");
            writer.WriteBoolean("wouldSend", false);
            writer.WritePropertyName("clock");
            writer.WriteStartObject();
            writer.WriteNumber("now", now);
            writer.WriteBoolean("fake", true);
            writer.WriteEndObject();
            writer.WritePropertyName("actual");
            actual.WriteTo(writer);
            writer.WritePropertyName("diffs");
            writer.WriteStartArray();
            foreach (var diff in diffs)
            {
                diff.WriteTo(writer);
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Outcomes: passed gives allowed and publish_ok. A failed required test gives blocked and
    /// publish_blocked. A failed optional test gives allowed and optional_failure.
    /// </summary>
    static JsonElement PublishHint(bool required, bool passed)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            var blocked = !passed && required;
            writer.WriteBoolean("blocked", blocked);
            writer.WriteString("decision", blocked ? "publish_blocked" : "allowed");
            writer.WriteString("reason", blocked ? "publish_blocked" : passed ? "publish_ok" : "optional_failure");
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// One reference per decision holding test id, reason and required flag; missing id or reason
    /// is written as JSON null.
    /// </summary>
    static JsonElement Refs(List<TestDecision> items)
    {
        return SnapshotFromList(items.Select(item => WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            if (item.TestId is not null)
            {
                writer.WriteString("testId", item.TestId);
            }
            else
            {
                writer.WriteNull("testId");
            }

            if (item.Reason is not null)
            {
                writer.WriteString("reason", item.Reason);
            }
            else
            {
                writer.WriteNull("reason");
            }

            writer.WriteBoolean("required", item.Required);
            writer.WriteEndObject();
        })).ToList());
    }

    /// <summary>
    /// A denial carries no fingerprint, test id, pin or report, only the reason, the surface, the
    /// required flag and optional diffs.
    /// </summary>
    TestDecision Deny(string reason, string surface, bool required, JsonElement? diffs = null)
        => new(false, "denied", reason, "denied", false, false, "test", "non-production", surface, null, required, null, null, null, diffs, PublishHint(required, false), WorkflowVNextTests.TypedError(reason));

    /// <summary>
    /// A failure keeps the test id and pin. It reuses a fingerprint the caller already computed, or
    /// computes one from the spec, graph and clock.
    /// </summary>
    TestDecision Fail(string reason, string surface, bool required, string? pin, JsonElement spec, long now, JsonElement graph, JsonElement? diffs, JsonElement? report, string? fingerprint = null)
        => new(false, "failed", reason, "failed", false, false, "test", "non-production", surface, fingerprint ?? FingerprintOf(spec, graph, now), required, WorkflowVNextTests.StringProp(spec, "id"), pin, report, diffs, PublishHint(required, false), WorkflowVNextTests.TypedError(reason));
}
