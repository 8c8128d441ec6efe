using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Mints and authorizes <b>opaque native-service handles</b> (Native Dependency Runtime
/// v0.1 &#167;4.1, &#167;6.1): core accepts only a core-issued handle, never a model id,
/// never a URL, never a package-controlled literal.
///
/// <para>This is the mint/authorize <b>half</b> only. What it does <i>not</i> do —
/// the <c>serviceInvoke</c> ingress, backend resolution, dispatch, retry, streaming
/// and metering — lives elsewhere.</para>
///
/// <para><b>Consumed decisions, restated here so they do not get lost:</b></para>
/// <list type="bullet">
///   <item><description><b>D-ID-6</b> — <i>no raw local-port reachability</i>. A handle only
///     ever names a core-owned surface; the backend a dependency resolves to is never
///     handed to the consumer (&#167;6.1).</description></item>
///   <item><description><b>D-RT-9.4</b> — a core/host-injected helper is never trusted
///     implicitly; only an exact package digest is admitted (&#167;6.1, &#167;13.6).</description></item>
///   <item><description><b>Fail closed</b> — a revoked digest/publisher, a missing approval
///     registry, a stale graph revision or a machine mismatch refuses the
///     invocation (&#167;6.2, &#167;8.1, &#167;10.8, &#167;11).</description></item>
/// </list>
///
/// <para>State here is only a lease over core-owned truth: every minted value is re-checked
/// on lookup against the authority it was minted for, and anything that no longer
/// matches — digest, graph generation, machine, credential binding, artifact digest,
/// publisher — simply stops resolving.</para>
/// </summary>
public sealed class NativeServiceHandleStore
{
    /// <summary>Prefix of every minted handle.</summary>
    public const string HandlePrefix = "nsh_";

    /// <summary>Default cap on the authorized invocation body (&#167;5.4): 128 KiB.</summary>
    public const int DefaultRequestBodyBytes = 128 * 1024;

    /// <summary>No minted body budget may exceed this core-owned ceiling.</summary>
    public const int CeilingRequestBodyBytes = 128 * 1024;

    /// <summary>
    /// A consumer that has never been through a lifecycle transition is treated as being at
    /// revision 1. Nothing is stored for it until the first Begin call.
    /// </summary>
    private const long InitialConsumerActivationRevision = 1;

    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(15);
    public static readonly TimeSpan CeilingLifetime = TimeSpan.FromHours(1);
    public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan CeilingRequestTimeout = TimeSpan.FromSeconds(120);

    private readonly TimeProvider _clock;
    /// <summary>
    /// Handles match exactly (ordinal), but consumer package ids ignore case. So "Pkg" and "pkg"
    /// share one activation revision and one closed flag.
    /// </summary>
    private readonly ConcurrentDictionary<string, NativeServiceHandleLease> _handles =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Guards both the revision map and the closed set. Mint also inserts into _handles under this
    /// gate, so a transition's sweep and a concurrent mint cannot interleave.
    /// </summary>
    private readonly object _consumerLifecycleGate = new();
    private readonly Dictionary<string, long> _consumerActivationRevisions =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _closedConsumerLifecycles =
        new(StringComparer.OrdinalIgnoreCase);

    public NativeServiceHandleStore(TimeProvider? clock = null) =>
        _clock = clock ?? TimeProvider.System;

    /// <summary>Publication-consistent current activation revision for a consumer.</summary>
    public long GetConsumerActivationRevision(string consumerPackageId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerPackageId);
        lock (_consumerLifecycleGate)
        {
            // While a transition is open, reading the revision throws instead of returning a
            // value. This stops a caller from fetching a revision to mint against mid-transition.
            if (_closedConsumerLifecycles.Contains(consumerPackageId))
                throw new InvalidOperationException("consumer_activation_stale");
            return _consumerActivationRevisions.TryGetValue(
                   consumerPackageId,
                   out var revision)
                ? revision
                : InitialConsumerActivationRevision;
        }
    }

    /// <summary>
    /// Revoke-before-publish for upgrade/uninstall/quarantine. Old handles stop immediately;
    /// new mints stay closed until the caller completes the transaction with the returned
    /// revision.
    /// </summary>
    public long BeginConsumerLifecycleTransition(string consumerPackageId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerPackageId);
        lock (_consumerLifecycleGate)
        {
            var current = _consumerActivationRevisions.TryGetValue(consumerPackageId, out var revision)
                ? revision
                : InitialConsumerActivationRevision;
            // The revision saturates at long.MaxValue rather than overflowing. Complete, Mint and
            // IsConsumerActivationCurrent all reject MaxValue, so a consumer that reaches it stays
            // closed.
            var next = current == long.MaxValue ? long.MaxValue : current + 1;
            _consumerActivationRevisions[consumerPackageId] = next;
            // The consumer is marked closed before its handles are removed. Because Mint checks
            // the closed set under the same gate, no handle for the old revision can be added
            // after the sweep. Example: revision 1 becomes 2, and 2 is returned.
            _closedConsumerLifecycles.Add(consumerPackageId);
            // Iterates over a snapshot so removals do not disturb enumeration. Other consumers'
            // handles are left in place.
            foreach (var existing in _handles.ToArray())
            {
                if (!string.Equals(
                        existing.Value.ConsumerPackageId,
                        consumerPackageId,
                        StringComparison.OrdinalIgnoreCase))
                    continue;
                _handles.TryRemove(existing.Key, out _);
            }
            return next;
        }
    }

    /// <summary>Atomically publish the consumer's new active-surface generation.</summary>
    public bool CompleteConsumerLifecycleTransition(string consumerPackageId, long revision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerPackageId);
        lock (_consumerLifecycleGate)
        {
            var current = _consumerActivationRevisions.TryGetValue(consumerPackageId, out var value)
                ? value : InitialConsumerActivationRevision;
            // Only the revision returned by the latest Begin completes the transition. Example:
            // Begin returns 2, a second Begin returns 3, and Complete with 2 now fails while
            // Complete with 3 succeeds.
            if (revision <= 0 || revision == long.MaxValue || current != revision ||
                !_closedConsumerLifecycles.Contains(consumerPackageId))
                return false;
            // This returns true once only; a repeated Complete with the same revision finds the
            // consumer already open and returns false.
            return _closedConsumerLifecycles.Remove(consumerPackageId);
        }
    }

    // ---------------------------------------------------------------- mint

    /// <summary>
    /// Mint an opaque handle for one mediated access (&#167;4.4, &#167;6.1).
    /// The lease expiry is also stamped onto the return value so callers never need a
    /// second query just to learn how long the value they hold lasts.
    /// </summary>
    public NativeServiceHandleReceipt Mint(NativeServiceHandleRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ApplicationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PrincipalKind);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PrincipalId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ArtifactDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ConsumerPackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ConsumerPackageDigest);
        // A non-positive revision is reported with the same stale code as a mismatched one, not as
        // an argument error.
        if (request.ConsumerActivationRevision <= 0)
            throw new InvalidOperationException("consumer_activation_stale");
        ArgumentException.ThrowIfNullOrWhiteSpace(request.ConsumerContributionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.GraphDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.GraphGenerationId);
        if (request.GraphActivationRevision <= 0)
            throw new ArgumentOutOfRangeException(nameof(request),
                "GraphActivationRevision must be the positive current active-pointer revision.");
        ArgumentException.ThrowIfNullOrWhiteSpace(request.MachineId);
        // A binding is optional. When present, it is 71 characters: "ndcred_" (7) plus 64
        // lowercase hex digits. Uppercase hex is rejected. A lease minted with null only
        // authorizes requests that also carry null.
        if (request.CredentialBindingId is not null &&
            (request.CredentialBindingId.Length != 71 ||
             !request.CredentialBindingId.StartsWith("ndcred_", StringComparison.Ordinal) ||
             request.CredentialBindingId.AsSpan(7).IndexOfAnyExcept("0123456789abcdef") >= 0))
            throw new ArgumentException("CredentialBindingId must be a canonical host-derived ndcred_ digest.", nameof(request));
        // All three digests are stored in canonical form. Later ordinal comparisons therefore hold
        // even if the caller passed bare or uppercase hex.
        if (!PackageDigest.TryParse(request.ArtifactDigest, out var artifactDigest))
            throw new ArgumentException(
                $"ArtifactDigest '{request.ArtifactDigest}' is not sha256:<64 hex>.", nameof(request));
        if (!PackageDigest.TryParse(request.ConsumerPackageDigest, out var consumerPackageDigest))
            throw new ArgumentException(
                $"ConsumerPackageDigest '{request.ConsumerPackageDigest}' is not sha256:<64 hex>.", nameof(request));
        if (!PackageDigest.TryParse(request.GraphDigest, out var graphDigest))
            throw new ArgumentException(
                $"GraphDigest '{request.GraphDigest}' is not sha256:<64 hex>.", nameof(request));
        ArgumentNullException.ThrowIfNull(request.AllowedOperations);
        if (request.AllowedOperations.Count == 0)
            throw new ArgumentException(
                "A native-service handle must authorize at least one operation.",
                nameof(request));
        foreach (var operation in request.AllowedOperations)
            if (!NativeServiceOperationId.IsWellFormed(operation))
                throw new ArgumentException(
                    $"Allowlisted operation '{operation}' is not a well-formed operation id.",
                    nameof(request));
        // A value of zero or less selects the default, and anything else is held within 1..128
        // KiB. Example: 0 gives 131072, 500000 gives 131072, and 1000 stays 1000.
        var bodyBudget = Math.Clamp(request.MaxRequestBodyBytes <= 0
            ? DefaultRequestBodyBytes
            : request.MaxRequestBodyBytes, 1, CeilingRequestBodyBytes);
        // The timeout is held within 1 ms..120 s, and the lifetime within 1 s..1 h. A zero or
        // negative lifetime therefore becomes 1 s, and 3 h becomes 1 h.
        var requestTimeout = Clamp(request.RequestTimeout ?? DefaultRequestTimeout,
            TimeSpan.FromMilliseconds(1), CeilingRequestTimeout);
        var lifetime = Clamp(request.Lifetime ?? DefaultLifetime,
            TimeSpan.FromSeconds(1), CeilingLifetime);

        // The handle and lease are built outside the gate; only the revision check and insert need
        // it.
        var handle = NewHandle();
        var issuedAt = _clock.GetUtcNow();
        // Duplicate operation ids are dropped, so the receipt's allowlist holds each id once.
        var lease = new NativeServiceHandleLease(
            handle,
            request.AccountId,
            request.ApplicationId,
            request.PrincipalKind,
            request.PrincipalId,
            request.PackageId,
            artifactDigest.Value,
            request.ConsumerPackageId,
            consumerPackageDigest.Value,
            request.ConsumerActivationRevision,
            request.ConsumerContributionId,
            graphDigest.Value,
            request.GraphGenerationId,
            request.GraphActivationRevision,
            request.MachineId,
            request.CredentialBindingId,
            Array.AsReadOnly(request.AllowedOperations.Distinct(StringComparer.Ordinal).ToArray()),
            bodyBudget,
            request.PublisherId,
            requestTimeout,
            issuedAt.Add(lifetime));
        // The revision is re-read here rather than trusting the earlier read, because a transition
        // may have begun since the caller obtained its revision.
        lock (_consumerLifecycleGate)
        {
            var current = _consumerActivationRevisions.TryGetValue(
                request.ConsumerPackageId, out var v)
                ? v
                : InitialConsumerActivationRevision;
            if (current == long.MaxValue ||
                _closedConsumerLifecycles.Contains(request.ConsumerPackageId) ||
                request.ConsumerActivationRevision != current)
                throw new InvalidOperationException("consumer_activation_stale");
            _handles[handle] = lease;
        }
        // The receipt carries the clamped budget, timeout and expiry, which may differ from what
        // was requested.
        return new NativeServiceHandleReceipt(
            handle,
            lease.ExpiresAt,
            lease.AllowedOperations,
            bodyBudget,
            requestTimeout);
    }

    // ---------------------------------------------------------------- authorize

    /// <summary>
    /// Authorize one invocation from scratch against the row as it stands <i>now</i>
    /// (&#167;5.4 step 9: "authorization is from scratch, not from a stored boolean").
    /// Denies fail closed; a missing digest/publisher revocation registry is not an
    /// implicit "allow" (D-RT-9.4, &#167;10.3, &#167;13.6).
    /// </summary>
    public NativeServiceAuthorization TryAuthorize(
        NativeServiceInvocationRequest request,
        string currentGraphDigest,
        string currentGraphGenerationId,
        int currentGraphActivationRevision,
        INativeDependencyApprovalRegistry? registry)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentGraphDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(currentGraphGenerationId);
        // The checks run in this order: graph revision, registry, reserved literal, lookup,
        // consumer activation, bindings, operation, body, graph, revocation. Only the lookup has a
        // side effect, evicting an expired lease.
        if (currentGraphActivationRevision <= 0)
            return NativeServiceAuthorization.Deny(
                "graph_activation_stale", "No committed active graph revision is available.");

        // D-RT-9.4 / fail closed: no registry, no authority to admit.
        if (registry is null)
            return NativeServiceAuthorization.Deny(
                "approval_registry_unavailable",
                "Current artifact approval and revocation state is unavailable.");

        // §4.1: a reserved literal is rejected before any handle resolution — it is not a handle.
        if (IsReservedHandle(request.Handle))
            return NativeServiceAuthorization.Deny(
                "reserved_handle",
                "A reserved literal was passed where an opaque handle was expected.");

        // An expired handle is evicted by this lookup, so a second call for the same handle
        // reports not_found, not expired.
        if (!TryGetAny(request.Handle, out var lease, out var expired))
            return expired
                ? NativeServiceAuthorization.Deny("expired", "Handle has expired.")
                : NativeServiceAuthorization.Deny("not_found", "Handle is unknown or has been revoked.");

        // This is checked before the bindings so a replaced consumer gets the stale code rather
        // than a misleading mismatch.
        if (!IsConsumerActivationCurrent(lease))
            return NativeServiceAuthorization.Deny(
                "consumer_activation_stale",
                "The installed consumer was removed, quarantined, or replaced after this handle was minted.");

        // Re-derive every binding from scratch — a handle replayed against a value that
        // no longer matches what it was minted for stops working (§6.1).
        if (!string.Equals(lease.AccountId, request.AccountId, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("account_mismatch",
                "Handle was not minted for this account.");
        if (!string.Equals(lease.ApplicationId, request.ApplicationId, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("application_mismatch",
                "Handle was not minted for this application.");
        if (!string.Equals(lease.PrincipalKind, request.PrincipalKind, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("principal_kind_mismatch",
                "Handle was not minted for this principal kind.");
        if (!string.Equals(lease.PrincipalId, request.PrincipalId, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("principal_mismatch",
                "Handle was not minted for this principal.");
        // Package and consumer package ids compare ignoring case, matching how the lifecycle maps
        // key them. All other ids compare exactly.
        if (!string.Equals(lease.PackageId, request.PackageId, StringComparison.OrdinalIgnoreCase))
            return NativeServiceAuthorization.Deny("package_mismatch",
                "Handle was not minted for this native-dependency package.");
        if (!string.Equals(lease.ConsumerPackageId, request.ConsumerPackageId,
            StringComparison.OrdinalIgnoreCase))
            return NativeServiceAuthorization.Deny("consumer_package_mismatch",
                "Handle was not minted for this installed consumer package.");
        // The request digest is canonicalized first, so a bare or uppercase hex value matches the
        // stored canonical form.
        if (!PackageDigest.TryParse(request.ConsumerPackageDigest, out var consumerPackageDigest) ||
            !string.Equals(lease.ConsumerPackageDigest, consumerPackageDigest.Value, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("consumer_package_digest_mismatch",
                "Handle was not minted for this installed consumer digest.");
        if (!string.Equals(lease.ConsumerContributionId, request.ConsumerContributionId,
            StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("consumer_contribution_mismatch",
                "Handle was not minted for this installed contribution.");
        // Any artifact change invalidates previously minted access outright (§11.6) —
        // the anchor is the digest, so re-packaged bytes are always recognized as new.
        if (!PackageDigest.TryParse(request.ArtifactDigest, out var digest) ||
            !string.Equals(lease.ArtifactDigest, digest.Value, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("artifact_digest_mismatch",
                "Handle was not minted for this artifact digest.");
        if (!string.Equals(lease.MachineId, request.MachineId, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("machine_mismatch",
                "Handle was not minted for this machine/placement.");
        // Null equals only null here. A lease without a binding rejects any request that supplies
        // one, and the reverse also holds.
        if (!string.Equals(lease.CredentialBindingId, request.CredentialBindingId, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("credential_binding_mismatch",
                "Handle was not minted for this credential configuration revision.");

        // §5.4 step 3 / §6.1: the operation is a bare id from the allowlisted set;
        // this lookup re-checks it on every invocation.
        if (!NativeServiceOperationId.IsWellFormed(request.Operation))
            return NativeServiceAuthorization.Deny("invalid_operation_id",
                "Operation is not a well-formed bare operation id (no URL, host, port, or path traversal is expressible here).");
        // Matching is exact and case-sensitive against the de-duplicated allowlist fixed at mint.
        if (!lease.AllowedOperations.Contains(request.Operation, StringComparer.Ordinal))
            return NativeServiceAuthorization.Deny("operation_not_allowed",
                "Operation is not in this handle's allowlist.");

        // §5.4 step 4 / §5.5: body size is bounded by the grant, not by the consumer.
        if (request.RequestBodyBytes < 0 || request.RequestBodyBytes > lease.MaxRequestBodyBytes)
            return NativeServiceAuthorization.Deny("request_body_too_large",
                "Request body exceeds this handle's byte budget.");

        // §5.4 step 5: the graph revision must still be the one the handle was minted for.
        if (!PackageDigest.TryParse(currentGraphDigest, out var currentDigest) ||
            !string.Equals(lease.GraphDigest, currentDigest.Value, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("graph_digest_stale",
                "The native-dependency graph has moved on since this handle was minted; re-mint is required.");
        if (!string.Equals(lease.GraphGenerationId, currentGraphGenerationId, StringComparison.Ordinal))
            return NativeServiceAuthorization.Deny("graph_generation_stale",
                "The native-dependency graph generation has moved on since this handle was minted; re-mint is required.");
        if (lease.GraphActivationRevision != currentGraphActivationRevision)
            return NativeServiceAuthorization.Deny("graph_activation_stale",
                "The native-dependency graph was reactivated after this handle was minted; re-mint is required.");

        // §6.2: the artifact's digest and publisher are revoked independently.
        if (PackageDigest.TryParse(lease.ArtifactDigest, out var leaseDigest) &&
            registry.IsDigestRevoked(leaseDigest))
            return NativeServiceAuthorization.Deny("artifact_digest_revoked",
                "Artifact digest has been revoked.");
        // A lease minted without a publisher skips the publisher check; only the digest revocation
        // applies to it.
        if (!string.IsNullOrWhiteSpace(lease.PublisherId) &&
            registry.IsPublisherRevoked(lease.PublisherId))
            return NativeServiceAuthorization.Deny("publisher_revoked",
                "Publisher has been revoked.");

        // Checked again because the registry calls above run outside the gate, and a transition
        // may have begun while they ran.
        if (!IsConsumerActivationCurrent(lease))
            return NativeServiceAuthorization.Deny("consumer_activation_stale",
                "The installed consumer changed while this handle was being authorized.");

        return NativeServiceAuthorization.Allow();
    }

    /// <summary>
    /// Internal, host-only resolution of a handle to its sealed binding (&#167;4.4, &#167;5.5).
    /// Never returns to a consumer: &#167;5.5 rows 6-10 forbid an endpoint from appearing in a
    /// manifest, an envelope or a log.
    /// </summary>
    public bool TryGetBinding(string handle, out NativeServiceHandleBinding? binding)
    {
        // Only reserved literals, expiry and consumer activation are checked here. The identity,
        // graph and revocation checks are done by TryAuthorize.
        binding = null;
        if (string.IsNullOrWhiteSpace(handle) || IsReservedHandle(handle)) return false;
        if (!TryGetAny(handle, out var lease, out _)) return false;
        if (!IsConsumerActivationCurrent(lease)) return false;
        binding = new NativeServiceHandleBinding(
            lease.Handle,
            lease.AccountId, lease.ApplicationId, lease.PrincipalKind, lease.PrincipalId,
            lease.PackageId, lease.ArtifactDigest,
            lease.ConsumerPackageId, lease.ConsumerPackageDigest, lease.ConsumerActivationRevision,
            lease.ConsumerContributionId,
            lease.GraphDigest, lease.GraphGenerationId, lease.GraphActivationRevision,
            lease.MachineId, lease.CredentialBindingId,
            lease.AllowedOperations, lease.MaxRequestBodyBytes, lease.PublisherId,
            lease.RequestTimeout,
            lease.ExpiresAt);
        return true;
    }

    // ---------------------------------------------------------------- revoke / sweep

    /// <summary>Revoke one lease. Returns whether it was present (&#167;5.4 step 5, &#167;13.2 row 3).</summary>
    public bool Revoke(string handle) =>
        !string.IsNullOrWhiteSpace(handle) && _handles.TryRemove(handle, out _);

    /// <summary>
    /// Revoke every lease matching all supplied anchors — the blast-radius sweep
    /// behind digest/publisher/graph revocation and uninstall (&#167;6.2, &#167;13.2,
    /// &#167;13.5), and the stale-backend reconciliation lever on restart (&#167;7.2).
    /// Returns how many were removed.
    /// </summary>
    public int RevokeMatching(
        string? accountId = null,
        string? applicationId = null,
        string? packageId = null,
        string? graphDigest = null,
        string? machineId = null)
    {
        // Each null anchor matches everything, so calling this with no arguments removes every
        // lease. Package ids compare ignoring case, as in TryAuthorize.
        var removed = 0;
        foreach (var pair in _handles.ToArray())
        {
            var lease = pair.Value;
            if (accountId is not null && !string.Equals(lease.AccountId, accountId, StringComparison.Ordinal)) continue;
            if (applicationId is not null && !string.Equals(lease.ApplicationId, applicationId, StringComparison.Ordinal)) continue;
            if (packageId is not null && !string.Equals(lease.PackageId, packageId, StringComparison.OrdinalIgnoreCase)) continue;
            if (graphDigest is not null && !string.Equals(lease.GraphDigest, graphDigest, StringComparison.Ordinal)) continue;
            if (machineId is not null && !string.Equals(lease.MachineId, machineId, StringComparison.Ordinal)) continue;
            if (_handles.TryRemove(pair.Key, out _)) removed++;
        }
        return removed;
    }

    /// <summary>Drop expired leases (&#167;5.4 step 6). Returns how many were removed.</summary>
    public int SweepExpired()
    {
        var now = _clock.GetUtcNow();
        var removed = 0;
        foreach (var pair in _handles.ToArray())
        {
            // A lease expiring exactly now counts as expired, the same boundary TryGetAny uses.
            if (pair.Value.ExpiresAt <= now && _handles.TryRemove(pair.Key, out _)) removed++;
        }
        return removed;
    }

    /// <summary>Currently-known handles, for diagnostics and tests. Never surfaced to consumers.</summary>
    public IEnumerable<string> IssuedHandles => _handles.Keys;

    /// <summary>
    /// Whitespace-only values and these words are rejected in any letter case. No minted handle can
    /// equal one, since every minted handle is "nsh_" plus 64 hex digits.
    /// </summary>
    public static bool IsReservedHandle(string handle) =>
        string.IsNullOrWhiteSpace(handle)
        || string.Equals(handle, "handle", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "service", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "operation", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "native-service", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "nsh", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "models.list", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "chat.completions", StringComparison.OrdinalIgnoreCase);

    private static TimeSpan Clamp(TimeSpan value, TimeSpan min, TimeSpan max) =>
        value < min ? min : value > max ? max : value;

    /// <summary>
    /// 32 random bytes give 64 lowercase hex digits, so every handle is 68 characters long.
    /// </summary>
    private static string NewHandle() =>
        HandlePrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// Raw lookup that distinguishes expired from absent. Evicts a known-expired lease so a
    /// bare lookup never keeps handing back a value past its lifetime (&#167;5.4 step 6).
    /// </summary>
    private bool TryGetAny(string handle, out NativeServiceHandleLease lease, out bool expired)
    {
        lease = null!;
        expired = false;
        if (string.IsNullOrWhiteSpace(handle) || !_handles.TryGetValue(handle, out var value)) return false;
        // Expiry at or before now is treated as expired, and the lease is removed at once.
        if (value.ExpiresAt <= _clock.GetUtcNow())
        {
            _handles.TryRemove(handle, out _);
            expired = true;
            return false;
        }
        lease = value;
        return true;
    }

    /// <summary>
    /// This applies the same rule Mint enforces at insert: the revision is not saturated, the
    /// consumer is not closed, and the revision equals the one stamped on the lease.
    /// </summary>
    private bool IsConsumerActivationCurrent(NativeServiceHandleLease lease)
    {
        lock (_consumerLifecycleGate)
        {
            var current = _consumerActivationRevisions.TryGetValue(
                lease.ConsumerPackageId, out var revision)
                ? revision
                : InitialConsumerActivationRevision;
            return current != long.MaxValue &&
                   !_closedConsumerLifecycles.Contains(lease.ConsumerPackageId) &&
                   current == lease.ConsumerActivationRevision;
        }
    }
}
