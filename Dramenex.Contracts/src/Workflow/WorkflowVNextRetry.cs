/*
 * Fills in defaults for, checks and applies retry policies on workflow graph nodes. ResolvePolicy
 * takes a policy either from a retry node's retry.policy or from a node's retryPolicy.
 * NormalizePolicy turns that into a complete object, which IsErrorRetryable and ComputeDelay read.
 * Decide combines those answers with the attempt count, an optional deadline and failure routing
 * to choose complete, exhausted or retry. The Validate methods walk a graph and append error
 * diagnostics tagged with slash-separated paths instead of throwing. The JSON reading helpers
 * treat a property of the wrong type as absent.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Retry backoff, policy normalization, validation, and routing.
/// </summary>
public static class WorkflowVNextRetry
{
    /// <summary>
    /// Joins the four parts with colons, so the same run, node, target and attempt give the same
    /// key; e.g. ("r1", "n2", "n3", 2) gives "r1:n2:n3:2".
    /// </summary>
    public static string IdempotencyKey(string runId, string nodeId, string targetNodeId, int attemptNumber) =>
        runId + ":" + nodeId + ":" + targetNodeId + ":" + attemptNumber;

    /// <summary>
    /// Builds a new standalone object in which strategy, jitter, baseDelayMs, maxDelayMs and
    /// honorRetryAfter are always present. With null or non-object input these are exponential,
    /// full, 1000, 60000 and true, and maxAttempts is left out.
    /// </summary>
    public static JsonElement NormalizePolicy(JsonElement? raw)
    {
        // Any non-object input is treated as having no properties, so every field below takes its
        // default.
        var obj = raw is { ValueKind: JsonValueKind.Object } r ? (JsonElement?)r : null;
        var strategy = obj is { } os ? StringProp(os, "strategy") : null;
        // A strategy that is not in the allowed set is replaced rather than reported; reporting is
        // ValidatePolicy's job.
        if (strategy is null || !WorkflowVNext.RetryDelayStrategies.Contains(strategy)) strategy = "exponential";
        var jitter = obj is { } oj ? StringProp(oj, "jitter") : null;
        if (jitter is null || !WorkflowVNext.RetryJitterModes.Contains(jitter)) jitter = "full";
        var baseDelay = obj is { } ob && TryGetInt(ob, "baseDelayMs", out var bd) ? bd : 1000;
        var maxDelay = obj is { } om && TryGetInt(om, "maxDelayMs", out var md) ? md : 60000;
        // Raising the cap to the base keeps ComputeDelay's cap from cutting below the base; e.g.
        // base 5000 with max 2000 becomes max 5000.
        if (maxDelay < baseDelay) maxDelay = baseDelay;
        // Only a real JSON boolean overrides the default, so the string "false" still yields true.
        var honorRetryAfter = obj is { } o && o.TryGetProperty("honorRetryAfter", out var hra) &&
            (hra.ValueKind == JsonValueKind.True || hra.ValueKind == JsonValueKind.False)
                ? hra.GetBoolean()
                : true;

        using var stream = new System.IO.MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // maxAttempts is copied only when it is an Int32 number; when it is left out, Decide
            // treats the limit as 0 and stops retrying at once.
            if (obj is { } o2 && TryGetInt(o2, "maxAttempts", out var ma)) writer.WriteNumber("maxAttempts", ma);
            writer.WriteString("strategy", strategy);
            writer.WriteNumber("baseDelayMs", baseDelay);
            writer.WriteNumber("maxDelayMs", maxDelay);
            writer.WriteString("jitter", jitter);
            writer.WriteBoolean("honorRetryAfter", honorRetryAfter);
            // A zero or negative deadline is dropped, which turns off Decide's deadline check.
            if (obj is { } o3 && TryGetInt(o3, "deadlineMs", out var dl) && dl > 0) writer.WriteNumber("deadlineMs", dl);
            // The match filters are copied verbatim when they are objects; their contents are not
            // checked here.
            if (obj is { } o4 && o4.TryGetProperty("retryable", out var ret) && ret.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("retryable");
                ret.WriteTo(writer);
            }
            if (obj is { } o5 && o5.TryGetProperty("notRetryable", out var nret) && nret.ValueKind == JsonValueKind.Object)
            {
                writer.WritePropertyName("notRetryable");
                nret.WriteTo(writer);
            }
            writer.WriteEndObject();
        }
        // The writer's using block ends first, so its output is flushed into the stream before
        // ToArray reads it.
        using var doc = JsonDocument.Parse(stream.ToArray());
        var result = doc.RootElement;
        // Clone gives an element that outlives the JsonDocument disposed when this method returns.
        return result.Clone();
    }

    /// <summary>
    /// A retry-kind node's retry.policy takes precedence. If it is missing, the node's retryPolicy
    /// is used. Returns null when neither exists, so nodes without a policy get no invented
    /// defaults.
    /// </summary>
    public static JsonElement? ResolvePolicy(JsonElement node)
    {
        if (node.ValueKind != JsonValueKind.Object) return null;
        if (StringProp(node, "kind") == "retry" &&
            node.TryGetProperty("retry", out var retry) && retry.ValueKind == JsonValueKind.Object &&
            retry.TryGetProperty("policy", out var pol) && pol.ValueKind == JsonValueKind.Object)
            return NormalizePolicy(pol);
        if (node.TryGetProperty("retryPolicy", out var rp) && rp.ValueKind == JsonValueKind.Object)
            return NormalizePolicy(rp);
        return null;
    }

    /// <summary>
    /// The primary target is targetNodeId, else the first non-blank entry of targetNodeIds, else
    /// the node's own id. The list holds the non-blank targetNodeIds entries, or just targetNodeId
    /// when those are empty.
    /// </summary>
    public static RetryTarget ResolveTarget(JsonElement node)
    {
        var id = StringProp(node, "id");
        if (StringProp(node, "kind") == "retry" &&
            node.TryGetProperty("retry", out var retry) && retry.ValueKind == JsonValueKind.Object)
        {
            var target = StringProp(retry, "targetNodeId");
            var targets = new List<string>();
            if (retry.TryGetProperty("targetNodeIds", out var many) && many.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in many.EnumerateArray())
                    if (item.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(item.GetString()))
                        targets.Add(item.GetString()!);
            }
            // When both properties are set, the primary can be missing from the list; e.g.
            // targetNodeId "a" with targetNodeIds ["b"] gives primary "a" and targets ["b"].
            if (targets.Count == 0 && target is not null) targets.Add(target);
            return new RetryTarget(target ?? (targets.Count > 0 ? targets[0] : id), targets);
        }
        // Any other node retries itself; with no id the primary is null and the list is empty.
        return new RetryTarget(id, id is not null ? new[] { id } : Array.Empty<string>());
    }

    /// <summary>
    /// The checks run in a fixed order. Unknown outcomes and never-retry categories are rejected
    /// first, then a notRetryable match. A non-empty retryable filter alone then decides. Otherwise
    /// the error's own retryable flag decides, and last the default categories. Example: error
    /// {category:"x", code:"other", retryable:true} with retryable {codes:["timeout"]} gives false,
    /// because the filter is checked before the flag.
    /// </summary>
    public static bool IsErrorRetryable(JsonElement? error, JsonElement? policy)
    {
        if (error is not { ValueKind: JsonValueKind.Object } err) return false;
        var p = NormalizePolicy(policy);
        var category = StringProp(err, "category");
        var code = StringProp(err, "code");
        if (category == "outcome-unknown" || code == "outcome_unknown") return false;
        if (category is not null && WorkflowVNext.NeverRetryCategories.Contains(category)) return false;
        if (MatchesFilter(ObjectProp(p, "notRetryable"), err)) return false;
        var retryMatch = ObjectProp(p, "retryable");
        if (HasFilter(retryMatch)) return MatchesFilter(retryMatch, err);
        // When the property is missing, flag keeps ValueKind Undefined, so the next check fails
        // and control falls through to the category defaults.
        if (err.TryGetProperty("retryable", out var flag) && flag.ValueKind == JsonValueKind.False) return false;
        if (flag.ValueKind == JsonValueKind.True) return true;
        return category is not null && WorkflowVNext.DefaultRetryableCategories.Contains(category);
    }

    /// <summary>
    /// failedAttemptNumber is 1-based. Exponential delay is base × 2^(n−1), capped at max; e.g.
    /// base 1000, max 60000: attempt 4 gives 8000, attempt 10 gives 512000, capped to 60000. With
    /// no random source r is 0, so full jitter gives 0 and equal jitter gives half the capped
    /// delay.
    /// </summary>
    public static RetryDelayResult ComputeDelay(JsonElement? policy, int failedAttemptNumber, long now, long? retryAfter, Func<double>? random = null)
    {
        var p = NormalizePolicy(policy);
        var strategy = StringProp(p, "strategy") ?? "exponential";
        var jitter = StringProp(p, "jitter") ?? "full";
        // NormalizePolicy always writes both integers, so the return values are not checked.
        TryGetInt(p, "baseDelayMs", out var baseD);
        TryGetInt(p, "maxDelayMs", out var maxD);
        var attemptIndex = Math.Max(0, failedAttemptNumber - 1);
        double raw = strategy == "fixed" ? baseD : baseD * Math.Pow(2, attemptIndex);
        // A NaN product (0 × an infinite power) or a negative product falls back to the base. An
        // infinite product is cut down by the cap on the next line.
        if (double.IsNaN(raw) || raw < 0) raw = baseD;
        raw = Math.Min(raw, maxD);
        // A NaN random value becomes 0, and values outside [0,1] are clamped.
        var r = ClampUnit(random?.Invoke() ?? 0);
        // Full jitter draws from [0, raw]. Equal jitter keeps half and draws the other half,
        // giving [raw/2, raw]; none leaves raw as is.
        if (jitter == "full") raw = Math.Floor(raw * r);
        else if (jitter == "equal") raw = Math.Floor(raw / 2 + raw * r / 2);
        var delayMs = (long)raw;
        var dueAt = now + delayMs;
        // retryAfter is an absolute time on the same clock as now, and it can only push the due
        // time later. Example: now 1000, delay 500 gives due 1500; retryAfter 4000 makes due 4000
        // and delay 3000. Any honorRetryAfter value other than false counts as honoring it.
        if ((!p.TryGetProperty("honorRetryAfter", out var hra) || hra.ValueKind != JsonValueKind.False) &&
            retryAfter is { } ra && ra > dueAt)
        {
            dueAt = ra;
            delayMs = Math.Max(0, dueAt - now);
        }
        return new RetryDelayResult(delayMs, dueAt);
    }

    /// <summary>
    /// Routing is resolved once, with the outcome defaulting to "failed", and attached to every
    /// exhausted or retry decision except outcome-unknown. On retry the returned attempt number is
    /// the next one, and the delay is computed from the one that failed.
    /// </summary>
    public static RetryDecision Decide(
        JsonElement? error, string? outcome, JsonElement? policy, int attemptNumber, long firstAttemptAt, long now,
        JsonElement? node, JsonElement? edges, JsonElement? graph, Func<double>? random = null)
    {
        var p = NormalizePolicy(policy);
        var routing = WorkflowVNextOutcomes.ResolveFailureRouting(node, edges, graph, outcome ?? "failed");

        if (outcome == "success")
            return new RetryDecision("complete", attemptNumber, "success", new WorkflowFailureRouting("success-port", true));

        string? category = error is { ValueKind: JsonValueKind.Object } e ? StringProp(e, "category") : null;
        // Checked before retryability so that unknown outcomes always get a fixed abort routing
        // instead of the graph's failure routing.
        if (outcome == "outcome-unknown" || category == "outcome-unknown")
            return new RetryDecision("exhausted", attemptNumber, "outcome-unknown",
                new WorkflowFailureRouting("unhandled-policy", false, "abort"));

        if (!IsErrorRetryable(error, p))
            return new RetryDecision("exhausted", attemptNumber, "not-retryable", routing);

        // Example: maxAttempts 3 with attemptNumber 2 retries as attempt 3; attemptNumber 3 is
        // exhausted with reason max-attempts.
        var maxAttempts = TryGetInt(p, "maxAttempts", out var ma) ? ma : 0;
        if (attemptNumber >= maxAttempts)
            return new RetryDecision("exhausted", attemptNumber, "max-attempts", routing);

        // retryAfter counts only when it is a number that fits in Int64; anything else is ignored.
        long? ra = error is { ValueKind: JsonValueKind.Object } e0 && e0.TryGetProperty("retryAfter", out var raProp) && raProp.ValueKind == JsonValueKind.Number && raProp.TryGetInt64(out var raVal) ? raVal : null;
        var delay = ComputeDelay(p, attemptNumber, now, ra, random);

        // The deadline runs from firstAttemptAt, not from now. Example: first 0, deadline 10000,
        // now 9000, due 12000 gives exhausted with reason deadline.
        if (TryGetInt(p, "deadlineMs", out var deadlineMs) && deadlineMs > 0)
        {
            var deadlineAt = firstAttemptAt + deadlineMs;
            if (delay.DueAt > deadlineAt || now >= deadlineAt)
                return new RetryDecision("exhausted", attemptNumber, "deadline", routing, DeadlineAt: deadlineAt);
        }

        return new RetryDecision("retry", attemptNumber + 1, "retryable", routing,
            DelayMs: delay.DelayMs, DueAt: delay.DueAt, FailedAttemptNumber: attemptNumber);
    }

    /// <summary>
    /// Node kinds that a retry node's targetNodeId may not point at; matching is case-sensitive.
    /// </summary>
    private static readonly HashSet<string> ControlNodeKinds = new(StringComparer.Ordinal)
    {
        "retry", "condition", "switch", "wait", "human-approval", "human-choice", "foreach", "parallel", "join",
    };

    /// <summary>
    /// The first pass maps ids to nodes, and a later duplicate id overwrites an earlier one. The
    /// second pass checks each node under its array index path. Retry nodes get control checks;
    /// other nodes get a policy check only when they have retryPolicy.
    /// </summary>
    public static void ValidateGraph(JsonElement graph, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (graph.ValueKind != JsonValueKind.Object) return;
        var byId = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (graph.TryGetProperty("nodes", out var nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (var n in nodes.EnumerateArray())
                if (n.ValueKind == JsonValueKind.Object && StringProp(n, "id") is { } id) byId[id] = n;

            var idx = 0;
            foreach (var n in nodes.EnumerateArray())
            {
                var npath = $"{path}/nodes/{idx}";
                idx++;
                if (n.ValueKind != JsonValueKind.Object) continue;
                if (StringProp(n, "kind") == "retry") ValidateControl(n, npath + "/retry", diagnostics, byId);
                else if (n.TryGetProperty("retryPolicy", out var rp) && rp.ValueKind != JsonValueKind.Undefined)
                    ValidatePolicy(rp, npath + "/retryPolicy", diagnostics);
            }
        }

        var edges = graph.TryGetProperty("edges", out var ed) && ed.ValueKind == JsonValueKind.Array ? (JsonElement?)ed : null;
        // Any directed cycle among the edges is reported once under path/edges, whatever node
        // kinds it passes through. When nodes is missing, the default element is not an array and
        // only edges are used.
        if (HasDirectedCycle(nodes, edges))
            diagnostics.Add(Error("unbounded_retry_cycle",
                "Retry cannot be implemented as an unbounded graph cycle. Use a retry policy or retry-control node with maxAttempts.", path + "/edges"));
    }

    /// <summary>
    /// Stops after a missing or non-object retry and after a missing policy. Target existence and
    /// kind are checked only against a non-empty byId, so a call without a map checks only shape
    /// and self-targeting.
    /// </summary>
    public static void ValidateControl(JsonElement node, string path, List<WorkflowDiagnostic> diagnostics,
        IReadOnlyDictionary<string, JsonElement>? byId = null)
    {
        if (!node.TryGetProperty("retry", out var retry) || retry.ValueKind == JsonValueKind.Null || retry.ValueKind == JsonValueKind.Undefined)
        {
            diagnostics.Add(Error("missing_retry", "retry nodes require a retry control object.", path));
            return;
        }
        if (retry.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_retry", "retry must be an object.", path));
            return;
        }
        var target = StringProp(retry, "targetNodeId");
        if (string.IsNullOrWhiteSpace(target))
            diagnostics.Add(Error("missing_retry_target", "retry.targetNodeId is required so retry targets an explicit action.", path + "/targetNodeId"));
        else if (string.Equals(target, StringProp(node, "id"), StringComparison.Ordinal))
            diagnostics.Add(Error("retry_self_target", "A retry node cannot target itself.", path + "/targetNodeId"));
        else if (byId is { Count: > 0 })
        {
            if (!byId.TryGetValue(target, out var tgt))
                diagnostics.Add(Error("unknown_retry_target", $"retry.targetNodeId '{target}' does not match a node id.", path + "/targetNodeId"));
            else if (ControlNodeKinds.Contains(StringProp(tgt, "kind") ?? ""))
                diagnostics.Add(Error("retry_target_not_action", "retry.targetNodeId must reference an action or subgraph entry, not another control node.", path + "/targetNodeId"));
        }
        // Entries of targetNodeIds are checked for blankness and existence only, not for
        // self-reference or control kinds.
        if (retry.TryGetProperty("targetNodeIds", out var many) && many.ValueKind == JsonValueKind.Array)
        {
            var i = 0;
            foreach (var item in many.EnumerateArray())
            {
                var s = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                if (string.IsNullOrWhiteSpace(s))
                    diagnostics.Add(Error("invalid_retry_target", "targetNodeIds entries must be node ids.", $"{path}/targetNodeIds/{i}"));
                else if (byId is { Count: > 0 } && !byId.ContainsKey(s))
                    diagnostics.Add(Error("unknown_retry_target", $"retry.targetNodeIds '{s}' does not match a node id.", $"{path}/targetNodeIds/{i}"));
                i++;
            }
        }
        if (!retry.TryGetProperty("policy", out var policy) || policy.ValueKind == JsonValueKind.Null || policy.ValueKind == JsonValueKind.Undefined)
        {
            diagnostics.Add(Error("missing_retry_policy", "retry.policy is required.", path + "/policy"));
            return;
        }
        ValidatePolicy(policy, path + "/policy", diagnostics);
    }

    /// <summary>
    /// Reports every problem it finds without stopping, except when the policy is not an object.
    /// maxAttempts is required and must be 1 to 20.
    /// </summary>
    public static void ValidatePolicy(JsonElement policy, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (policy.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_retry_policy", "retry policy must be an object.", path));
            return;
        }
        if (!TryGetInt(policy, "maxAttempts", out var ma))
            diagnostics.Add(Error("missing_maxAttempts", "retry.maxAttempts is required so retry stays bounded.", path + "/maxAttempts"));
        else if (ma < 1 || ma > 20)
            diagnostics.Add(Error("invalid_maxAttempts", "maxAttempts must be between 1 and 20.", path + "/maxAttempts"));
        var strategy = StringProp(policy, "strategy");
        if (strategy is not null && !WorkflowVNext.RetryDelayStrategies.Contains(strategy))
            diagnostics.Add(Error("unknown_retry_strategy", "strategy must be exponential or fixed.", path + "/strategy"));
        var jitter = StringProp(policy, "jitter");
        if (jitter is not null && !WorkflowVNext.RetryJitterModes.Contains(jitter))
            diagnostics.Add(Error("unknown_retry_jitter", "jitter must be none, full, or equal.", path + "/jitter"));
        // The presence check lets a missing field pass, while a present one that is not an Int32
        // (e.g. 1.5) or is negative is reported.
        if (policy.TryGetProperty("baseDelayMs", out _) && (!TryGetInt(policy, "baseDelayMs", out var be) || be < 0))
            diagnostics.Add(Error("invalid_retry_delay", "baseDelayMs must be a non-negative integer.", path + "/baseDelayMs"));
        if (policy.TryGetProperty("maxDelayMs", out _) && (!TryGetInt(policy, "maxDelayMs", out var me) || me < 0))
            diagnostics.Add(Error("invalid_retry_delay", "maxDelayMs must be a non-negative integer.", path + "/maxDelayMs"));
        // The order check needs both values to read as integers; e.g. base 5000 with max 2000 is
        // reported here.
        if (TryGetInt(policy, "baseDelayMs", out var be2) && TryGetInt(policy, "maxDelayMs", out var me2) && me2 < be2)
            diagnostics.Add(Error("invalid_retry_delay", "maxDelayMs must be greater than or equal to baseDelayMs.", path + "/maxDelayMs"));
        if (policy.TryGetProperty("deadlineMs", out _) && (!TryGetInt(policy, "deadlineMs", out var dl) || dl < 1))
            diagnostics.Add(Error("invalid_retry_deadline", "deadlineMs must be a positive integer.", path + "/deadlineMs"));
        if (policy.TryGetProperty("honorRetryAfter", out var hra) && hra.ValueKind != JsonValueKind.True && hra.ValueKind != JsonValueKind.False)
            diagnostics.Add(Error("invalid_retry_honor_retry_after", "honorRetryAfter must be a boolean.", path + "/honorRetryAfter"));
        if (policy.TryGetProperty("retryable", out var rtr) && rtr.ValueKind != JsonValueKind.Undefined)
            ValidateMatch(rtr, path + "/retryable", diagnostics);
        if (policy.TryGetProperty("notRetryable", out var nrt) && nrt.ValueKind != JsonValueKind.Undefined)
            ValidateMatch(nrt, path + "/notRetryable", diagnostics);
    }

    /// <summary>
    /// categories, codes and httpStatuses are each optional, but any that is present must be a
    /// non-empty array. Each bad entry is reported at its own index.
    /// </summary>
    private static void ValidateMatch(JsonElement match, string path, List<WorkflowDiagnostic> diagnostics)
    {
        if (match.ValueKind != JsonValueKind.Object)
        {
            diagnostics.Add(Error("invalid_retry_match", "retryable/notRetryable must be an object.", path));
            return;
        }
        if (match.TryGetProperty("categories", out var categories))
        {
            if (categories.ValueKind != JsonValueKind.Array || categories.GetArrayLength() < 1)
                diagnostics.Add(Error("invalid_retry_match", "categories must be a non-empty array.", path + "/categories"));
            else
            {
                var i = 0;
                foreach (var item in categories.EnumerateArray())
                {
                    var s = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                    if (s is null || !WorkflowVNext.ErrorCategories.Contains(s))
                        diagnostics.Add(Error("unknown_error_category", $"Unknown error category '{s}'.", $"{path}/categories/{i}"));
                    i++;
                }
            }
        }
        if (match.TryGetProperty("codes", out var codes))
        {
            if (codes.ValueKind != JsonValueKind.Array || codes.GetArrayLength() < 1)
                diagnostics.Add(Error("invalid_retry_match", "codes must be a non-empty array.", path + "/codes"));
            else
            {
                var i = 0;
                foreach (var item in codes.EnumerateArray())
                {
                    var s = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                    // Codes must start with a lowercase letter followed by lowercase letters,
                    // digits, '_', '.', ':' or '-'; e.g. "rate_limit.exceeded" passes and
                    // "Timeout" fails.
                    if (s is null || !Regex.IsMatch(s, "^[a-z][a-z0-9_.:-]*$"))
                        diagnostics.Add(Error("invalid_error_code", "retry match codes must be stable lowercase identifiers.", $"{path}/codes/{i}"));
                    i++;
                }
            }
        }
        if (match.TryGetProperty("httpStatuses", out var statuses))
        {
            if (statuses.ValueKind != JsonValueKind.Array || statuses.GetArrayLength() < 1)
            {
                diagnostics.Add(Error("invalid_retry_match", "httpStatuses must be a non-empty array.", path + "/httpStatuses"));
                return;
            }
            var i = 0;
            foreach (var item in statuses.EnumerateArray())
            {
                // A status must be an integer from 100 to 599; 600 or 99.5 is reported.
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var code) || code < 100 || code > 599)
                    diagnostics.Add(Error("invalid_http_status", "httpStatuses must be HTTP statuses.", $"{path}/httpStatuses/{i}"));
                i++;
            }
        }
    }

    /// <summary>
    /// Builds an adjacency list from node ids plus every edge source, so edges from unknown ids
    /// still count. Then runs a depth-first search where visiting is the current path and visited
    /// is finished nodes.
    /// </summary>
    private static bool HasDirectedCycle(JsonElement nodes, JsonElement? edges)
    {
        var adj = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        if (nodes.ValueKind == JsonValueKind.Array)
            foreach (var n in nodes.EnumerateArray())
                if (n.ValueKind == JsonValueKind.Object && StringProp(n, "id") is { } id) adj[id] = new List<string>();
        if (edges is { ValueKind: JsonValueKind.Array } ea)
            foreach (var e in ea.EnumerateArray())
            {
                if (e.ValueKind != JsonValueKind.Object) continue;
                var from = StringProp(e, "from");
                var to = StringProp(e, "to");
                if (from is null || to is null) continue;
                if (!adj.TryGetValue(from, out var list)) { list = new List<string>(); adj[from] = list; }
                list.Add(to);
            }
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Reaching a node that is already on the current path means a back edge, which is a cycle;
        // a self-edge a→a is caught on the first step. Recursion depth grows with path length.
        bool Visit(string id)
        {
            if (visited.Contains(id)) return false;
            if (!visiting.Add(id)) return true;
            if (adj.TryGetValue(id, out var next))
                foreach (var nid in next)
                    if (Visit(nid)) return true;
            // A node is marked finished only after all its successors are, so later searches skip
            // it without re-exploring.
            visiting.Remove(id);
            visited.Add(id);
            return false;
        }
        foreach (var id in adj.Keys)
            if (Visit(id)) return true;
        return false;
    }

    /// <summary>
    /// An object with no non-empty list counts as no filter, so IsErrorRetryable then falls back to
    /// the error's flag and categories.
    /// </summary>
    private static bool HasFilter(JsonElement? match)
    {
        if (match is not { ValueKind: JsonValueKind.Object }) return false;
        var m = match.Value;
        return (m.TryGetProperty("categories", out var c) && c.ValueKind == JsonValueKind.Array && c.GetArrayLength() > 0) ||
               (m.TryGetProperty("codes", out var k) && k.ValueKind == JsonValueKind.Array && k.GetArrayLength() > 0) ||
               (m.TryGetProperty("httpStatuses", out var h) && h.ValueKind == JsonValueKind.Array && h.GetArrayLength() > 0);
    }

    /// <summary>
    /// A single match in any of the three lists is enough. Categories and codes use exact string
    /// equality. A missing category or code never equals a string entry.
    /// </summary>
    private static bool MatchesFilter(JsonElement? match, JsonElement error)
    {
        if (!HasFilter(match)) return false;
        var m = match!.Value;
        var category = StringProp(error, "category");
        var code = StringProp(error, "code");
        if (m.TryGetProperty("categories", out var cs) && cs.ValueKind == JsonValueKind.Array)
            foreach (var x in cs.EnumerateArray()) if (x.ValueKind == JsonValueKind.String && x.GetString() == category) return true;
        if (m.TryGetProperty("codes", out var ks) && ks.ValueKind == JsonValueKind.Array)
            foreach (var x in ks.EnumerateArray()) if (x.ValueKind == JsonValueKind.String && x.GetString() == code) return true;
        // httpStatus is compared only when the error carries it as an Int32 number.
        if (error.TryGetProperty("httpStatus", out var hs) && hs.ValueKind == JsonValueKind.Number && hs.TryGetInt32(out var status) &&
            m.TryGetProperty("httpStatuses", out var hx) && hx.ValueKind == JsonValueKind.Array)
            foreach (var x in hx.EnumerateArray()) if (x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out var v) && v == status) return true;
        return false;
    }

    private static JsonElement? ObjectProp(JsonElement document, string name)
        => document.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Object ? v : (JsonElement?)null;

    /// <summary>
    /// Non-integral or out-of-range numbers count as missing, and value stays 0.
    /// </summary>
    private static bool TryGetInt(JsonElement document, string name, out int value)
    {
        value = 0;
        return document.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out value);
    }

    /// <summary>
    /// Non-string values are treated the same as a missing property.
    /// </summary>
    private static string? StringProp(JsonElement document, string name)
        => document.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static double ClampUnit(double value) => double.IsNaN(value) ? 0 : Math.Clamp(value, 0, 1);

    /// <summary>
    /// Every diagnostic built here has severity "error".
    /// </summary>
    private static WorkflowDiagnostic Error(string code, string message, string path)
        => new(code, message, "error", path);
}
