using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

// Another version of ParallelExecutionResult; the built copy is in WorkflowVNextParallel.cs.
#if WORKFLOW_PARALLEL_RECORDS_V1
public sealed record ParallelExecutionResult(string Outcome, JsonElement? Output, JsonElement? Error, IReadOnlyList<ParallelBranchEvalResultRow> Results, IReadOnlyList<JsonElement> ActiveNodes, int PeakActiveCount, int PeakBranchCount, IReadOnlyList<JsonElement> BranchAttempts, bool Admitted, string Reason);
#endif
public sealed record ParallelEffectClaim(string Status, bool Skipped, JsonElement? Output = null, string? FencingToken = null);

public sealed class InMemoryParallelAttemptStore
{
    private readonly ConcurrentDictionary<string, JsonElement> _attempts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ParallelEffectClaim> _effects = new(StringComparer.Ordinal);
    public InMemoryParallelAttemptStore(IEnumerable<JsonElement>? seed = null) { if (seed is null) return; foreach (var row in seed) Upsert(row); }
    public IReadOnlyList<JsonElement> ListByRun(string runId) => _attempts.Values.Where(row => StringEquals(row, "runId", runId)).Select(item => item.Clone()).ToArray();
    /// <summary>
    /// Rows without a string state are left out of the active list.
    /// </summary>
    public IReadOnlyList<JsonElement> ListActive(string runId) => ListByRun(runId).Where(row => row.TryGetProperty("state", out var state) && state.GetString() is { } s && !WorkflowVNext.TerminalRunStates.Contains(s)).ToArray();
    public JsonElement? Get(string id) => _attempts.TryGetValue(id, out var value) ? value.Clone() : null;
    public void Upsert(JsonElement row)
    {
        var id = row.GetProperty("id").GetString()!;
        // Cloned so the stored row stays valid after the caller's JsonDocument is disposed.
        _attempts[id] = row.Clone();
        // Only rows with a string idempotencyKey and effectStatus "completed" seed the effect map.
        // This lets reloaded attempts skip effects that already finished.
        if (row.TryGetProperty("idempotencyKey", out var key) && key.ValueKind == JsonValueKind.String && row.TryGetProperty("effectStatus", out var status) && status.GetString() == "completed")
            _effects[key.GetString()!] = new("completed", true, row.TryGetProperty("output", out var output) ? output.Clone() : null, row.TryGetProperty("fencingToken", out var token) && token.ValueKind == JsonValueKind.String ? token.GetString() : null);
    }
    public ParallelEffectClaim ClaimEffect(string key, string fencingToken)
    {
        lock (_effects)
        {
        if (_effects.TryGetValue(key, out var existing))
        {
            // Once completed, every later claim returns the stored output and token with Skipped
            // set, so the effect never runs twice.
            if (existing.Status == "completed") return existing with { Skipped = true };
            // Fencing only rejects when both tokens are non-blank and differ. A blank token on
            // either side passes, and the new claim overwrites the stored token.
            if (!string.IsNullOrWhiteSpace(existing.FencingToken) && !string.IsNullOrWhiteSpace(fencingToken) && !string.Equals(existing.FencingToken, fencingToken, StringComparison.Ordinal)) return new("stale-fencing", true, FencingToken: existing.FencingToken);
        }
        var claim = new ParallelEffectClaim("claimed", false, FencingToken: fencingToken);
        _effects[key] = claim;
        return claim;
        }
    }
    public ParallelEffectClaim CompleteEffect(string key, string fencingToken, JsonElement? output)
    {
        lock (_effects)
        {
        if (_effects.TryGetValue(key, out var existing))
        {
            if (existing.Status == "completed") return existing with { Skipped = true };
            // Same fencing rule as ClaimEffect. A mismatched completion returns "stale-fencing"
            // and leaves the stored claim and token unchanged.
            if (!string.IsNullOrWhiteSpace(existing.FencingToken) && !string.IsNullOrWhiteSpace(fencingToken) && !string.Equals(existing.FencingToken, fencingToken, StringComparison.Ordinal)) return new("stale-fencing", true, FencingToken: existing.FencingToken);
        }
        var completed = new ParallelEffectClaim("completed", false, output?.Clone(), fencingToken);
        _effects[key] = completed;
        return completed;
        }
    }
    private static bool StringEquals(JsonElement row, string name, string expected) => row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
}
