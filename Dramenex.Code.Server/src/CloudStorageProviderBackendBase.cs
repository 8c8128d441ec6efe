/*
 * Implements the shared HTTP plumbing for cloud storage backends. Replication bundle calls (put,
 * get, list, delete) turn a bundle id into a key under the "replication/" prefix and hand it to
 * abstract object operations that each provider implements. Providers use the protected helpers to
 * attach a bearer token, build sanitized keys, send requests with a bounded retry on throttling
 * and gateway errors, and turn failed responses into a StorageProviderException carrying a
 * classified StorageError. A download returns a stream that owns its HTTP response, so the
 * connection is released when the caller disposes that stream.
 */
using System.Net.Http.Headers;
using Dramenex.Roaming;

namespace Dramenex.Code.Server;

internal abstract class CloudStorageProviderBackendBase : IStorageProviderBackend, IReplicationBackend, IPublicUrlStorageBackend, IPagedStorageProviderBackend
{
    protected const string RootFolder = "Dramenex";
    /// <summary>
    /// Asked for a token on every AuthorizeAsync call, and each retry attempt calls it again, so
    /// whatever the source returns at that moment is used.
    /// </summary>
    private readonly StorageOAuthTokenSource tokens;

    protected CloudStorageProviderBackendBase(string providerId, StorageOAuthTokenSource tokens)
    {
        this.tokens = tokens;
        ProviderId = providerId;
        // The set is case-insensitive and holds the same four entries for every subclass.
        Capabilities = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "replication",
            "publicUrl",
            "cloud",
            "highAvailability",
        };
    }

    public string ProviderId { get; }
    public IReadOnlySet<string> Capabilities { get; }

    /// <summary>
    /// Replication uploads always go as octet-stream with no ETag condition.
    /// </summary>
    public Task PutAsync(string bundleId, Stream content, CancellationToken ct) =>
        PutObjectAsync(ReplicationKey(bundleId), content, new StoragePutOptions("application/octet-stream", null, null), ct);

    public Task<Stream?> GetAsync(string bundleId, CancellationToken ct) =>
        GetObjectAsync(ReplicationKey(bundleId), ct);

    public async Task<IReadOnlyList<string>> ListAsync(CancellationToken ct)
    {
        // Bundle ids are recovered by dropping the folder and the extension, so
        // "replication/abc.glxbundle" becomes "abc". The id comes back in its sanitized form, so
        // an id that had characters replaced by '_' in ReplicationKey is listed with the '_'
        // characters.
        var objects = await ListObjectsAsync("replication", ct).ConfigureAwait(false);
        return objects
            .Select(item => Path.GetFileNameWithoutExtension(item.Key.Replace('\\', '/')))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .ToArray();
    }

    public Task DeleteAsync(string bundleId, CancellationToken ct) =>
        DeleteObjectAsync(ReplicationKey(bundleId), ct);

    public abstract Task PutObjectAsync(string key, Stream content, StoragePutOptions options, CancellationToken ct);
    public abstract Task<Stream?> GetObjectAsync(string key, CancellationToken ct);
    public abstract Task<IReadOnlyList<StorageObjectInfo>> ListObjectsAsync(string prefix, CancellationToken ct);
    public abstract Task DeleteObjectAsync(string key, CancellationToken ct);
    public abstract Task<PublicUrlResult> CreatePublicUrlAsync(PublicUrlRequest request, CancellationToken ct);
    public abstract Task<StorageListPage> ListObjectsPageAsync(string prefix, string? cursor, CancellationToken ct);

    protected async Task AuthorizeAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var token = await tokens.GetAccessTokenAsync(ct).ConfigureAwait(false);
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
    }

    /// <summary>
    /// Backslashes count as separators. Each segment is trimmed and then sanitized, and empty
    /// segments are dropped. For example "\\a\\ b //c?" gives "a/b/c_". Input that has no segments
    /// left becomes "object".
    /// </summary>
    protected static string NormalizeKey(string key)
    {
        var normalized = key
            .Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => part.Length > 0)
            .Select(SanitizeSegment)
            .ToArray();
        return normalized.Length == 0 ? "object" : string.Join('/', normalized);
    }

    protected static string FullKey(string key) => RootFolder + "/" + NormalizeKey(key);
    /// <summary>
    /// The id is sanitized as one segment, so "x/y" becomes "replication/x_y.glxbundle" and cannot
    /// reach outside the prefix. RootFolder is added later, by the provider's own FullKey call.
    /// </summary>
    protected static string ReplicationKey(string bundleId) => "replication/" + SanitizeSegment(bundleId) + ".glxbundle";

    protected static string SanitizeSegment(string value)
    {
        // Each character other than a letter, digit, '.', '_', '-' or space becomes '_'. Unicode
        // letters pass through unchanged. Empty or whitespace-only input becomes "item".
        var sanitized = string.Concat(value.Select(c => char.IsLetterOrDigit(c) || c is '.' or '_' or '-' or ' ' ? c : '_'));
        return string.IsNullOrWhiteSpace(sanitized) ? "item" : sanitized.Trim();
    }

    /// <summary>
    /// Takes ownership of the response. A 404 is disposed and gives null, and any other failure
    /// throws through ThrowFailedAsync. On success the response lives on inside the returned
    /// stream.
    /// </summary>
    protected static async Task<Stream?> ReadResponseStreamOrNullAsync(
        HttpResponseMessage response,
        CancellationToken ct)
    {
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            response.Dispose();
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            try
            {
                // ThrowFailedAsync always throws. This catch only makes sure the response is
                // disposed before the exception moves on.
                await ThrowFailedAsync(response, "download", ct).ConfigureAwait(false);
            }
            catch
            {
                response.Dispose();
                throw;
            }
        }

        try
        {
            var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            // The wrapper keeps the response alive until the caller disposes the stream. Disposing
            // only the body would leave the response, and its connection, held open.
            return new HttpResponseBodyStream(response, body);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Read-only, forward-only view of a response body that disposes both the body and its response
    /// exactly once.
    /// </summary>
    private sealed class HttpResponseBodyStream : Stream
    {
        private readonly HttpResponseMessage response;
        private readonly Stream inner;
        /// <summary>
        /// Set from 0 to 1 with Interlocked.Exchange, so repeated or concurrent Dispose and
        /// DisposeAsync calls release the resources only once.
        /// </summary>
        private int disposed;

        public HttpResponseBodyStream(HttpResponseMessage response, Stream inner)
        {
            this.response = response;
            this.inner = inner;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Length is passed through when the body is seekable, even though this wrapper itself
        /// reports CanSeek as false.
        /// </summary>
        public override long Length => inner.CanSeek ? inner.Length : throw new NotSupportedException();
        public override long Position { get => inner.Position; set => throw new NotSupportedException(); }

        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count)
        {
            // A cancelled read releases the response at once instead of waiting for the caller to
            // dispose the stream.
            try { return inner.Read(buffer, offset, count); }
            catch (OperationCanceledException) { Dispose(); throw; }
        }
        public override async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            try { return await inner.ReadAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { Dispose(); throw; }
        }
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            try { return await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) { Dispose(); throw; }
        }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing && Interlocked.Exchange(ref disposed, 1) == 0)
            {
                try
                {
                    inner.Dispose();
                }
                finally
                {
                    // Sits in finally so the response is still disposed if disposing the body
                    // throws.
                    response.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override async ValueTask DisposeAsync()
        {
            if (Interlocked.Exchange(ref disposed, 1) == 0)
            {
                try
                {
                    await inner.DisposeAsync().ConfigureAwait(false);
                }
                finally
                {
                    response.Dispose();
                }
            }
            // Unlike Dispose, this path does not call the base class; it only suppresses
            // finalization.
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Makes up to four attempts and calls createRequest on every attempt, because a sent
    /// HttpRequestMessage cannot be sent again. Only 429, 502 and 503 are retried. The final
    /// response is returned undisposed for the caller to own, with only its headers read.
    /// </summary>
    protected static async Task<HttpResponseMessage> SendWithRetryAsync(
        HttpClient http,
        Func<CancellationToken, Task<HttpRequestMessage>> createRequest,
        CancellationToken ct,
        bool retryTransient = true)
    {
        HttpResponseMessage? last = null;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            // Releases the previous attempt's response, if any, before a new request replaces it.
            last?.Dispose();
            using var request = await createRequest(ct).ConfigureAwait(false);
            last = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            var transient = last.StatusCode is System.Net.HttpStatusCode.TooManyRequests
                or System.Net.HttpStatusCode.BadGateway
                or System.Net.HttpStatusCode.ServiceUnavailable;
            if (!retryTransient || !transient || attempt == 3)
            {
                return last;
            }

            // A Retry-After header wins. Otherwise the wait grows linearly: 200, 400, then 600 ms
            // after attempts 0, 1 and 2.
            var delay = GetRetryDelay(last) ?? TimeSpan.FromMilliseconds(200 * (attempt + 1));
            last.Dispose();
            last = null;
            await Task.Delay(delay, ct).ConfigureAwait(false);
        }
        // Cannot be reached, because attempt 3 always returns.
        throw new InvalidOperationException("Storage retry loop exited unexpectedly.");
    }

    /// <summary>
    /// On success the response is left open for the caller. On failure it is disposed by
    /// ThrowFailedAsync.
    /// </summary>
    protected static async Task EnsureSuccessAsync(HttpResponseMessage response, string operation, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode)
        {
            return;
        }

        await ThrowFailedAsync(response, operation, ct).ConfigureAwait(false);
    }

    protected static async Task ThrowFailedAsync(HttpResponseMessage response, string operation, CancellationToken ct)
    {
        var status = response.StatusCode;
        // Status and retry delay are captured first, because the response is disposed as soon as
        // its body has been read.
        var retryAfter = GetRetryDelay(response);
        string body;
        try
        {
            body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            response.Dispose();
        }
        // Maps status codes to errors. 401 and 403 become AuthExpired, 404 NotFound, 409 and 412
        // Conflict, and 429 Throttled. Anything else becomes Unknown with the redacted body.
        Dramenex.Extensions.Abstractions.Storage.StorageError error = status switch
        {
            System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden =>
                new Dramenex.Extensions.Abstractions.Storage.StorageError.AuthExpired(),
            System.Net.HttpStatusCode.NotFound =>
                new Dramenex.Extensions.Abstractions.Storage.StorageError.NotFound(),
            System.Net.HttpStatusCode.Conflict or System.Net.HttpStatusCode.PreconditionFailed =>
                new Dramenex.Extensions.Abstractions.Storage.StorageError.Conflict(),
            System.Net.HttpStatusCode.TooManyRequests =>
                new Dramenex.Extensions.Abstractions.Storage.StorageError.Throttled(retryAfter.HasValue ? (uint)retryAfter.Value.TotalMilliseconds : null),
            _ =>
                new Dramenex.Extensions.Abstractions.Storage.StorageError.Unknown(operation, Redact(body))
        };
        // The message holds the numeric status and the body, with the same redaction as the error.
        throw new Dramenex.Extensions.Abstractions.Storage.StorageProviderException(error, $"{operation} failed ({(int)status}): {Redact(body)}");
    }

    /// <summary>
    /// Prefers Retry-After's delta; otherwise uses its absolute date minus the current time. The
    /// result is clamped to 0–30000 ms, so a date in the past gives 0 and a 120 s delta gives 30 s.
    /// This also keeps Throttled's uint conversion in range.
    /// </summary>
    private static TimeSpan? GetRetryDelay(HttpResponseMessage response)
    {
        var retryAfter = response.Headers.RetryAfter;
        var delay = retryAfter?.Delta;
        if (!delay.HasValue && retryAfter?.Date is { } date) delay = date - DateTimeOffset.UtcNow;
        return delay is null ? null : TimeSpan.FromMilliseconds(Math.Clamp(delay.Value.TotalMilliseconds, 0, 30000));
    }

    /// <summary>
    /// If the text contains any of the three markers, in any case, the whole body is replaced by
    /// "storage_error". Otherwise it is cut to its first 200 characters.
    /// </summary>
    protected static string Redact(string message) =>
        message.Contains("sk-", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Bearer ", StringComparison.OrdinalIgnoreCase)
            || message.Contains("access_token", StringComparison.OrdinalIgnoreCase)
            ? "storage_error"
            : message.Length > 200 ? message[..200] : message;
}
