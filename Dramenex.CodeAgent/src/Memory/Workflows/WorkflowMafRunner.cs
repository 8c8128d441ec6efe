/*
 * Turns a workflow spec into a Microsoft Agent Framework graph, runs it on a background task and
 * streams runtime events to the caller through a channel that the returned handle reads. Start
 * wires an entry executor, one executor per step, loop-gate executors that can send control back
 * to their own step, and request ports for gate pauses. It then either begins a fresh run or
 * resumes from a checkpoint. DrainOutgoingAsync watches the framework's event stream and publishes
 * a gate request only once a committed checkpoint contains it, replaying answers the gate answer
 * store has already saved. Checkpoints live under .dramenex/workflow-checkpoints/<checkpoint run
 * id> in the workspace root, a path that FindLatestCheckpointStaticAsync and OpenCheckpointManager
 * both build.
 */
#nullable enable

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dramenex.CodeAgent.Runtime;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Agents.AI.Workflows.Checkpointing;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Workflows;

/// <summary>
/// Runs a workflow through the Microsoft Agent Framework graph runtime and direct
/// typed child executors: every durable step boundary commits a MAF checkpoint, and
/// gate pauses, approvals, and denials use MAF request/response events.
/// </summary>
public sealed class WorkflowMafRunner
{
    /// <summary>
    /// Supplies the workspace root for checkpoint directories and is passed to every step and gate
    /// executor.
    /// </summary>
    private readonly WorkspaceMemoryPack _pack;
    private readonly WorkflowRunnerOptions _options;
    private readonly ILogger _logger;

    public WorkflowMafRunner(
        WorkspaceMemoryPack pack,
        WorkflowRunnerOptions options,
        ILogger logger)
    {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<CheckpointInfo?> FindLatestCheckpointAsync(
        string runId,
        CancellationToken ct = default)
        => FindLatestCheckpointStaticAsync(_pack, runId, ct);

    /// <summary>
    /// Returns null when the run has no checkpoint directory or its index is empty; otherwise it
    /// returns the last entry in the order the store reports them.
    /// </summary>
    public static async Task<CheckpointInfo?> FindLatestCheckpointStaticAsync(
        WorkspaceMemoryPack pack,
        string runId,
        CancellationToken ct = default)
    {
        // Must match the directory OpenCheckpointManager creates, or a written checkpoint would
        // never be found here.
        var directory = Path.Combine(pack.Root.Root, ".dramenex", "workflow-checkpoints", runId);
        if (!Directory.Exists(directory))
        {
            return null;
        }

        // The store is disposed when the method returns, releasing its file handles before any run
        // reopens the same directory.
        using var store = new FileSystemJsonCheckpointStore(new DirectoryInfo(directory));
        var index = await store.RetrieveIndexAsync(runId, withParent: null).ConfigureAwait(false);
        var checkpoints = index.ToList();
        return checkpoints.Count == 0 ? null : checkpoints[^1];
    }

    /// <summary>
    /// Returns at once; the graph executes on a Task.Run task, and its events, readiness and
    /// completion reach the caller through the handle. checkpointRunId defaults to runId.
    /// </summary>
    public WorkflowMafRunHandle Start(
        WorkflowSpec spec,
        IReadOnlyDictionary<string, string> inputs,
        string parentPath,
        string runId,
        CheckpointInfo? resumeCheckpoint = null,
        CancellationToken ct = default,
        string? checkpointRunId = null)
    {
        ArgumentNullException.ThrowIfNull(spec);
        ArgumentException.ThrowIfNullOrEmpty(runId);
        checkpointRunId ??= runId;
        ArgumentException.ThrowIfNullOrEmpty(checkpointRunId);
        // Only a resume may write into another run's checkpoint store. For example, runId "b" with
        // checkpointRunId "a" and no resumeCheckpoint throws here.
        if (resumeCheckpoint is null && !string.Equals(runId, checkpointRunId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "A new MAF run must use the same session and checkpoint-store identity.",
                nameof(checkpointRunId));
        }

        // Lookups in graph hops are case-insensitive. Build the dictionary once.
        var inputsDict = WorkflowRunInputs.Build(spec, inputs)
            .AsDictionary()
            .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);

        // Unbounded, so Emit calls from executors never wait on a slow reader. Several writers
        // exist (executors, the drain loop and the failure handler), which is why SingleWriter is
        // false.
        var channel = Channel.CreateUnbounded<WorkflowRuntimeEvent>(
            new UnboundedChannelOptions { SingleReader = true, SingleWriter = false });

        // Uses the caller's token, so after cancellation executor emits fail instead of queueing.
        ValueTask Emit(WorkflowRuntimeEvent evt) => channel.Writer.WriteAsync(evt, ct);

        // MAF runs are keyed by runId but persisted into the checkpoint-store path
        // that owns their data. Fresh runs therefore use the same identity for
        // both. Resume creates a lineage-scoped run whose checkpoint-store identity
        // is the run it is resuming, preserving its future timeline/events.
        string CurrentRunId() => runId;
        // Keyed by the checkpoint identity, so a resumed run sees the answers and checkpointed
        // request ids recorded by the run it resumes. Both sets are loaded once, before the graph
        // starts.
        var answerStore = new WorkflowMafGateAnswerStore(_pack, checkpointRunId);
        var persistedAnswers = answerStore.Load();
        var checkpointedRequests = answerStore.LoadCheckpointedRequests();
        var entry = new WorkflowMafEntryExecutor(inputsDict, spec.Slug, parentPath, Emit, CurrentRunId);

        // Slot i holds the executor for step i, whether it is a gate or an ordinary step. Edge
        // wiring below relies on this index alignment.
        var hopExecutors = new ExecutorBinding[spec.Steps.Count];
        var loopGateExecutors = new Dictionary<int, WorkflowMafLoopGateExecutor>();
        var loopGatePorts = new Dictionary<int, ExecutorBinding>();
        // Gate request ports, keyed by step index.
        var accessGatePorts = new Dictionary<int, ExecutorBinding>();
        for (int i = 0; i < spec.Steps.Count; i++)
        {
            var step = spec.Steps[i];
            if (step.Kind == WorkflowStepKind.Gate)
            {
                // A gate is told the executor id of the next step, or an empty string when it is
                // the final step.
                var successor = i + 1 < spec.Steps.Count
                    ? WorkflowMafStepExecutor.ExecutorIdFor(spec.Steps[i + 1], i + 1)
                    : string.Empty;
                var gateExec = new WorkflowMafGateStepExecutor(
                    step, i, spec.Steps.Count, successor, _pack, Emit,
                    answerStore.MarkCheckpointedRequest);
                hopExecutors[i] = gateExec;

                // The zero-padded index keeps port names distinct even when step ids repeat. For
                // example, step 7 with id "review" gets "gate-port-007-review".
                var port = RequestPort.Create<WorkflowMafGateRequest, WorkflowMafGateResponse>(
                    $"gate-port-{i:D3}-{step.Id}");
                accessGatePorts[i] = port.BindAsExecutor(true);
            }
            else
            {
                // Looping is enabled only when the step names a non-blank LoopUntilGate, and the
                // same test decides below whether a loop gate is built.
                var hop = new WorkflowMafStepExecutor(
                    step, i, spec.Steps.Count, loopEnabled: !string.IsNullOrWhiteSpace(step.LoopUntilGate),
                    parentPath, _pack, _options, Emit, _logger);
                hopExecutors[i] = hop;

                if (!string.IsNullOrWhiteSpace(step.LoopUntilGate))
                {
                    // Unlike the gate branch, the loop gate receives the next step's Id rather
                    // than its executor id, or null for the final step.
                    var successor = i + 1 < spec.Steps.Count ? spec.Steps[i + 1].Id : null;
                    var loopExec = new WorkflowMafLoopGateExecutor(
                        step, i, spec.Steps.Count, successor, _pack, Emit,
                        answerStore.MarkCheckpointedRequest);
                    loopGateExecutors[i] = loopExec;
                    loopGatePorts[i] = RequestPort.Create<WorkflowMafGateRequest, WorkflowMafGateResponse>(
                        $"loop-port-{i:D3}-{step.Id}").BindAsExecutor(true);
                }
            }
        }

        // Resulting chain: entry to hop 0, then hop i to hop i+1. A looping hop instead goes to
        // its loop gate, which can move on to hop i+1 or send control back to hop i.
        var builder = new WorkflowBuilder(entry);
        if (hopExecutors.Length > 0)
        {
            // Connect entry to first hop
            builder = builder.AddEdge(entry, hopExecutors[0]);
            // Connect each hop to next, with loop-gate interposition if applicable
            for (int i = 0; i < hopExecutors.Length - 1; i++)
            {
                if (loopGateExecutors.TryGetValue(i, out var loopExec))
                {
                    builder = builder
                        .AddEdge(hopExecutors[i], loopExec)
                        .AddEdge(loopExec, hopExecutors[i + 1])
                        .AddEdge(loopExec, hopExecutors[i]);
                }
                else
                {
                    builder = builder.AddEdge(hopExecutors[i], hopExecutors[i + 1]);
                }
            }
            // Last hop: if it has a loop gate, connect to its loop gate too; otherwise it's the terminal.
            int last = hopExecutors.Length - 1;
            // When the final step loops, its loop gate rather than the hop is the output source,
            // so output is taken only after the loop gate lets the run finish.
            if (loopGateExecutors.TryGetValue(last, out var lastLoopExec))
            {
                builder = builder
                    .AddEdge(hopExecutors[last], lastLoopExec)
                    .AddEdge(lastLoopExec, hopExecutors[last])
                    .WithOutputFrom(lastLoopExec);
            }
            else
            {
                builder = builder.WithOutputFrom(hopExecutors[^1]);
            }
            // Each gate step is paired with its request port in both directions: the hop raises a
            // request to the port and the response flows back to the same hop.
            foreach (var (i, gateExecutor) in accessGatePorts)
            {
                builder = builder
                    .AddEdge(hopExecutors[i], gateExecutor)
                    .AddEdge(gateExecutor, hopExecutors[i]);
            }

            // Loop gates: connect each loop gate to its request port and back
            foreach (var (i, loopPort) in loopGatePorts)
            {
                var loopExec = loopGateExecutors[i];
                builder = builder
                    .AddEdge(loopExec, loopPort)
                    .AddEdge(loopPort, loopExec);
            }
        }
        else
        {
            // Empty workflow: just pass through entry
            builder = builder.WithOutputFrom(entry);
        }

        // Completes once a streaming run exists. Continuations run asynchronously so awaiting code
        // does not execute inline on the background run task.
        var runReady = new TaskCompletionSource<StreamingRun>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Pending RequestInfoEvent per correlation id, for Respond() to send back.
        var pendingRequests = new ConcurrentDictionary<string, RequestInfoEvent>(StringComparer.Ordinal);

        var workflow = builder
            .WithName($"workflow_{spec.Slug}")
            .Build(validateOrphans: true);

        // Opened before the task starts, so the checkpoint directory exists when Start returns.
        // The task's finally block owns disposal of the store.
        var (checkpointManager, checkpointStore) = OpenCheckpointManager(checkpointRunId);

        var runTask = Task.Run(async () =>
        {
            StreamingRun? runForCleanup = null;
            try
            {
                // A fresh run sends "start" to the entry executor under runId as its session id. A
                // resume restarts from the given checkpoint using the manager opened on
                // checkpointRunId.
                var run = resumeCheckpoint is null
                    ? await InProcessExecution
                        .RunStreamingAsync(workflow, "start", checkpointManager, runId, ct)
                        .ConfigureAwait(false)
                    : await InProcessExecution
                        .ResumeStreamingAsync(workflow, resumeCheckpoint, checkpointManager, ct)
                        .ConfigureAwait(false);

                // runReady is signalled before draining begins so the handle can send gate
                // responses while events are still streaming.
                runForCleanup = run ?? throw new InvalidOperationException(
                    "MAF execution did not produce a streaming run.");
                runReady.TrySetResult(runForCleanup);

                await DrainOutgoingAsync(
                    runForCleanup,
                    channel.Writer,
                    spec,
                    pendingRequests,
                    persistedAnswers,
                    checkpointedRequests,
                    answerStore,
                    ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation only cancels runReady; no failed or finished events are written for
                // it. TrySet calls do nothing if runReady was already completed.
                runReady.TrySetCanceled(ct);
            }
            catch (Exception ex)
            {
                // Any other failure is logged, faults runReady if still pending, and is reported
                // as a failed run followed by a "failed" finish. The detail reads like
                // "InvalidOperationException: msg → IOException: inner".
                _logger.LogWarning(ex, "MAF workflow run failed: runId={RunId} slug={Slug}.", runId, spec.Slug);
                runReady.TrySetException(ex);
                string detail = ex.GetType().Name + ": " + ex.Message;
                if (ex.InnerException is not null) detail += " → " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
                // CancellationToken.None keeps these final events from being dropped when the
                // caller's token is what ended the run.
                await channel.Writer.WriteAsync(
                    new WorkflowRunFailedEvent(spec.Slug, parentPath, detail),
                    CancellationToken.None).ConfigureAwait(false);
                await channel.Writer.WriteAsync(
                    new WorkflowFinishedEvent(spec.Slug, parentPath, "failed"),
                    CancellationToken.None).ConfigureAwait(false);
            }
            finally
            {
                // Nested finally blocks ensure that the store is disposed and the channel
                // completed even if disposing the run throws.
                try
                {
                    if (runForCleanup is not null)
                    {
                        await runForCleanup.DisposeAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    try
                    {
                        // InProcessExecution doesn't dispose the checkpoint store,
                        // so release its file handles here.
                        checkpointStore.Dispose();
                    }
                    finally
                    {
                        // Completes without an error, so readers end normally; failures have
                        // already been reported as events.
                        channel.Writer.TryComplete(null);
                    }
                }
            }
        });

        // pendingRequests is shared with the drain loop, which adds requests to it, while the
        // handle uses it to match responses.
        return new WorkflowMafRunHandle(
            channel.Reader, runReady.Task, runTask, pendingRequests,
            answerStore, _logger);
    }

    /// <summary>
    /// Reads MAF's event stream: replays persisted gate answers, publishes gate
    /// requests once the checkpoint that contains them has committed, and
    /// surfaces executor failures as run-failed events so the orchestrator
    /// never silently appears to do nothing.
    /// </summary>
    private static async Task DrainOutgoingAsync(
        StreamingRun run,
        ChannelWriter<WorkflowRuntimeEvent> writer,
        WorkflowSpec spec,
        ConcurrentDictionary<string, RequestInfoEvent> pendingRequests,
        Dictionary<string, WorkflowMafGateAnswerRecord> persistedAnswers,
        HashSet<string> checkpointedRequests,
        WorkflowMafGateAnswerStore answerStore,
        CancellationToken ct)
    {
        // Requests raised in the current superstep wait here, by correlation id, until a
        // checkpoint that contains them commits.
        var requestsAwaitingCheckpoint =
            new Dictionary<string, (RequestInfoEvent InfoEvent, WorkflowMafGateRequest Payload)>(
                StringComparer.Ordinal);

        await foreach (var evt in run.WatchStreamAsync(ct).ConfigureAwait(false))
        {
            switch (evt)
            {
                case RequestInfoEvent req:
                {
                    // Events whose payload is not a gate request are skipped.
                    if (!req.Request.TryGetDataAs<WorkflowMafGateRequest>(out var payload) || payload is null)
                        continue;
                    // A saved answer for this correlation id is replayed straight into the run, so
                    // the caller is never asked the same gate twice.
                    if (persistedAnswers.TryGetValue(payload.CorrelationId, out var persisted))
                    {
                        // The answer survived a MAF restore. Send it once per
                        // resumed delivery attempt rather than parking a
                        // second copy in pendingRequests.
                        var restoredResponse = req.Request.CreateResponse(
                            new WorkflowMafGateResponse(
                                persisted.CorrelationId,
                                persisted.Approved,
                                persisted.Note));
                        await run.SendResponseAsync(restoredResponse).ConfigureAwait(false);
                        continue;
                    }

                    // Requests already known to be in a committed checkpoint, such as those seen
                    // again after a resume, are published immediately.
                    if (checkpointedRequests.Contains(payload.CorrelationId))
                    {
                        pendingRequests[payload.CorrelationId] = req;
                        await writer.WriteAsync(
                            new WorkflowGateRequestedEvent(
                                payload.StepId, payload.StepPath, payload.Label,
                                payload.CorrelationId, payload.Risk, payload.Effect),
                            ct).ConfigureAwait(false);
                        continue;
                    }

                    // Until the SuperStep that raised this request has a
                    // checkpoint, it is not a durable pause boundary yet.
                    // Publish this gate once the checkpoint that contains it
                    // commits; if the stream ends first, the run fails.
                    requestsAwaitingCheckpoint[payload.CorrelationId] = (req, payload);
                    break;
                }

                // Only superstep completions that carry a checkpoint reach this case; other
                // superstep events match no case and are ignored.
                case SuperStepCompletedEvent completed
                    when completed.CompletionInfo?.Checkpoint is not null:
                {
                    if (requestsAwaitingCheckpoint.Count == 0)
                    {
                        break;
                    }

                    var completion = completed.CompletionInfo;
                    // A checkpoint that follows a raised request must report pending requests.
                    // Otherwise the loop throws, and the handler in Start reports the run as
                    // failed.
                    if (!completion.HasPendingRequests)
                    {
                        throw new InvalidOperationException(
                            "MAF checkpoint completed without the expected pending gate request.");
                    }
                    // Each waiting request is marked durable in the store, so a later resume
                    // publishes it without waiting. It is also added to the in-memory set, made
                    // answerable through pendingRequests, and published to the caller.
                    foreach (var (correlationId, gate) in requestsAwaitingCheckpoint)
                    {
                        answerStore.MarkCheckpointedRequest(correlationId);
                        checkpointedRequests.Add(correlationId);
                        pendingRequests[correlationId] = gate.InfoEvent;
                        await writer.WriteAsync(
                            new WorkflowGateRequestedEvent(
                                gate.Payload.StepId, gate.Payload.StepPath, gate.Payload.Label,
                                gate.Payload.CorrelationId, gate.Payload.Risk, gate.Payload.Effect),
                            ct).ConfigureAwait(false);
                    }
                    requestsAwaitingCheckpoint.Clear();
                    break;
                }

                // Reports the failure as a failed run followed by a "failed" finish, then keeps
                // reading the stream. Both slug and path arguments here are spec.Slug.
                case ExecutorFailedEvent fe:
                {
                    // Surface the executor's exception type + message as a
                    // WorkflowRunFailedEvent so the UI doesn't look frozen.
                    string detail = $"executor {fe.ExecutorId} threw "
                        + (fe.Data is { } error ? error.GetType().Name + ": " + error.Message : "(no exception)");
                    // Adds the inner exception's type and message when the executor's exception
                    // wraps another.
                    if (fe.Data?.InnerException is { } inner)
                        detail += $" → {inner.GetType().Name}: {inner.Message}";
                    await writer.WriteAsync(
                        new WorkflowRunFailedEvent(spec.Slug, spec.Slug, detail), ct).ConfigureAwait(false);
                    await writer.WriteAsync(
                        new WorkflowFinishedEvent(spec.Slug, spec.Slug, Outcome: "failed"), ct).ConfigureAwait(false);
                    break;
                }

                case WorkflowOutputEvent:
                    // Entry executor has nothing meaningful; the hop boundary above
                    // already aggregated per-step events.
                    break;
            }
        }

        // Ending the stream with unpublished requests throws, so the handler in Start turns a
        // pause that was never made durable into a failed run.
        if (requestsAwaitingCheckpoint.Count > 0)
        {
            throw new InvalidOperationException(
                "MAF stopped before committing a checkpoint for a pending gate request.");
        }
    }

    /// <summary>
    /// Returns a JSON checkpoint manager over a per-run directory, creating the directory if
    /// needed. The caller must dispose the returned store.
    /// </summary>
    private (CheckpointManager Manager, FileSystemJsonCheckpointStore Store) OpenCheckpointManager(string checkpointRunId)
    {
        // Keep private runtime state ignored before MAF writes anything.
        DramenexWorkspaceIgnore.EnsurePrivateRuntimeStateIgnored(_pack.Root.Root);

        var runDir = Path.Combine(
            _pack.Root.Root, ".dramenex", "workflow-checkpoints", checkpointRunId);
        // Creating a directory that already exists does nothing, so resumed runs reuse their
        // existing checkpoints.
        Directory.CreateDirectory(runDir);
        var store = new FileSystemJsonCheckpointStore(new DirectoryInfo(runDir));
        var manager = CheckpointManager.CreateJson(store);
        return (manager, store);
    }
}
