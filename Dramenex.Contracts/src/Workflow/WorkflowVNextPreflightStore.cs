/*
 * Evaluates a workflow request against an account, application and profile, and returns a
 * PreflightDecision that either denies it with a code or carries a non-production report and, in
 * simulation mode, a simulated run. Evaluate reads the request, resolves identity and profile, and
 * runs fixed gate checks that deny early. It then validates the graph, collects missing grants,
 * config and resources with findings, builds an estimate and wraps all of it in a report. In
 * simulation mode the private Simulate gives each node a recorded, fake, inline or stub output and
 * fingerprints the inputs. One lock guards a shared counter that numbers both reports and
 * simulations.
 */
namespace Dramenex.Contracts.Workflow;

using System.Text;
using System.Text.Json;

/// <summary>
/// Preflight, simulation, least-privilege diff, estimation, and non-production
/// evidence/error reporting for workflow-vnext.
///
/// Preflight and simulation never send operator-visible side effects; a
/// simulation uses caller-recorded or fake responses only and stays
/// non-production.
/// </summary>
public sealed class WorkflowVNextPreflightStore
{
    /// <summary>
    /// Defaults used when the request omits accountId, applicationId or profile; a non-empty
    /// request value always wins.
    /// </summary>
    private readonly string _accountId;
    private readonly string _applicationId;
    private readonly string _profile;
    /// <summary>
    /// Fallback clock value, used only when the request has no integral "now" number.
    /// </summary>
    private readonly long _now;
    /// <summary>
    /// Evaluate holds this lock for its whole run, including the private Simulate, so every read
    /// and increment of _seq happens inside it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// One counter for both report ids and simulation ids, so a successful simulation uses two
    /// numbers in a row, e.g. wpreflight_00000003 and then wsim_00000004.
    /// </summary>
    private int _seq;

    /// <summary>Creates a preflight backend bound to one account/application/profile.</summary>
    public WorkflowVNextPreflightStore(string accountId, string applicationId, string profile, long now)
    {
        _accountId = accountId;
        _applicationId = applicationId;
        _profile = profile;
        _now = now;
    }

    /// <summary>Evaluate a preflight request without producing any simulation output.</summary>
    public PreflightDecision Preflight(JsonElement request)
    {
        // WithMode puts "preflight" in place of any caller-supplied mode, so a request that asks
        // for simulation is still only preflighted here.
        return Evaluate(WithMode(request, "preflight"));
    }

    /// <summary>Evaluate a preflight and, when safe, produce a non-side-effecting simulation.</summary>
    public PreflightDecision Simulate(JsonElement request)
    {
        // The forced mode only requests simulation; Evaluate can still deny it or stop at a
        // structural denial before any simulation is built.
        return Evaluate(WithMode(request, "simulation"));
    }

    /// <summary>Full evaluation, honoring an explicit request mode (preflight|simulation).</summary>
    public PreflightDecision Evaluate(JsonElement request)
    {
        lock (_gate)
        {
            // Any value other than exactly "simulation", including a missing one, is treated as
            // preflight.
            var mode = WorkflowVNextPreflight.StringProp(request, "mode") == "simulation"
                ? "simulation"
                : "preflight";
            // The request's "now" is used only when it is a number that fits in a long; a string
            // or fractional value falls back to the constructor's clock.
            var now = request.ValueKind == JsonValueKind.Object
                && request.TryGetProperty("now", out var nowEl)
                && nowEl.ValueKind == JsonValueKind.Number
                && nowEl.TryGetInt64(out var nowValue) ? nowValue : _now;
            var accountId = WorkflowVNextPreflight.StringProp(request, "accountId") ?? _accountId;
            var applicationId = WorkflowVNextPreflight.StringProp(request, "applicationId") ?? _applicationId;
            // A profile given in the request, or failing that the constructor's profile, takes
            // precedence, so the application's bound profile is looked up only when both are
            // blank.
            var profile = ResolveProfile(
                WorkflowVNextPreflight.StringProp(request, "profile") ?? _profile,
                applicationId);

            // The secret gate runs before anything else so a request carrying secret values is
            // denied before any report is built or any sequence number is used.
            if (WorkflowVNextPreflight.ContainsSecretValue(request) ||
                WorkflowVNextPreflight.LooksLikeSecret(accountId))
            {
                return WorkflowVNextPreflight.Deny("secret_in_preflight", mode);
            }

            // Checks from here to the graph validation deny with a bare decision and no report,
            // and _seq is not advanced for them.
            var boundary = WorkflowVNextClient.InspectClientBoundary(request);
            if (boundary != null)
            {
                return WorkflowVNextPreflight.Deny(boundary.Code, mode);
            }

            var profileRule = WorkflowVNextClient.ProfileDenial(profile, applicationId);
            if (profileRule != null)
            {
                return WorkflowVNextPreflight.Deny(profileRule.Code, mode);
            }

            // A profile with no entry in the action table is denied the same way as one that lacks
            // the needed actions.
            if (!WorkflowVNextClient.ProfileActions.TryGetValue(profile, out var profileActions))
            {
                return WorkflowVNextPreflight.Deny("unauthorized_application_profile", mode);
            }

            // Every mode needs the "read" action; simulation also needs "lifecycle", so a
            // read-only profile can preflight but not simulate.
            if (!profileActions.Contains("read"))
            {
                return WorkflowVNextPreflight.Deny("unauthorized_application_profile", mode);
            }

            if (mode == "simulation" && !profileActions.Contains("lifecycle"))
            {
                return WorkflowVNextPreflight.Deny("unauthorized_application_profile", mode);
            }

            // A missing graph leaves the default JsonElement (Undefined kind), which later steps
            // treat as having no nodes.
            var graph = request.ValueKind == JsonValueKind.Object
                && request.TryGetProperty("graph", out var graphEl)
                ? graphEl
                : default;

            var diagnostics = new List<WorkflowDiagnostic>();
            // Validation only appends diagnostics here; whether they deny the request is decided
            // later through IsStructural.
            WorkflowVNextPreflight.ValidatePreflightGraph(graph, "/graph", diagnostics);

            if (graph.ValueKind == JsonValueKind.Object)
            {
                var graphAccountId = WorkflowVNextPreflight.StringProp(graph, "accountId");
                // A graph with no accountId, or a blank one, is taken to belong to the resolved
                // account; only a non-blank different value is denied.
                if (graphAccountId != null && !string.IsNullOrWhiteSpace(graphAccountId) &&
                    graphAccountId != accountId)
                {
                    return WorkflowVNextPreflight.Deny("foreign_account", mode);
                }
            }

            var missingGrants = new List<JsonElement>();
            var missingConfig = new List<JsonElement>();
            var missingResources = new List<JsonElement>();
            // Diagnostics without a path are attributed to "/graph" so every finding carries a
            // path.
            var findings = diagnostics
                .Select(item => Finding(item.Code, item.Message, item.Path ?? "/graph"))
                .ToList();
            CollectMissing(graph, request, missingGrants, missingConfig, missingResources, findings);

            var estimate = BuildEstimate(graph, now);
            // "unsupported_simulate" findings only matter when simulating, so in preflight mode
            // they are dropped before the structural test and the report.
            var normalizedFindings = findings
                .Where(item => StringPropFinding(item, "code") != "unsupported_simulate" || mode == "simulation")
                .ToList();
            // Any missing entry denies the request by itself, while findings deny only when their
            // code is in the structural list; a broad_grant finding alone still lets preflight
            // pass.
            var hasStructural = normalizedFindings.Any(item => IsStructural(StringPropFinding(item, "code")))
                || missingGrants.Count > 0 || missingConfig.Count > 0 || missingResources.Count > 0;

            // The counter advances before the report is built, so an id is used even when the
            // report is later denied for secrets or structure.
            _seq++;
            var report = BuildReport(
                "wpreflight_" + _seq.ToString("D8"),
                accountId,
                profile,
                missingGrants,
                missingConfig,
                missingResources,
                normalizedFindings,
                estimate);

            // The built report is checked again because it echoes request data such as findings,
            // messages and estimates.
            if (WorkflowVNextPreflight.ContainsSecretValue(report))
            {
                return WorkflowVNextPreflight.Deny("secret_in_preflight", mode);
            }

            if (hasStructural)
            {
                // The reason code is chosen in fixed order: first missing grant, then config, then
                // resource, then the first remaining finding, then "preflight_failed".
                var firstCode = FirstCode(missingGrants)
                    ?? FirstCode(missingConfig)
                    ?? FirstCode(missingResources)
                    ?? StringPropFinding(normalizedFindings.FirstOrDefault(), "code")
                    ?? "preflight_failed";
                // A structural denial is always reported in preflight mode with no simulation,
                // even when simulation was requested, and still returns the report so the caller
                // can see what is missing.
                return new PreflightDecision(
                    Ok: false,
                    Decision: "denied",
                    Reason: firstCode,
                    Outcome: "denied",
                    Fenced: false,
                    WouldSend: false,
                    Mode: "preflight",
                    Environment: "non-production",
                    Fingerprint: null,
                    Report: report,
                    Simulation: null,
                    Error: WorkflowVNextPreflight.TypedError(firstCode));
            }

            if (mode == "preflight")
            {
                return new PreflightDecision(
                    Ok: true,
                    Decision: "allowed",
                    Reason: "preflight_ok",
                    Outcome: "success",
                    Fenced: false,
                    WouldSend: false,
                    Mode: "preflight",
                    Environment: "non-production",
                    Fingerprint: null,
                    Report: report,
                    Simulation: null,
                    Error: null);
            }

            // Only a request that passed every gate reaches simulation; the report is reused so
            // the simulation's estimate matches the preflight one.
            return Simulate(request, graph, report, now, accountId, profile);
        }
    }

    private PreflightDecision Simulate(
        JsonElement request,
        JsonElement graph,
        JsonElement report,
        long now,
        string accountId,
        string profile)
    {
        // Only a JSON true authorizes live secrets; false, a string or an absent field all leave
        // it off.
        var authorizeLive = WorkflowVNextPreflight.BoolProp(request, "authorizeLiveSecrets") == true;
        // Recorded and fake response maps count only when they are JSON objects keyed by node id;
        // any other value is ignored.
        var recorded = ObjectProp(request, "recordedResponses");
        var fake = ObjectProp(request, "fakeResponses");

        // Graph validation in Evaluate does not stop this path, so a graph without a nodes array
        // is denied here.
        if (!graph.TryGetProperty("nodes", out var graphNodes) || graphNodes.ValueKind != JsonValueKind.Array)
        {
            return WorkflowVNextPreflight.Deny("invalid_graph", "simulation", report);
        }

        var steps = new List<JsonElement>();
        // Nodes are processed in array order and the first failing node denies the whole
        // simulation, so no partial step list is ever returned.
        foreach (var node in graphNodes.EnumerateArray())
        {
            var declaration = WorkflowVNextPreflight.NodeSimulateDeclaration(node);
            if (!declaration.Declared)
            {
                return WorkflowVNextPreflight.Deny("undeclared_simulate", "simulation", report);
            }

            if (!declaration.Supported)
            {
                return WorkflowVNextPreflight.Deny("unsupported_simulate", "simulation", report);
            }

            if (WorkflowVNextPreflight.NodeRequiresLiveSecrets(node) && !authorizeLive)
            {
                return WorkflowVNextPreflight.Deny("live_secret_unauthorized", "simulation", report);
            }

            // A node without an id is looked up under the empty string in the recorded and fake
            // maps.
            var nodeId = WorkflowVNextPreflight.StringProp(node, "id") ?? "";
            var kind = WorkflowVNextPreflight.StringProp(node, "kind");

            JsonElement? produced = null;
            // The declaration's source is kept as the label for inline and stub outputs, while
            // recorded and fake hits always overwrite it.
            string? source = declaration.Source;
            // Output source precedence: recorded response, then fake response, then the node's own
            // simulate.response, then a stub for safe kinds; unsafe kinds with none of these are
            // denied.
            if (TryGetProperty(recorded, nodeId, out var recordedProduced))
            {
                source = "recorded";
                produced = recordedProduced;
            }
            else if (TryGetProperty(fake, nodeId, out var fakeProduced))
            {
                source = "fake";
                produced = fakeProduced;
            }
            else if (node.TryGetProperty("simulate", out var nodeSimulate)
                     && nodeSimulate.ValueKind == JsonValueKind.Object
                     && nodeSimulate.TryGetProperty("response", out var inline))
            {
                source ??= "fake";
                produced = inline;
            }
            else if (!WorkflowVNextReceipts.IsUnsafeNodeKind(kind))
            {
                source ??= "fake";
                // The stub is built only for kinds that IsUnsafeNodeKind rejects as unsafe, e.g.
                // {"ok":true,"simulated":true,"nodeId":"n1","kind":"transform"}, and contains no
                // node data beyond id and kind.
                produced = WorkflowVNextAgents.SnapshotObject(writer =>
                {
                    writer.WriteStartObject();
                    writer.WriteBoolean("ok", true);
                    writer.WriteBoolean("simulated", true);
                    writer.WriteString("nodeId", nodeId);
                    if (kind != null)
                    {
                        writer.WriteString("kind", kind);
                    }

                    writer.WriteEndObject();
                });
            }
            else
            {
                return WorkflowVNextPreflight.Deny("missing_simulation_response", "simulation", report);
            }

            if (produced == null)
            {
                return WorkflowVNextPreflight.Deny("missing_simulation_response", "simulation", report);
            }

            var output = produced.Value;
            // Every output is checked for secret values, including caller-recorded ones, before it
            // is copied into a step.
            if (WorkflowVNextPreflight.ContainsSecretValue(output))
            {
                return WorkflowVNextPreflight.Deny("secret_in_simulation", "simulation", report);
            }

            // The node's idempotency key becomes the step's operation key; without one the key is
            // built from account and node, e.g. "acct1:n2:sim".
            var idempotencyKey = node.TryGetProperty("idempotency", out var idem)
                && idem.ValueKind == JsonValueKind.Object
                ? WorkflowVNextPreflight.StringProp(idem, "key")
                : null;

            steps.Add(WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("nodeId", nodeId);
                if (kind != null)
                {
                    writer.WriteString("kind", kind);
                }

                writer.WriteString("source", source ?? "fake");
                writer.WritePropertyName("output");
                output.WriteTo(writer); // no send performed
                // Each step and its receipt state wouldSend false with the "simulation-not-sent"
                // reason, since the output is only copied, never delivered.
                writer.WriteBoolean("wouldSend", false);
                writer.WritePropertyName("receipt");
                writer.WriteStartObject();
                writer.WriteString("decision", "simulated");
                writer.WriteBoolean("wouldSend", false);
                writer.WriteString("reason", "simulation-not-sent");
                writer.WriteString("operationKey", idempotencyKey ?? $"{accountId}:{nodeId}:sim");
                writer.WriteEndObject();
                writer.WriteEndObject();
            }));
        }

        // Non-production simulation bound to the same account/profile and
        // bound to a fingerprint of the exact preflighted request.
        var fingerprintHex = WorkflowVNextPreflight.Sha256(
            WorkflowVNextPreflight.Canonicalize(WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("accountId", accountId);
                writer.WritePropertyName("graph");
                graph.WriteTo(writer);
                writer.WritePropertyName("recorded");
                // An absent map is written as an empty object, so a missing map and an empty one
                // give the same fingerprint.
                if (recorded.HasValue)
                {
                    recorded.Value.WriteTo(writer);
                }
                else
                {
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                }

                writer.WritePropertyName("fake");
                if (fake.HasValue)
                {
                    fake.Value.WriteTo(writer);
                }
                else
                {
                    writer.WriteStartObject();
                    writer.WriteEndObject();
                }

                writer.WriteBoolean("authorizeLiveSecrets", authorizeLive);
                writer.WriteNumber("now", now);
                writer.WriteEndObject();
            })));

        // The simulation takes its own number after the report's, from the same counter.
        _seq++;
        var simulationId = "wsim_" + _seq.ToString("D8");
        var simulation = WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("recordKind", "workflow-simulation");
            writer.WriteString("id", simulationId);
            writer.WriteString("accountId", accountId);
            writer.WriteString("profile", profile);
            writer.WriteString("mode", "simulation");
            writer.WriteString("environment", "simulation");
            writer.WriteBoolean("production", false);
            writer.WriteString("banner", "non-production");
            writer.WriteString("fingerprint", fingerprintHex);
            writer.WritePropertyName("steps");
            writer.WriteStartArray();
            foreach (var step in steps)
            {
                step.WriteTo(writer);
            }

            writer.WriteEndArray();
            writer.WriteBoolean("wouldSend", false);
            // The estimate is copied from the report rather than recomputed, so both carry
            // identical values.
            if (report.TryGetProperty("estimate", out var estimateProp))
            {
                writer.WritePropertyName("estimate");
                estimateProp.WriteTo(writer);
            }

            writer.WriteEndObject();
        });

        // The finished simulation is scanned again because it combines graph-derived step data; a
        // hit denies the result but still returns the report.
        if (WorkflowVNextPreflight.ContainsSecretValue(simulation))
        {
            return WorkflowVNextPreflight.Deny("secret_in_simulation", "simulation", report);
        }

        return new PreflightDecision(
            Ok: true,
            Decision: "simulated",
            Reason: "simulation_ok",
            Outcome: "success",
            Fenced: false,
            WouldSend: false,
            Mode: "simulation",
            Environment: "non-production",
            Fingerprint: fingerprintHex,
            Report: report,
            Simulation: simulation,
            Error: null);
    }

    /// <summary>
    /// Compute missing grants, missing config and missing resources for a graph
    /// against the preflight/simulation request, appending normalized findings.
    /// </summary>
    private static void CollectMissing(
        JsonElement graph,
        JsonElement request,
        List<JsonElement> missingGrants,
        List<JsonElement> missingConfig,
        List<JsonElement> missingResources,
        List<JsonElement> findings)
    {
        // The request's grants, config and resources are normalized once and then checked against
        // every node.
        var grants = NormalizeGrants(request);
        var config = ObjectProp(request, "config");
        var resources = NormalizeResources(request);

        // A graph without a nodes array yields no missing entries and no extra findings, leaving
        // validation diagnostics as the only findings.
        if (graph.ValueKind != JsonValueKind.Object ||
            !graph.TryGetProperty("nodes", out var graphNodes) ||
            graphNodes.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var node in graphNodes.EnumerateArray())
        {
            // Non-object nodes are skipped here; they are left for graph validation to report.
            if (node.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var nodeId = WorkflowVNextPreflight.StringProp(node, "id") ?? "";

            foreach (var requirement in RequiredCapabilities(node))
            {
                // A wildcard requirement such as "*" or scope "all" is not checked against grants;
                // it records a broad_grant finding instead of a missing grant.
                if (IsWildcard(requirement.Name, requirement.Scope))
                {
                    findings.Add(Finding("broad_grant", "Wildcard grants are not least-privilege.", $"/graph/nodes/{nodeId}/requires"));
                    continue;
                }

                // A grant satisfies a requirement only through GrantMatches, so a requirement with
                // a scope needs a grant with that exact scope.
                if (!grants.Any(grant => GrantMatches(grant, requirement)))
                {
                    missingGrants.Add(Missing("missing_grant", nodeId,
                        ("name", requirement.Name),
                        ("scope", requirement.Scope)));
                    findings.Add(Finding(
                        "missing_grant",
                        $"Missing grant {requirement.Name}" +
                        $"{(requirement.Scope == null ? "" : ":" + requirement.Scope)} for node '{nodeId}'.",
                        $"/graph/nodes/{nodeId}/requires"));
                }
            }

            var configRef = WorkflowVNextPreflight.StringProp(node, "configRef");
            if (!string.IsNullOrWhiteSpace(configRef))
            {
                // A config entry counts as configured when it is literally true or an object whose
                // "configured" is true; {"smtp":{"configured":false}} or "yes" is missing.
                var configured = config != null && config.Value.TryGetProperty(configRef, out var cref)
                    ? cref.ValueKind == JsonValueKind.True || (cref.ValueKind == JsonValueKind.Object
                        && WorkflowVNextPreflight.BoolProp(cref, "configured") == true)
                    : false;
                if (!configured)
                {
                    missingConfig.Add(Missing("missing_config", nodeId, ("configRef", configRef)));
                    findings.Add(Finding("missing_config", $"Missing configured '{configRef}' for node '{nodeId}'.", $"/graph/nodes/{nodeId}/configRef"));
                }
            }

            var nodeKind = WorkflowVNextPreflight.StringProp(node, "kind");
            // Required fields for a kind go only into missingConfig, with no matching finding, but
            // still deny the request because any missing entry is structural.
            if (nodeKind != null && WorkflowVNextPreflight.NodeRequiredFields.TryGetValue(nodeKind, out var requiredFields))
            {
                foreach (var field in requiredFields)
                {
                    if (!WorkflowVNextPreflight.HasValue(node, field))
                    {
                        missingConfig.Add(Missing("missing_config", nodeId, ("field", field)));
                    }
                }
            }

            // A filesystem write needs string content; a number, object or absent content counts
            // as a missing field.
            if (nodeKind == "filesystem" && WorkflowVNextPreflight.StringProp(node, "operation") == "write")
            {
                if (!node.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.String)
                {
                    missingConfig.Add(Missing("missing_config", nodeId, ("field", "content")));
                }
            }

            foreach (var resource in NodeResources(node))
            {
                // A resource whose kind is "*", or whose id is "*" or "all", gets a wildcard
                // finding and is not looked up among the provided resources.
                var isWildcard = resource.Kind == "*" ||
                    resource.Id is "*" or "all";
                if (isWildcard)
                {
                    findings.Add(Finding("wildcard_resource_set", "Wildcard resources fail closed.", $"/graph/nodes/{nodeId}/resource"));
                    continue;
                }

                // Resources match only on exact kind and id, and a missing kind defaults to
                // "resource" on both sides, so {"id":"r1"} matches {"id":"r1"}.
                if (!resources.Any(item => item.Kind == resource.Kind && item.Id == resource.Id))
                {
                    missingResources.Add(Missing("missing_resource", nodeId,
                        ("kind", resource.Kind),
                        ("id", resource.Id)));
                    findings.Add(Finding("missing_resource", $"Missing resource {resource.Kind}:{resource.Id} for node '{nodeId}'.", $"/graph/nodes/{nodeId}/resource"));
                }
            }
        }
    }

    /// <summary>Deterministic, read-only cost/schedule estimate.</summary>
    private static JsonElement BuildEstimate(JsonElement graph, long now)
    {
        // Counters are summed over all nodes; a node without an estimate object still contributes
        // through the defaults LongProp applies.
        long nodeAttempt = 0, duration = 0, httpBytes = 0, llmTokens = 0, llmCost = 0;
        if (graph.ValueKind == JsonValueKind.Object &&
            graph.TryGetProperty("nodes", out var graphNodes) &&
            graphNodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var node in graphNodes.EnumerateArray())
            {
                // Non-object nodes or nodes without "estimate" pass the default JsonElement, so
                // each lookup sees no properties.
                var estimate = node.ValueKind == JsonValueKind.Object && node.TryGetProperty("estimate", out var est)
                    ? est
                    : default;
                nodeAttempt += WorkflowVNextPreflight.LongProp(estimate, "nodeAttempts", 1);
                duration += WorkflowVNextPreflight.LongProp(estimate, "durationMs");
                httpBytes += WorkflowVNextPreflight.LongProp(estimate, "httpBytes");
                llmTokens += WorkflowVNextPreflight.LongProp(estimate, "llmTokens");
                llmCost += WorkflowVNextPreflight.LongProp(estimate, "llmCost");
            }
        }

        // A missing trigger or schedule becomes the default element, so the lookups below yield no
        // trigger kind and no schedule values.
        var trigger = ObjectProp(graph, "trigger") ?? default;
        var schedule = ObjectProp(trigger, "schedule") ?? default;
        var nextDueAt = WorkflowVNextPreflight.LongProp(schedule, "nextDueAt");
        var intervalMs = WorkflowVNextPreflight.LongProp(schedule, "intervalMs");
        // An explicit nextDueAt wins; otherwise it is derived from the interval, e.g. now 1000 and
        // intervalMs 60000 give 61000, and with neither the value is null.
        long? effectiveNextDueAt = nextDueAt > 0
            ? nextDueAt
            : (intervalMs > 0 ? now + intervalMs : null);
        var triggerKind = WorkflowVNextPreflight.StringProp(trigger, "kind");

        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WritePropertyName("schedule");
            writer.WriteStartObject();
            if (triggerKind != null)
            {
                writer.WriteString("kind", triggerKind);
            }
            else
            {
                writer.WriteNull("kind");
            }

            if (effectiveNextDueAt.HasValue)
            {
                writer.WriteNumber("nextDueAt", effectiveNextDueAt.Value);
            }
            else
            {
                writer.WriteNull("nextDueAt");
            }

            // A zero or negative interval is written as null rather than as a number.
            if (intervalMs > 0)
            {
                writer.WriteNumber("intervalMs", intervalMs);
            }
            else
            {
                writer.WriteNull("intervalMs");
            }

            // The summed duration appears twice: in the schedule block and as the "duration" cost
            // counter.
            writer.WriteNumber("durationMs", duration);
            writer.WriteEndObject();
            writer.WritePropertyName("cost");
            writer.WriteStartObject();
            writer.WriteNumber("node-attempt", nodeAttempt);
            writer.WriteNumber("duration", duration);
            writer.WriteNumber("http-bytes", httpBytes);
            writer.WriteNumber("llm-tokens", llmTokens);
            writer.WriteNumber("llm-cost", llmCost);
            writer.WriteEndObject();
            writer.WriteEndObject();
        });
    }

    private static JsonElement BuildReport(
        string id,
        string accountId,
        string profile,
        List<JsonElement> missingGrants,
        List<JsonElement> missingConfig,
        List<JsonElement> missingResources,
        List<JsonElement> findings,
        JsonElement estimate)
    {
        // The report is labelled preflight and non-production whatever the requested mode, and
        // always states wouldSend false.
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("recordKind", "workflow-preflight");
            writer.WriteString("id", id);
            writer.WriteString("accountId", accountId);
            writer.WriteString("profile", profile);
            writer.WriteString("mode", "preflight");
            writer.WriteString("environment", "preflight");
            writer.WriteBoolean("production", false);
            writer.WriteString("banner", "non-production");
            writer.WritePropertyName("missing");
            writer.WriteStartObject();
            // The three missing lists are always written, as empty arrays when nothing is missing.
            WriteArray(writer, "grants", missingGrants);
            WriteArray(writer, "config", missingConfig);
            WriteArray(writer, "resources", missingResources);
            writer.WriteEndObject();
            WriteArray(writer, "findings", findings);
            writer.WritePropertyName("estimate");
            estimate.WriteTo(writer);
            writer.WriteBoolean("wouldSend", false);
            writer.WriteEndObject();
        });
    }

    /// <summary>
    /// Capabilities a node declares via requires / permissions / its kind.
    /// </summary>
    private static List<(string Name, string? Scope)> RequiredCapabilities(JsonElement node)
    {
        var required = new List<(string Name, string? Scope)>();
        // Requirements come from both "requires" and "permissions"; string items have no scope and
        // object items need a string name, while other items are ignored.
        foreach (var listName in new[] { "requires", "permissions" })
        {
            if (node.TryGetProperty(listName, out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    if (item.ValueKind == JsonValueKind.String && item.GetString() is { } text)
                    {
                        required.Add((text, null));
                        continue;
                    }

                    if (item.ValueKind == JsonValueKind.Object &&
                        WorkflowVNextPreflight.StringProp(item, "name") is { } objName)
                    {
                        required.Add((objName, WorkflowVNextPreflight.StringProp(item, "scope")));
                    }
                }
            }
        }

        var kind = WorkflowVNextPreflight.StringProp(node, "kind");
        // The capability implied by a node's kind is added only when no explicit requirement
        // already names it, and it takes its scope from the node's own "scope".
        if (kind != null && WorkflowVNextPreflight.NodeCapabilities.TryGetValue(kind, out var implied) &&
            required.All(item => item.Name != implied))
        {
            required.Add((implied, WorkflowVNextPreflight.StringProp(node, "scope")));
        }

        return required;
    }

    /// <summary>Resources a node declares via resource / resources / targetId.</summary>
    private static List<(string Kind, string Id)> NodeResources(JsonElement node)
    {
        var resources = new List<(string Kind, string Id)>();
        // A single resource object without a string id is ignored; a missing kind defaults to
        // "resource".
        if (node.TryGetProperty("resource", out var single) && single.ValueKind == JsonValueKind.Object &&
            WorkflowVNextPreflight.StringProp(single, "id") is { } singleId)
        {
            resources.Add((
                WorkflowVNextPreflight.StringProp(single, "kind") ?? "resource",
                singleId));
        }

        if (node.TryGetProperty("resources", out var multi) && multi.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in multi.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object &&
                    WorkflowVNextPreflight.StringProp(item, "id") is { } itemId)
                {
                    resources.Add((
                        WorkflowVNextPreflight.StringProp(item, "kind") ?? "resource",
                        itemId));
                }
            }
        }

        // Only target-command nodes turn their targetId into a resource, of kind "target".
        if (WorkflowVNextPreflight.StringProp(node, "kind") == "target-command" &&
            WorkflowVNextPreflight.StringProp(node, "targetId") is { } targetId)
        {
            resources.Add(("target", targetId));
        }

        return resources;
    }

    private static List<(string Name, string? Scope)> NormalizeGrants(JsonElement request)
    {
        var grants = new List<(string Name, string? Scope)>();
        // A request without a grants array has no grants, so every non-wildcard requirement
        // becomes a missing grant.
        if (request.ValueKind != JsonValueKind.Object ||
            !request.TryGetProperty("grants", out var list) ||
            list.ValueKind != JsonValueKind.Array)
        {
            return grants;
        }

        // Grants accept the same shapes as node requirements, strings and objects with a string
        // name, so the two sides can be compared directly.
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { } text)
            {
                grants.Add((text, null));
                continue;
            }

            if (item.ValueKind == JsonValueKind.Object &&
                WorkflowVNextPreflight.StringProp(item, "name") is { } name)
            {
                grants.Add((name, WorkflowVNextPreflight.StringProp(item, "scope")));
            }
        }

        return grants;
    }

    private static List<(string Kind, string Id)> NormalizeResources(JsonElement request)
    {
        var resources = new List<(string Kind, string Id)>();
        if (request.ValueKind != JsonValueKind.Object ||
            !request.TryGetProperty("resources", out var list) ||
            list.ValueKind != JsonValueKind.Array)
        {
            return resources;
        }

        // Resource entries need a string id; bare strings are not accepted here, unlike grants.
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind == JsonValueKind.Object &&
                WorkflowVNextPreflight.StringProp(item, "id") is { } id)
            {
                resources.Add((
                    WorkflowVNextPreflight.StringProp(item, "kind") ?? "resource",
                    id));
            }
        }

        return resources;
    }

    private static bool GrantMatches((string Name, string? Scope) grant, (string Name, string? Scope) need)
    {
        // A wildcard grant never satisfies anything, so broad grants cannot stand in for specific
        // ones.
        if (grant.Name != need.Name || IsWildcard(grant.Name, grant.Scope))
        {
            return false;
        }

        // A requirement with no scope accepts any grant with the same name; one with a scope needs
        // that exact scope, so grant ("files.read", null) does not satisfy ("files.read", "/tmp").
        return need.Scope == null || grant.Scope == need.Scope;
    }

    private static bool IsWildcard(string name, string? scope)
    {
        // Either part can make an entry wildcard, e.g. ("mail.send", "*") counts as broad.
        return name is "*" or "all" or "*.*" || scope is "*" or "all" or "*.*";
    }

    private static bool IsStructural(string? code)
    {
        // missing_grant, missing_config and missing_resource are not listed because Evaluate
        // treats any missing entry as structural on its own.
        return code is
            "invalid_graph" or "invalid_node" or "missing_node_id" or "duplicate_node_id"
            or "unknown_node_kind" or "rejected_node_kind" or "unknown_edge_endpoint"
            or "secret_in_preflight" or "unsupported_filesystem_operation"
            or "invalid_filesystem_path" or "workflow_action_resource_mismatch";
    }

    private static string ResolveProfile(string? profile, string? applicationId)
    {
        // A non-blank profile is trimmed, so " workflow-admin " resolves to "workflow-admin".
        if (!string.IsNullOrWhiteSpace(profile))
        {
            return profile.Trim();
        }

        if (applicationId != null && WorkflowVNextClient.RegisteredApplications.TryGetValue(applicationId, out var boundProfile))
        {
            return boundProfile;
        }

        // With no profile and no registered application the lowest fallback is
        // "workflow-observer", which then faces the same action checks as any profile.
        return "workflow-observer";
    }

    private static JsonElement WithMode(JsonElement request, string mode)
    {
        // A non-object request is replaced by an object holding only the mode, so any array or
        // scalar content is dropped.
        if (request.ValueKind != JsonValueKind.Object)
        {
            return WorkflowVNextAgents.SnapshotObject(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("mode", mode);
                writer.WriteEndObject();
            });
        }

        // The mode is written first and any existing "mode" property is skipped, so the copy never
        // has two mode keys.
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("mode", mode);
            foreach (var property in request.EnumerateObject())
            {
                if (property.Name == "mode")
                {
                    continue;
                }

                writer.WritePropertyName(property.Name);
                property.Value.WriteTo(writer);
            }

            writer.WriteEndObject();
        });
    }

    /// <summary>Normalized finding carrying a catalogued category.</summary>
    private static JsonElement Finding(string code, string message, string path)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("code", code);
            writer.WriteString("message", message);
            writer.WriteString("path", path);
            // The category is derived from the code alone, so equal codes always share a category.
            writer.WriteString("category", WorkflowVNextPreflight.CategoryFor(code));
            writer.WriteEndObject();
        });
    }

    /// <summary>missing_grant / missing_config / missing_resource entry.</summary>
    private static JsonElement Missing(string code, string nodeId, params (string Key, string? Value)[] fields)
    {
        return WorkflowVNextAgents.SnapshotObject(writer =>
        {
            writer.WriteStartObject();
            writer.WriteString("code", code);
            writer.WriteString("nodeId", nodeId);
            // Null values are written as JSON null rather than omitted, so a missing grant without
            // a scope still has a "scope" key.
            foreach (var (key, value) in fields)
            {
                if (value == null)
                {
                    writer.WriteNull(key);
                }
                else
                {
                    writer.WriteString(key, value);
                }
            }

            writer.WriteEndObject();
        });
    }

    private static void WriteArray(Utf8JsonWriter writer, string name, List<JsonElement> items)
    {
        writer.WritePropertyName(name);
        writer.WriteStartArray();
        foreach (var item in items)
        {
            item.WriteTo(writer);
        }

        writer.WriteEndArray();
    }

    private static string? FirstCode(List<JsonElement> items)
    {
        // Only the first entry's code is read, so the list's order decides which reason a denial
        // reports.
        return items.Count == 0 ? null : WorkflowVNextPreflight.StringProp(items[0], "code");
    }

    private static string? StringPropFinding(JsonElement item, string name)
    {
        // FirstOrDefault on an empty findings list gives the default element, and returning null
        // here lets the fallback chain reach "preflight_failed".
        if (item.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return WorkflowVNextPreflight.StringProp(item, name);
    }

    private static JsonElement? ObjectProp(JsonElement document, string name)
    {
        // Returns null both for an absent property and for a present non-object value, so callers
        // treat the two the same.
        if (document.ValueKind != JsonValueKind.Object ||
            !document.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return value;
    }

    private static bool TryGetProperty(JsonElement? document, string name, out JsonElement value)
    {
        // A null or non-object document always returns false with a default value, which lets
        // absent response maps fall through to the next source.
        value = default;
        if (document.HasValue && document.Value.ValueKind == JsonValueKind.Object &&
            document.Value.TryGetProperty(name, out value))
        {
            return true;
        }

        return false;
    }
}
