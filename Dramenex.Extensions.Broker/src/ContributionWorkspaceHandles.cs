/*
 * Hands out random string handles that each stand for a project and a root directory, leased for
 * one minute to the execution context that asked for them. Issue checks and normalizes the root,
 * clears out expired leases, enforces a cap and stores the lease in a shared concurrent
 * dictionary. Resolve gives the lease back only while it is unexpired and only to a caller whose
 * identity fields all match the owner's. Revoke and RevokeMatching remove leases early.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Broker;

/// <summary>Scoped, short-lived references to the single contribution background's live staging workspace.</summary>
public sealed class ContributionWorkspaceHandles
{
    private readonly ConcurrentDictionary<string, Lease> _leases = new(StringComparer.Ordinal);

    /// <summary>Issues an unguessable handle bound to the exact execution context and exclusive root.</summary>
    public string Issue(ExtensionExecutionContext owner, string project, string root)
    {
        // The root must already exist and be an absolute path, or it is rejected with this code.
        if (!owner.HasCompleteInstalledNativeServiceIdentity || !Directory.Exists(root) || !Path.IsPathFullyQualified(root)) throw new InvalidOperationException("missing_calling_application");
        // The path is normalized first, so the link check walks the canonical path rather than a
        // relative or trailing-separator form.
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)); RejectLinks(root);
        // Expired leases are purged before the quota check, so stale entries do not count toward
        // the limit.
        foreach (var expired in _leases.Where(item => item.Value.Expiry <= DateTimeOffset.UtcNow).ToArray()) _leases.TryRemove(expired.Key, out _);
        // At most 1024 unexpired leases can exist at once.
        if (_leases.Count >= 1024) throw new QuotaExceededException("quota_exceeded");
        // 32 random bytes become 64 lowercase hex characters, giving a 68-character handle after
        // the prefix.
        var handle = "wsh_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        _leases[handle] = new(owner, project, root, DateTimeOffset.UtcNow.AddMinutes(1));
        return handle;
    }
    /// <summary>Resolves only a handle still owned by the same complete execution identity.</summary>
    public bool Resolve(string handle, ExtensionExecutionContext caller, out string project, out string root)
    {
        // On any failure both out values stay empty strings. An expired lease is not removed here;
        // only the next Issue purges it.
        project = root = ""; if (!_leases.TryGetValue(handle, out var lease) || lease.Expiry <= DateTimeOffset.UtcNow) return false;
        // A single differing field among these nine rejects the caller.
        var owner = lease.Owner; if (owner.AccountId != caller.AccountId || owner.ExtensionId != caller.ExtensionId || owner.PackageDigest != caller.PackageDigest || owner.ContributionId != caller.ContributionId || owner.InvocationId != caller.InvocationId || owner.SessionId != caller.SessionId || owner.CallingApplicationId != caller.CallingApplicationId || owner.CallingPrincipalKind != caller.CallingPrincipalKind || owner.CallingPrincipalId != caller.CallingPrincipalId) return false;
        project = lease.Project; root = lease.Root; return true;
    }
    /// <summary>Invalidates one token without removing other concurrent or reentrant invocations.</summary>
    public void Revoke(string handle) => _leases.TryRemove(handle, out _);
    /// <summary>Revokes all token leases for an account and optional package/digest revocation target.</summary>
    public void RevokeMatching(string account, string? package = null, string? digest = null) { foreach (var item in _leases.Where(item => item.Value.Owner.AccountId == account && (package is null || item.Value.Owner.ExtensionId == package) && (digest is null || item.Value.Owner.PackageDigest == digest)).ToArray()) _leases.TryRemove(item.Key, out _); }
    private sealed record Lease(ExtensionExecutionContext Owner, string Project, string Root, DateTimeOffset Expiry);
    internal static void RejectLinks(string path) {
        // The walk climbs until GetDirectoryName returns null at the root. For example, /a/b
        // checks /a/b, then /a, then /.
        for (string? current = path; current is not null; current = Path.GetDirectoryName(current))
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("path_forbidden");
    }
}
