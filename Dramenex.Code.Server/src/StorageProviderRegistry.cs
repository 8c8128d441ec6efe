/*
 * Wraps a storage backend as an object store for one invocation. A caller binds a credential
 * lease, HTTP client, public-URL grant and optional identity once through BindHost, and the first
 * storage call then builds and caches a backend through the transport factory. Every object
 * operation links its token with the registration token, so cancelling registration stops calls
 * already in flight, and downloaded streams are wrapped so that cancellation disposes the
 * underlying stream. Bundle methods reuse the object methods under a "bundles/" key prefix, and a
 * static list supplies two built-in OAuth provider contributions.
 */
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Storage;

namespace Dramenex.Code.Server;

/// <summary>
/// Native OAuth storage provider. Constructed per daemon-managed invocation with the
/// caller's <see cref="StorageSecretLease"/>; never holds long-lived secrets of its own.
/// </summary>
internal sealed class NativeStorageProvider : IDramenexStorageProvider
{
    private readonly StorageDescriptor _descriptor;
    private readonly IReadOnlyList<string> _requiredConfigKeys;
    private readonly IStorageTransportFactory? _transport;
    private readonly CancellationToken _registrationToken;
    /// <summary>
    /// Stays Empty until BindHost runs; BindHost also turns a null lease into Empty.
    /// </summary>
    private StorageSecretLease _lease = StorageSecretLease.Empty;
    /// <summary>
    /// Starts by denying public URLs, so CreatePublicUrlAsync throws public_url_denied until
    /// BindHost supplies a grant.
    /// </summary>
    private StorageGrant _grant = StorageGrant.DenyPublicUrl;
    /// <summary>
    /// Cached once EnsureBackend builds it, or set directly by the test constructor; once it is
    /// set, the transport factory is not consulted again.
    /// </summary>
    private global::Dramenex.Roaming.IStorageProviderBackend? _backend;
    private HttpClient? _http;
    private StorageIdentity? _identity;
    private ServiceCatalog.StorageProviderContribution? _contribution;
    /// <summary>
    /// Stays 0 until the first BindHost call sets it to 1 atomically; any later call finds 1 and
    /// throws.
    /// </summary>
    private int _bound;

    /// <summary>
    /// Leaves the lease, HTTP client and grant unset, so EnsureBackend returns null until BindHost
    /// supplies the HTTP client.
    /// </summary>
    public NativeStorageProvider(
        StorageDescriptor descriptor,
        IReadOnlyList<string> requiredConfigKeys,
        IStorageTransportFactory transport,
        CancellationToken registrationToken = default)
    {
        _descriptor = descriptor;
        _requiredConfigKeys = requiredConfigKeys;
        _transport = transport;
        _registrationToken = registrationToken;
    }

    /// <summary>Test seam: provider already bound to a host backend (no protected store).</summary>
    public NativeStorageProvider(StorageDescriptor descriptor, global::Dramenex.Roaming.IStorageProviderBackend backend)
    {
        _descriptor = descriptor;
        // The registration token stays default here, so it never cancels, and with no transport
        // the given backend is the only one ever used.
        _requiredConfigKeys = StoragePublicConfiguration.OAuthRequiredKeys;
        _backend = backend;
    }

    /// <summary>
    /// Bind the invocation's short-lived credential lease, HTTP client (daemon egress
    /// policy), transport contract and exact public grant. The lease is a secret-bearing
    /// transport input only; it is never returned by any provider/admin method.
    /// </summary>
    public void BindHost(
        StorageSecretLease lease,
        HttpClient http,
        StorageGrant grant,
        StorageIdentity? identity = null,
        ServiceCatalog.StorageProviderContribution? contribution = null)
    {
        _registrationToken.ThrowIfCancellationRequested();
        // Exchange returns the previous value, so exactly one caller wins the bind even when two
        // calls race.
        if (Interlocked.Exchange(ref _bound, 1) != 0)
            throw new InvalidOperationException("A native storage invocation cannot be rebound.");
        _lease = lease ?? StorageSecretLease.Empty;
        _http = http;
        _grant = grant;
        _identity = identity;
        _contribution = contribution;
    }

    /// <summary>Resolve a concrete backend from the bound credential lease and transport factory.</summary>
    public global::Dramenex.Roaming.IStorageProviderBackend? EnsureBackend()
    {
        _registrationToken.ThrowIfCancellationRequested();
        // A backend from the test constructor or from an earlier successful call is returned
        // without looking at the lease again.
        if (_backend is not null) return _backend;
        // Null means not yet usable: before BindHost there is no HTTP client. RequireBackend turns
        // this null into an AuthExpired error.
        if (_transport is null || _http is null) return null;

        // Without a bound identity, both identity parts fall back to the descriptor id; a
        // descriptor with id "onedrive" gives StorageIdentity("onedrive", "onedrive").
        var identity = _identity ?? new StorageIdentity(_descriptor.Id, _descriptor.Id);
        if (!_transport.TryCreate(
                identity,
                _contribution,
                _lease,
                _http,
                out var backend,
                out _) ||
            backend is null)
        {
            // A failed creation is not cached, so the next call asks the factory again.
            return null;
        }

        _backend = backend;
        return backend;
    }

    public Task<StorageDescriptor> DescribeAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(Describe(cancellationToken));

    StorageDescriptor Describe(CancellationToken cancellationToken)
    {
        _registrationToken.ThrowIfCancellationRequested();
        cancellationToken.ThrowIfCancellationRequested();
        return _descriptor;
    }

    public Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default)
    {
        // Validation needs only the config JSON and the required key list, so it works before any
        // backend is bound.
        cancellationToken.ThrowIfCancellationRequested();
        _registrationToken.ThrowIfCancellationRequested();
        return Task.FromResult(StoragePublicConfiguration.Validate(configJson, _requiredConfigKeys));
    }

    public async Task<string> PutObjectAsync(string key, Stream content, string? etag, CancellationToken cancellationToken = default)
    {
        // Link throws at once if registration is already cancelled, before any backend is built.
        using var linked = Link(cancellationToken);
        var backend = RequireBackend();
        // The caller's etag is passed to the backend as IfMatchEtag.
        await backend.PutObjectAsync(key, content, new global::Dramenex.Roaming.StoragePutOptions(IfMatchEtag: etag), linked.Token)
            .ConfigureAwait(false);
        // The method returns the caller's etag, or the key when none was given;
        // PutBundleAsync("a") therefore returns "bundles/a".
        return etag ?? key;
    }

    public async Task<Stream> GetObjectAsync(string key, CancellationToken cancellationToken = default)
    {
        using var linked = Link(cancellationToken);
        var backend = RequireBackend();
        // A null stream from the backend becomes a NotFound error that carries the key.
        var stream = await backend.GetObjectAsync(key, linked.Token).ConfigureAwait(false)
            ?? throw new StorageProviderException(new StorageError.NotFound(), key);
        // The wrapper gets the caller's original token rather than the linked one, because the
        // linked source is disposed when this method returns; later reads still observe both
        // original tokens.
        return new LifecycleBoundStream(stream, cancellationToken, _registrationToken);
    }

    public async Task<ListPage> ListObjectsAsync(string? prefix, string? cursor, CancellationToken cancellationToken = default)
    {
        using var linked = Link(cancellationToken);
        var backend = RequireBackend();
        // Paged backends return a cursor for the next page. Other backends return everything in
        // one list, so the cursor argument is ignored and NextCursor is null.
        if (backend is global::Dramenex.Roaming.IPagedStorageProviderBackend paged)
        {
            var result = await paged.ListObjectsPageAsync(prefix, cursor, linked.Token).ConfigureAwait(false);
            return new ListPage(result.Items.Select(ToMeta).ToArray(), result.NextCursor);
        }

        var page = await backend.ListObjectsAsync(prefix, linked.Token).ConfigureAwait(false);
        return new ListPage(page.Select(ToMeta).ToArray(), null);
    }

    public async Task DeleteObjectAsync(string key, string? etag, CancellationToken cancellationToken = default)
    {
        using var linked = Link(cancellationToken);
        var backend = RequireBackend();
        // Only the OneDrive backend receives the etag, and only when it is not blank; every other
        // case uses the plain key-only delete.
        if (backend is OneDriveStorageProviderBackend od && !string.IsNullOrWhiteSpace(etag))
        {
            await od.DeleteObjectAsync(key, etag, linked.Token).ConfigureAwait(false);
            return;
        }
        await backend.DeleteObjectAsync(key, linked.Token).ConfigureAwait(false);
    }

    /// <summary>
    /// Bundles are objects under "bundles/": name "x" maps to key "bundles/x", and bundle writes
    /// carry no etag.
    /// </summary>
    public Task<string> PutBundleAsync(string name, Stream content, CancellationToken cancellationToken = default) =>
        PutObjectAsync($"bundles/{name}", content, etag: null, cancellationToken);

    public Task<Stream> GetBundleAsync(string name, CancellationToken cancellationToken = default) =>
        GetObjectAsync($"bundles/{name}", cancellationToken);

    public Task<ListPage> ListBundlesAsync(string? cursor, CancellationToken cancellationToken = default) =>
        ListObjectsAsync("bundles/", cursor, cancellationToken);

    public Task DeleteBundleAsync(string name, CancellationToken cancellationToken = default) =>
        DeleteObjectAsync($"bundles/{name}", etag: null, cancellationToken);

    public async Task<PublicUrl?> CreatePublicUrlAsync(string key, CancellationToken cancellationToken = default)
    {
        using var linked = Link(cancellationToken);
        // Checks run in a fixed order: grant flag, then account match, then backend capability. A
        // denied grant therefore fails before any backend is created.
        if (!_grant.PublicUrl)
            throw new UnauthorizedAccessException("public_url_denied");

        // The account check applies only when both the grant and the bound identity name a
        // non-empty account; if either is missing or empty, the check is skipped.
        if (_grant.AccountId is { Length: > 0 } grantAccount &&
            _identity?.AccountId is { Length: > 0 } identityAccount &&
            !string.Equals(grantAccount, identityAccount, StringComparison.Ordinal))
            throw new UnauthorizedAccessException("provider_account_mismatch");

        var backend = RequireBackend();
        // A backend without public-URL support yields the same public_url_denied error as a denied
        // grant.
        if (backend is not global::Dramenex.Roaming.IPublicUrlStorageBackend publicUrlBackend)
            throw new UnauthorizedAccessException("public_url_denied");

        var result = await publicUrlBackend.CreatePublicUrlAsync(
            new global::Dramenex.Roaming.PublicUrlRequest(key),
            linked.Token).ConfigureAwait(false);
        // Expiry is converted to Unix milliseconds, and a missing expiry stays null.
        return new PublicUrl(
            result.Url.ToString(),
            result.ExpiresAt?.ToUnixTimeMilliseconds() is { } ms ? (ulong)ms : null);
    }

    private global::Dramenex.Roaming.IStorageProviderBackend RequireBackend() =>
        EnsureBackend() ?? throw new StorageProviderException(
            new StorageError.AuthExpired(),
            "Storage provider credentials are not bound.");

    /// <summary>
    /// The returned source must be disposed by the caller, which every method here does with a
    /// using declaration.
    /// </summary>
    private CancellationTokenSource Link(CancellationToken cancellationToken)
    {
        _registrationToken.ThrowIfCancellationRequested();
        return CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _registrationToken);
    }

    private static ObjectMeta ToMeta(global::Dramenex.Roaming.StorageObjectInfo item)
    {
        // Prefix is everything before the last slash: "bundles/a/b.zip" gives "bundles/a", and a
        // key with no slash gives an empty prefix.
        var directory = item.Key.Contains('/', StringComparison.Ordinal)
            ? item.Key[..item.Key.LastIndexOf('/')]
            : "";
        // A missing content type defaults to application/octet-stream, and a missing size defaults
        // to 0.
        return new ObjectMeta(
            Key: item.Key,
            Prefix: directory,
            ContentType: item.ContentType ?? "application/octet-stream",
            Size: (ulong)(item.Size ?? 0),
            Etag: item.Etag,
            UpdatedAt: item.UpdatedAt?.ToUnixTimeMilliseconds() is { } ms ? (ulong)ms : null);
    }

    /// <summary>Drains as soon as the effective per-call or registration token is cancelled,
    /// including a Read already waiting inside the backend transport.</summary>
    private sealed class LifecycleBoundStream : Stream
    {
        private readonly Stream _inner;
        private readonly CancellationToken _callToken;
        private readonly CancellationToken _registrationToken;

        public LifecycleBoundStream(Stream inner, CancellationToken callToken, CancellationToken registrationToken)
        {
            _inner = inner;
            _callToken = callToken;
            _registrationToken = registrationToken;
        }

        /// <summary>
        /// Synchronous members check only before delegating. When either token is cancelled, the
        /// inner stream is disposed first, then the call token's cancellation is thrown, or the
        /// registration token's if only that one fired.
        /// </summary>
        private void Check()
        {
            if (_callToken.IsCancellationRequested || _registrationToken.IsCancellationRequested)
            {
                _inner.Dispose();
                _callToken.ThrowIfCancellationRequested();
                _registrationToken.ThrowIfCancellationRequested();
            }
        }

        /// <summary>
        /// Capability getters, Length and the Position getter delegate without any cancellation
        /// check.
        /// </summary>
        public override bool CanRead => _inner.CanRead;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => _inner.CanWrite;
        public override long Length => _inner.Length;
        public override long Position
        {
            get => _inner.Position;
            set { Check(); _inner.Position = value; }
        }

        public override void Flush() { Check(); _inner.Flush(); }
        public override long Seek(long offset, SeekOrigin origin) { Check(); return _inner.Seek(offset, origin); }
        public override void SetLength(long value) { Check(); _inner.SetLength(value); }
        public override void Write(byte[] buffer, int offset, int count) { Check(); _inner.Write(buffer, offset, count); }
        public override int Read(byte[] buffer, int offset, int count) { Check(); return _inner.Read(buffer, offset, count); }
        public override int Read(Span<byte> buffer) { Check(); return _inner.Read(buffer); }

        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            // The per-read token is linked with both lifecycle tokens, so any one of the three
            // cancels a read already waiting in the inner stream.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callToken, _registrationToken, cancellationToken);
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                return await _inner.ReadAsync(buffer, offset, count, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Any cancellation during the read disposes the inner stream before rethrowing, so
                // the stream cannot be read afterwards.
                await _inner.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_callToken, _registrationToken, cancellationToken);
            try
            {
                linked.Token.ThrowIfCancellationRequested();
                return await _inner.ReadAsync(buffer, linked.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                await _inner.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The inner stream is disposed only when disposing is true, not on a finalizer path.
            if (disposing) _inner.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Async disposal goes straight to the inner stream.
        /// </summary>
        public override ValueTask DisposeAsync() => _inner.DisposeAsync();
    }
}

/// <summary>Built-in OAuth storage provider contributions contributed by the daemon catalog.</summary>
internal static class BuiltInStorageDescriptors
{
    /// <summary>
    /// Both built-in entries share the extension id, contract id and origin, and each secret scope
    /// is the extension id, a slash, then the provider id.
    /// </summary>
    public static IReadOnlyList<ServiceCatalog.StorageProviderContribution> Contributions { get; } =
    [
        new()
        {
            ExtensionId = "builtin.storage",
            Id = "onedrive",
            Label = "OneDrive",
            ContractId = "dramenex.adapter.storage.v1",
            ImplementationId = "onedrive",
            SecretScope = "builtin.storage/onedrive",
            Origin = "built-in",
            Capabilities = ["cloud", "publicUrl"],
        },
        new()
        {
            ExtensionId = "builtin.storage",
            Id = "dropbox",
            Label = "Dropbox",
            ContractId = "dramenex.adapter.storage.v1",
            ImplementationId = "dropbox",
            SecretScope = "builtin.storage/dropbox",
            Origin = "built-in",
            Capabilities = ["cloud", "publicUrl"],
        },
    ];
}
