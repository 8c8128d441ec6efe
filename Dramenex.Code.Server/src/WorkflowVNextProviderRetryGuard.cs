/*
 * Wraps an IHttpClientFactory so that every client it creates sends through a handler that must
 * first claim the factory's current round. BeginProviderRound opens numbered rounds up to the
 * configured limit of 1 to 32. Each round lets exactly one send through, and the round counters
 * are shared by all clients from one factory instance. Until the first round is opened, every send
 * is refused. A permitted send copies the request, buffers its body, and forwards it to the client
 * from the wrapped factory.
 */
using System.Security.Cryptography;

namespace Dramenex.Code.Server;

/// <summary>
/// Allows at most one provider request per provider round, for a bounded number
/// of rounds. Requests outside an open round are stopped before they leave the process.
/// </summary>
internal sealed class WorkflowVNextProviderHttpClientFactory : IHttpClientFactory
{
    private IHttpClientFactory inner;
    /// <summary>
    /// Counts every BeginProviderRound call, including refused ones, because the increment happens
    /// before the limit check.
    /// </summary>
    private int startedRounds;
    /// <summary>
    /// Zero means no round has been opened yet, and TryStartRequest refuses while it is zero.
    /// </summary>
    private int activeRound;
    /// <summary>
    /// Round number that most recently got a send; a round is used up once this equals activeRound.
    /// </summary>
    private int lastSentRound;
    private readonly int requestLimit;

    public WorkflowVNextProviderHttpClientFactory(IHttpClientFactory innerFactory, int maxRequests = 1)
    {
        inner = innerFactory;
        requestLimit = ValidateRequestLimit(maxRequests);
    }

    public HttpClient CreateClient(string name)
    {
        var client = inner.CreateClient(name);
        // The wrapped client is owned by the handler and disposed with it; its settings are copied
        // so relative URIs and timeouts behave as they did on the wrapped client.
        return new HttpClient(new SingleRequestHandler(client, this), disposeHandler: true)
        {
            BaseAddress = client.BaseAddress,
            Timeout = client.Timeout,
            DefaultRequestVersion = client.DefaultRequestVersion,
            DefaultVersionPolicy = client.DefaultVersionPolicy
        };
    }

    /// <summary>
    /// Grants exactly one sendable request. A workflow retry must create a new
    /// round; equal request bytes are intentionally not treated as safe retries.
    /// </summary>
    public void BeginProviderRound()
    {
        // With a limit of 2, calls return rounds 1 and 2 and the third gets 3 and throws; the
        // counter keeps rising, so every later call also throws.
        var round = Interlocked.Increment(ref startedRounds);
        if (round > requestLimit)
            throw new WorkflowVNextProviderRetryBlockedException();
        // Concurrent calls can publish their round numbers in either order, so the active round is
        // whichever write lands last.
        Volatile.Write(ref activeRound, round);
    }

    private bool TryStartRequest()
    {
        var round = Volatile.Read(in activeRound);
        if (round == 0)
            return false;
        while (true)
        {
            var current = Volatile.Read(in lastSentRound);
            if (current == round)
                return false;
            // Compare-exchange claims the round only if no other send changed lastSentRound
            // meanwhile; on a lost race the loop re-reads, sees the round taken and refuses.
            if (Interlocked.CompareExchange(ref lastSentRound, round, current) == current)
                return true;
        }
    }

    private static int ValidateRequestLimit(int limit)
    {
        if (limit is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(limit));
        return limit;
    }

    private sealed class SingleRequestHandler(HttpClient inner, WorkflowVNextProviderHttpClientFactory owner) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The round is claimed before the body is read, so a send that later fails or is
            // cancelled still uses up its round.
            if (!owner.TryStartRequest())
                throw new WorkflowVNextProviderRetryBlockedException();
            return SendOnceAsync(request, cancellationToken);
        }

        private async Task<HttpResponseMessage> SendOnceAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The wrapped client gets a new message built from the caller's one, with headers,
            // options and version carried over.
            using var copy = new HttpRequestMessage(request.Method, request.RequestUri)
            {
                Version = request.Version,
                VersionPolicy = request.VersionPolicy
            };

            foreach (var header in request.Headers)
                copy.Headers.TryAddWithoutValidation(header.Key, header.Value);
            foreach (var option in request.Options)
                copy.Options.Set(new HttpRequestOptionsKey<object?>(option.Key), option.Value);

            if (request.Content is not null)
            {
                // The whole body is read into memory here so the copy holds a plain byte array.
                var bytes = await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
                copy.Content = new ByteArrayContent(bytes);
                foreach (var header in request.Content.Headers)
                    copy.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }

            // ResponseHeadersRead returns once headers arrive, so the caller gets a response whose
            // body may still be streaming.
            return await inner.SendAsync(copy, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }
}

internal sealed class WorkflowVNextProviderRetryBlockedException()
    : InvalidOperationException("workflow_provider_retry_blocked");
