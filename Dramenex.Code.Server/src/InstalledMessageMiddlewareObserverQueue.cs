/*
 * Queues optional message-middleware observer work in a bounded in-memory channel and runs it on a
 * fixed pool of background workers, reporting each outcome to the result sink. EnqueueAsync checks
 * the request size, gives the work its own invocation id and an empty resource-handle map, and
 * stamps the enqueue time. When the channel is full it fails at once instead of waiting. Each
 * worker prepares and invokes the guest under linked cancellation from host shutdown, contribution
 * revocation, a 60-second age limit and a per-call timeout. It then rejects any text patches and
 * accepts only a bounded observation that contains no strings, and it produces one audit entry for
 * the sink whether the work succeeded or failed.
 */
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.Extensions.Abstractions.Context;
using Dramenex.Extensions.Abstractions.Middleware;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dramenex.Code.Server;

internal sealed class InstalledMessageMiddlewareObserverQueue(
    IMessageMiddlewareGuestInvoker invoker,
    IMessageMiddlewareResultSink resultSink,
    ILogger<InstalledMessageMiddlewareObserverQueue> logger,
    TimeProvider? timeProvider = null)
    : BackgroundService, IMessageMiddlewareObserverQueue
{
    /// <summary>
    /// With FullMode Wait, TryWrite returns false once 128 items are queued rather than blocking,
    /// which is what EnqueueAsync relies on to fail fast.
    /// </summary>
    private const int Capacity = 128;
    private const int WorkerCount = 4;
    /// <summary>
    /// Age is measured from the enqueue timestamp, so time spent waiting in the queue counts
    /// against the same 60 seconds as time spent running.
    /// </summary>
    private static readonly TimeSpan MaximumObserverWorkAge = TimeSpan.FromSeconds(60);
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Any request thread may write and all four workers read the same channel, so neither
    /// single-reader nor single-writer mode can be used.
    /// </summary>
    private readonly Channel<ObserverWork> _channel = Channel.CreateBounded<ObserverWork>(
        new BoundedChannelOptions(Capacity) { FullMode = BoundedChannelFullMode.Wait, SingleReader = false, SingleWriter = false, AllowSynchronousContinuations = false });

    public ValueTask EnqueueAsync(InstalledMessageMiddleware contribution, MessageMiddlewareOperation operation, JsonElement request, ExtensionExecutionContext context, CancellationToken cancellationToken)
    {
        // The caller's token is only checked here; once the work is written, it no longer follows
        // that token.
        cancellationToken.ThrowIfCancellationRequested();
        var requestBytes = Encoding.UTF8.GetByteCount(request.GetRawText());
        // The limit is MaximumBytes clamped to 1..131072 and compared with the UTF-8 byte count of
        // the raw JSON: MaximumBytes 0 allows 1 byte, and 500000 allows 131072.
        if (requestBytes > Math.Clamp(contribution.MaximumBytes, 1, 128 * 1024))
        {
            throw new InvalidOperationException("middleware_request_too_large");
        }

        // An existing invocation id is kept; otherwise a new 32-hex-digit Guid is generated.
        var observerContext = context with
        {
            // Observer work owns its resource scope independently of the
            // host request, but retains the exact typed contribution and
            // operation identity used for the allowlist check.
            InvocationId = context.InvocationId ?? Guid.NewGuid().ToString("N"),
            ResourceHandles = new Dictionary<string, string>(StringComparer.Ordinal),
        };
        // Clone detaches the request from the caller's JsonDocument so it stays readable after the
        // caller returns.
        var item = new ObserverWork(contribution, operation, request.Clone(), observerContext,
            _timeProvider.GetTimestamp());
        // The item is dropped, and the caller gets both the log entry and a queue-full exception.
        if (!_channel.Writer.TryWrite(item))
        {
            logger.LogWarning("Message middleware observer queue is full; dropping optional observer {PackageId}/{ContributionId} at {Operation}.",
                contribution.PackageId, contribution.ContributionId, operation);
            throw new MessageMiddlewareObserverQueueFullException();
        }
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Four ProcessAsync loops share one channel reader, so each item is handled by exactly one
    /// worker.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
        => Task.WhenAll(Enumerable.Range(0, WorkerCount).Select(_ => ProcessAsync(stoppingToken)));

    private async Task ProcessAsync(CancellationToken stoppingToken)
    {
        try
        {
            // Per-item failures are turned into audit outcomes inside ProcessOneAsync, so one bad
            // item does not end the loop; cancellation caused by shutdown ends it quietly.
            await foreach (var work in _channel.Reader.ReadAllAsync(stoppingToken).ConfigureAwait(false))
            {
                await ProcessOneAsync(work, stoppingToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }

    private async Task ProcessOneAsync(ObserverWork work, CancellationToken stoppingToken)
    {
        // Wall-clock times go into the audit, while age checks use the TimeProvider timestamp.
        var startedAt = DateTimeOffset.UtcNow;
        MessageMiddlewareObservation? observation = null;
        var outcome = "succeeded";
        string? failureCode = null;
        string? description = null;
        // Work enqueued 45 s ago has 15 s left; after 70 s the value is negative and no deadline
        // source is created.
        var ageRemaining = MaximumObserverWorkAge - _timeProvider.GetElapsedTime(work.EnqueuedTimestamp);
        using var ageDeadline = ageRemaining > TimeSpan.Zero
            ? new CancellationTokenSource(ageRemaining, _timeProvider)
            : null;
        try
        {
            // Past this check ageDeadline is always non-null, which the null-forgiving use below
            // depends on.
            if (ageRemaining <= TimeSpan.Zero)
            {
                throw new MiddlewareObserverFailureException("observation_expired");
            }
            // Cancellation from any of the three sources stops both preparation and invocation.
            using var execution = CancellationTokenSource.CreateLinkedTokenSource(
                stoppingToken, work.Context.RegistrationToken, ageDeadline!.Token);
            await using var prepared = await invoker.PrepareAsync(work.Contribution, work.Operation, work.Context, execution.Token).ConfigureAwait(false);
            // Age is re-checked after each guest step, so a step that finishes just past the limit
            // is reported as expired instead of being used.
            EnsureObservationIsFresh();
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(execution.Token);
            // The timeout covers only the invoke call, not preparation, and is clamped to 1..5000
            // ms: 0 becomes 1 ms and 10000 becomes 5000 ms.
            timeout.CancelAfter(Math.Clamp(work.Contribution.TimeoutMilliseconds, 1, 5_000));
            var raw = await invoker.InvokeAsync(work.Contribution, work.Operation, work.Request, work.Context, timeout.Token, prepared).ConfigureAwait(false);
            EnsureObservationIsFresh();
            if (Encoding.UTF8.GetByteCount(raw.GetRawText()) > Math.Clamp(work.Contribution.MaximumBytes, 1, 128 * 1024))
            {
                throw new MiddlewareObserverFailureException("response_too_large");
            }
            // Web defaults match property names case-insensitively; a JSON null deserializes to
            // null and is reported as invalid_response.
            var response = JsonSerializer.Deserialize<MessageMiddlewareResponse>(raw, Json)
                ?? throw new MiddlewareObserverFailureException("invalid_response");
            // Observers may not change the message, so any non-empty patch list fails the whole
            // observation.
            if (response.TextPatches is not null && response.TextPatches.Count > 0)
            {
                throw new MiddlewareObserverFailureException("observer_returned_transform");
            }
            // Only descriptions on the fixed allow list survive; anything else becomes null.
            description = SafeDescription(response.AuditDescription);
            if (response.Observation is { } item)
            {
                ValidateObservation(item);
                observation = new MessageMiddlewareObservation(
                    work.Contribution.PackageId,
                    work.Contribution.ContributionId,
                    work.Contribution.PackageVersion,
                    work.Contribution.PackageDigest,
                    work.Operation,
                    startedAt,
                    DateTimeOffset.UtcNow,
                    item.Clone(),
                    description);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Catch order decides the code when several tokens are cancelled: shutdown wins over
            // revocation, revocation over age, and any other cancellation counts as the per-call
            // timeout.
            outcome = "cancelled";
            failureCode = "host_stopping";
        }
        catch (OperationCanceledException) when (work.Context.RegistrationToken.IsCancellationRequested)
        {
            outcome = "failed";
            failureCode = "contribution_revoked";
        }
        catch (OperationCanceledException) when (ageDeadline?.IsCancellationRequested == true
            || _timeProvider.GetElapsedTime(work.EnqueuedTimestamp) >= MaximumObserverWorkAge)
        {
            outcome = "failed";
            failureCode = "observation_expired";
        }
        catch (OperationCanceledException)
        {
            outcome = "failed";
            failureCode = "timeout";
        }
        catch (MiddlewareObserverFailureException ex)
        {
            outcome = "failed";
            failureCode = ex.Code;
        }
        catch (JsonException)
        {
            outcome = "failed";
            failureCode = "invalid_response";
        }
        catch (Exception)
        {
            outcome = "failed";
            // A non-cancellation failure that happens while the contribution is being revoked is
            // still reported as a revocation.
            failureCode = work.Context.RegistrationToken.IsCancellationRequested
                ? "contribution_revoked"
                : "guest_failed";
        }
        var completedAt = DateTimeOffset.UtcNow;
        // The change list is always empty because observers cannot transform, and the description
        // is kept only on success.
        var audit = new MessageMiddlewareAuditEntry(
            work.Contribution.PackageId, work.Contribution.ContributionId,
            work.Contribution.PackageVersion, work.Contribution.PackageDigest,
            work.Operation, startedAt, completedAt, outcome, failureCode,
            outcome == "succeeded" ? description : null,
            Array.Empty<MessageMiddlewareAuditChange>());
        try
        {
            // Errors from the sink are swallowed while the host runs; during shutdown they
            // propagate to ProcessAsync.
            await resultSink.RecordObserversQueuedAsync(work.Context, new MessageMiddlewareObserverResult(
                observation is null ? Array.Empty<MessageMiddlewareObservation>() : new[] { observation },
                new[] { audit }), stoppingToken).ConfigureAwait(false);
        }
        catch (Exception) when (!stoppingToken.IsCancellationRequested)
        {
            // Observation is not required for room delivery.
        }

        // The exception thrown here is caught by the handler above and reported as
        // observation_expired.
        void EnsureObservationIsFresh()
        {
            var elapsed = _timeProvider.GetElapsedTime(work.EnqueuedTimestamp);
            if (elapsed >= MaximumObserverWorkAge)
            {
                throw new MiddlewareObserverFailureException("observation_expired");
            }
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive after trimming, so " no-change " is kept as
    /// "no-change", but "No-Change" becomes null.
    /// </summary>
    private static string? SafeDescription(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }
        var trimmed = value.Trim();
        return SafeDescriptions.Contains(trimmed) ? trimmed : null;
    }

    /// <summary>
    /// The root must be an object; Visit then walks the whole tree under shared depth and node
    /// budgets.
    /// </summary>
    private static void ValidateObservation(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new MiddlewareObserverFailureException("invalid_observation");
        }
        // The budget covers the root too, so a tree of 257 nodes fails on the last node visited.
        var remainingNodes = 256;
        Visit(value, 0);

        void Visit(JsonElement node, int depth)
        {
            // The root is depth 0, so values nested eight levels down pass and a ninth level
            // fails.
            if (depth > 8 || --remainingNodes < 0)
            {
                throw new MiddlewareObserverFailureException("observation_too_complex");
            }
            switch (node.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var property in node.EnumerateObject())
                    {
                        // Property names must be at most 64 characters long and contain no control
                        // characters.
                        if (property.Name.Length > 64 || property.Name.Any(char.IsControl))
                        {
                            throw new MiddlewareObserverFailureException("invalid_observation");
                        }
                        Visit(property.Value, depth + 1);
                    }
                    break;
                case JsonValueKind.Array:
                    foreach (var child in node.EnumerateArray())
                    {
                        Visit(child, depth + 1);
                    }
                    break;
                case JsonValueKind.Number:
                    // A number must parse as a finite double.
                    if (!node.TryGetDouble(out var number) || !double.IsFinite(number))
                    {
                        throw new MiddlewareObserverFailureException("invalid_observation");
                    }
                    break;
                case JsonValueKind.True:
                case JsonValueKind.False:
                case JsonValueKind.Null:
                    break;
                // This covers strings, so string values are rejected at any depth.
                default:
                    throw new MiddlewareObserverFailureException("string_observation_forbidden");
            }
        }
    }

    /// <summary>
    /// Code carries the failure code recorded in the audit entry.
    /// </summary>
    private sealed class MiddlewareObserverFailureException(string code) : Exception
    {
        public string Code { get; } = code;
    }

    private static readonly HashSet<string> SafeDescriptions = new(StringComparer.Ordinal)
    {
        "analysis-complete",
        "insights-recorded",
        "no-change",
        "nothing-to-redact",
        "redaction-applied",
        "redaction-preview",
    };

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Holds everything a worker needs after the enqueuing request has gone, including the enqueue
    /// timestamp used for age checks.
    /// </summary>
    private sealed record ObserverWork(
        InstalledMessageMiddleware Contribution,
        MessageMiddlewareOperation Operation,
        JsonElement Request,
        ExtensionExecutionContext Context,
        long EnqueuedTimestamp);
}
