/*
 * Claims server-issued provider credential leases for an agent session, opens each sealed payload
 * with the machine's 32-byte exchange private key, and keeps the decrypted credential in memory
 * per session and provider account until its lease expires. ClaimSessionAsync must run first: it
 * builds a whole bucket and records the grant and fence it used, and GetFreshAsync and
 * RefreshSessionAsync work only when both the bucket and that record exist. Renewal goes through
 * RefreshIfDueAsync once an entry is within 45 seconds of expiry, and it always reuses the
 * recorded grant. A timer nulls expired values every 30 seconds, and TryGet and ClearSession give
 * cheap reads and teardown.
 */
using Dramenex.Crypto;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.Persistence;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Linq;
namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Holds the LLM provider credentials leased by the server for in-flight
/// sessions. The server seals each leased credential to this machine's
/// exchange key; the daemon opens it when the lease is claimed or renewed.
/// </summary>
/// <remarks>
/// <para>
/// Backed by a two-level dictionary:
/// <c>sessionId -> integrationAccountId -> { LlmCredentialDto, expiresAtMs }</c>.
/// Two concurrent agent sessions each get their own bucket so clearing
/// one cannot stomp the other. The session-scoped API
/// (<see cref="ClaimSessionAsync"/>, <see cref="GetFreshAsync"/>,
/// <see cref="TryGet"/>, <see cref="ClearSession"/>) is what the chat /
/// agent path uses.
/// </para>
/// <para>
/// The cache stores decrypted secrets only for bounded lease claims. Each
/// session is bound to its requesting execution grant and writer fence; the
/// sealed envelope is opened via
/// <c>NaClCrypto.DecryptFromPublicKey</c>, the leased entry is held in
/// memory, and the lease id is kept only for later server-mediated renewal.
/// We DO NOT cache the sealed form or the machine's private key.
/// </para>
/// </remarks>
public sealed class LlmCredentialCache : IDisposable
{
    /// <summary>
    /// Uses the system clock; the internal overload exists so lease expiry, renewal margins and the
    /// purge timer can run against another TimeProvider.
    /// </summary>
    public LlmCredentialCache(
        ServerApiClient server,
        ILogger<LlmCredentialCache> logger) : this(server, logger, TimeProvider.System)
    {
    }

    /// <summary>
    /// The purge timer starts here, before any claim, first firing after 30 seconds and then every
    /// 30 seconds; the static callback receives the cache through the state argument rather than
    /// capturing it.
    /// </summary>
    internal LlmCredentialCache(
        ServerApiClient server,
        ILogger<LlmCredentialCache> logger,
        TimeProvider timeProvider)
    {
        _server = server;
        _logger = logger;
        _timeProvider = timeProvider;
        _expiryTimer = timeProvider.CreateTimer(
            static state => ((LlmCredentialCache)state!).PurgeExpired(),
            this,
            TimeSpan.FromSeconds(30),
            TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Per-session credential store. Keys are agent session identifiers
    /// which scope the lifetime of the values:
    /// on session close, the caller invokes <see cref="ClearSession"/>
    /// to drop the entire bucket. Inner dictionary is keyed by the
    /// provider account id of each leased credential.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, CachedCredential>> _bySession
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Keyed by the same session ids as _bySession and holds the machine credentials plus the grant
    /// and fence used at claim time; GetFreshAsync and RefreshSessionAsync need an entry in both
    /// dictionaries, and ClearSession removes both.
    /// </summary>
    private readonly ConcurrentDictionary<string, RenewalContext> _renewalContexts
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Case-insensitive matching lets the decrypted JSON bind to the positional record parameters
    /// whatever casing its property names use.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// An entry is renewed once its expiry is no more than 45,000 ms away: expiring at now+40,000
    /// triggers renewal, while expiring at now+60,000 is served as is.
    /// </summary>
    private static readonly TimeSpan RenewalMargin = TimeSpan.FromSeconds(45);
    /// <summary>
    /// 200,000 ms in all; HasBoundedLifetime rejects any lease whose expiry lies further ahead than
    /// this, as well as any already past.
    /// </summary>
    private static readonly TimeSpan MaximumLeaseLifetime = TimeSpan.FromMinutes(3) + TimeSpan.FromSeconds(20);

    private readonly ServerApiClient _server;
    private readonly ILogger<LlmCredentialCache> _logger;
    private readonly TimeProvider _timeProvider;
    private readonly ITimer _expiryTimer;

    /// <summary>
    /// Shape of the decrypted lease payload; its session, account, model, capability and expiry are
    /// checked against the unsealed claim response before anything is stored.
    /// </summary>
    private sealed record ProviderCredentialEnvelope(
        string ProviderAccountId,
        string Provider,
        string Adapter,
        string SecretScope,
        IReadOnlyDictionary<string, string> Secrets,
        string SessionId,
        string Model,
        string Capability,
        long ExpiresAtMs,
        System.Text.Json.JsonElement? PublicConfiguration = null,
        IReadOnlyList<string>? SecretSlotNames = null,
        Dramenex.Extensions.Abstractions.Context.NativeServiceCredentialBinding? NativeServiceCredentialBinding = null);

    /// <summary>
    /// One leased credential. StateGate guards Credential and ExpiresAtMs, RefreshGate lets only
    /// one renewal run per entry, and the Expected values snapshot the binding at claim time so a
    /// renewal that changes it can be rejected.
    /// </summary>
    private sealed class CachedCredential(
        LlmCredentialDto credential,
        string leaseId,
        long expiresAtMs,
        string sessionId)
    {
        public object StateGate { get; } = new();
        public SemaphoreSlim RefreshGate { get; } = new(1, 1);
        /// <summary>
        /// Set to null by TryGet, PurgeExpired and failed renewals while the entry stays in the
        /// bucket; since ExpiresAtMs is left in the past, a later GetFreshAsync still sees it as
        /// due and tries to renew it.
        /// </summary>
        public LlmCredentialDto? Credential { get; set; } = credential;
        public string LeaseId { get; } = leaseId;
        public long ExpiresAtMs { get; set; } = expiresAtMs;
        public string ExpectedProviderAccountId { get; } = credential.Id;
        public string ExpectedProvider { get; } = credential.Provider;
        public string ExpectedAdapter { get; } = credential.Adapter;
        public string ExpectedSecretScope { get; } = credential.SecretScope;
        public string ExpectedSessionId { get; } = sessionId;
        public string ExpectedModel { get; } = credential.Model;
        public string ExpectedCapability { get; } = credential.Capability;
    }

    /// <summary>
    /// Keeps the grant token and fencing token private, so they can only be compared through
    /// AssertGrant or read back for renewal calls.
    /// </summary>
    private sealed class RenewalContext(
        Credentials credentials,
        string executionGrantToken,
        long writerFencingToken)
    {
        private readonly string _executionGrantToken = executionGrantToken;
        private readonly long _writerFencingToken = writerFencingToken;

        public Credentials Credentials { get; } = credentials;

        public void AssertGrant(string executionGrantToken, long writerFencingToken)
        {
            // Both must match exactly: the same token with a different fence, or the reverse, is
            // refused.
            if (!string.Equals(_executionGrantToken, executionGrantToken, StringComparison.Ordinal)
                || _writerFencingToken != writerFencingToken)
            {
                throw new InvalidOperationException(
                    "Provider leases may only renew under their original execution grant and writer fence.");
            }
        }

        public (string ExecutionGrantToken, long WriterFencingToken) ReadGrant()
        {
            return (_executionGrantToken, _writerFencingToken);
        }
    }

    /// <summary>
    /// Claims the exact selected provider credentials after the daemon has
    /// authenticated to the current execution grant and writer fence.
    /// Any failure drops the whole session bucket.
    /// </summary>
    public async Task ClaimSessionAsync(
        Credentials credentials,
        string sessionId,
        IReadOnlyDictionary<string, string> leaseTokens,
        string executionGrantToken,
        long writerFencingToken,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(credentials);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentNullException.ThrowIfNull(leaseTokens);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionGrantToken);
        // Fencing tokens start at 1, so zero or negative means no current writer fence.
        if (writerFencingToken < 1)
        {
            throw new InvalidOperationException(
                "A current writer-fencing token is required to claim provider credentials.");
        }
        var machinePrivateKey = credentials.MachineExchangePrivateKey;
        // The pattern fails for a null key as well as for any length other than 32 bytes.
        if (machinePrivateKey is not { Length: 32 })
        {
            throw new InvalidOperationException("This machine membership has no valid exchange private key.");
        }

        // The new bucket stays local until every lease is claimed, so callers never see a partial
        // set; it replaces any earlier bucket for the session only at the publish step.
        var sessionCredentials = new ConcurrentDictionary<string, CachedCredential>(StringComparer.Ordinal);
        try
        {
            // Only the token values are used, and Distinct makes a token listed under two keys
            // claimed just once; an empty map skips the loop and publishes an empty bucket.
            foreach (var leaseToken in leaseTokens.Values.Distinct(StringComparer.Ordinal))
            {
                var claimed = await _server.ClaimProviderCredentialLeaseAsync(
                    credentials,
                    leaseToken,
                    executionGrantToken,
                    writerFencingToken,
                    ct).ConfigureAwait(false);
                // Declared outside the try so the finally can zero whatever was allocated even
                // when decoding, decryption or parsing throws.
                byte[]? sealed_ = null;
                byte[]? opened = null;
                try
                {
                    sealed_ = Base64Codec.Decode(claimed.SealedCredential);
                    // Decryption yields null when the payload was not sealed to this key, and that
                    // is turned into an exception that fails the whole claim.
                    opened = NaClCrypto.DecryptFromPublicKey(sealed_, machinePrivateKey)
                        ?? throw new InvalidOperationException(
                            "The provider lease was not sealed to this machine membership.");
                    var envelope = JsonSerializer.Deserialize<ProviderCredentialEnvelope>(opened, JsonOptions)
                        ?? throw new InvalidOperationException("The provider lease payload is invalid.");
                    // The session must match in both the claim response and the payload; account,
                    // model, capability and expiry must agree between them; and the expiry must
                    // fall within the bounded lifetime.
                    if (!string.Equals(claimed.SessionId, sessionId, StringComparison.Ordinal)
                        || !string.Equals(envelope.SessionId, sessionId, StringComparison.Ordinal)
                        || !string.Equals(envelope.ProviderAccountId, claimed.ProviderAccountId, StringComparison.Ordinal)
                        || !string.Equals(envelope.Model, claimed.Model, StringComparison.Ordinal)
                        || !string.Equals(envelope.Capability, claimed.Capability, StringComparison.Ordinal)
                        || envelope.ExpiresAtMs != claimed.ExpiresAtMs
                        || !HasBoundedLifetime(envelope.ExpiresAtMs))
                    {
                        throw new InvalidOperationException("The provider lease binding is invalid or expired.");
                    }
                    // Keyed by the payload's account id, so two leases for one account leave only
                    // the last. Secrets are copied into an ordinal dictionary and
                    // PublicConfiguration is cloned, so neither depends on the parsed payload;
                    // Label and SiteOrOrg are passed as null.
                    sessionCredentials[envelope.ProviderAccountId] = new CachedCredential(
                        new LlmCredentialDto(
                            envelope.ProviderAccountId,
                            envelope.Provider,
                            Label: null!,
                            SiteOrOrg: null!,
                            envelope.Adapter,
                            envelope.SecretScope,
                            new Dictionary<string, string>(envelope.Secrets, StringComparer.Ordinal),
                            envelope.Model,
                            envelope.Capability,
                            envelope.PublicConfiguration is { ValueKind: not JsonValueKind.Undefined } publicConfiguration
                                ? publicConfiguration.Clone()
                                : null,
                            envelope.SecretSlotNames?.ToArray(),
                            envelope.NativeServiceCredentialBinding),
                        claimed.LeaseId,
                        envelope.ExpiresAtMs,
                        sessionId);
                }
                finally
                {
                    // Both buffers are zeroed on success and on failure; the strings copied into
                    // the credential object stay in memory.
                    if (sealed_ is not null)
                    {
                        global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealed_);
                    }

                    if (opened is not null)
                    {
                        global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(opened);
                    }
                }
            }

            if (leaseTokens.Count > 0 && sessionCredentials.IsEmpty)
            {
                throw new InvalidOperationException("No provider credential lease could be claimed.");
            }

            // Publishing replaces any earlier bucket and renewal context for this session id.
            _bySession[sessionId] = sessionCredentials;
            _renewalContexts[sessionId] = new RenewalContext(
                credentials,
                executionGrantToken,
                writerFencingToken);
            _logger.LogDebug(
                "Claimed {Count} provider credential lease(s) for session {SessionId}.",
                sessionCredentials.Count,
                sessionId);
        }
        catch
        {
            // Any failure, cancellation included, removes this session's bucket and context too,
            // so an earlier successful claim does not survive a failed re-claim; the original
            // exception is rethrown.
            sessionCredentials.Clear();
            _bySession.TryRemove(sessionId, out _);
            _renewalContexts.TryRemove(sessionId, out _);
            throw;
        }
    }

    /// <summary>
    /// Renews stale leases already claimed for <paramref name="sessionId"/>
    /// under the grant and fence they were claimed with. A failed renewal
    /// drops that credential's value and rethrows.
    /// </summary>
    public async Task RefreshSessionAsync(
        string sessionId,
        string executionGrantToken,
        long writerFencingToken,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionGrantToken);
        if (writerFencingToken < 1)
        {
            throw new InvalidOperationException(
                "A current writer-fencing token is required to renew provider credentials.");
        }

        // With no bucket, no renewal context or an empty bucket, there is nothing to renew and the
        // call returns quietly without checking the grant.
        if (!_bySession.TryGetValue(sessionId, out var sessionCredentials)
            || !_renewalContexts.TryGetValue(sessionId, out var context)
            || sessionCredentials.IsEmpty)
        {
            return;
        }
        // The caller's grant must equal the one recorded at claim, otherwise this throws before
        // any server call.
        context.AssertGrant(executionGrantToken, writerFencingToken);

        // Entries renew one after another, and the first failure ends the loop, so later entries
        // are left unrefreshed.
        foreach (var cached in sessionCredentials.Values)
        {
            await RefreshIfDueAsync(
                sessionId,
                cached,
                context,
                force: false,
                ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Renews the entry if it is due, then returns the credential only if it is still present and
    /// unexpired; missing ids, a missing bucket, entry or context all throw.
    /// </summary>
    public async Task<LlmCredentialDto> GetFreshAsync(
        string sessionId,
        string integrationAccountId,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(sessionId)
            || string.IsNullOrWhiteSpace(integrationAccountId)
            || !_bySession.TryGetValue(sessionId, out var sessionCredentials)
            || !sessionCredentials.TryGetValue(integrationAccountId, out var cached)
            || !_renewalContexts.TryGetValue(sessionId, out var context))
        {
            throw new InvalidOperationException(
                "The selected provider credential is not available for this session.");
        }

        await RefreshIfDueAsync(sessionId, cached, context, force: false, ct)
            .ConfigureAwait(false);
        // Checked again under the lock because a concurrent purge, lazy eviction or failed renewal
        // may have nulled the value after the refresh step.
        lock (cached.StateGate)
        {
            if (cached.Credential is { } value
                && cached.ExpiresAtMs > _timeProvider.GetUtcNow().ToUnixTimeMilliseconds())
            {
                return value;
            }
        }

        throw new InvalidOperationException(
            "The selected provider credential lease has expired and could not be renewed.");
    }

    /// <summary>
    /// Non-async lookup against the session's cached credential. Returns
    /// <c>null</c> if the credential has expired or was never cached
    /// under <paramref name="sessionId"/>.
    /// </summary>
    public LlmCredentialDto? TryGet(string sessionId, string integrationAccountId)
    {
        // Never contacts the server; blank ids or an unknown session or account give null.
        if (string.IsNullOrWhiteSpace(sessionId) ||
            string.IsNullOrWhiteSpace(integrationAccountId))
        {
            return null;
        }

        if (!_bySession.TryGetValue(sessionId, out var sessionCredentials) ||
            !sessionCredentials.TryGetValue(integrationAccountId, out var cached))
        {
            return null;
        }

        lock (cached.StateGate)
        {
            // Strictly greater: at the exact expiry millisecond the entry counts as expired and is
            // evicted.
            if (cached.ExpiresAtMs > _timeProvider.GetUtcNow().ToUnixTimeMilliseconds())
            {
                return cached.Credential;
            }

            // Lazily evict the stale entry.
            cached.Credential = null;
            return null;
        }
    }

    /// <summary>
    /// Drops every cached credential for a single session so a
    /// long-running daemon doesn't accumulate _bySession entries forever.
    /// </summary>
    public void ClearSession(string sessionId)
    {
        // The bucket is cleared after removal so anyone still holding the inner dictionary sees it
        // empty; the renewal context is removed even when no bucket existed.
        if (_bySession.TryRemove(sessionId, out var sessionCredentials))
        {
            sessionCredentials.Clear();
        }

        _renewalContexts.TryRemove(sessionId, out _);
    }

    /// <summary>
    /// Clears every session's bucket. Live-session callers should prefer
    /// <see cref="ClearSession"/> to avoid pulling creds out from under
    /// unrelated concurrent sessions.
    /// </summary>
    public void Clear()
    {
        // Enumerating a ConcurrentDictionary tolerates removals made by ClearSession during the
        // loop.
        foreach (var sessionId in _bySession.Keys)
        {
            ClearSession(sessionId);
        }
    }

    /// <summary>
    /// Disposes the expiry timer and releases all session buckets.
    /// </summary>
    public void Dispose()
    {
        // Stops further purges before the buckets are emptied.
        _expiryTimer.Dispose();
        Clear();
    }

    /// <summary>
    /// Eagerly removes credentials whose TTL has passed but whose entry
    /// was never re-requested (and thus never caught by TryGet lazy
    /// eviction). Runs on a 30-second cadence; iterates all sessions
    /// and checks each entry under its StateGate.
    /// </summary>
    private void PurgeExpired()
    {
        // One timestamp covers the whole pass. Only the credential value is dropped; entries and
        // buckets stay until ClearSession.
        var nowMs = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        foreach (var sessionCredentials in _bySession.Values)
        {
            foreach (var cached in sessionCredentials.Values)
            {
                lock (cached.StateGate)
                {
                    if (cached.ExpiresAtMs <= nowMs)
                    {
                        cached.Credential = null;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Double-checked renewal: a lock-only check returns early when the lease is not yet due, then
    /// RefreshGate lets a single caller renew and the check repeats because a waiting caller may
    /// find the work already done. force skips the margin; the callers shown pass false.
    /// </summary>
    private async Task RefreshIfDueAsync(
        string sessionId,
        CachedCredential cached,
        RenewalContext context,
        bool force,
        CancellationToken ct)
    {
        long nowMs;
        lock (cached.StateGate)
        {
            nowMs = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            // Example: expiry 100,000 and now 50,000 gives 100,000 > 95,000, so no renewal; at now
            // 60,000 the bound becomes 105,000 and renewal proceeds.
            if (!force && cached.ExpiresAtMs > nowMs + (long)RenewalMargin.TotalMilliseconds)
            {
                return;
            }
        }

        // Waiting happens before the try, so a cancellation while waiting never reaches the
        // finally that releases a gate it did not take.
        await cached.RefreshGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            nowMs = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
            lock (cached.StateGate)
            {
                if (!force && cached.ExpiresAtMs > nowMs + (long)RenewalMargin.TotalMilliseconds)
                {
                    return;
                }
            }

            // Renewal always uses the grant and fence stored at claim time, not those of whichever
            // caller triggered it.
            var grant = context.ReadGrant();
            var claimed = await _server.RenewProviderCredentialLeaseAsync(
                context.Credentials,
                cached.LeaseId,
                grant.ExecutionGrantToken,
                grant.WriterFencingToken,
                ct).ConfigureAwait(false);
            // The key comes from the credentials stored at claim, which ClaimSessionAsync required
            // to be 32 bytes.
            var credential = OpenClaimedCredential(
                claimed,
                sessionId,
                context.Credentials.MachineExchangePrivateKey!);
            lock (cached.StateGate)
            {
                // Beyond the checks inside OpenClaimedCredential, the renewal must return the same
                // lease id and keep the provider, adapter and secret scope seen at claim.
                if (claimed.LeaseId != cached.LeaseId
                    || claimed.ProviderAccountId != cached.ExpectedProviderAccountId
                    || claimed.SessionId != cached.ExpectedSessionId
                    || claimed.Model != cached.ExpectedModel
                    || claimed.Capability != cached.ExpectedCapability
                    || credential.Provider != cached.ExpectedProvider
                    || credential.Adapter != cached.ExpectedAdapter
                    || credential.SecretScope != cached.ExpectedSecretScope)
                {
                    throw new InvalidOperationException(
                        "The renewed provider credential changed its original session or provider binding.");
                }

                // Value and expiry are replaced together under the lock, so a reader never pairs a
                // new expiry with the old value.
                cached.Credential = credential;
                cached.ExpiresAtMs = claimed.ExpiresAtMs;
            }

            _logger.LogDebug(
                "Renewed provider credential lease for session {SessionId}.",
                sessionId);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            lock (cached.StateGate)
            {
                cached.Credential = null;
            }

            _logger.LogWarning(
                ex,
                "Provider credential renewal failed for session {SessionId}.",
                sessionId);
            throw;
        }
        finally
        {
            // Runs after success, the early return and failures alike, so the next caller can take
            // the gate.
            cached.RefreshGate.Release();
        }
    }

    /// <summary>
    /// Same decode, decrypt, check and build steps as the claim path, returning the credential
    /// object instead of storing it, and zeroing both buffers on every path.
    /// </summary>
    private LlmCredentialDto OpenClaimedCredential(
        ClaimedProviderCredentialLeaseDto claimed,
        string sessionId,
        byte[] machinePrivateKey)
    {
        byte[]? sealed_ = null;
        byte[]? opened = null;
        try
        {
            sealed_ = Base64Codec.Decode(claimed.SealedCredential);
            opened = NaClCrypto.DecryptFromPublicKey(sealed_, machinePrivateKey)
                ?? throw new InvalidOperationException(
                    "The provider lease was not sealed to this machine membership.");
            var envelope = JsonSerializer.Deserialize<ProviderCredentialEnvelope>(opened, JsonOptions)
                ?? throw new InvalidOperationException("The provider lease payload is invalid.");
            if (!string.Equals(claimed.SessionId, sessionId, StringComparison.Ordinal)
                || !string.Equals(envelope.SessionId, sessionId, StringComparison.Ordinal)
                || !string.Equals(envelope.ProviderAccountId, claimed.ProviderAccountId, StringComparison.Ordinal)
                || envelope.ExpiresAtMs != claimed.ExpiresAtMs
                || !HasBoundedLifetime(envelope.ExpiresAtMs)
                || !string.Equals(envelope.Model, claimed.Model, StringComparison.Ordinal)
                || !string.Equals(envelope.Capability, claimed.Capability, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The provider lease binding is invalid or expired.");
            }

            return new LlmCredentialDto(
                envelope.ProviderAccountId,
                envelope.Provider,
                Label: null!,
                SiteOrOrg: null!,
                envelope.Adapter,
                envelope.SecretScope,
                new Dictionary<string, string>(envelope.Secrets, StringComparer.Ordinal),
                envelope.Model,
                envelope.Capability,
                envelope.PublicConfiguration is { ValueKind: not JsonValueKind.Undefined } publicConfiguration
                    ? publicConfiguration.Clone()
                    : null,
                envelope.SecretSlotNames?.ToArray(),
                envelope.NativeServiceCredentialBinding);
        }
        finally
        {
            if (sealed_ is not null)
            {
                global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(sealed_);
            }

            if (opened is not null)
            {
                global::System.Security.Cryptography.CryptographicOperations.ZeroMemory(opened);
            }
        }
    }

    /// <summary>
    /// Example: with now at 1,000,000 ms, expiries from 1,000,001 through 1,200,000 pass; 1,000,000
    /// or 1,200,001 fail.
    /// </summary>
    private bool HasBoundedLifetime(long expiresAtMs)
    {
        var now = _timeProvider.GetUtcNow().ToUnixTimeMilliseconds();
        return expiresAtMs > now
            && expiresAtMs <= now + (long)MaximumLeaseLifetime.TotalMilliseconds;
    }
}
