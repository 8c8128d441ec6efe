/*
 * Sends model-list and chat-completion requests for one runtime id to a CLIProxy endpoint, either
 * buffering the whole reply or handing it back in chunks. Each call resolves the connection again
 * and checks it before building a request. The connection supplies the base URL and bearer key,
 * while the caller's bytes only become the JSON body. Every call runs under a linked deadline with
 * byte caps on both sides. Timeouts, transport failures, non-success statuses and oversize bodies
 * are mapped onto ManagedCliProxyServiceException codes, while cancellation by the caller surfaces
 * as a plain OperationCanceledException.
 */
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.Json.Nodes;

namespace Dramenex.Daemon.ManagedDependencies;

/// <summary>
/// Host-side execution adapter for one persisted Daemon-managed CLIProxyAPI binding. The owner,
/// runtime id, endpoint, and credentials are copied from the attached service descriptor; the
/// client supplies only the model request. The adapter neither accepts arbitrary local endpoints nor
/// exposes the management endpoint.
/// </summary>
internal sealed class ManagedCliProxyServiceAdapter
{
    /// <summary>
    /// Covers connection resolution, sending and reading the whole body of a buffered call;
    /// StreamDeadline covers the same steps for a stream, including time the consumer spends
    /// between chunks.
    /// </summary>
    internal static readonly TimeSpan RequestDeadline = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan StreamDeadline = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Applied twice: to the caller's payload and again to the body after "stream" has been
    /// rewritten.
    /// </summary>
    internal const int MaximumRequestBytes = 1024 * 1024;
    internal const int MaximumModelsResponseBytes = 1024 * 1024;
    internal const int MaximumCompletionResponseBytes = 4 * 1024 * 1024;
    internal const int MaximumStreamResponseBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Ownership data: the runtime id is passed to the resolver and must match the resolved
    /// connection, while the owner id is only exposed through OwnerId.
    /// </summary>
    private readonly string _runtimeId;
    private readonly string _ownerId;
    private readonly Func<string, CancellationToken, Task<ManagedCliProxyConnection>> _resolveConnection;
    private readonly IHttpClientFactory _httpFactory;

    /// <summary>
    /// Validates only its arguments; no connection is resolved or checked until a request is made.
    /// </summary>
    internal ManagedCliProxyServiceAdapter(
        Func<string, CancellationToken, Task<ManagedCliProxyConnection>> resolveConnection,
        IHttpClientFactory httpFactory,
        string runtimeId,
        string ownerId)
    {
        _resolveConnection = resolveConnection ?? throw new ArgumentNullException(nameof(resolveConnection));
        _httpFactory = httpFactory ?? throw new ArgumentNullException(nameof(httpFactory));
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeId);
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        _runtimeId = runtimeId;
        _ownerId = ownerId;
    }

    internal string RuntimeId => _runtimeId;
    internal string OwnerId => _ownerId;

    internal Task<byte[]> ListModelsAsync(CancellationToken cancellationToken = default) =>
        SendBufferedAsync(ManagedCliProxyServiceOperation.ModelsList, ReadOnlyMemory<byte>.Empty, cancellationToken);

    internal Task<byte[]> ChatCompletionsAsync(ReadOnlyMemory<byte> request, CancellationToken cancellationToken = default) =>
        SendBufferedAsync(ManagedCliProxyServiceOperation.ChatCompletions, request, cancellationToken);

    /// <summary>
    /// Runs lazily as an async iterator, so validation errors, binding errors and the HTTP call all
    /// surface on the first MoveNextAsync rather than here.
    /// </summary>
    internal IAsyncEnumerable<ReadOnlyMemory<byte>> ChatCompletionsStreamAsync(
        ReadOnlyMemory<byte> request,
        CancellationToken cancellationToken = default) => SendStreamAsync(request, cancellationToken);

    private async Task<byte[]> SendBufferedAsync(
        ManagedCliProxyServiceOperation operation,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        // Builds the body before any deadline or resolution, so a malformed request fails without
        // contacting the resolver or the proxy.
        var body = PrepareRequestBody(operation, payload, stream: false);
        // The linked source cancels either when the caller cancels or 30 seconds after this point,
        // whichever comes first.
        using var deadline = CreateDeadline(RequestDeadline, cancellationToken);
        try
        {
            var connection = await ResolveAsync(deadline.Token).ConfigureAwait(false);
            using var request = CreateRequest(connection, operation, body, stream: false);
            using var client = _httpFactory.CreateClient("CliProxyClient");
            // ResponseHeadersRead leaves the body unread, so ReadBoundedAsync can enforce the byte
            // cap instead of HttpClient buffering it first.
            using var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
            EnsureSuccess(response);
            // Model lists are capped at 1 MiB; completions are capped at 4 MiB.
            int maximum = operation == ManagedCliProxyServiceOperation.ModelsList
                ? MaximumModelsResponseBytes
                : MaximumCompletionResponseBytes;
            return await ReadBoundedAsync(response.Content, maximum, deadline.Token)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter separates the two cancellations: if the caller's token is not set, the
            // linked deadline fired, so this becomes DeadlineExceeded. Caller cancellation passes
            // through unchanged.
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.DeadlineExceeded,
                "CLIProxy operation exceeded its host deadline.",
                null,
                ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.RuntimeUnavailable,
                "Managed CLIProxy could not be reached.",
                null,
                ex);
        }
    }

    /// <summary>
    /// C# forbids yield return inside a try that has catch clauses, so setup runs in a first try
    /// with catches and streaming runs in a second try with only finally; client and response are
    /// declared outside to live across both.
    /// </summary>
    private async IAsyncEnumerable<ReadOnlyMemory<byte>> SendStreamAsync(
        ReadOnlyMemory<byte> payload,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        var body = PrepareRequestBody(
            ManagedCliProxyServiceOperation.ChatCompletions,
            payload,
            stream: true);
        using var deadline = CreateDeadline(StreamDeadline, cancellationToken);
        HttpClient? client = null;
        HttpResponseMessage? response = null;
        try
        {
            var connection = await ResolveAsync(deadline.Token).ConfigureAwait(false);
            using var request = CreateRequest(
                connection,
                ManagedCliProxyServiceOperation.ChatCompletions,
                body,
                stream: true);
            client = _httpFactory.CreateClient("CliProxyClient");
            response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token).ConfigureAwait(false);
            EnsureSuccess(response);
            // A declared Content-Length over 16 MiB is rejected before reading; chunked replies
            // have no length and are limited by counting bytes below.
            var length = response.Content.Headers.ContentLength;
            if (length is > MaximumStreamResponseBytes)
            {
                throw new ManagedCliProxyServiceException(
                    ManagedCliProxyServiceErrorCode.ResponseTooLarge,
                    "CLIProxy stream exceeded its response byte budget.");
            }
        }
        catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            response?.Dispose();
            client?.Dispose();
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.DeadlineExceeded,
                "CLIProxy stream exceeded its host deadline.",
                null,
                ex);
        }
        catch (HttpRequestException ex)
        {
            response?.Dispose();
            client?.Dispose();
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.RuntimeUnavailable,
                "Managed CLIProxy stream could not be reached.",
                null,
                ex);
        }
        catch
        {
            // Catch-all for errors such as a failed binding check, a rejected status or an
            // oversize length: it releases what exists and rethrows the original exception.
            response?.Dispose();
            client?.Dispose();
            throw;
        }
        try
        {
            // response is non-null here because the first try either assigned it or threw.
            await using var stream = await OpenResponseStreamAsync(
                response!.Content,
                deadline.Token,
                cancellationToken).ConfigureAwait(false);
            // Rent may return a larger array; ReadStreamChunkAsync only ever fills the first 16
            // KiB.
            byte[] buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
            int transferred = 0;
            try
            {
                while (true)
                {
                    int read = await ReadStreamChunkAsync(
                        stream,
                        buffer,
                        deadline.Token,
                        cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    // With 16 KiB reads the total stays near 16 MiB before the check below throws,
                    // far from int overflow.
                    checked { transferred += read; }
                    // Example: 1024 full reads reach exactly 16,777,216 bytes and are allowed; any
                    // further non-empty read throws. Chunks already yielded stay with the
                    // consumer.
                    if (transferred > MaximumStreamResponseBytes)
                    {
                        throw new ManagedCliProxyServiceException(
                            ManagedCliProxyServiceErrorCode.ResponseTooLarge,
                            "CLIProxy stream exceeded its response byte budget.");
                    }
                    // Copies the chunk because the rented buffer is overwritten by the next read
                    // and returned to the pool afterwards.
                    yield return buffer.AsMemory(0, read).ToArray();
                }
            }
            finally
            {
                // Clearing on return keeps response bytes from reaching the pool's next renter.
                System.Buffers.ArrayPool<byte>.Shared.Return(buffer, true);
            }
        }
        finally
        {
            // Also runs when the consumer stops early and disposes the enumerator, so an abandoned
            // stream still releases its response and client.
            response?.Dispose();
            client?.Dispose();
        }
    }

    /// <summary>
    /// Every failed check maps to the same InvalidBinding error: a null connection, a runtime id
    /// differing by ordinal comparison, a blank API key, or a base URL outside the loopback /v1
    /// shape.
    /// </summary>
    private async Task<ManagedCliProxyConnection> ResolveAsync(CancellationToken cancellationToken)
    {
        var connection = await _resolveConnection(_runtimeId, cancellationToken).ConfigureAwait(false);
        if (connection is null ||
            !string.Equals(connection.RuntimeId, _runtimeId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(connection.ApiKey) ||
            !IsManagedLoopbackV1(connection.BaseUrl))
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.InvalidBinding,
                "Managed CLIProxy runtime/owner binding is unavailable or invalid.");
        }
        return connection;
    }

    private static HttpRequestMessage CreateRequest(
        ManagedCliProxyConnection connection,
        ManagedCliProxyServiceOperation operation,
        byte[]? body,
        bool stream)
    {
        var method = operation == ManagedCliProxyServiceOperation.ModelsList
            ? HttpMethod.Get : HttpMethod.Post;
        string path = operation == ManagedCliProxyServiceOperation.ModelsList
            ? "models" : "chat/completions";
        var request = new HttpRequestMessage(method, new Uri(new Uri(
            connection.BaseUrl.TrimEnd('/') + "/"), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", connection.ApiKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(
            stream ? "text/event-stream" : "application/json"));
        // Only the model list passes a null body, so its GET carries no content.
        if (body is not null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
        }
        return request;
    }

    /// <summary>
    /// For the model list, returns null and requires an empty payload. For chat, returns the
    /// caller's JSON object with "stream" forced to match the endpoint used, so a client cannot
    /// switch a buffered call into streaming or back.
    /// </summary>
    private static byte[]? PrepareRequestBody(
        ManagedCliProxyServiceOperation operation,
        ReadOnlyMemory<byte> payload,
        bool stream)
    {
        if (operation == ManagedCliProxyServiceOperation.ModelsList)
        {
            if (!payload.IsEmpty)
            {
                throw new ManagedCliProxyServiceException(
                    ManagedCliProxyServiceErrorCode.InvalidRequest,
                    "models.list does not accept a request body.");
            }
            return null;
        }
        // Empty payloads are InvalidRequest; payloads over 1 MiB are RequestTooLarge.
        if (payload.Length is 0 or > MaximumRequestBytes)
        {
            throw new ManagedCliProxyServiceException(
                payload.Length > MaximumRequestBytes
                    ? ManagedCliProxyServiceErrorCode.RequestTooLarge
                    : ManagedCliProxyServiceErrorCode.InvalidRequest,
                "chat.completions request body is empty or exceeds its byte budget.");
        }
        try
        {
            // A JSON literal null parses to a null node and fails this pattern, as do arrays and
            // scalars.
            if (JsonNode.Parse(payload.Span) is not JsonObject request)
            {
                throw new ManagedCliProxyServiceException(
                    ManagedCliProxyServiceErrorCode.InvalidRequest,
                    "chat.completions request must be a JSON object.");
            }
            request["stream"] = stream;
            byte[] result = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(request);
            // Rewriting can grow the body, for example when "stream" was absent, so a payload just
            // under 1 MiB can exceed the cap after serialization.
            if (result.Length > MaximumRequestBytes)
            {
                throw new ManagedCliProxyServiceException(
                    ManagedCliProxyServiceErrorCode.RequestTooLarge,
                    "chat.completions request body exceeds its byte budget.");
            }
            return result;
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.InvalidRequest,
                "chat.completions request is not valid JSON.",
                null,
                ex);
        }
    }

    /// <summary>
    /// The timer starts at creation, and the caller must dispose the returned source to release the
    /// link to the caller's token.
    /// </summary>
    private static CancellationTokenSource CreateDeadline(TimeSpan timeout, CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(timeout);
        return source;
    }

    /// <summary>
    /// Wrapped in its own method so reads inside the yielding loop get the same deadline and
    /// transport error mapping that the setup catch clauses provide.
    /// </summary>
    private static async Task<int> ReadStreamChunkAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken deadlineToken,
        CancellationToken callerToken)
    {
        try
        {
            return await stream.ReadAsync(buffer.AsMemory(0, 16 * 1024), deadlineToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!callerToken.IsCancellationRequested)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.DeadlineExceeded,
                "CLIProxy stream exceeded its host deadline.",
                null,
                ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.RuntimeUnavailable,
                "Managed CLIProxy stream was interrupted.",
                null,
                ex);
        }
    }

    /// <summary>
    /// Separate for the same reason as ReadStreamChunkAsync: the yielding try cannot catch, so
    /// opening the stream maps its errors here.
    /// </summary>
    private static async Task<Stream> OpenResponseStreamAsync(
        HttpContent content,
        CancellationToken deadlineToken,
        CancellationToken callerToken)
    {
        try
        {
            return await content.ReadAsStreamAsync(deadlineToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!callerToken.IsCancellationRequested)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.DeadlineExceeded,
                "CLIProxy stream exceeded its host deadline.",
                null,
                ex);
        }
        catch (HttpRequestException ex)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.RuntimeUnavailable,
                "Managed CLIProxy stream could not be read.",
                null,
                ex);
        }
    }

    /// <summary>
    /// Only the status code travels in the exception; the rejected response body is never read.
    /// </summary>
    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.UpstreamRejected,
                "CLIProxy rejected the host service operation.",
                (int)response.StatusCode);
        }
    }

    /// <summary>
    /// Enforces the cap twice: against a declared Content-Length before reading, and against the
    /// running total before each write, so the buffer never grows past maximumBytes.
    /// </summary>
    private static async Task<byte[]> ReadBoundedAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        var length = content.Headers.ContentLength;
        if (length is not null && length.Value > maximumBytes)
        {
            throw new ManagedCliProxyServiceException(
                ManagedCliProxyServiceErrorCode.ResponseTooLarge,
                "CLIProxy response exceeded its byte budget.");
        }

        await using var stream = await content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // Initial capacity example: Content-Length 200 gives 200; no header gives 16384. A
        // declared length never exceeds maximumBytes at this point, so the checked cast fits in
        // int.
        using var buffered = new MemoryStream(Math.Min(
            maximumBytes,
            checked((int)(content.Headers.ContentLength ?? 16 * 1024))));
        byte[] chunk = System.Buffers.ArrayPool<byte>.Shared.Rent(16 * 1024);
        try
        {
            while (true)
            {
                // Reads up to the rented array's full length, which may be more than 16 KiB.
                int read = await stream.ReadAsync(chunk.AsMemory(0, chunk.Length), cancellationToken)
                    .ConfigureAwait(false);
                // End of stream returns a copy of exactly the bytes read; an empty body yields an
                // empty array.
                if (read == 0) return buffered.ToArray();
                if (buffered.Length + read > maximumBytes)
                {
                    throw new ManagedCliProxyServiceException(
                        ManagedCliProxyServiceErrorCode.ResponseTooLarge,
                        "CLIProxy response exceeded its byte budget.");
                }
                await buffered.WriteAsync(chunk.AsMemory(0, read), cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        finally
        {
            System.Buffers.ArrayPool<byte>.Shared.Return(chunk, true);
        }
    }
    private static bool IsManagedLoopbackV1(string baseUrl)
    {
        // The endpoint must be plain HTTP on the IPv4 loopback address with an explicit port and
        // terminate at the OpenAI-compatible /v1 namespace, not the sibling management-control plane.
        // Credentials, default ports, queries and fragments are fail-closed.
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp ||
            uri.Port is < 1 or > 65_535 ||
            uri.IsDefaultPort ||
            !string.IsNullOrEmpty(uri.UserInfo) ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment) ||
            !string.Equals(uri.AbsolutePath.TrimEnd('/'), "/v1", StringComparison.Ordinal) ||
            !System.Net.IPAddress.TryParse(uri.Host, out var address))
        {
            return false;
        }
        return System.Net.IPAddress.IsLoopback(address) &&
               address.Equals(System.Net.IPAddress.Loopback);
    }

}
