/*
 * Provides an in-process storage provider that keeps objects and bundles in two separate
 * concurrent byte-array maps, with no credentials or network. Object reads, writes, listings and
 * deletes first pass through ThrowIfBlocked, so tests can set AuthExpired or Throttle to make
 * later calls fail with fixed messages. Object listing splits results into at most two pages.
 * StorageProviderException pairs a StorageError with a message.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.Extensions.Abstractions.Storage;

/// <summary>Deterministic storage provider for host contract and accessor tests. No credentials or network.</summary>
public sealed class InMemoryDramenexStorageProvider : IDramenexStorageProvider
{
    private string _id;
    private bool _publicUrlGranted;
    public InMemoryDramenexStorageProvider(string id = "memory", bool publicUrlGranted = true) { _id = id; _publicUrlGranted = publicUrlGranted; }
    public bool AuthExpired { get; set; }
    public bool Throttle { get; set; }
    private readonly ConcurrentDictionary<string, byte[]> _objects = new(System.StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte[]> _bundles = new(System.StringComparer.Ordinal);
    /// <summary>
    /// The ID is used for both the first and second descriptor fields.
    /// </summary>
    public Task<StorageDescriptor> DescribeAsync(CancellationToken cancellationToken = default) => Task.FromResult(new StorageDescriptor(_id, _id, "1.0.0", ["list", "read", "write", "delete"]));
    public Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default) => Task.FromResult(StoragePublicConfiguration.Validate(configJson, StoragePublicConfiguration.OAuthRequiredKeys));
    public async Task<string> PutObjectAsync(string key, Stream content, string? etag, CancellationToken cancellationToken = default)
    {
        // Checking before the copy means a blocked call neither reads the stream nor changes
        // stored data.
        ThrowIfBlocked(cancellationToken);
        // A conflict is raised only when the key exists and the etag is exactly "must-match"; null
        // or any other etag overwrites.
        if (_objects.ContainsKey(key) && etag == "must-match") throw new InvalidOperationException("conflict");
        // The returned etag depends only on the key, so key "a/b" always gives "etag-a/b",
        // whatever the content.
        using var buffer = new MemoryStream(); await content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false); _objects[key] = buffer.ToArray();
        return "etag-" + key;
    }
    /// <summary>
    /// Returns a read-only stream over the stored array. A missing key throws at the call itself
    /// rather than returning a faulted task.
    /// </summary>
    public Task<Stream> GetObjectAsync(string key, CancellationToken cancellationToken = default) { ThrowIfBlocked(cancellationToken); return _objects.TryGetValue(key, out var value) ? Task.FromResult<Stream>(new MemoryStream(value, false)) : throw new FileNotFoundException(key); }
    public Task<ListPage> ListObjectsAsync(string prefix, string? cursor, CancellationToken cancellationToken = default)
    {
        ThrowIfBlocked(cancellationToken);
        // Keys are filtered and sorted by ordinal comparison, and each size and etag is taken from
        // the stored bytes and the key.
        var all = _objects.Keys.Where(key => key.StartsWith(prefix, System.StringComparison.Ordinal)).OrderBy(key => key, System.StringComparer.Ordinal).Select(key => new ObjectMeta(key, prefix, "application/octet-stream", (ulong)_objects[key].Length, "etag-"+key, null)).ToArray();
        // With keys a, b and c, a null cursor returns [a] with cursor "page-1", and "page-1" then
        // returns [b, c] with no cursor. Any other cursor acts as the first page, and zero or one
        // match gives one page.
        return Task.FromResult(cursor == "page-1" && all.Length > 1 ? new ListPage(all[1..], null) : all.Length > 1 ? new ListPage(all[..1], "page-1") : new ListPage(all, null));
    }
    /// <summary>
    /// Ignores the etag, and a missing key completes without error.
    /// </summary>
    public Task DeleteObjectAsync(string key, string? etag, CancellationToken cancellationToken = default) { ThrowIfBlocked(cancellationToken); _objects.TryRemove(key, out _); return Task.CompletedTask; }
    public async Task<string> PutBundleAsync(string name, Stream content, CancellationToken cancellationToken = default) { using var buffer = new MemoryStream(); await content.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false); _bundles[name] = buffer.ToArray(); return name; }
    public Task<Stream> GetBundleAsync(string name, CancellationToken cancellationToken = default) => _bundles.TryGetValue(name, out var value) ? Task.FromResult<Stream>(new MemoryStream(value, false)) : throw new FileNotFoundException(name);
    /// <summary>
    /// Returns every bundle in one page with no etag, in the dictionary's key order.
    /// </summary>
    public Task<ListPage> ListBundlesAsync(string? cursor, CancellationToken cancellationToken = default) => Task.FromResult(new ListPage(_bundles.Keys.Select(name => new ObjectMeta(name, "", "application/octet-stream", (ulong)_bundles[name].Length, null, null)).ToArray(), null));
    public Task DeleteBundleAsync(string name, CancellationToken cancellationToken = default) { _bundles.TryRemove(name, out _); return Task.CompletedTask; }
    public Task<PublicUrl?> CreatePublicUrlAsync(string key, CancellationToken cancellationToken = default)
    {
        // A denied grant throws before the key is looked at; a granted grant with an unknown key
        // returns null instead.
        if (!_publicUrlGranted) throw new UnauthorizedAccessException("public_url_denied");
        return Task.FromResult(_objects.ContainsKey(key) ? new PublicUrl("memory://" + key, null) : null);
    }
    private void ThrowIfBlocked(CancellationToken cancellationToken)
    {
        // Cancellation is checked first, then auth, then throttling, so when both flags are set
        // the auth error wins.
        cancellationToken.ThrowIfCancellationRequested();
        if (AuthExpired) throw new UnauthorizedAccessException("auth_expired");
        if (Throttle) throw new InvalidOperationException("throttled");
    }
}

/// <summary>Explicit exception boundary for storage provider protocol failures.</summary>
public sealed class StorageProviderException : System.InvalidOperationException
{
    /// <summary>
    /// Error keeps the typed failure next to the message text, so callers need not parse the
    /// message.
    /// </summary>
    public StorageProviderException(StorageError error, string message) : base(message) => Error = error;
    public StorageError Error { get; }
}
