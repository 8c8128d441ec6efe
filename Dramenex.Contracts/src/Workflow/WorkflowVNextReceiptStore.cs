/*
 * Keeps an in-memory, lock-guarded record of workflow operation receipts keyed by operation key,
 * together with a run-to-account binding and an optional fencing token and generation per run.
 * Begin checks a request, then either re-decides an existing receipt or stores a new one in the
 * started state. MarkSent, Acknowledge and MarkUnknown then move a stored receipt to sent,
 * acknowledged or outcome-unknown by writing a patched copy. Most of these steps append an audit
 * entry. ExportSnapshot and RestoreSnapshot write and read the receipts, fences and run accounts
 * as one JSON object; the audit list is not part of it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextReceiptStore
{
    /// <summary>
    /// Guards all four collections below; every public member takes this lock for its whole body,
    /// so each check-then-write sequence in Begin runs without interleaving.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Receipts by operation key, compared ordinally, so keys differing only in case are distinct
    /// entries.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _receipts = new(StringComparer.Ordinal);
    /// <summary>
    /// Binds each run to the first non-blank account seen for it; Begin denies a different account
    /// for an already bound run.
    /// </summary>
    private readonly Dictionary<string, string> _runAccounts = new(StringComparer.Ordinal);
    /// <summary>
    /// Only runs listed here are fenced: Begin demands the matching token for them and skips the
    /// fence check for every other run.
    /// </summary>
    private readonly Dictionary<string, (string FencingToken, int Generation)> _fences = new(StringComparer.Ordinal);
    /// <summary>
    /// Append-only event list; RestoreSnapshot leaves it untouched and ExportSnapshot does not
    /// write it.
    /// </summary>
    private readonly List<JsonElement> _audit = new();

    /// <summary>
    /// Seed entries are cloned so they stay usable after the caller's JsonDocument is disposed.
    /// Entries without an operationKey are dropped, a later entry with the same key replaces an
    /// earlier one, and the last runId/accountId pair wins. Fences cannot be seeded.
    /// </summary>
    public WorkflowVNextReceiptStore(IEnumerable<JsonElement>? seed = null)
    {
        if (seed is null)
        {
            return;
        }

        foreach (var receipt in seed)
        {
            var key = WorkflowVNextReceipts.StringProp(receipt, "operationKey");
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            _receipts[key] = receipt.Clone();
            var runId = WorkflowVNextReceipts.StringProp(receipt, "runId");
            var accountId = WorkflowVNextReceipts.StringProp(receipt, "accountId");
            if (!string.IsNullOrWhiteSpace(runId) && !string.IsNullOrWhiteSpace(accountId))
            {
                _runAccounts[runId] = accountId;
            }
        }
    }

    /// <summary>
    /// Returns clones in a fresh array, so later appends do not change a list already handed out.
    /// </summary>
    public IReadOnlyList<JsonElement> Audit
    {
        get
        {
            lock (_gate)
            {
                return _audit.Select(item => item.Clone()).ToArray();
            }
        }
    }

    public JsonElement? Get(string operationKey)
    {
        lock (_gate)
        {
            return _receipts.TryGetValue(operationKey, out var receipt) ? receipt.Clone() : null;
        }
    }

    /// <summary>
    /// Scans every receipt and compares its runId ordinally, so the cost grows with the whole
    /// store, not with one run.
    /// </summary>
    public IReadOnlyList<JsonElement> List(string runId)
    {
        lock (_gate)
        {
            return _receipts.Values
                .Where(row => WorkflowVNextReceipts.StringProp(row, "runId") == runId)
                .Select(row => row.Clone())
                .ToArray();
        }
    }

    /// <summary>
    /// Replaces any earlier fence for the run. A generation below 1 is stored as 1, so 0 or -3 both
    /// become generation 1.
    /// </summary>
    public ReceiptDecision SetFence(string runId, string fencingToken, int generation = 1)
    {
        lock (_gate)
        {
            if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(fencingToken))
            {
                return WorkflowVNextReceipts.Deny("fencing_mismatch");
            }

            if (WorkflowVNextReceipts.LooksLikeSecret(runId) || WorkflowVNextReceipts.LooksLikeSecret(fencingToken))
            {
                return WorkflowVNextReceipts.Deny("secret_in_receipt");
            }

            _fences[runId] = (fencingToken, generation < 1 ? 1 : generation);
            return WorkflowVNextReceipts.Decide("success", "success", true, false, "success");
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure decides the deny code: secret-looking ids,
    /// missing run or node, key belonging to another run, another account, payload hash, fence,
    /// then existing-receipt handling, provider key and validation, expiry.
    /// </summary>
    public ReceiptDecision Begin(ReceiptBeginRequest input)
    {
        lock (_gate)
        {
            // A Now of 0 means the current UTC time in Unix milliseconds; the same rule holds for
            // the stamps of the Mark and Acknowledge methods.
            var now = input.Now == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : input.Now;
            var kind = input.Kind ?? WorkflowVNextReceipts.StringProp(input.Node, "kind");
            // An unknown or null phase falls back to "effect" rather than being denied.
            var phase = WorkflowVNextReceipts.Phases.Contains(input.Phase) ? input.Phase : "effect";
            var runId = input.RunId?.Trim() ?? "";
            var nodeId = !string.IsNullOrWhiteSpace(input.NodeId)
                ? input.NodeId.Trim()
                : WorkflowVNextReceipts.StringProp(input.Node, "id") ?? "";
            var accountId = input.AccountId?.Trim() ?? "";
            // Attempt numbers of zero or below are treated as the first attempt.
            var attemptNumber = input.AttemptNumber > 0 ? input.AttemptNumber : 1;

            if (WorkflowVNextReceipts.LooksLikeSecret(accountId) || WorkflowVNextReceipts.LooksLikeSecret(runId) || WorkflowVNextReceipts.LooksLikeSecret(nodeId))
            {
                return WorkflowVNextReceipts.Deny("secret_in_receipt");
            }

            if (string.IsNullOrWhiteSpace(runId) || string.IsNullOrWhiteSpace(nodeId))
            {
                return WorkflowVNextReceipts.Deny("missing_operation_key");
            }

            // An explicit key is used as given after trimming; otherwise one is built from run,
            // node, attempt and phase.
            var operationKey = !string.IsNullOrWhiteSpace(input.OperationKey)
                ? input.OperationKey!.Trim()
                : WorkflowVNextReceipts.OperationKey(runId, nodeId, attemptNumber, phase);
            if (WorkflowVNextReceipts.LooksLikeSecret(operationKey))
            {
                return WorkflowVNextReceipts.Deny("secret_in_receipt");
            }

            // A key whose text before its first colon names a different run is refused, e.g. key
            // "runB:step" with run "runA" gives foreign_run. Keys with no colon or a leading colon
            // carry no run and pass.
            var keyRun = KeyRun(operationKey);
            if (keyRun is not null && keyRun != runId)
            {
                return WorkflowVNextReceipts.Deny("foreign_run");
            }

            // A blank accountId skips this check, so callers that send no account are never
            // refused here.
            if (_runAccounts.TryGetValue(runId, out var indexedAccount) && !string.IsNullOrWhiteSpace(accountId) && indexedAccount != accountId)
            {
                return WorkflowVNextReceipts.Deny("foreign_tenant");
            }

            // The hash is taken over the explicit payload when given, else over a payload derived
            // from kind and node; a failed hash carries its own error code.
            var (hashOk, requestHash, hashError) = WorkflowVNextReceipts.RequestHash(
                input.Payload ?? WorkflowVNextReceipts.RequestPayload(kind, input.Node));
            if (!hashOk)
            {
                return WorkflowVNextReceipts.Deny(hashError ?? "secret_in_hash");
            }

            if (_fences.TryGetValue(runId, out var fence))
            {
                // For a fenced run the token must match exactly; the generation is compared only
                // when the caller supplies one.
                if (string.IsNullOrWhiteSpace(input.FencingToken) || input.FencingToken != fence.FencingToken)
                {
                    return WorkflowVNextReceipts.Deny("fencing_mismatch");
                }

                if (input.FencingGeneration is { } generation && generation != fence.Generation)
                {
                    return WorkflowVNextReceipts.Deny("fencing_mismatch");
                }
            }

            // The account is bound only after the hash and fence checks pass, so a caller they deny
            // binds nothing.
            if (!string.IsNullOrWhiteSpace(accountId) && !_runAccounts.ContainsKey(runId))
            {
                // This binding stays in place even when the steps below deny the request.
                _runAccounts[runId] = accountId;
            }

            // An existing receipt is never overwritten here: after the tenant, run and fence
            // comparisons against its stored fields, its own state decides the answer.
            if (_receipts.TryGetValue(operationKey, out var existing))
            {
                var existingAccount = WorkflowVNextReceipts.StringProp(existing, "accountId");
                if (!string.IsNullOrWhiteSpace(existingAccount) && !string.IsNullOrWhiteSpace(accountId) && existingAccount != accountId)
                {
                    return WorkflowVNextReceipts.Deny("foreign_tenant", existing);
                }

                var existingRun = WorkflowVNextReceipts.StringProp(existing, "runId");
                // A stored receipt with no runId passes this comparison.
                if (existingRun is not null && existingRun != runId)
                {
                    return WorkflowVNextReceipts.Deny("foreign_run", existing);
                }

                var existingFence = WorkflowVNextReceipts.StringProp(existing, "fencingToken");
                // The stored token is compared only when both sides have one, so a request without
                // a token passes this check.
                if (!string.IsNullOrWhiteSpace(existingFence) && !string.IsNullOrWhiteSpace(input.FencingToken) && existingFence != input.FencingToken)
                {
                    return WorkflowVNextReceipts.Deny("fencing_mismatch", existing);
                }

                // Every answer on this path is marked Reused. Only a "success" decision is audited
                // as reused, only a "retry" decision is audited and may send again, and any other
                // decision is returned with WouldSend false and no audit entry.
                var decision = WorkflowVNextReceipts.ResolveAttempt(existing, now);
                if (decision.Decision == "success")
                {
                    AppendAudit(now, "reused", existing);
                    return decision with { Reused = true, WouldSend = false, OperationKey = operationKey };
                }

                if (decision.Decision != "retry")
                {
                    return decision with { Reused = true, WouldSend = false, OperationKey = operationKey };
                }

                AppendAudit(now, "retry", existing);
                return decision with { Reused = true, WouldSend = true, OperationKey = operationKey };
            }

            var providerIdempotency = WorkflowVNextReceipts.SupportsProviderIdempotency(kind, input.Node);
            // Provider key precedence: the caller's key after trimming, then the node's
            // idempotency.key, then the operation key when the provider supports idempotency,
            // otherwise none.
            var providerKey = string.IsNullOrWhiteSpace(input.ProviderIdempotencyKey)
                ? IdempotencyKey(input.Node) ?? (providerIdempotency.Supported ? operationKey : null)
                : input.ProviderIdempotencyKey!.Trim();
            if (WorkflowVNextReceipts.LooksLikeSecret(providerKey))
            {
                return WorkflowVNextReceipts.Deny("secret_in_receipt");
            }

            // Nodes of an unsafe kind whose idempotency policy is "required" must end up with some
            // provider key, or the receipt is refused.
            if (WorkflowVNextReceipts.IsUnsafeNodeKind(kind) &&
                IdempotencyPolicy(input.Node) == "required" &&
                string.IsNullOrWhiteSpace(providerKey))
            {
                return WorkflowVNextReceipts.Deny("missing_operation_key");
            }

            // Receipt ids follow the run, node and attempt, e.g. run "r1", node "n2", attempt 3
            // gives "wreceipt_r1_n2_3".
            var receipt = WorkflowVNextReceipts.WriteReceipt(
                $"wreceipt_{runId}_{nodeId}_{attemptNumber}",
                accountId: string.IsNullOrWhiteSpace(accountId) ? null : accountId,
                runId: runId,
                nodeId: nodeId,
                attemptNumber: attemptNumber,
                kind: kind,
                phase: phase,
                operationKey: operationKey,
                providerKey: providerKey,
                providerSupports: providerIdempotency.Supported,
                requestHash: requestHash,
                status: "started",
                outcome: null,
                externalRef: null,
                fencingToken: input.FencingToken,
                fencingGeneration: input.FencingGeneration,
                expiresAt: input.ExpiresAt,
                startedAt: now,
                sentAt: null,
                acknowledgedAt: null,
                incomplete: true,
                unknown: false,
                visible: true,
                reconcileKind: WorkflowVNextReceipts.ReconcileKindFor(kind));
            var problems = new List<WorkflowDiagnostic>();
            // Only the first problem's code is reported; later problems are dropped.
            WorkflowVNextReceipts.ValidateReceipt(receipt, "/receipt", problems);
            if (problems.Count > 0)
            {
                return WorkflowVNextReceipts.Deny(problems[0].Code);
            }

            // Expiry is checked after the receipt is built but before it is stored; now equal to
            // expiresAt still passes.
            if (input.ExpiresAt is { } expiresAt && now > expiresAt)
            {
                return WorkflowVNextReceipts.Deny("expired_receipt_reuse");
            }

            // A new receipt is stored in the started state and answered as a retry with WouldSend
            // true, so the caller goes on to send.
            _receipts[operationKey] = receipt;
            AppendAudit(now, "started", receipt);
            return WorkflowVNextReceipts.Decide("retry", "crash-before-send", true, true, "retry", false, false, false, receipt, operationKey: operationKey);
        }
    }

    /// <summary>
    /// Fails with missing_receipt when the key is unknown. Receipts already acknowledged,
    /// completed, sent or outcome-unknown are left as they are and answered by ResolveAttempt; any
    /// other status, such as started, becomes sent.
    /// </summary>
    public ReceiptDecision MarkSent(string operationKey, long now = 0)
    {
        lock (_gate)
        {
            var stamp = now == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : now;
            if (!_receipts.TryGetValue(operationKey, out var receipt))
            {
                return WorkflowVNextReceipts.Deny("missing_receipt");
            }

            var status = WorkflowVNextReceipts.StringProp(receipt, "status");
            if (status is "acknowledged" or "completed")
            {
                return WorkflowVNextReceipts.ResolveAttempt(receipt, stamp);
            }

            if (status is "sent" or "outcome-unknown")
            {
                return WorkflowVNextReceipts.ResolveAttempt(receipt, stamp);
            }

            var next = WorkflowVNextReceipts.PatchReceipt(receipt, writer =>
            {
                writer.WriteString("status", "sent");
                writer.WriteNumber("sentAt", stamp);
                writer.WriteBoolean("incomplete", true);
                writer.WriteBoolean("unknown", false);
                writer.WriteBoolean("visible", true);
            });
            _receipts[operationKey] = next;
            AppendAudit(stamp, "sent", next);
            return WorkflowVNextReceipts.Decide("sent", "sent", true, false, "retry", false, true, false, next, operationKey: operationKey);
        }
    }

    /// <summary>
    /// Always writes an acknowledged, successful receipt, even when it was acknowledged before;
    /// wasAck reports that earlier state in the decision. A null externalRef writes no externalRef,
    /// and the answer then takes whatever externalRef the patched receipt holds.
    /// </summary>
    public ReceiptDecision Acknowledge(string operationKey, string? externalRef = null, long now = 0)
    {
        lock (_gate)
        {
            var stamp = now == 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : now;
            if (!_receipts.TryGetValue(operationKey, out var receipt))
            {
                return WorkflowVNextReceipts.Deny("missing_receipt");
            }

            if (WorkflowVNextReceipts.LooksLikeSecret(externalRef))
            {
                return WorkflowVNextReceipts.Deny("secret_in_receipt", receipt);
            }

            var status = WorkflowVNextReceipts.StringProp(receipt, "status");
            var wasAck = status is "acknowledged" or "completed";
            var next = WorkflowVNextReceipts.PatchReceipt(receipt, writer =>
            {
                writer.WriteString("status", "acknowledged");
                writer.WriteString("outcome", "success");
                if (externalRef is not null)
                {
                    writer.WriteString("externalRef", externalRef);
                }

                writer.WriteNumber("acknowledgedAt", stamp);
                writer.WriteBoolean("incomplete", false);
                writer.WriteBoolean("unknown", false);
                writer.WriteBoolean("visible", false);
            });
            _receipts[operationKey] = next;
            AppendAudit(stamp, "acknowledged", next);
            return WorkflowVNextReceipts.Decide(
                "success",
                "acknowledged",
                true,
                false,
                "success",
                wasAck,
                false,
                false,
                next,
                externalRef: externalRef ?? WorkflowVNextReceipts.StringProp(next, "externalRef"),
                operationKey: operationKey);
        }
    }

    /// <summary>
    /// Moves the receipt to outcome-unknown from any status, including acknowledged, then answers
    /// with ResolveAttempt on the patched copy.
    /// </summary>
    public ReceiptDecision MarkUnknown(string operationKey, long now = 0)
    {
        lock (_gate)
        {
            var stamp = now != 0 ? now : DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!_receipts.TryGetValue(operationKey, out var receipt))
            {
                return WorkflowVNextReceipts.Deny("missing_receipt");
            }

            // A numeric sentAt already on the receipt is kept; otherwise the current stamp is
            // recorded as the send time.
            var sentAt = receipt.TryGetProperty("sentAt", out var sentElement) && sentElement.ValueKind == System.Text.Json.JsonValueKind.Number
                ? sentElement.GetInt64()
                : stamp;
            var next = WorkflowVNextReceipts.PatchReceipt(receipt, writer =>
            {
                writer.WriteString("status", "outcome-unknown");
                writer.WriteString("outcome", "outcome-unknown");
                writer.WriteBoolean("incomplete", true);
                writer.WriteBoolean("unknown", true);
                writer.WriteBoolean("visible", true);
                writer.WriteNumber("sentAt", sentAt);
            });
            _receipts[operationKey] = next;
            AppendAudit(stamp, "outcome-unknown", next);
            return WorkflowVNextReceipts.ResolveAttempt(next, stamp);
        }
    }

    /// <summary>
    /// Writes one object with recordKind "receipt-snapshot", the receipts array, fences keyed by
    /// run, and runAccounts as run-to-account strings; RestoreSnapshot reads this same shape.
    /// </summary>
    public JsonElement ExportSnapshot()
    {
        lock (_gate)
        {
            return WorkflowVNextReceipts.JsonWrite(writer =>
            {
                writer.WriteStartObject();
                writer.WriteString("recordKind", "receipt-snapshot");
                writer.WritePropertyName("receipts");
                writer.WriteStartArray();
                foreach (var receipt in _receipts.Values)
                {
                    receipt.WriteTo(writer);
                }

                writer.WriteEndArray();
                writer.WritePropertyName("fences");
                writer.WriteStartObject();
                foreach (var (runId, fence) in _fences)
                {
                    writer.WritePropertyName(runId);
                    writer.WriteStartObject();
                    writer.WriteString("fencingToken", fence.FencingToken);
                    writer.WriteNumber("generation", fence.Generation);
                    writer.WriteEndObject();
                }

                writer.WriteEndObject();
                writer.WritePropertyName("runAccounts");
                writer.WriteStartObject();
                foreach (var (runId, accountId) in _runAccounts)
                {
                    writer.WriteString(runId, accountId);
                }

                writer.WriteEndObject();
                writer.WriteEndObject();
            });
        }
    }

    /// <summary>
    /// A wrong kind or a non-object snapshot is refused before anything changes. Otherwise all
    /// three tables are replaced, not merged, by the snapshot's contents.
    /// </summary>
    public ReceiptDecision RestoreSnapshot(JsonElement snapshot)
    {
        lock (_gate)
        {
            if (snapshot.ValueKind != JsonValueKind.Object || WorkflowVNextReceipts.StringProp(snapshot, "recordKind") != "receipt-snapshot")
            {
                return WorkflowVNextReceipts.Deny("invalid_receipt");
            }

            // Secret-looking receipts and accounts are refused before any table is emptied, so a
            // denied restore keeps the prior state.
            if ((snapshot.TryGetProperty("receipts", out var checkedReceipts) && checkedReceipts.ValueKind == JsonValueKind.Array &&
                    checkedReceipts.EnumerateArray().Any(receipt => !string.IsNullOrWhiteSpace(WorkflowVNextReceipts.StringProp(receipt, "operationKey")) &&
                        (WorkflowVNextReceipts.ContainsSecretValue(receipt) || WorkflowVNextReceipts.LooksLikeSecret(WorkflowVNextReceipts.StringProp(receipt, "operationKey"))))) ||
                (snapshot.TryGetProperty("runAccounts", out var checkedAccounts) && checkedAccounts.ValueKind == JsonValueKind.Object &&
                    checkedAccounts.EnumerateObject().Any(property => WorkflowVNextReceipts.LooksLikeSecret(property.Name) || WorkflowVNextReceipts.LooksLikeSecret(property.Value.GetString()))))
            {
                return WorkflowVNextReceipts.Deny("secret_in_receipt");
            }

            _receipts.Clear();
            _runAccounts.Clear();
            _fences.Clear();
            // Receipts without an operationKey are skipped, and a later duplicate key replaces an
            // earlier one.
            if (snapshot.TryGetProperty("receipts", out var receipts) && receipts.ValueKind == JsonValueKind.Array)
            {
                foreach (var receipt in receipts.EnumerateArray())
                {
                    var key = WorkflowVNextReceipts.StringProp(receipt, "operationKey");
                    if (!string.IsNullOrWhiteSpace(key))
                    {
                        if (WorkflowVNextReceipts.ContainsSecretValue(receipt) || WorkflowVNextReceipts.LooksLikeSecret(key))
                        {
                            return WorkflowVNextReceipts.Deny("secret_in_receipt");
                        }

                        _receipts[key] = receipt.Clone();
                    }
                }
            }

            if (snapshot.TryGetProperty("runAccounts", out var accounts) && accounts.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in accounts.EnumerateObject())
                {
                    if (WorkflowVNextReceipts.LooksLikeSecret(property.Name) || WorkflowVNextReceipts.LooksLikeSecret(property.Value.GetString()))
                    {
                        return WorkflowVNextReceipts.Deny("secret_in_receipt");
                    }

                    // Account values that are not strings are skipped.
                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        _runAccounts[property.Name] = property.Value.GetString()!;
                    }
                }
            }

            if (snapshot.TryGetProperty("fences", out var fences) && fences.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in fences.EnumerateObject())
                {
                    var token = WorkflowVNextReceipts.StringProp(property.Value, "fencingToken");
                    // A missing or non-integer generation becomes 1, and fences with a blank token
                    // are dropped.
                    var generation = property.Value.TryGetProperty("generation", out var gen) && gen.TryGetInt32(out var parsed) ? parsed : 1;
                    if (!string.IsNullOrWhiteSpace(token))
                    {
                        _fences[property.Name] = (token, generation);
                    }
                }
            }

            return WorkflowVNextReceipts.Decide("success", "restored", true, false, "success");
        }
    }

    /// <summary>
    /// Callers hold _gate already. Each entry copies the key, run, node and status from the receipt
    /// as it now stands, and repeats the action as the reason.
    /// </summary>
    private void AppendAudit(long at, string action, JsonElement receipt)
    {
        _audit.Add(WorkflowVNextReceipts.JsonWrite(writer =>
        {
            writer.WriteStartObject();
            writer.WriteNumber("at", at);
            writer.WriteString("action", action);
            writer.WriteString("type", "dramenex.workflow.vnext.receipt.updated");
            writer.WriteString("operationKey", WorkflowVNextReceipts.StringProp(receipt, "operationKey"));
            writer.WriteString("runId", WorkflowVNextReceipts.StringProp(receipt, "runId"));
            writer.WriteString("nodeId", WorkflowVNextReceipts.StringProp(receipt, "nodeId"));
            writer.WriteString("status", WorkflowVNextReceipts.StringProp(receipt, "status"));
            writer.WriteString("reason", action);
            writer.WriteEndObject();
        }));
    }

    /// <summary>
    /// Returns the text before the first colon, e.g. "r1:n2:1" gives "r1"; no colon, or a colon at
    /// index 0, gives null.
    /// </summary>
    private static string? KeyRun(string operationKey)
    {
        var index = operationKey.IndexOf(':');
        return index > 0 ? operationKey[..index] : null;
    }

    /// <summary>
    /// Reads node.idempotency.policy when it is a string; any other shape, or a null or non-object
    /// node, gives null.
    /// </summary>
    private static string? IdempotencyPolicy(JsonElement? node)
    {
        if (node is not { ValueKind: JsonValueKind.Object })
        {
            return null;
        }

        return node.Value.TryGetProperty("idempotency", out var policy) &&
               policy.ValueKind == JsonValueKind.Object &&
               policy.TryGetProperty("policy", out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }

    /// <summary>
    /// Reads node.idempotency.key under the same shape rules; Begin tries this after the caller's
    /// key and before the operation key.
    /// </summary>
    private static string? IdempotencyKey(JsonElement? node)
    {
        if (node is not { ValueKind: JsonValueKind.Object })
        {
            return null;
        }

        return node.Value.TryGetProperty("idempotency", out var policy) &&
               policy.ValueKind == JsonValueKind.Object &&
               policy.TryGetProperty("key", out var value) &&
               value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
    }
}
