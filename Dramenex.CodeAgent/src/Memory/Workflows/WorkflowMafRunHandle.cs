/*
 * Exposes one workflow run to callers as a stream of runtime events and a way to answer its
 * pending approval gates. WatchAsync yields events from a channel, then awaits the driver task so
 * that the driver's failure reaches the watcher. AnswerGateAsync claims a pending request by
 * correlation id and records the answer in the store. It then waits for the streaming run and
 * sends the response. The pending-request map is shared with the code that adds requests to it.
 */
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

public sealed class WorkflowMafRunHandle
{
    private readonly ChannelReader<WorkflowRuntimeEvent> _reader;
    private readonly Task<StreamingRun> _runReady;
    private readonly Task _driver;
    private readonly ConcurrentDictionary<string, RequestInfoEvent> _pendingRequests;
    private readonly WorkflowMafGateAnswerStore _answerStore;
    private readonly ILogger _logger;

    internal WorkflowMafRunHandle(
        ChannelReader<WorkflowRuntimeEvent> reader,
        Task<StreamingRun> runReady,
        Task driver,
        ConcurrentDictionary<string, RequestInfoEvent> pendingRequests,
        WorkflowMafGateAnswerStore answerStore,
        ILogger logger)
    {
        _reader = reader;
        _runReady = runReady;
        _driver = driver;
        _pendingRequests = pendingRequests;
        _answerStore = answerStore;
        _logger = logger;
    }

    public async IAsyncEnumerable<WorkflowRuntimeEvent> WatchAsync(
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        Exception? drainError = null;
        // ReadAllAsync ends only once the channel's writer completes, so the driver is awaited
        // after the last event.
        await foreach (var item in _reader.ReadAllAsync(ct).ConfigureAwait(false))
            yield return item;

        try
        {
            await _driver.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            drainError = ex;
        }

        // Driver cancellation ends the stream quietly. Any other exception is rethrown with its
        // original stack trace.
        if (drainError is OperationCanceledException) yield break;
        if (drainError is not null) ExceptionDispatchInfo.Capture(drainError).Throw();
    }

    public async Task<bool> AnswerGateAsync(string correlationId, bool approved, string note, CancellationToken ct = default)
    {
        // TryRemove lets only one caller claim a gate. An unknown or already answered id returns
        // false without touching the store.
        if (!_pendingRequests.TryRemove(correlationId, out var pending))
            return false;

        // Persist the answer before resuming the run.
        try
        {
            _answerStore.Record(correlationId, approved, note);
        }
        catch (Exception ex)
        {
            // Leave the gate recoverable so the caller can retry once the
            // answer store is reachable.
            _pendingRequests.TryAdd(correlationId, pending);
            _logger.LogWarning(
                ex,
                "Failed to persist gate answer for {CorrelationId}.",
                correlationId);
            throw;
        }

        // If the run is not ready yet, the answer stays recorded while this await waits for it.
        var run = await _runReady.ConfigureAwait(false);
        var response = pending.Request.CreateResponse(new WorkflowMafGateResponse(correlationId, approved, note));
        await run.SendResponseAsync(response).ConfigureAwait(false);
        return true;
    }
}
