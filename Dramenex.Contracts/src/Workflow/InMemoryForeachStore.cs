/*
 * Keeps workflow foreach state in three ordinal-keyed concurrent maps: attempt rows by id,
 * checkpoints by run and foreach node, and effect claims by idempotency key. Upsert routes each
 * JSON row. A row with recordKind "foreach-checkpoint" becomes a checkpoint. Any other row becomes
 * an attempt, and also records a completed effect claim when it carries a string idempotencyKey
 * and effectStatus "completed". ClaimEffect and CompleteEffect share one guard: a completed key
 * comes back marked skipped, and a differing non-blank fencing token yields "stale-fencing" with
 * the stored claim unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// In-memory store for foreach attempt rows, per-run foreach checkpoints and fenced effect claims keyed by idempotency key.
/// </summary>
public sealed class InMemoryForeachStore
{
    private readonly ConcurrentDictionary<string, JsonElement> _attempts = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, ForeachEffectClaim> _effects = new(StringComparer.Ordinal);
    /// <summary>
    /// Checkpoint keys join the run id and foreach node id with a colon, so run "r1" and node
    /// "loop" are stored under "r1:loop".
    /// </summary>
    private readonly ConcurrentDictionary<string, JsonElement> _checkpoints = new(StringComparer.Ordinal);

    public InMemoryForeachStore(IEnumerable<JsonElement>? seed = null)
    {
        // Seed rows pass through Upsert, so checkpoint rows in the seed land in _checkpoints
        // rather than _attempts.
        if (seed is null) return;
        foreach (var row in seed) Upsert(row);
    }

    /// <summary>
    /// Scans every attempt and keeps only rows whose runId is a string that matches ordinally; rows
    /// lacking runId never match.
    /// </summary>
    public IReadOnlyList<JsonElement> ListByRun(string runId) =>
        _attempts.Values.Where(row => StringEquals(row, "runId", runId)).Select(row => row.Clone()).ToArray();

    public JsonElement? Get(string id) =>
        _attempts.TryGetValue(id, out var row) ? row.Clone() : null;

    public JsonElement? GetCheckpoint(string runId, string foreachNodeId) =>
        _checkpoints.TryGetValue(runId + ":" + foreachNodeId, out var checkpoint) ? checkpoint.Clone() : null;

    public void PutCheckpoint(string runId, string foreachNodeId, JsonElement checkpoint) =>
        _checkpoints[runId + ":" + foreachNodeId] = checkpoint.Clone();

    public void Upsert(JsonElement row)
    {
        if (row.TryGetProperty("recordKind", out var recordKind) && recordKind.GetString() == "foreach-checkpoint")
        {
            var runId = row.TryGetProperty("runId", out var runElement) ? runElement.GetString() : null;
            var foreachNodeId = row.TryGetProperty("foreachNodeId", out var nodeElement) ? nodeElement.GetString() : null;
            // A checkpoint row missing runId or foreachNodeId is dropped, and the return below
            // keeps it out of the attempts map too.
            if (runId is not null && foreachNodeId is not null) PutCheckpoint(runId, foreachNodeId, row);
            return;
        }

        // Every non-checkpoint row must carry a string "id"; GetProperty throws when the property
        // is absent.
        var id = row.GetProperty("id").GetString()!;
        _attempts[id] = row.Clone();

        // Only completed effects are mirrored, so a row with any other effectStatus leaves an
        // existing claim for that key as it was.
        if (row.TryGetProperty("idempotencyKey", out var key) && key.ValueKind == JsonValueKind.String
            && row.TryGetProperty("effectStatus", out var effectStatus) && effectStatus.GetString() == "completed")
        {
            JsonElement? output = row.TryGetProperty("output", out var outputElement) ? outputElement.Clone() : null;
            var fencingToken = row.TryGetProperty("fencingToken", out var tokenElement) && tokenElement.ValueKind == JsonValueKind.String ? tokenElement.GetString() : null;
            // Control defaults to "proceed" when absent or not a string, the same default
            // CompleteEffect applies.
            var control = row.TryGetProperty("control", out var controlElement) && controlElement.ValueKind == JsonValueKind.String ? controlElement.GetString() : "proceed";
            // Overwrites any existing claim for the key without the fencing comparison that
            // CompleteEffect performs.
            _effects[key.GetString()!] = new ForeachEffectClaim("completed", true, output, control, fencingToken);
        }
    }

    /// <summary>
    /// Example: a key held as "claimed" with token "t1" and then called with "t2" returns
    /// "stale-fencing", Skipped true, token "t1". A call with "t1", or with a blank token on either
    /// side, replaces the claim with a fresh one.
    /// </summary>
    public ForeachEffectClaim ClaimEffect(string key, string? fencingToken)
    {
        if (_effects.TryGetValue(key, out var existing))
        {
            // A completed key returns its stored output and control with Skipped set, telling the
            // caller not to run the effect again.
            if (existing.Status == "completed") return existing with { Skipped = true };
            if (!string.IsNullOrWhiteSpace(existing.FencingToken) && !string.IsNullOrWhiteSpace(fencingToken)
                && !string.Equals(existing.FencingToken, fencingToken, StringComparison.Ordinal))
            {
                return new ForeachEffectClaim("stale-fencing", true, null, null, existing.FencingToken);
            }
        }
        // A successful claim replaces the previous one, so a claimant with no token resets the
        // stored token to null.
        var claim = new ForeachEffectClaim("claimed", false, null, null, fencingToken);
        _effects[key] = claim;
        return claim;
    }

    /// <summary>
    /// Applies the same guard as ClaimEffect but needs no prior claim; completing an unknown key
    /// simply records it.
    /// </summary>
    public ForeachEffectClaim CompleteEffect(string key, string? fencingToken, JsonElement? output, string? control)
    {
        if (_effects.TryGetValue(key, out var existing))
        {
            if (existing.Status == "completed") return existing with { Skipped = true };
            if (!string.IsNullOrWhiteSpace(existing.FencingToken) && !string.IsNullOrWhiteSpace(fencingToken)
                && !string.Equals(existing.FencingToken, fencingToken, StringComparison.Ordinal))
            {
                return new ForeachEffectClaim("stale-fencing", true, null, null, existing.FencingToken);
            }
        }
        JsonElement? storedOutput = output.HasValue ? output.Value.Clone() : null;
        // Skipped false marks that this call, not an earlier one, recorded the completion.
        var completed = new ForeachEffectClaim("completed", false, storedOutput, control ?? "proceed", fencingToken);
        _effects[key] = completed;
        return completed;
    }

    private static bool StringEquals(JsonElement row, string name, string expected) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String && string.Equals(value.GetString(), expected, StringComparison.Ordinal);
}
