/*
 * Keeps an in-memory registry of inbound webhook endpoints and decides whether each bind,
 * rotation, status change or delivery is allowed. Every public member takes one lock over shared
 * state: endpoints by id, a credential vault keyed by account plus handle, accepted runs, an
 * append-only log, idempotency records and per-endpoint rate timestamps. An endpoint must first be
 * stored by BindEndpoint before Rotate, Disable, Revoke or Accept can find it, and Rotate pushes
 * the vault's current material into a previous slot. Accept runs a fixed sequence of checks, and
 * every outcome, allowed or denied, appends a log entry.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Holds one credential's material and hash for the current generation and the one before it;
/// PutVault fills Previous and PreviousHash from the replaced entry's Current and CurrentHash, so
/// only one earlier generation survives a rotation.
/// </summary>
internal sealed class WebhookVaultEntry
{
    public string Current { get; init; } = "";
    public string? Previous { get; init; }
    /// <summary>
    /// Api-key and oauth deliveries are compared against this hash, while hmac deliveries recompute
    /// signatures from Current itself.
    /// </summary>
    public string CurrentHash { get; init; } = "";
    public string? PreviousHash { get; init; }
    public int Generation { get; init; }
}

public sealed class WorkflowVNextWebhookStore
{
    /// <summary>
    /// Every public member locks this before touching any collection, and the private helpers
    /// assume the caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    private readonly Dictionary<string, WebhookEndpoint> _endpoints = new(StringComparer.Ordinal);
    private readonly Dictionary<string, WebhookVaultEntry> _vault = new(StringComparer.Ordinal);
    private readonly List<WebhookRun> _runs = [];
    private readonly List<WebhookLog> _logs = [];
    /// <summary>
    /// Keyed by endpoint id, a colon and the trimmed idempotency key, for example "wwhk_a:k1"; the
    /// value is the run id and the time of first acceptance.
    /// </summary>
    private readonly Dictionary<string, (string RunId, long At)> _idempotency = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-endpoint request timestamps, pruned by IsRateLimited and appended by NoteRate.
    /// </summary>
    private readonly Dictionary<string, List<long>> _rate = new(StringComparer.Ordinal);
    /// <summary>
    /// One counter feeds both run ids and log ids, so the numbers within each kind are not
    /// contiguous.
    /// </summary>
    private int _seq;

    public WebhookEndpoint? GetEndpoint(string endpointId)
    {
        lock (_gate) return _endpoints.TryGetValue(endpointId, out var endpoint) ? endpoint : null;
    }

    public IReadOnlyList<WebhookRun> ListRuns(string? endpointId = null)
    {
        // ToArray copies the filtered items while the lock is held, so callers can enumerate the
        // result after it is released.
        lock (_gate) return _runs.Where(item => endpointId is null || item.EndpointId == endpointId).ToArray();
    }

    public IReadOnlyList<WebhookLog> ListLogs(string? endpointId = null)
    {
        lock (_gate) return _logs.Where(item => endpointId is null || item.EndpointId == endpointId).ToArray();
    }

    /// <summary>
    /// The guest flag is passed through unchanged and does not affect which fields are filled.
    /// </summary>
    public WebhookInspect Inspect(string endpointId, bool guest = true)
    {
        lock (_gate)
        {
            // An unknown id yields found=false with reason "unknown_endpoint" and every detail
            // field null.
            if (!_endpoints.TryGetValue(endpointId, out var e))
                return new WebhookInspect(endpointId, guest, false, "unknown_endpoint", null, null, null, null, null, null, null, null, null, null, null, null, null);
            return new WebhookInspect(e.EndpointId, guest, true, null,
                e.AccountId, e.InstanceId, e.AuthMode, e.SecretHandle, e.ApiKeyHandle, e.OauthHandle,
                e.Generation, e.Status, e.ResponseMode, e.ReplayWindowMs, e.MaxBodyBytes, e.IpAllowlist, e.Schema);
        }
    }

    public WebhookDecision BindEndpoint(WebhookBindRequest input)
    {
        lock (_gate)
        {
            var now = input.Now;
            // The secret screen runs on the raw, untrimmed inputs before any other validation;
            // when it trips, endpoint and instance ids that look secret are logged as "redacted",
            // and DenyAndLog redacts the account.
            if (WorkflowVNextWebhooks.LooksLikeSecret(input.EndpointId)
                || WorkflowVNextWebhooks.LooksLikeSecret(input.AccountId)
                || WorkflowVNextWebhooks.LooksLikeSecret(input.InstanceId)
                || WorkflowVNextWebhooks.LooksLikeSecret(input.SecretHandle)
                || WorkflowVNextWebhooks.LooksLikeSecret(input.ApiKeyHandle)
                || WorkflowVNextWebhooks.LooksLikeSecret(input.OauthHandle)
                || input.Material?.Contains("sk_live_dramenex2501canaryNEVER", StringComparison.Ordinal) == true)
                return DenyAndLog(WorkflowVNextWebhooks.LooksLikeSecret(input.EndpointId) ? "redacted" : input.EndpointId, input.AccountId,
                    WorkflowVNextWebhooks.LooksLikeSecret(input.InstanceId) ? "redacted" : input.InstanceId, "secret_in_webhook", now, "ack");

            var id = input.EndpointId?.Trim() ?? "";
            var acct = input.AccountId?.Trim() ?? "";
            var inst = input.InstanceId?.Trim() ?? "";
            var auth = input.AuthMode?.Trim() ?? "";
            // A blank response mode defaults to "ack".
            var mode = string.IsNullOrWhiteSpace(input.ResponseMode) ? "ack" : input.ResponseMode.Trim();
            var material = input.Material?.Trim() ?? "";

            if (!id.StartsWith("wwhk_", StringComparison.Ordinal) || !WorkflowVNextWebhooks.IsValidHandle(id))
                return DenyAndLog(id, acct, inst, "invalid_webhook", now, "ack");
            // Rebinding an existing id is denied; the reason separates a caller from another
            // account ("foreign_tenant") from the same account ("already_bound").
            if (_endpoints.TryGetValue(id, out var existing))
                return DenyAndLog(id, acct, inst, existing.AccountId != acct ? "foreign_tenant" : "already_bound", now, "ack");
            if (!WorkflowVNextWebhooks.IsValidHandle(acct) || WorkflowVNextWebhooks.IsWildcard(acct) ||
                !WorkflowVNextWebhooks.IsValidHandle(inst) || WorkflowVNextWebhooks.IsWildcard(inst))
                return DenyAndLog(id, acct, inst, "invalid_webhook", now, "ack");
            if (!WorkflowVNextWebhooks.AuthModes.Contains(auth))
                return DenyAndLog(id, acct, inst, "unknown_auth_mode", now, "ack");
            if (!WorkflowVNextWebhooks.ResponseModes.Contains(mode))
                return DenyAndLog(id, acct, inst, "unknown_response_mode", now, "ack");

            // HandleDenial returns a denial reason, or null when the handles fit the auth mode.
            var invalidHandle = WorkflowVNextWebhooks.HandleDenial(auth, input.SecretHandle, input.ApiKeyHandle, input.OauthHandle);
            if (invalidHandle is not null) return DenyAndLog(id, acct, inst, invalidHandle, now, "ack");
            if (string.IsNullOrWhiteSpace(material)) return DenyAndLog(id, acct, inst, "missing_material", now, "ack");
            // The replay window must lie in 1 to 86,400,000 ms (24 hours) inclusive, and the body
            // limit in 1 to 1,048,576 bytes.
            if (input.ReplayWindowMs < 1 || input.ReplayWindowMs > 86_400_000) return DenyAndLog(id, acct, inst, "invalid_replay_window", now, "ack");
            if (input.MaxBodyBytes < 1 || input.MaxBodyBytes > 1_048_576) return DenyAndLog(id, acct, inst, "invalid_size_limit", now, "ack");
            if (input.IpAllowlist is not null && input.IpAllowlist.Any(item => WorkflowVNextWebhooks.Ipv4Value(item.Contains('/')
                ? item.Split('/')[0] : item) is null))
                return DenyAndLog(id, acct, inst, "invalid_ip_policy", now, "ack");
            // An expiry equal to now is accepted; only a strictly earlier one is denied.
            if (input.ExpiresAt is { } exp && exp < now) return DenyAndLog(id, acct, inst, "expired", now, "ack");

            // Only the handle matching the auth mode is kept and the others are null; a new
            // endpoint starts at generation 1 with status "active".
            var endpoint = new WebhookEndpoint(id, acct, inst, auth,
                auth == "hmac" ? input.SecretHandle?.Trim() : null,
                auth == "api-key" ? input.ApiKeyHandle?.Trim() : null,
                auth == "oauth" ? input.OauthHandle?.Trim() : null,
                Generation: 1, ReplayWindowMs: input.ReplayWindowMs, MaxBodyBytes: input.MaxBodyBytes,
                RateLimit: input.RateLimit, Schema: input.Schema,
                IpAllowlist: input.IpAllowlist?.ToArray() ?? Array.Empty<string>(),
                ResponseMode: mode, Status: "active", CreatedAt: now, ExpiresAt: input.ExpiresAt,
                DisabledAt: null, RevokedAt: null, RotatedAt: null);
            _endpoints[id] = endpoint;
            // The vault is keyed by account and credential handle, not endpoint id. Endpoints of one
            // account bound with the same handle share one entry, and a later bind or rotation replaces it.
            PutVault(HandleOf(endpoint), material, 1, null);
            var log = AppendLog(id, acct, inst, "bound", null, false, now);
            return WorkflowVNextWebhooks.Allow("bound", null, false, endpoint, log,
                WorkflowVNextWebhooks.ResponseEnvelope(mode, "bound", true, null, null));
        }
    }

    /// <summary>
    /// Only an endpoint that LiveStatus reports as "active" can rotate; a new handle replaces the
    /// stored one only when it is non-blank and belongs to the endpoint's own auth mode.
    /// </summary>
    public WebhookDecision Rotate(string endpointId, string material, long now = 0, string? secretHandle = null, string? apiKeyHandle = null, string? oauthHandle = null)
    {
        lock (_gate)
        {
            if (!_endpoints.TryGetValue(endpointId, out var endpoint))
                return DenyAndLog(endpointId, null, null, "unknown_endpoint", now, "ack");
            var live = WorkflowVNextWebhooks.LiveStatus(endpoint, now);
            if (live != "active") return DenyAndLog(endpoint.EndpointId, endpoint.AccountId, endpoint.InstanceId, live, now, endpoint.ResponseMode);
            if (string.IsNullOrWhiteSpace(material)) return DenyAndLog(endpoint.EndpointId, endpoint.AccountId, endpoint.InstanceId, "missing_material", now, endpoint.ResponseMode);
            if (material.Contains("sk_live_dramenex2501canaryNEVER", StringComparison.Ordinal))
                return DenyAndLog(endpoint.EndpointId, endpoint.AccountId, endpoint.InstanceId, "secret_in_webhook", now, endpoint.ResponseMode);

            // The previous entry is read under the old handle before the record changes, so when
            // the handle changes, the new vault key inherits the old key's current material and
            // the old key's entry stays in place.
            _vault.TryGetValue(HandleOf(endpoint), out var previous);
            endpoint = endpoint with
            {
                Generation = endpoint.Generation + 1,
                RotatedAt = now,
                SecretHandle = endpoint.AuthMode == "hmac" && !string.IsNullOrWhiteSpace(secretHandle) ? secretHandle.Trim() : endpoint.SecretHandle,
                ApiKeyHandle = endpoint.AuthMode == "api-key" && !string.IsNullOrWhiteSpace(apiKeyHandle) ? apiKeyHandle.Trim() : endpoint.ApiKeyHandle,
                OauthHandle = endpoint.AuthMode == "oauth" && !string.IsNullOrWhiteSpace(oauthHandle) ? oauthHandle.Trim() : endpoint.OauthHandle,
            };
            _endpoints[endpointId] = endpoint;
            // For example, generation 1 becomes 2, Current takes the new material and Previous the
            // old Current; a second rotation drops the first material entirely.
            PutVault(HandleOf(endpoint), material.Trim(), endpoint.Generation, previous);
            var log = AppendLog(endpoint.EndpointId, endpoint.AccountId, endpoint.InstanceId, "rotated", null, false, now);
            return WorkflowVNextWebhooks.Allow("rotated", null, false, endpoint, log);
        }
    }

    /// <summary>
    /// Neither Disable nor Revoke checks the current status, so revoking a disabled endpoint sets
    /// RevokedAt while keeping DisabledAt.
    /// </summary>
    public WebhookDecision Disable(string endpointId, long now = 0) => MutateStatus(endpointId, "disabled", now);

    public WebhookDecision Revoke(string endpointId, long now = 0) => MutateStatus(endpointId, "revoked", now);

    private WebhookDecision MutateStatus(string endpointId, string status, long now)
    {
        lock (_gate)
        {
            if (!_endpoints.TryGetValue(endpointId, out var endpoint))
                return DenyAndLog(endpointId, null, null, "unknown_endpoint", now, "ack");
            // Any status other than "disabled" sets RevokedAt; only Disable and Revoke call this.
            endpoint = status == "disabled"
                ? endpoint with { Status = status, DisabledAt = now }
                : endpoint with { Status = status, RevokedAt = now };
            _endpoints[endpointId] = endpoint;
            var log = AppendLog(endpoint.EndpointId, endpoint.AccountId, endpoint.InstanceId, status, null, false, now);
            return WorkflowVNextWebhooks.Allow(status, null, false, endpoint, log);
        }
    }

    // ---------------- inbound acceptance ----------------

    public WebhookDecision Accept(WebhookAcceptRequest input)
    {
        // Checks run in a fixed order: secret screen, lookup, tenant and instance, liveness, IP,
        // size, rate, body screen, credential presence, signature or key, timestamp window,
        // schema, then idempotency; the first failure returns.
        lock (_gate)
        {
            var now = input.Now;
            var id = input.EndpointId?.Trim() ?? "";
            var acct = input.AccountId?.Trim() ?? "";
            var inst = input.InstanceId?.Trim() ?? "";
            var body = input.Body ?? "";
            // A supplied BodyBytes overrides the counted UTF-8 size, for which "é" counts as two
            // bytes.
            var size = input.BodyBytes ?? Encoding.UTF8.GetByteCount(body);
            if (WorkflowVNextWebhooks.LooksLikeSecret(id) || WorkflowVNextWebhooks.LooksLikeSecret(acct))
                return DenyAndLog("redacted", "redacted", inst, "secret_in_webhook", now, "ack");
            // An unknown endpoint is reported as "unauthorized", not "unknown_endpoint".
            if (!_endpoints.TryGetValue(id, out var e))
                return DenyAndLog(id, acct, inst, "unauthorized", now, "ack");

            // tenant / instance binding: foreign callers always deny.
            if (!string.IsNullOrWhiteSpace(acct) && e.AccountId != acct)
                return DenyAndLog(id, acct, e.InstanceId, "foreign_tenant", now, e.ResponseMode);
            // A blank account or instance skips its check; only a non-blank mismatch denies.
            if (!string.IsNullOrWhiteSpace(inst) && e.InstanceId != inst)
                return DenyAndLog(id, e.AccountId, inst, "foreign_instance", now, e.ResponseMode);

            // LiveStatus returns "active" or a reason string that becomes the denial reason.
            var live = WorkflowVNextWebhooks.LiveStatus(e, now);
            if (live != "active") return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, live, now, e.ResponseMode);
            if (!WorkflowVNextWebhooks.IpAllowed(input.SourceIp, e.IpAllowlist))
                return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "forbidden_ip", now, e.ResponseMode);
            // A body exactly at MaxBodyBytes passes.
            if (size > e.MaxBodyBytes) return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "oversized", now, e.ResponseMode);
            // The limit is tested before anything is recorded; NoteRate runs only on the accepted
            // and reused paths, so denied requests never add timestamps.
            if (IsRateLimited(e, now)) return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "rate_limited", now, e.ResponseMode);
            if (body.Contains("sk_live_dramenex2501canaryNEVER", StringComparison.Ordinal) || WorkflowVNextWebhooks.LooksLikeSecret(body))
                return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "secret_in_webhook", now, e.ResponseMode);

            var ts = input.Timestamp;
            // Credential presence is checked before the vault lookup: hmac needs a signature and a
            // timestamp, api-key needs ApiKey, and oauth needs Bearer, since && binds tighter than
            // || in the else-if.
            if (e.AuthMode == "hmac")
            {
                if (string.IsNullOrWhiteSpace(input.Signature) || ts is null)
                    return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "unauthorized", now, e.ResponseMode);
            }
            else if (e.AuthMode == "api-key" && string.IsNullOrWhiteSpace(input.ApiKey) ||
                     e.AuthMode == "oauth" && string.IsNullOrWhiteSpace(input.Bearer))
                return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "unauthorized", now, e.ResponseMode);

            // A missing vault entry makes VerifyAuth return "unauthorized".
            _vault.TryGetValue(HandleOf(e), out var entry);
            var authResult = VerifyAuth(e, entry, input, body);
            if (!authResult.Ok) return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, authResult.Reason!, now, e.ResponseMode);

            if (e.AuthMode == "hmac")
            {
                // With a window of 300,000 and now 1,000,000, a timestamp of 1,300,001 is "stale"
                // and 699,999 is "replay_expired"; both exact boundaries pass.
                if (ts > now + e.ReplayWindowMs) return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "stale", now, e.ResponseMode);
                if (now - ts > e.ReplayWindowMs) return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "replay_expired", now, e.ResponseMode);
            }

            if (e.Schema is not null)
            {
                JsonElement bodyElement;
                try
                {
                    // An empty body is parsed as "{}", and the root must be a JSON object.
                    using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                    if (doc.RootElement.ValueKind != JsonValueKind.Object)
                        return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "schema_invalid", now, e.ResponseMode);
                    // Clone is needed because the document is disposed when the try block ends.
                    bodyElement = doc.RootElement.Clone();
                }
                catch (JsonException)
                {
                    return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "schema_invalid", now, e.ResponseMode);
                }
                // Whatever reason SchemaDenial gives, the caller only sees "schema_invalid".
                if (WorkflowVNextWebhooks.SchemaDenial(e.Schema, bodyElement) is not null)
                    return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "schema_invalid", now, e.ResponseMode);
            }

            var key = input.IdempotencyKey?.Trim() ?? "";
            // The key is consulted only when non-blank and is scoped to this endpoint.
            if (!string.IsNullOrWhiteSpace(key) && _idempotency.TryGetValue(e.EndpointId + ":" + key, out var prior))
            {
                // Within the window the original run id is returned with created=false and counts
                // toward the rate limit. With a window of 60,000 and a prior at 1,000, now 61,000
                // is reused, while 61,001 is denied and the record is kept, so later retries are
                // denied too.
                if (now - prior.At <= e.ReplayWindowMs)
                {
                    NoteRate(e, now);
                    var reused = AppendLog(e.EndpointId, e.AccountId, e.InstanceId, "reused", prior.RunId, false, now);
                    return WorkflowVNextWebhooks.Allow("reused", prior.RunId, false, e, reused,
                        WorkflowVNextWebhooks.ResponseEnvelope(e.ResponseMode, "reused", true, prior.RunId, "reused"));
                }
                return DenyAndLog(e.EndpointId, e.AccountId, e.InstanceId, "replay_expired", now, e.ResponseMode);
            }

            NoteRate(e, now);
            // Run ids are "wrun_" plus eight zero-padded digits, for example "wrun_00000042".
            var runId = $"{"wrun_"}{NextSeq():D8}";
            _runs.Add(new WebhookRun(runId, e.EndpointId, e.AccountId, e.InstanceId,
                string.IsNullOrWhiteSpace(key) ? null : key, now, "accepted"));
            // Only a new acceptance writes the record, so a reuse does not refresh its time.
            if (!string.IsNullOrWhiteSpace(key)) _idempotency[e.EndpointId + ":" + key] = (runId, now);
            var log = AppendLog(e.EndpointId, e.AccountId, e.InstanceId, "accepted", runId, true, now);
            return WorkflowVNextWebhooks.Allow("accepted", runId, true, e, log,
                WorkflowVNextWebhooks.ResponseEnvelope(e.ResponseMode, "accepted", true, runId, "accepted"));
        }
    }

    /// <summary>
    /// Hmac recomputes signatures from raw material, while other modes compare hashes; a match on
    /// the previous generation yields "unauthorized" rather than "forged", separating rotated-out
    /// credentials from wrong ones.
    /// </summary>
    private (bool Ok, string? Reason) VerifyAuth(WebhookEndpoint endpoint, WebhookVaultEntry? entry, WebhookAcceptRequest input, string rawBody)
    {
        if (entry is null) return (false, "unauthorized");
        if (endpoint.AuthMode == "hmac")
        {
            var supplied = WorkflowVNextWebhooks.NormalizeSignature(input.Signature);
            if (string.IsNullOrWhiteSpace(supplied)) return (false, "unauthorized");
            // Timestamp is non-null here because Accept denies hmac requests without one before
            // calling.
            var expectedCurrent = WorkflowVNextWebhooks.NormalizeSignature(WorkflowVNextWebhooks.HmacSignature(entry.Current, input.Timestamp!.Value, rawBody));
            if (WorkflowVNextWebhooks.SafeEqual(supplied, expectedCurrent)) return (true, null);
            if (entry.Previous is not null)
            {
                var expectedPrevious = WorkflowVNextWebhooks.NormalizeSignature(WorkflowVNextWebhooks.HmacSignature(entry.Previous, input.Timestamp!.Value, rawBody));
                if (WorkflowVNextWebhooks.SafeEqual(supplied, expectedPrevious))
                    return (false, "unauthorized"); // dethroned credential presented after rotation
            }
            return (false, "forged");
        }
        // Every mode other than api-key reads the bearer token.
        var supplied2 = endpoint.AuthMode == "api-key" ? input.ApiKey?.Trim() ?? "" : input.Bearer?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(supplied2)) return (false, "unauthorized");
        var suppliedHash = WorkflowVNextWebhooks.HashMaterial(supplied2);
        if (WorkflowVNextWebhooks.SafeEqual(suppliedHash, entry.CurrentHash)) return (true, null);
        if (entry.PreviousHash is not null && WorkflowVNextWebhooks.SafeEqual(suppliedHash, entry.PreviousHash))
            return (false, "unauthorized");
        return (false, "forged");
    }

    /// <summary>
    /// Overwrites any entry under the handle; on bind previous is null, so both previous fields are
    /// null.
    /// </summary>
    private void PutVault(string handle, string material, int generation, WebhookVaultEntry? previous)
    {
        _vault[handle] = new WebhookVaultEntry
        {
            Current = material,
            Previous = previous?.Current,
            CurrentHash = WorkflowVNextWebhooks.HashMaterial(material),
            PreviousHash = previous?.CurrentHash,
            Generation = generation,
        };
    }

    /// <summary>
    /// Any mode other than hmac or api-key reads the OAuth handle. Keys are scoped to the
    /// endpoint's account, and a missing handle maps to that account's empty key.
    /// </summary>
    private static string HandleOf(WebhookEndpoint endpoint) => endpoint.AccountId + "\u001f" + (endpoint.AuthMode switch
    {
        "hmac" => endpoint.SecretHandle ?? "",
        "api-key" => endpoint.ApiKeyHandle ?? "",
        _ => endpoint.OauthHandle ?? "",
    });

    /// <summary>
    /// Drops timestamps at or beyond the window, stores the pruned list, and reports limited when
    /// the count reaches Max. With Max 2, window 1,000 and hits at 100 and 900, now 1,050 is
    /// limited, while at 1,100 the hit at 100 drops out and the request passes.
    /// </summary>
    private bool IsRateLimited(WebhookEndpoint endpoint, long now)
    {
        if (endpoint.RateLimit is null) return false;
        if (!_rate.TryGetValue(endpoint.EndpointId, out var hits)) hits = [];
        hits = hits.Where(at => now - at < endpoint.RateLimit.WindowMs).ToList();
        _rate[endpoint.EndpointId] = hits;
        return hits.Count >= endpoint.RateLimit.Max;
    }

    /// <summary>
    /// Creates the list on first use so the timestamp is stored for later pruning.
    /// </summary>
    private void NoteRate(WebhookEndpoint endpoint, long now)
    {
        if (endpoint.RateLimit is null) return;
        if (!_rate.TryGetValue(endpoint.EndpointId, out var hits))
        {
            hits = [];
            _rate[endpoint.EndpointId] = hits;
        }
        hits.Add(now);
    }

    /// <summary>
    /// Only the account is redacted here; callers redact endpoint and instance ids themselves.
    /// </summary>
    private WebhookDecision DenyAndLog(string? endpointId, string? accountId, string? instanceId, string reason, long now, string responseMode = "ack")
    {
        var safeAccount = WorkflowVNextWebhooks.LooksLikeSecret(accountId) ? "redacted" : accountId;
        var log = AppendLog(endpointId, safeAccount, instanceId, reason, null, false, now);
        return WorkflowVNextWebhooks.Deny(reason, log, responseMode);
    }

    private WebhookLog AppendLog(string? endpointId, string? accountId, string? instanceId, string reason, string? runId, bool created, long now)
    {
        // Log ids are "wwhlog_" plus eight zero-padded digits drawn from the shared counter.
        var log = new WebhookLog($"{"wwhlog_"}{NextSeq():D8}", endpointId, accountId, instanceId, reason, runId, created, now);
        _logs.Add(log);
        return log;
    }

    /// <summary>
    /// Pre-increment makes the first id 1.
    /// </summary>
    private int NextSeq() => ++_seq;
}
