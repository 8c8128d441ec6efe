using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Extensions.Abstractions.Context;

namespace Dramenex.Extensions.Broker;

/// <summary>
/// Handles for host-approved local HTTP endpoints (http.connection). A handle is bound to the
/// account, package and digest it was issued for and resolves only for that execution.
/// </summary>
public sealed class LocalHttpEndpointGrantStore(TimeProvider clock)
{
    private sealed record Entry(string AccountId, string PackageId, string Digest, ApprovedLocalHttpEndpoint Endpoint, DateTimeOffset IssuedAt);

    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.Ordinal);

    /// <summary>Issues a handle for an endpoint the host approved for this package and account.</summary>
    public LocalHttpEndpointGrantInfo Grant(string accountId, string packageId, string digest, ApprovedLocalHttpEndpoint endpoint)
    {
        // 16 random bytes give 32 lowercase hex characters, so a handle is "lh_" plus 32
        // characters.
        var handle = "lh_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _entries[handle] = new Entry(accountId, packageId, digest, endpoint, clock.GetUtcNow());
        return new LocalHttpEndpointGrantInfo(endpoint.Name, handle, endpoint.BaseUrl);
    }

    public bool TryResolve(
        string handle,
        ExtensionExecutionContext execution,
        Uri uri,
        string method,
        out ResolvedLocalHttpEndpoint? endpoint,
        out string? code)
    {
        endpoint = null;
        if (!_entries.TryGetValue(handle, out var entry))
        {
            code = BrokerCodes.MissingHandle;
            return false;
        }
        // A handle presented by another account, package or digest gets ScopeMismatch, not
        // MissingHandle.
        if (!string.Equals(entry.AccountId, execution.AccountId, StringComparison.Ordinal) ||
            !string.Equals(entry.PackageId, execution.ExtensionId, StringComparison.Ordinal) ||
            !string.Equals(entry.Digest, execution.PackageDigest, StringComparison.Ordinal))
        {
            code = BrokerCodes.ScopeMismatch;
            return false;
        }
        // Scheme, host and port must equal the base URL's. A base path of "/api/" is trimmed to
        // "/api" and must prefix the request path. Methods and paths must also pass the approved
        // lists.
        if (!Uri.TryCreate(entry.Endpoint.BaseUrl, UriKind.Absolute, out var baseUri) ||
            !string.Equals(baseUri.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(baseUri.IdnHost, uri.IdnHost, StringComparison.OrdinalIgnoreCase) ||
            baseUri.Port != uri.Port ||
            !uri.AbsolutePath.StartsWith(baseUri.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal) ||
            !Contains(entry.Endpoint.Methods, method) ||
            !PathAllowed(entry.Endpoint.Paths, uri.AbsolutePath))
        {
            code = BrokerCodes.ScopeMismatch;
            return false;
        }
        endpoint = new ResolvedLocalHttpEndpoint(entry.Endpoint.Name, baseUri, entry.Endpoint.PinnedAddresses,
            entry.Endpoint.Methods, entry.Endpoint.Paths);
        code = BrokerCodes.Allow;
        return true;
    }

    /// <summary>
    /// A declaration or grant scope of http.connection: "endpoints", "methods" and "paths" lists.
    /// A missing list allows any value; a path entry ending in "*" is a prefix.
    /// </summary>
    public static bool ScopeAllows(JsonElement node, string name, string method, string path)
    {
        // No scope object allows everything.
        if (!node.TryGetProperty("scope", out var scope) || scope.ValueKind != JsonValueKind.Object) return true;
        return Listed(scope, "endpoints", item => string.Equals(item, name, StringComparison.Ordinal)) &&
            Listed(scope, "methods", item => string.Equals(item, method, StringComparison.OrdinalIgnoreCase)) &&
            Listed(scope, "paths", item => PathMatches(item, path));
    }

    /// <summary>
    /// A null digest revokes every digest of the package.
    /// </summary>
    public int RevokePackage(string packageId, string? digest) =>
        Revoke(entry => entry.PackageId == packageId && (digest is null || entry.Digest == digest));

    public int RevokeGrant(string accountId, string packageId, string? digest) =>
        Revoke(entry => entry.AccountId == accountId && entry.PackageId == packageId && (digest is null || entry.Digest == digest));

    private int Revoke(Func<Entry, bool> match)
    {
        var count = 0;
        // Enumerating a ConcurrentDictionary while removing from it is allowed. Only removals this
        // call made are counted, so concurrent revokes never count an entry twice.
        foreach (var (handle, entry) in _entries)
            if (match(entry) && _entries.TryRemove(handle, out _)) count++;
        return count;
    }

    private static bool Listed(JsonElement scope, string name, Func<string, bool> match)
    {
        // A missing or non-array list allows any value; a present but empty array allows nothing.
        if (!scope.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array) return true;
        foreach (var item in list.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String && match(item.GetString()!)) return true;
        return false;
    }

    /// <summary>
    /// An empty set allows any method. The fallback scan makes matching case-insensitive, whatever
    /// comparer the set uses.
    /// </summary>
    private static bool Contains(IReadOnlySet<string> set, string value) =>
        set.Count == 0 || set.Contains(value) || set.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase));

    private static bool PathAllowed(IReadOnlySet<string> paths, string path) =>
        paths.Count == 0 || paths.Any(item => PathMatches(item, path));

    private static bool PathMatches(string pattern, string path) =>
        pattern.EndsWith('*')
            ? path.StartsWith(pattern[..^1], StringComparison.Ordinal)
            : string.Equals(pattern, path, StringComparison.Ordinal);
}
