/*
 * Exposes a WebAssembly guest extension as a storage provider. Each storage call becomes a named
 * guest operation with a JSON payload and a JSON reply, and every such call goes through
 * InvokeAsync. InvokeAsync re-checks installed identity and entitlement, resolves the capability
 * bundle, opens a supervisor session and builds the host-side invoke context, then maps guest
 * failures to storage errors. Uploads open a guest transfer handle, push base64 chunks while the
 * put operation runs, then cancel or drop the handle. Downloads return a stream that fetches
 * chunks by index on demand. BindHost sets the secret lease and URL grant that later calls read;
 * until it runs, the empty lease and deny grant apply.
 */
using System.Buffers;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Storage;
using Dramenex.Extensions.Broker;

namespace Dramenex.ExtensionHost;

public sealed partial class WasmStorageProvider : IDramenexStorageProvider, IHostBoundStorageProvider
{
    /// <summary>
    /// Upper bound on the bytes sent per put-chunk call. A stream whose reads return 32768 and then
    /// 7232 bytes goes out as index 0 with 32768 bytes and index 1 with 7232 bytes, and only index
    /// 1 carries eof.
    /// </summary>
    public const int ChunkBytes = 32 * 1024;
    public const int MaxOutstandingChunks = 4;

    /// <summary>
    /// Lifetime of the token given to each cancel or drop teardown call and to the read stream's
    /// drop on dispose.
    /// </summary>
    private static readonly TimeSpan CleanupBound = TimeSpan.FromMilliseconds(750);

    private readonly WasmStorageBinding _binding;
    private readonly ExtensionExecutionContext _context;
    /// <summary>
    /// Replaced by BindHost. While empty, IssueSecrets finds no secret and HostInvoke sends no
    /// provider account id.
    /// </summary>
    private StorageSecretLease _lease = StorageSecretLease.Empty;
    /// <summary>
    /// Read only by CreatePublicUrlAsync, which checks its PublicUrl flag and optional AccountId.
    /// </summary>
    private StorageGrant _grant = StorageGrant.DenyPublicUrl;
    /// <summary>
    /// Written by IssueSecrets before uploads and downloads, and read by MergeResourceHandles for
    /// every invoke context. It persists between calls, so list, delete and describe calls carry
    /// whatever handle was issued last.
    /// </summary>
    private string? _issuedSecretHandle;

    public WasmStorageProvider(WasmStorageBinding binding, ExtensionExecutionContext context)
    {
        _binding = binding ?? throw new ArgumentNullException(nameof(binding));
        _context = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>
    /// Null arguments fall back to the empty lease and the deny grant instead of throwing, so
    /// passing null resets the earlier binding.
    /// </summary>
    public void BindHost(StorageSecretLease lease, StorageGrant grant)
    {
        _lease = lease ?? StorageSecretLease.Empty;
        _grant = grant ?? StorageGrant.DenyPublicUrl;
    }

    public async Task<StorageDescriptor> DescribeAsync(CancellationToken cancellationToken = default)
    {
        // The guest receives no payload; ParseDescriptor fills default values for any missing
        // fields.
        var raw = await InvokeAsync("describe", null, cancellationToken).ConfigureAwait(false);
        return ParseDescriptor(raw);
    }

    public async Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default)
    {
        // The raw config text is screened for identity field names before the guest sees it. A
        // match returns an invalid report without invoking the guest.
        if (ContainsClaimedIdentity(configJson))
        {
            return new ConfigurationReport(false, new[] { "forged_identity" });
        }
        // Blank config is sent as "{}", so the guest always receives JSON object text.
        var raw = await InvokeAsync("validate-configuration", string.IsNullOrWhiteSpace(configJson) ? "{}" : configJson, cancellationToken).ConfigureAwait(false);
        return ParseReport(raw);
    }

    public async Task<string> PutObjectAsync(string key, Stream content, string? etag, CancellationToken cancellationToken = default)
    {
        // Key screening and secret issuing come before the handle is opened. The issued handle
        // must exist before any InvokeAsync call, because HostInvoke merges it into each context.
        RejectClaimedKey(key);
        IssueSecrets();
        var handle = await OpenUploadAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The transfer source is linked to the caller token. CompleteTransferAsync can then
            // cancel the push and the put together without touching the caller's token.
            using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Both tasks start before either is awaited, so chunks flow to the guest while
            // put-object is still running on the same handle.
            var push = WriteChunksAsync("put-chunk", handle, content, transfer.Token);
            var put = InvokeAsync("put-object", JsonSerializer.Serialize(new { key, handle, etag }), transfer.Token, handle.ToString());
            try
            {
                await CompleteTransferAsync(push, put, transfer, ct => TryCancelAsync(handle, ct)).ConfigureAwait(false);
            }
            catch
            {
                // A failure from either side triggers another bounded cancel of the guest handle,
                // then rethrows the original exception unchanged.
                await BoundedAsync(ct => TryCancelAsync(handle, ct)).ConfigureAwait(false);
                throw;
            }
            // Checked even after a successful transfer. A caller who cancelled still gets the
            // cancelled storage error rather than the result.
            cancellationToken.ThrowIfCancellationRequested();
            return await put.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Catches cancellation from the caller check above or rethrown from the transfer. It
            // cancels the handle again and reports it as the storage Cancelled error, so cancel
            // may be sent several times for one upload.
            await BoundedAsync(ct => TryCancelAsync(handle, ct)).ConfigureAwait(false);
            throw new StorageProviderException(new StorageError.Cancelled(), "cancelled");
        }
        finally
        {
            // Runs on success and on every failure, so the guest handle is released after each
            // upload attempt.
            await BoundedAsync(ct => TryDropAsync(handle, ct)).ConfigureAwait(false);
        }
    }

    public async Task<Stream> GetObjectAsync(string key, CancellationToken cancellationToken = default)
    {
        RejectClaimedKey(key);
        IssueSecrets();
        var raw = await InvokeAsync("get-object", JsonSerializer.Serialize(new { key }), cancellationToken).ConfigureAwait(false);
        // No data is fetched here. The returned stream pulls chunks lazily and drops the handle
        // when it is disposed.
        return OpenReadStream(raw, cancellationToken);
    }

    /// <summary>
    /// Swallows every exception, including the bound's own cancellation. A failing or timed-out
    /// teardown therefore never replaces the exception already propagating.
    /// </summary>
    private static async Task BoundedAsync(Func<CancellationToken, Task> cleanup)
    {
        using var bound = new CancellationTokenSource(CleanupBound);
        try { await cleanup(bound.Token).ConfigureAwait(false); }
        catch { /* bounded — teardown never hangs */ }
    }

    /// <summary>
    /// Awaits the chunk push and the put call together. When either fails first, the transfer token
    /// is cancelled and the guest handle cancelled (bounded), so the other side stops instead of
    /// waiting for chunks or a result that never come; the first failure is rethrown.
    /// </summary>
    private static async Task CompleteTransferAsync(
        Task push,
        Task<string> put,
        CancellationTokenSource transfer,
        Func<CancellationToken, Task> cancelGuest)
    {
        // WhenAny only selects the task that finished first; its outcome is inspected below.
        var first = await Task.WhenAny(push, put).ConfigureAwait(false);
        if (first.IsFaulted || first.IsCanceled)
        {
            transfer.Cancel();
            await BoundedAsync(cancelGuest).ConfigureAwait(false);
            // Waiting for both tasks keeps the other one from running on after this method
            // returns; its exception is discarded.
            try { await Task.WhenAll(push, put).ConfigureAwait(false); } catch { /* the first failure wins */ }
            // Awaiting the finished task rethrows its own exception, or an
            // OperationCanceledException if it was cancelled.
            await first.ConfigureAwait(false);
        }
        // Reached when the first task succeeded. If the other task then fails, its exception
        // surfaces here without the cancel step above, and the caller's catch handles it.
        await Task.WhenAll(push, put).ConfigureAwait(false);
    }

    private async Task<long> OpenUploadAsync(CancellationToken cancellationToken)
    {
        // The guest is expected to reply with an object holding a numeric "handle"; GetInt64
        // throws if it is not a number.
        var raw = await InvokeAsync("open-upload", null, cancellationToken).ConfigureAwait(false);
        // A blank reply parses as an empty object and so ends in the missing-transfer-handle
        // error.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
        if (!document.RootElement.TryGetProperty("handle", out var handle))
        {
            throw new StorageProviderException(new StorageError.Unknown("missing-transfer-handle"), "missing-transfer-handle");
        }
        return handle.GetInt64();
    }

    private async Task WriteChunksAsync(string operation, long handle, Stream content, CancellationToken cancellationToken)
    {
        // Two buffers give one read of look-ahead. The eof flag can then ride on the last data
        // chunk instead of needing an empty trailing call.
        var current = new byte[ChunkBytes];
        var upcoming = new byte[ChunkBytes];
        var read = await content.ReadAsync(current.AsMemory(0, current.Length), cancellationToken).ConfigureAwait(false);
        var currentLen = read;
        // An empty stream still sends one index-0 call with empty data and eof true, so the guest
        // sees the transfer end.
        if (currentLen <= 0)
        {
            await InvokeAsync(operation, JsonSerializer.Serialize(new { handle, index = 0, data = "", eof = true }), cancellationToken, handle.ToString()).ConfigureAwait(false);
            return;
        }
        var index = 0;
        while (true)
        {
            // A stream read may return fewer bytes than requested, so chunk sizes follow the
            // stream's reads and only cap at ChunkBytes.
            read = await content.ReadAsync(upcoming.AsMemory(0, upcoming.Length), cancellationToken).ConfigureAwait(false);
            var nextLen = read;
            var eof = nextLen <= 0;
            // Only the first currentLen bytes are encoded, so stale bytes left from the buffer's
            // earlier use are never sent.
            await InvokeAsync(operation, JsonSerializer.Serialize(new { handle, index, data = Convert.ToBase64String(current.AsSpan(0, currentLen).ToArray()), eof }), cancellationToken, handle.ToString()).ConfigureAwait(false);
            if (eof)
            {
                return;
            }
            (current, upcoming) = (upcoming, current);
            currentLen = nextLen;
            index++;
        }
    }

    private Stream OpenReadStream(string raw, CancellationToken cancellationToken)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
        // A reply without a handle is reported as not found rather than as a parse failure.
        if (!document.RootElement.TryGetProperty("handle", out var handle))
        {
            throw new StorageProviderException(new StorageError.NotFound(), "not-found");
        }
        return new WasmChunkReadStream(this, handle.GetInt64(), cancellationToken);
    }

    /// <summary>
    /// Forward-only stream over a guest read handle. _current holds the latest decoded chunk,
    /// _offset counts bytes already handed out from it, and _index is the next chunk to request.
    /// </summary>
    private sealed class WasmChunkReadStream : Stream
    {
        private readonly WasmStorageProvider _owner;
        private readonly long _handle;
        private readonly CancellationToken _ct;
        private int _offset;
        private int _index;
        private bool _eof;
        /// <summary>
        /// Starting empty makes the first read fetch chunk 0.
        /// </summary>
        private byte[] _current = Array.Empty<byte>();

        public WasmChunkReadStream(WasmStorageProvider owner, long handle, CancellationToken ct)
        {
            _owner = owner;
            _handle = handle;
            _ct = ct;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // The synchronous Read blocks on the async path, using the token captured when the
            // stream was opened.
            return ReadAsync(buffer.AsMemory(offset, count), _ct).AsTask().GetAwaiter().GetResult();
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> destination, CancellationToken cancellationToken = default)
        {
            // Either the token captured at open or the per-call token can cancel a chunk fetch.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(_ct, cancellationToken);
            if (_eof)
            {
                return 0;
            }
            // A new chunk is fetched only when the current one is used up. One read never spans
            // two chunks, so it can return fewer bytes than requested.
            if (_offset >= _current.Length)
            {
                var raw = await _owner.InvokeAsync("get-chunk", JsonSerializer.Serialize(new { handle = _handle, index = _index }), linked.Token, _handle.ToString()).ConfigureAwait(false);
                using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
                // An eof reply ends the stream at once; any data in that reply is not read.
                if (document.RootElement.TryGetProperty("eof", out var eof) && eof.GetBoolean())
                {
                    _eof = true;
                    return 0;
                }
                _current = document.RootElement.TryGetProperty("data", out var data) && data.GetString() is { Length: > 0 } encoded
                    ? Convert.FromBase64String(encoded)
                    : Array.Empty<byte>();
                _offset = 0;
                _index++;
                // Empty or missing data also ends the stream, so a reply lacking the eof flag
                // still terminates reading.
                if (_current.Length == 0)
                {
                    _eof = true;
                    return 0;
                }
            }
            // With a 32768-byte chunk and a 10000-byte destination, successive reads return 10000,
            // 10000, 10000 and 2768 bytes, then the next read fetches the following index.
            var count = Math.Min(destination.Length, _current.Length - _offset);
            _current.AsSpan(_offset, count).CopyTo(destination.Span);
            _offset += count;
            return count;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// Releases the guest handle synchronously within CleanupBound. All errors are ignored so
        /// disposal itself does not throw, and base disposal still runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                using var bound = new CancellationTokenSource(CleanupBound);
                _owner.TryDropAsync(_handle, bound.Token).GetAwaiter().GetResult();
            }
            catch { }
            base.Dispose(disposing);
        }
    }

    public async Task<ListPage> ListObjectsAsync(string? prefix, string? cursor, CancellationToken cancellationToken = default)
    {
        var raw = await InvokeAsync("list-objects", JsonSerializer.Serialize(new { prefix, cursor }), cancellationToken).ConfigureAwait(false);
        // The requested prefix becomes the fallback prefix for items whose reply lacks their own.
        return ParseList(raw, prefix);
    }

    public async Task DeleteObjectAsync(string key, string? etag, CancellationToken cancellationToken = default)
    {
        RejectClaimedKey(key);
        await InvokeAsync("delete-object", JsonSerializer.Serialize(new { key, etag }), cancellationToken).ConfigureAwait(false);
    }

    public Task<string> PutBundleAsync(string name, Stream content, CancellationToken cancellationToken = default) =>
        PutNamedAsync("put-bundle", "name", name, content, cancellationToken);

    public async Task<Stream> GetBundleAsync(string name, CancellationToken cancellationToken = default)
    {
        var raw = await InvokeAsync("get-bundle", JsonSerializer.Serialize(new { name }), cancellationToken).ConfigureAwait(false);
        return OpenReadStream(raw, cancellationToken);
    }

    public async Task<ListPage> ListBundlesAsync(string? cursor, CancellationToken cancellationToken = default)
    {
        var raw = await InvokeAsync("list-bundles", JsonSerializer.Serialize(new { cursor }), cancellationToken).ConfigureAwait(false);
        // Bundle listings have no prefix, so items without one get an empty prefix.
        return ParseList(raw, "");
    }

    public Task DeleteBundleAsync(string name, CancellationToken cancellationToken = default) =>
        InvokeAsync("delete-bundle", JsonSerializer.Serialize(new { name }), cancellationToken);

    public async Task<PublicUrl?> CreatePublicUrlAsync(string key, CancellationToken cancellationToken = default)
    {
        // Each call asks the guest for its descriptor, adding one guest round trip before the
        // gates below.
        var descriptor = await DescribeAsync(cancellationToken).ConfigureAwait(false);
        // The guest must advertise publicUrl (any case), the host grant must allow it, and a set
        // grant account must equal the context account exactly. Each failed gate throws
        // UnauthorizedAccessException before the guest is asked for a URL.
        if (!descriptor.Capabilities.Contains("publicUrl", StringComparer.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("public_url_denied");
        }
        if (!_grant.PublicUrl)
        {
            throw new UnauthorizedAccessException("public_url_denied");
        }
        if (_grant.AccountId is { Length: > 0 } grantAccount && !string.Equals(grantAccount, _context.AccountId, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("provider_account_mismatch");
        }

        // Returns null when the provider yields no URL.
        try
        {
            var raw = await InvokeAsync("public-url", JsonSerializer.Serialize(new { key }), cancellationToken).ConfigureAwait(false);
            // A blank reply or the literal JSON null means the provider has no URL for the key.
            if (string.IsNullOrWhiteSpace(raw) || raw == "null")
            {
                return null;
            }
            using var document = JsonDocument.Parse(raw);
            var url = document.RootElement.TryGetProperty("url", out var urlEl) ? urlEl.GetString() : null;
            // A URL containing secret-like text is refused rather than handed to the caller.
            if (string.IsNullOrWhiteSpace(url) || LooksLikeSecret(url))
            {
                throw new UnauthorizedAccessException("public_url_denied");
            }
            return new PublicUrl(url);
        }
        catch (InvalidOperationException ex) when (ex.Message.Contains("public-url", StringComparison.OrdinalIgnoreCase))
        {
            throw new UnauthorizedAccessException("public_url_denied");
        }
    }

    /// <summary>
    /// Same transfer sequence as PutObjectAsync for a caller-chosen name field, built with a
    /// dictionary so the field name can vary. There is no key screening, and cancellation
    /// propagates as thrown, but the handle is still dropped in the finally block.
    /// </summary>
    private async Task<string> PutNamedAsync(string operation, string nameKey, string name, Stream content, CancellationToken cancellationToken)
    {
        IssueSecrets();
        var handle = await OpenUploadAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var transfer = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var push = WriteChunksAsync("put-chunk", handle, content, transfer.Token);
            var put = InvokeAsync(operation, JsonSerializer.Serialize(new Dictionary<string, object?> { [nameKey] = name, ["handle"] = handle }), transfer.Token, handle.ToString());
            try
            {
                await CompleteTransferAsync(push, put, transfer, ct => TryCancelAsync(handle, ct)).ConfigureAwait(false);
            }
            catch
            {
                await BoundedAsync(ct => TryCancelAsync(handle, ct)).ConfigureAwait(false);
                throw;
            }
            return await put.ConfigureAwait(false);
        }
        finally
        {
            await BoundedAsync(ct => TryDropAsync(handle, ct)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Single route to the guest for every operation. The caller token is linked with the
    /// registration token, so ending the extension registration cancels in-flight calls; cancel and
    /// drop pass ignoreRegistration so teardown still runs afterward.
    /// </summary>
    private async Task<string> InvokeAsync(string operation, string? payload, CancellationToken cancellationToken, string? handle = null, bool ignoreRegistration = false)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            ignoreRegistration ? CancellationToken.None : _context.RegistrationToken);
        var (session, bundle) = await OpenSessionAsync(linked.Token).ConfigureAwait(false);
        // Each invocation gets its own session from the supervisor, which is disposed after the
        // call.
        using (session)
        {
            IProviderInvocationContextLease? providerContextLease = null;
            try
            {
                if (_binding.ProviderInvocationContextIssuer is { } issuer)
                {
                    // The provider context is a copy of the execution context with identity fields
                    // overwritten from the binding, so those values come from the installation
                    // rather than the caller.
                    var providerContext = _context with { IdentitySource = "host", ExtensionId = _binding.PackageId, PackageDigest = _binding.Digest, ContributionId = _binding.ContributionId };
                    providerContextLease = await issuer.AcquireAsync(AccountBundle(bundle) ?? CapabilityBundle.Empty, providerContext, linked.Token).ConfigureAwait(false);
                    // A zero or negative generation aborts the call. Its message matches no
                    // MapFailure keyword, so it surfaces as the Unknown storage error.
                    if (providerContextLease.CapabilityGrantGeneration <= 0)
                    {
                        throw new InvalidOperationException("provider_context_generation_invalid");
                    }
                }
                // AccountBundle runs again here, repeating the account authorization for the
                // bundle that reaches the guest.
                return await session.InvokeStorageAsync(operation, linked.Token, payload, handle, HostInvoke(providerContextLease), AccountBundle(bundle)).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex)
            {
                throw MapFailure(ex);
            }
            finally
            {
                // The lease is released after the guest call, whether it succeeded or failed.
                if (providerContextLease is not null)
                {
                    await providerContextLease.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
    }

    private async Task TryCancelAsync(long handle, CancellationToken cancellationToken)
    {
        // Failures are swallowed so teardown never masks the error being reported.
        try { await InvokeAsync("cancel", JsonSerializer.Serialize(new { handle }), cancellationToken, handle.ToString(), ignoreRegistration: true).ConfigureAwait(false); }
        catch { /* best-effort */ }
    }

    private async Task TryDropAsync(long handle, CancellationToken cancellationToken)
    {
        // Same best-effort pattern as TryCancelAsync, used to release the handle after uploads and
        // when a read stream is disposed.
        try { await InvokeAsync("drop", JsonSerializer.Serialize(new { handle }), cancellationToken, handle.ToString(), ignoreRegistration: true).ConfigureAwait(false); }
        catch { /* best-effort */ }
    }

    private async Task<(ExtensionHostSession Session, CapabilityBundle? Bundle)> OpenSessionAsync(CancellationToken cancellationToken)
    {
        // Identity, then entitlement, then bundle, then session. Every guest call re-runs these
        // checks instead of caching them.
        EnsureInstalledWasmAuthority();
        await EnsureEntitledAsync(cancellationToken).ConfigureAwait(false);
        var bundle = await ResolveBundleAsync(cancellationToken).ConfigureAwait(false);
        var session = await _binding.Supervisor.GetSessionAsync(
            _context.AccountId,
            _context.SessionId,
            _binding.PackageId,
            _binding.PackageVersion,
            cancellationToken,
            bundle).ConfigureAwait(false);
        return (session, bundle);
    }

    private async Task<CapabilityBundle?> ResolveBundleAsync(CancellationToken cancellationToken)
    {
        // Without a resolver or a binding bundle, the binding bundle (possibly null) is used as
        // is.
        if (_binding.Capabilities is not { } resolver || _binding.Bundle is null)
        {
            return _binding.Bundle;
        }
        return await resolver.ResolveAsync(_context, new InstalledCapabilityTemplate(_binding.PackageId, _binding.Digest, _binding.ContributionId, _binding.Bundle, _binding.InstallAccepted), cancellationToken).ConfigureAwait(false);
    }

    private async Task EnsureEntitledAsync(CancellationToken cancellationToken)
    {
        if (!await _binding.Entitlement.IsEntitledAsync(_context, _binding.PackageId, _binding.Digest, _binding.ContributionId, cancellationToken).ConfigureAwait(false))
        {
            throw new UnauthorizedAccessException("application-not-entitled");
        }
    }

    private CapabilityBundle? AccountBundle(CapabilityBundle? resolved)
    {
        EnsureInstalledWasmAuthority();
        // Fallback order is the resolved bundle, then the binding bundle, then the supervisor
        // default; null when none exists.
        var policy = resolved ?? _binding.Bundle ?? _binding.Supervisor.DefaultBundle;
        if (policy is null)
        {
            return null;
        }
        // A bundle that does not authorize the context account stops the call with an access error
        // instead of being sent.
        if (!InvokeContextIdentity.BundleAuthorizesAccount(policy, _context.AccountId))
        {
            throw new UnauthorizedAccessException("capability-account-denied");
        }
        // The bundle passed on is narrowed to the context account.
        return policy.ForAccount(_context.AccountId);
    }

    private InvokeContextMessage HostInvoke(IProviderInvocationContextLease? providerContextLease)
    {
        EnsureInstalledWasmAuthority();
        // Merged handles include the secret handle from the most recent IssueSecrets.
        var handles = MergeResourceHandles();
        return new InvokeContextMessage
        {
            // Every field here comes from the host-side execution context
            // and binding, never from object content.
            IdentitySource = "host",
            ExtensionId = _binding.PackageId,
            AccountId = _context.AccountId,
            ContributionId = _binding.ContributionId,
            PackageDigest = _binding.Digest,
            ProviderAccountId = string.IsNullOrWhiteSpace(_lease.Scope) ? null : _lease.Scope,
            CallingApplicationId = _context.CallingApplicationId,
            CallingPrincipalKind = _context.CallingPrincipalKind,
            CallingPrincipalId = _context.CallingPrincipalId,
            InvocationKind = _context.InvocationKind,
            SessionId = _context.SessionId,
            InvocationId = _context.InvocationId,
            ProviderContextJson = providerContextLease?.ProviderContextJson,
            CapabilityGrantGeneration = providerContextLease?.CapabilityGrantGeneration ?? _context.CapabilityGrantGeneration,
            ResourceHandles = handles,
            NativeServiceHandles = _context.NativeServiceHandles.Count == 0
                ? null
                : new Dictionary<string, string>(_context.NativeServiceHandles, StringComparer.Ordinal),
            Budgets = _binding.Supervisor.DefaultBudgets,
        };
    }

    private void EnsureInstalledWasmAuthority()
    {
        // The context must carry a complete installed identity whose package id, digest and
        // contribution id equal the binding's exactly.
        if (!_context.HasCompleteInstalledNativeServiceIdentity
            || !string.Equals(_context.ExtensionId, _binding.PackageId, StringComparison.Ordinal)
            || !string.Equals(_context.PackageDigest, _binding.Digest, StringComparison.Ordinal)
            || !string.Equals(_context.ContributionId, _binding.ContributionId, StringComparison.Ordinal))
        {
            throw new MissingInstalledWasmIdentityException();
        }
        // When a broker is present, it must still consider this package and digest authoritative;
        // otherwise the call fails with authorization-ticket-stale.
        if (_binding.Supervisor.Broker is { } broker && !broker.IsAuthoritative(_binding.PackageId, _binding.Digest))
        {
            throw new InvalidOperationException("authorization-ticket-stale");
        }
    }

    // Issue a broker lease for the bound secret. A value that is already a
    // `pcl_…` handle is used as is; secret references are skipped.
    private void IssueSecrets()
    {
        EnsureInstalledWasmAuthority();
        // Only an ExtensionCapabilityBroker can issue leases. Otherwise this returns early and
        // leaves _issuedSecretHandle as it was.
        if (_binding.Supervisor.Broker is not ExtensionCapabilityBroker broker)
        {
            return;
        }
        // Defaults to "oauth", matching the default in MergeResourceHandles so both use the same
        // entry name.
        var secretName = string.IsNullOrWhiteSpace(_binding.SecretHandle) ? "oauth" : _binding.SecretHandle;
        // A missing, blank or reference-style value clears any earlier handle, so no stale secret
        // handle is sent.
        if (!_lease.TryGet(secretName, out var value) || string.IsNullOrWhiteSpace(value) || LooksLikeSecretRef(value))
        {
            _issuedSecretHandle = null;
            return;
        }
        if (value.StartsWith("pcl_", StringComparison.Ordinal))
        {
            _issuedSecretHandle = value;
            return;
        }
        var receipt = broker.Secrets.Issue(new SecretLeaseRequest
        {
            PackageId = _binding.PackageId,
            AccountId = _context.AccountId,
            SecretName = secretName,
            Value = value,
            Digest = _binding.Digest,
            ContributionId = _binding.ContributionId,
            ProviderAccountId = string.IsNullOrWhiteSpace(_lease.Scope) ? null : _lease.Scope,
            ApplicationId = _context.CallingApplicationId,
            PrincipalId = _context.CallingPrincipalId,
            SessionId = _context.SessionId,
            InvocationId = _context.InvocationId,
        });
        // Only the broker's handle is kept; the raw secret value is not put into the invoke
        // context.
        _issuedSecretHandle = receipt.Handle;
    }

    private Dictionary<string, string>? MergeResourceHandles()
    {
        // Binding-time handles lose to context handles; reserved handles are
        // dropped, and the issued lease handle wins for the secret name.
        var merged = new Dictionary<string, string>(StringComparer.Ordinal);
        // Example: bundle handles {a: x, oauth: y}, context handles {a: z} and issued handle h
        // give {a: z, oauth: h}, assuming none are reserved.
        var bundleHandles = (_binding.Bundle ?? _binding.Supervisor.DefaultBundle)?.ResourceHandles;
        if (bundleHandles is not null)
        {
            foreach (var pair in bundleHandles)
            {
                if (!SecretLeaseStore.IsReservedHandle(pair.Value))
                {
                    merged[pair.Key] = pair.Value;
                }
            }
        }
        foreach (var pair in _context.ResourceHandles)
        {
            if (!SecretLeaseStore.IsReservedHandle(pair.Value))
            {
                merged[pair.Key] = pair.Value;
            }
        }
        var secretName = string.IsNullOrWhiteSpace(_binding.SecretHandle) ? "oauth" : _binding.SecretHandle;
        if (!string.IsNullOrWhiteSpace(_issuedSecretHandle))
        {
            merged[secretName] = _issuedSecretHandle!;
        }
        // An empty merge is sent as null rather than an empty map.
        return merged.Count == 0 ? null : merged;
    }

    public async Task<(int MaxBufferedBytes, int MaxBufferedChunks, int LiveTransfers)> ReadTransferStatsAsync(CancellationToken cancellationToken = default)
    {
        // Missing fields read as zero instead of throwing.
        var raw = await InvokeAsync("transfer-stats", null, cancellationToken).ConfigureAwait(false);
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(raw) ? "{}" : raw);
        return (
            document.RootElement.TryGetProperty("maxBufferedBytes", out var bytes) ? bytes.GetInt32() : 0,
            document.RootElement.TryGetProperty("maxBufferedChunks", out var chunks) ? chunks.GetInt32() : 0,
            document.RootElement.TryGetProperty("liveTransfers", out var live) ? live.GetInt32() : 0
        );
    }

    private static StorageDescriptor ParseDescriptor(string json)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var element = document.RootElement;
        var capabilities = new List<string>();
        if (element.TryGetProperty("capabilities", out var caps) && caps.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in caps.EnumerateArray())
            {
                // Null and empty capability strings are skipped.
                if (item.GetString() is { Length: > 0 } value)
                {
                    capabilities.Add(value);
                }
            }
        }
        // Missing or null id, name and version fall back to fixed default values.
        return new StorageDescriptor(
            element.TryGetProperty("id", out var id) ? id.GetString() ?? "compat-memory" : "compat-memory",
            element.TryGetProperty("name", out var name) ? name.GetString() ?? "Compat Memory" : "Compat Memory",
            element.TryGetProperty("version", out var version) ? version.GetString() ?? "1.0.0" : "1.0.0",
            capabilities);
    }

    private static ConfigurationReport ParseReport(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
            // A missing "valid" property counts as invalid.
            var valid = document.RootElement.TryGetProperty("valid", out var validEl) && validEl.GetBoolean();
            var diagnostics = new List<string>();
            if (document.RootElement.TryGetProperty("diagnostics", out var diags) && diags.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in diags.EnumerateArray())
                {
                    if (item.GetString() is { Length: > 0 } value)
                    {
                        diagnostics.Add(value);
                    }
                }
            }
            return new ConfigurationReport(valid, diagnostics);
        }
        catch (JsonException)
        {
            return new ConfigurationReport(false, new[] { "config_json_invalid" });
        }
    }

    private static ListPage ParseList(string json, string? prefix)
    {
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(json) ? "{}" : json);
        var items = new List<ObjectMeta>();
        if (document.RootElement.TryGetProperty("items", out var lst) && lst.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in lst.EnumerateArray())
            {
                var key = item.TryGetProperty("key", out var keyEl) ? keyEl.GetString() ?? "" : "";
                items.Add(new ObjectMeta(
                    key,
                    item.TryGetProperty("prefix", out var pref) ? pref.GetString() ?? prefix! : prefix!,
                    item.TryGetProperty("contentType", out var ct) ? ct.GetString() ?? "application/octet-stream" : "application/octet-stream",
                    item.TryGetProperty("size", out var sz) && sz.ValueKind == JsonValueKind.Number && sz.TryGetUInt64(out var size) ? size : 0UL,
                    item.TryGetProperty("etag", out var et) && et.ValueKind == JsonValueKind.String ? et.GetString() : null,
                    item.TryGetProperty("updatedAt", out var up) && up.ValueKind == JsonValueKind.Number && up.TryGetUInt64(out var ts) ? ts : null));
            }
        }
        var cursor = document.RootElement.TryGetProperty("nextCursor", out var cur) ? cur.GetString() : null;
        return new ListPage(items, cursor);
    }

    private static Exception MapFailure(InvalidOperationException ex)
    {
        // Host failures use HostDenial when present, else Code; other exceptions use their message
        // text.
        var code = ex is ExtensionHostFailureException fault ? fault.HostDenial ?? fault.Code : ex.Message;
        // Checks run in a fixed order and the first substring match wins. For example,
        // "auth-quota-exceeded" maps to Quota, not AuthExpired, and "unauthorized" maps to
        // AuthExpired because it contains "auth".
        if (code.Contains("cancelled", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.Cancelled(), "cancelled");
        }
        if (code.Contains("not-found", StringComparison.OrdinalIgnoreCase) || code.Contains("unknown-stream", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.NotFound(), code);
        }
        if (code.Contains("conflict", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.Conflict(), code);
        }
        if (code.Contains("quota", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.Quota(), code);
        }
        if (code.Contains("throttl", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.Throttled(), code);
        }
        if (code.Contains("integrity", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.Integrity(), code);
        }
        if (code.Contains("auth", StringComparison.OrdinalIgnoreCase))
        {
            return new StorageProviderException(new StorageError.AuthExpired(), code);
        }
        if (code.Contains("public-url", StringComparison.OrdinalIgnoreCase))
        {
            return new UnauthorizedAccessException("public_url_denied");
        }
        // Codes matching no keyword become Unknown, with the code redacted in both the error and
        // the message.
        return new StorageProviderException(new StorageError.Unknown("guest", Redact(code)), Redact(code));
    }

    private static void RejectClaimedKey(string key)
    {
        // Keys carrying identity field names are refused before any guest call.
        if (ContainsClaimedIdentity(key))
        {
            throw new StorageProviderException(new StorageError.Unknown("forged_identity"), "forged_identity");
        }
    }

    /// <summary>
    /// Ordinal substring test, so the match is case-sensitive. "accountId" counts only when quoted,
    /// while the other two names match anywhere; null or empty never matches.
    /// </summary>
    private static bool ContainsClaimedIdentity(string? value) =>
        !string.IsNullOrEmpty(value)
        && (value.Contains("\"accountId\"", StringComparison.Ordinal)
            || value.Contains("claimedAccount", StringComparison.Ordinal)
            || value.Contains("callingApplicationId", StringComparison.Ordinal));

    /// <summary>
    /// Substring heuristics: "Bearer " is case-sensitive and includes its trailing space, while the
    /// other markers ignore case.
    /// </summary>
    private static bool LooksLikeSecret(string? value) =>
        !string.IsNullOrEmpty(value)
        && (value.Contains("sk-", StringComparison.OrdinalIgnoreCase)
            || value.Contains("Bearer ", StringComparison.Ordinal)
            || value.Contains("access_token", StringComparison.OrdinalIgnoreCase)
            || value.Contains("token=", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Case-insensitive prefix test; a matching value is treated as a reference, and IssueSecrets
    /// issues no lease for it.
    /// </summary>
    private static bool LooksLikeSecretRef(string value) =>
        value.StartsWith("secret-ref:", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("secret:", StringComparison.OrdinalIgnoreCase)
        || value.StartsWith("host:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A message with any secret marker becomes provider_error; otherwise it is cut to 200
    /// characters, so a 250-character message keeps its first 200.
    /// </summary>
    private static string Redact(string message) =>
        LooksLikeSecret(message) ? "provider_error" : (message.Length <= 200 ? message : message[..200]);
}
