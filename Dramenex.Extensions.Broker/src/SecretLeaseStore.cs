/*
 * Keeps secret values in memory behind random opaque handles, in one concurrent dictionary shared
 * by every operation. Issue stores a lease with its binding identities, expiry and use mode, then
 * returns the handle. TryInject and TryReveal both pass through TryUse, which finds a live lease,
 * checks the package, the account and every bound identity, and only then hands out the value.
 * Expired leases are dropped lazily on lookup or in bulk by SweepExpired; Revoke and
 * RevokeMatching remove leases before they expire.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Dramenex.Extensions.Broker;

/// <summary>Request metadata used to bind an opaque secret handle at issue and redemption.</summary>
public sealed class SecretLeaseRequest
{
    public required string PackageId { get; init; }
    public required string AccountId { get; init; }
    public required string SecretName { get; init; }
    public required string Value { get; init; }
    public string? PreferredHandle { get; init; }
    public string UseMode { get; init; } = SecretLeaseStore.HttpInjection;
    public string? Digest { get; init; }
    public string? ContributionId { get; init; }
    public string? ProviderAccountId { get; init; }
    public string? ApplicationId { get; init; }
    public string? PrincipalId { get; init; }
    public string? SessionId { get; init; }
    public string? InvocationId { get; init; }
    public TimeSpan? Lifetime { get; init; }
}

public readonly record struct SecretLeaseReceipt(string Handle, DateTimeOffset ExpiresAt, string SecretName);

public readonly record struct SecretLeaseMetadata(
    string Handle,
    string ExtensionId,
    string AccountId,
    string Name)
{
    public string? ApplicationId { get; init; }
    public string? PrincipalId { get; init; }
    public string? SessionId { get; init; }
    public string? InvocationId { get; init; }
    public string? UseMode { get; init; }
}

/// <summary>
/// Per-invocation opaque material handles. A handle is meaningless outside its
/// calling extension/account and expires without disclosing the material.
/// </summary>
public sealed class SecretLeaseStore
{
    public const string HttpInjection = "http-injection";
    public const string Reveal = "reveal";
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(15);
    private readonly TimeProvider _clock;
    /// <summary>
    /// Keys are compared ordinally, so handle lookup is case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, SecretLease> _leases = new(StringComparer.Ordinal);

    public SecretLeaseStore(TimeProvider? clock = null) => _clock = clock ?? TimeProvider.System;

    public string Issue(
        string extensionId,
        string accountId,
        string name,
        string value,
        string? handle = null) => Issue(new SecretLeaseRequest
        {
            PackageId = extensionId,
            AccountId = accountId,
            SecretName = name,
            Value = value,
            PreferredHandle = handle,
        }).Handle;

    /// <summary>Issues an opaque handle bound to the exact package/account and optional artifact/application identity.</summary>
    public SecretLeaseReceipt Issue(SecretLeaseRequest request)
    {
        // Every required field must be non-blank. Optional binding fields are stored as given, and
        // a blank UseMode falls back to HttpInjection.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.PackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SecretName);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.Value);

        // A preferred handle never confers capability; a fresh random handle is always issued.
        string handle = NewHandle();
        // Expiry is now plus the requested lifetime, or 15 minutes if none is given. A zero
        // lifetime makes ExpiresAt equal to now, which TryGetLive already treats as expired.
        DateTimeOffset now = _clock.GetUtcNow();
        var lease = new SecretLease(
            handle,
            request.PackageId,
            request.AccountId,
            request.SecretName,
            request.Value,
            request.Digest,
            request.ContributionId,
            request.ProviderAccountId,
            request.ApplicationId,
            request.PrincipalId,
            request.SessionId,
            request.InvocationId,
            now.Add(request.Lifetime ?? DefaultLifetime),
            string.IsNullOrWhiteSpace(request.UseMode) ? HttpInjection : request.UseMode);
        _leases[handle] = lease;
        // The receipt carries only the handle, expiry and secret name, never the value.
        return new SecretLeaseReceipt(handle, lease.ExpiresAt, request.SecretName);
    }

    /// <summary>
    /// Returns the lease's binding data but never the secret value. An unknown or expired handle
    /// yields false and a default struct.
    /// </summary>
    public bool TryGetMetadata(string? handle, out SecretLeaseMetadata metadata)
    {
        if (TryGetLive(handle, out SecretLease lease))
        {
            metadata = new SecretLeaseMetadata(
                lease.Handle,
                lease.PackageId,
                lease.AccountId,
                lease.SecretName)
            {
                ApplicationId = lease.ApplicationId,
                PrincipalId = lease.PrincipalId,
                SessionId = lease.SessionId,
                InvocationId = lease.InvocationId,
                UseMode = lease.UseMode,
            };
            return true;
        }

        metadata = default;
        return false;
    }

    /// <summary>
    /// Requests HttpInjection mode, which TryUse grants only for leases that were issued with that
    /// mode.
    /// </summary>
    public bool TryInject(
        string? handle,
        string extensionId,
        string accountId,
        out string value,
        string? digest = null,
        string? contributionId = null,
        string? applicationId = null,
        string? providerAccountId = null,
        string? principalId = null,
        string? sessionId = null,
        string? invocationId = null) => TryUse(
            handle,
            extensionId,
            accountId,
            HttpInjection,
            digest,
            contributionId,
            applicationId,
            providerAccountId,
            out value,
            principalId,
            sessionId,
            invocationId);

    /// <summary>
    /// Passes no provider account, so a lease bound to a ProviderAccountId cannot be revealed
    /// through this method.
    /// </summary>
    public bool TryReveal(
        string? handle,
        string extensionId,
        string accountId,
        out string value,
        string? digest = null,
        string? contributionId = null,
        string? applicationId = null,
        string? principalId = null,
        string? sessionId = null,
        string? invocationId = null) => TryUse(
            handle,
            extensionId,
            accountId,
            Reveal,
            digest,
            contributionId,
            applicationId,
            providerAccountId: null,
            out value,
            principalId,
            sessionId,
            invocationId);

    public bool TryUse(
        string? handle,
        string extensionId,
        string accountId,
        string useMode,
        string? digest,
        string? contributionId,
        string? applicationId,
        string? providerAccountId,
        out string value,
        string? principalId = null,
        string? sessionId = null,
        string? invocationId = null)
    {
        // Set before any check so that every false return leaves value as an empty string.
        value = "";
        // Reserved names are refused before any lookup. Issued handles always start with pcl_, so
        // no issued handle can match a reserved name.
        if (IsReservedHandle(handle) || !TryGetLive(handle, out SecretLease lease)) return false;
        // The package and account must match exactly, case included, whatever other identities are
        // bound.
        if (!string.Equals(lease.PackageId, extensionId, StringComparison.Ordinal)
            || !string.Equals(lease.AccountId, accountId, StringComparison.Ordinal))
            return false;
        // Each identity bound at issue must be supplied again with the same value. Identities left
        // blank at issue accept anything, including null.
        if (!Matches(digest, lease.Digest)
            || !Matches(contributionId, lease.ContributionId)
            || !Matches(applicationId, lease.ApplicationId)
            || !Matches(providerAccountId, lease.ProviderAccountId)
            || !MatchesBoundIdentity(principalId, lease.PrincipalId)
            || !MatchesBoundIdentity(sessionId, lease.SessionId)
            || !MatchesBoundIdentity(invocationId, lease.InvocationId))
            return false;
        // HTTP injection requires a lease that was issued for injection.
        if (useMode == HttpInjection && lease.UseMode != HttpInjection) return false;
        value = lease.Value;
        return true;
    }

    /// <summary>
    /// True when nothing was bound; otherwise the request must be non-blank and equal ordinally.
    /// For example, a bound "a" rejects null and "A" but accepts "a".
    /// </summary>
    private static bool Matches(string? requested, string? bound) =>
        string.IsNullOrWhiteSpace(bound)
        || (!string.IsNullOrWhiteSpace(requested)
            && string.Equals(requested, bound, StringComparison.Ordinal));

    private static bool MatchesBoundIdentity(string? requested, string? bound) =>
        string.IsNullOrWhiteSpace(bound)
        || (!string.IsNullOrWhiteSpace(requested)
            && string.Equals(requested, bound, StringComparison.Ordinal));

    /// <summary>
    /// Removes the lease whether or not it has expired; a blank or unknown handle returns false.
    /// </summary>
    public bool Revoke(string? handle) =>
        !string.IsNullOrWhiteSpace(handle) && _leases.TryRemove(handle, out _);

    public int RevokeMatching(
        string? accountId = null,
        string? packageId = null,
        string? digest = null,
        string? contributionId = null,
        string? applicationId = null,
        string? sessionId = null)
    {
        int removed = 0;
        // Iterates a snapshot so entries can be removed during the loop. Null filters are skipped,
        // so a call with no arguments removes every lease. Package and contribution compare
        // without case; the other filters compare with case.
        foreach (KeyValuePair<string, SecretLease> entry in _leases.ToArray())
        {
            SecretLease lease = entry.Value;
            if (accountId is not null && !string.Equals(lease.AccountId, accountId, StringComparison.Ordinal)) continue;
            if (packageId is not null && !string.Equals(lease.PackageId, packageId, StringComparison.OrdinalIgnoreCase)) continue;
            if (digest is not null && !string.Equals(lease.Digest, digest, StringComparison.Ordinal)) continue;
            if (contributionId is not null && !string.Equals(lease.ContributionId, contributionId, StringComparison.OrdinalIgnoreCase)) continue;
            if (applicationId is not null && !string.Equals(lease.ApplicationId, applicationId, StringComparison.Ordinal)) continue;
            if (sessionId is not null && !string.Equals(lease.SessionId, sessionId, StringComparison.Ordinal)) continue;
            // Counts only removals this call made, not entries another thread removed first.
            if (_leases.TryRemove(entry.Key, out _)) removed++;
        }
        return removed;
    }

    /// <summary>Removes expired leases and returns the number of dead handles swept.</summary>
    public int SweepExpired()
    {
        // One timestamp is read for the whole sweep, so every lease is judged against the same
        // instant.
        DateTimeOffset now = _clock.GetUtcNow();
        int removed = 0;
        foreach (KeyValuePair<string, SecretLease> entry in _leases.ToArray())
        {
            // Uses the same <= test as TryGetLive, so a lease expiring exactly now is swept.
            if (entry.Value.ExpiresAt <= now && _leases.TryRemove(entry.Key, out _)) removed++;
        }
        return removed;
    }

    /// <summary>Enumerates issued handle ids, live or not yet swept. No material is exposed.</summary>
    public IEnumerable<string> IssuedHandles => _leases.Keys;

    private bool TryGetLive(string? handle, out SecretLease lease)
    {
        // Assigned only so the out parameter is set; callers read it only after a true result.
        lease = null!;
        if (string.IsNullOrWhiteSpace(handle) || !_leases.TryGetValue(handle, out SecretLease? found))
            return false;
        // Expired entries are removed on lookup, so a dead handle fails even before SweepExpired
        // runs.
        if (found.ExpiresAt <= _clock.GetUtcNow())
        {
            _leases.TryRemove(handle, out _);
            return false;
        }
        lease = found;
        return true;
    }

    /// <summary>True when <paramref name="handle"/> is one of the reserved api-key/oauth/secret names.</summary>
    public static bool IsReservedHandle(string? handle) =>
        string.Equals(handle, "apiKey", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "api-key", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "oauth", StringComparison.OrdinalIgnoreCase)
        || string.Equals(handle, "secret", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 32 random bytes give 64 lowercase hex characters, so with the prefix each handle is 68
    /// characters long.
    /// </summary>
    private static string NewHandle() =>
        "pcl_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}
