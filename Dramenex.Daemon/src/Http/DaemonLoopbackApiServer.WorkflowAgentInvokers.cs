using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dramenex.LiteRt;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.Crypto;
using Dramenex.CodeAgent.Runtime;
using Dramenex.CodeAgent.Runtime.Compaction;
using Dramenex.Daemon.ControlPlane;
using Dramenex.CodeAgent.Tools;
using Dramenex.NativeProcessIsolation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.Logging;
using OpenTelemetry;
using OpenTelemetry.Metrics;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace Dramenex.Daemon.Http;

/// <summary>
/// Loopback-only HTTP control API, ported from the legacy Android Rust daemon
/// (<c>src/lib.rs</c>). Serves the unauthenticated verbs the Android shell
/// (Surface + QuickSettings tile) must reach without an auth session: open a WS
/// draft, enqueue/cancel its mic segments, and list/save configured endpoint
/// providers. v1.1 focus #1 replaced bundled Whisper STT with BYOK hosts routed
/// through the operator's configured OpenAI-compatible or Gemini providers;
/// v1.1 focus #2 ported the Android voice client root lifecycle
/// (<c>GET /api/voice/state</c> + <c>/api/voice/toggle</c>). The draft /
/// voice-state verbs bind a live <see cref="Voice.Input.IVoiceInputService"/>;
/// the endpoint-provider verbs read the secret-free <see cref="PublicSettings"/>
/// projection and proxy writes to the already-authenticated remote API.
///
/// Bound to a loopback <see cref="IPEndPoint"/> over plain HTTP — no TLS, no
/// bearer gate — exactly like the legacy
/// daemon. This commit lands ONLY the chrome-less loopback slice; the gated
/// device surface (TLS + bearer) is a separate hosted service.
///
/// Split across partial files: <c>.Workflows.cs</c> (workflow lifecycle +
/// gate brokering), <c>.Notifications.cs</c> (notification server / OpenAI /
/// cloud proxy, routing + host APIs), <c>.Sessions.cs</c> (session lifecycle),
/// <c>.DesktopControl.cs</c> (desktop / input injection / object detection),
/// <c>.ProjectMemory.cs</c> (project memory store + store-backed session
/// wiring), <c>.Models.cs</c> (message serialization + JSON-shape
/// normalisers), and <c>.HttpHelpers.cs</c> (I/O plumbing).
/// </summary>
public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    private sealed record MemoryPackHttpRequest(
        string WorkspaceId,
        string? ExecutionEnvironmentId,
        string Cwd,
        string MemoryRoot);

    /// <summary>
    /// Bridges the workflow runner's streaming-agent node to the existing
    /// CodeAgent runtime. Every workflow agent runs a real tool-using LLM turn.
    ///
    /// Each invocation builds a fresh <see cref="Dramenex.CodeAgent.Runtime.SingleAgentChatRequest"/>
    /// from the resolved <see cref="AgentSpec"/>: SystemPrompt is
    /// <c>AgentSpec.Body</c> plus Title/Role/Backstory preamble, tool patterns
    /// filter the agent loop's tool list, and explicit step inputs fold into
    /// the prompt body.
    /// </summary>
    private sealed partial class MemoryPackWorkflowAgentInvoker : IWorkflowAgentInvoker
    {
        /// <summary>
        /// Streams one agent step as runtime events. Every call builds its own session, options,
        /// tool provider and inner workflow, so nothing carries over between steps except the
        /// shared chat client, pack and permission hub.
        /// </summary>
        public async IAsyncEnumerable<CodeAgentRuntimeEvent> InvokeAsync(
            AgentSpec agent,
            string prompt,
            IReadOnlyDictionary<string, string> stepInputs,
            ChannelReader<string>? userMessages,
            [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
        {
            var toolDefs = WorkspaceAgentRegistry.FilterTools(_toolProvider.GetTools(), agent.ToolPatterns);

            var session = new WorkflowAgentSession(_originatingSessionId, _permissionHub);

            // Model precedence is the agent's own model, then the run's default model, then
            // failure. An agent model of " gpt-x " becomes "gpt-x", and a blank agent model with a
            // blank run default throws before any turn starts.
            var model = string.IsNullOrWhiteSpace(agent.Model)
                ? (!string.IsNullOrWhiteSpace(_requestModel) ? _requestModel.Trim()
                    : throw new InvalidOperationException(
                        $"Workflow agent '{agent.Slug}' has no model and the workflow run carries no default model. " +
                        "The server's per-run resolver should have rejected this with 409 setup_required."))
                : agent.Model.Trim();
            var runOptions = new CodeAgentRunOptions
            {
                Model = model,
                ReasoningEffort = string.IsNullOrWhiteSpace(agent.Reasoning) ? null : agent.Reasoning.Trim(),
                SystemPrompt = BuildAgentSystemPrompt(agent),
                WorkingDirectory = _workingDirectory,
                RuntimeMode = "none",
                MaxIterations = 24,
                AgentId = "workflow_" + SanitizeAgentId(agent.Slug),
                DramenexServerUrl = _options.EffectiveServerUrl,
                DramenexServerToken = _serverToken,
                SharedMemoryHttpClient = _httpFactory.CreateClient("ProjectMemoryStore"),
                MemoryPack = _pack,
                UserMessageChannel = userMessages,
            };

            var promptBody = BuildStepPrompt(prompt, stepInputs);
            // The "N" format gives 32 hex digits with no dashes. The same id also names the
            // in-process run below, so concurrent steps get distinct run names.
            var turn = new CodeAgentTurn(
                Id: Guid.NewGuid().ToString("N"),
                Text: promptBody,
                Model: model,
                Thinking: agent.Reasoning);

            // The filtered tool list and the workflow session are fixed for
            // this call.
            var toolProvider = new StaticCodeAgentToolProvider(toolDefs);

            var workflow = SingleAgentChatWorkflow.Build(
                runOptions, _chatClient, toolProvider, session);

            var request = new SingleAgentChatRequest(turn);
            var streamingRun = await InProcessExecution.RunStreamingAsync(
                workflow, request, "workflow-agent-" + turn.Id, ct).ConfigureAwait(false);

            // Counts only forwarded runtime events. Synthesised executor-failure errors are not
            // included.
            var emittedCount = 0;
            await foreach (var evt in streamingRun.WatchStreamAsync(ct).ConfigureAwait(false))
            {
                // Runtime events arrive wrapped in an envelope, and only the inner event is passed
                // to the runner.
                if (evt is CodeAgentRuntimeEventEnvelope envelope)
                {
                    emittedCount++;
                    yield return envelope.Inner;
                    continue;
                }

                // Workflow-level (executor) failures carry no
                // CodeAgentServiceEvent, so without this arm the agent
                // step just stays empty and its output "".
                if (evt is ExecutorFailedEvent exec)
                {
                    // The loop keeps watching after a failure, so later events still flow. Data
                    // may be null, and its text goes through the summariser before reaching the
                    // user.
                    yield return CodeAgentServiceEvent.Error(
                        "Agent executor failed: " + ExecutorFailureSummary.Summarise(exec.Data?.ToString()),
                        code: "agent.executor-failed",
                        summary: "Agent executor failed");
                }
            }

            // Runs only when the stream ends normally. An exception, cancellation or a consumer
            // that stops enumerating early skips this log line.
            _logger.LogInformation(
                "workflow agent step completed: agent={Agent} events={EventCount} tools={ToolCount}.",
                agent.Slug, emittedCount, toolDefs.Count);
        }
    }

    /// <summary>
    /// Bridges the workflow runner's per-step user-message channel to the
    /// daemon's per-run <see cref="WorkflowRunState.RegisterStepChannel"/>
    /// keyed by step id. The runner calls <see cref="Register"/> when a
    /// streaming-agent step begins executing and <see cref="Unregister"/>
    /// in its finally so the channel is released even when the tool loop
    /// throws.
    /// </summary>
    private sealed class WorkflowRunUserMessageRouter : IWorkflowUserMessageRouter
    {
        private readonly WorkflowRunState _state;

        public WorkflowRunUserMessageRouter(WorkflowRunState state) => _state = state;

        /// <summary>
        /// stepPath is ignored, so two live steps sharing a stepId would share one channel entry.
        /// </summary>
        public ChannelReader<string> Register(string stepId, string stepPath)
        {
            // Workflow-run channels key by StepId alone — two streaming-agent
            // steps could in principle reuse the same slug across nested
            // sub-workflow invocations, but the runner uses the parsed step
            // id as the lookup key on the bearer-side endpoint, so a stepId
            // collision would already have ambiguated routing today.
            return _state.RegisterStepChannel(stepId);
        }

        public void Unregister(string stepId) => _state.UnregisterStepChannel(stepId);
    }

    /// <summary>
    /// Daemon's <see cref="IWorkflowSubInvoker"/>. Resolves the sub-workflow
    /// from the project's memory pack (same authoring root + index-time
    /// project id as the outer workflow), constructs a
    /// fresh <see cref="WorkflowRunner"/>, and collects the inner run's
    /// <see cref="WorkflowFinishedEvent.Outcome"/> so the parent step
    /// persists it in its metadata block.
    ///
    /// The recursion guard already lives in the runner; this just forwards
    /// the call so the same MaxSubWorkflowDepth contract holds.
    /// </summary>
    private sealed class MemoryPackWorkflowSubInvoker : IWorkflowSubInvoker
    {
        private readonly WorkspaceMemoryPack _pack;
        private readonly Microsoft.Extensions.Logging.ILogger _logger;
        private readonly IWorkflowAgentInvoker _agentInvoker;
        private readonly IWorkflowGateBroker _gateBroker;

        public MemoryPackWorkflowSubInvoker(
            WorkspaceMemoryPack pack,
            Microsoft.Extensions.Logging.ILogger logger,
            IWorkflowAgentInvoker agentInvoker,
            IWorkflowGateBroker gateBroker)
        {
            _pack = pack;
            _logger = logger;
            _agentInvoker = agentInvoker;
            _gateBroker = gateBroker;
        }

        /// <summary>
        /// Returns "&lt;slug&gt; &lt;outcome&gt;", for example "review ok". When the inner run
        /// emits no finished event, the outcome stays "ok". When it emits several, the last one
        /// wins.
        /// </summary>
        public async Task<string> InvokeAsync(
            string subWorkflowSlug,
            IReadOnlyDictionary<string, string> inputs,
            string parentPath,
            CancellationToken ct)
        {
            var path = _pack.Root.WorkflowFile(subWorkflowSlug);
            // A missing sub-workflow file fails the parent step with the resolved path attached.
            if (!File.Exists(path))
                throw new FileNotFoundException(
                    $"Sub-workflow '{subWorkflowSlug}' does not exist.", path);
            var content = await File.ReadAllTextAsync(path, ct).ConfigureAwait(false);
            var doc = WorkflowSpecParser.Parse(subWorkflowSlug, content);

            var runner = new WorkflowRunner(
                _pack,
                new WorkflowRunnerOptions(_agentInvoker, SubInvoker: this, GateBroker: _gateBroker),
                _logger);

            string outcome = "ok";
            await foreach (var evt in runner.RunAsync(doc, inputs, parentPath, ct).ConfigureAwait(false))
            {
                if (evt is WorkflowFinishedEvent fin) outcome = fin.Outcome;
            }
            return $"{subWorkflowSlug} {outcome}";
        }
    }

    /// <summary>
    /// Tracks pending workflow gates by <see cref="WorkflowGateRequestedEvent.CorrelationId"/>
    /// and resolves them when the bearer-side mobile handler hands back a
    /// decision. A bearer that never answers leaves the workflow paused on
    /// the <c>await</c>; cancelling the wait (daemon shutdown, run cancel)
    /// surfaces as <see cref="TaskCanceledException"/> at the runner.
    /// </summary>
    internal sealed class PendingWorkflowGateBroker : IWorkflowGateBroker
    {
        private const int MaxRememberedResolutions = 256;
        /// <summary>
        /// Correlation ids are matched case-sensitively.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, TaskCompletionSource<WorkflowGateAnswer>>
            _pending = new(StringComparer.Ordinal);
        private readonly System.Collections.Concurrent.ConcurrentDictionary<string, bool> _recentResolutions = new(StringComparer.Ordinal);
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _resolutionOrder = new();

        /// <summary>
        /// Completes when the gate is resolved or the token is cancelled. Each correlation id may
        /// be pending only once at a time.
        /// </summary>
        public Task<WorkflowGateAnswer> WaitForAnswerAsync(
            WorkflowGateRequestedEvent request, CancellationToken ct)
        {
            // Continuations run asynchronously so the waiting runner never resumes inline on the
            // thread that calls Resolve, CancelAll or the cancellation callback.
            var tcs = new TaskCompletionSource<WorkflowGateAnswer>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancellation translates to a TaskCanceledException on await; the
            // runner treats that as the resume signal and aborts the run.
            var registration = ct.Register(() => tcs.TrySetCanceled(ct));
            if (!_pending.TryAdd(request.CorrelationId, tcs))
            {
                // The duplicate is rejected without touching the gate already waiting, and its
                // callback is removed so it cannot cancel an unrelated task.
                registration.Dispose();
                throw new InvalidOperationException(
                    $"Duplicate gate correlation id: {request.CorrelationId}");
            }
            // Pin the registration lifetime to the task's completion so the
            // CancellationToken callback is removed once the gate finishes
            // (whether by answer, cancellation, or external abort). This
            // matters for long-running daemons that repeatedly enter
            // and exit gates — otherwise registrations would linger
            // until app-host shutdown.
            tcs.Task.ContinueWith(
                _ => registration.Dispose(),
                TaskContinuationOptions.ExecuteSynchronously);
            return tcs.Task;
        }

        /// <summary>
        /// Returns true when this call completes a pending gate, or when it repeats the remembered
        /// decision for an already resolved id. A conflicting or unknown decision returns false.
        /// </summary>
        public bool Resolve(string correlationId, bool approved, string? note)
        {
            // TryRemove lets exactly one caller claim the pending gate. Every later call with the
            // same id falls through to the remembered decision.
            if (_pending.TryRemove(correlationId, out var tcs))
            {
                RememberResolution(correlationId, approved);
                return tcs.TrySetResult(new WorkflowGateAnswer(approved, note));
            }

            // DELETE /runs may abort/complete the agent before the initiator's
            // browser can receive the gate event. A later response from that
            // same browser is therefore expected and should be idempotent, but
            // never allowed to resolve with a different decision.
            return _recentResolutions.TryGetValue(correlationId, out var resolvedApproved) &&
                resolvedApproved == approved;
        }

        /// <summary>
        /// Keeps a bounded record of recent decisions so late duplicates stay idempotent without
        /// growing memory without limit.
        /// </summary>
        private void RememberResolution(string correlationId, bool approved)
        {
            _recentResolutions[correlationId] = approved;
            _resolutionOrder.Enqueue(correlationId);
            // Once more than 256 ids are recorded, the oldest are dropped first. A repeat response
            // for an evicted id returns false.
            while (_resolutionOrder.Count > MaxRememberedResolutions &&
                   _resolutionOrder.TryDequeue(out var old))
            {
                _recentResolutions.TryRemove(old, out _);
            }
        }

        /// <summary>Cancel every pending gate. Idempotent; called from runner
        /// abort and process shutdown.</summary>
        public void CancelAll()
        {
            // The keys are snapshotted first so gates added during the sweep are not touched.
            // TryRemove keeps a concurrent Resolve and this method from both completing the same
            // gate. Cancelled gates are not remembered, so a later answer for one returns false.
            foreach (var key in _pending.Keys.ToArray())
            {
                if (_pending.TryRemove(key, out var tcs))
                    tcs.TrySetCanceled();
            }
        }

        public bool HasPending => !_pending.IsEmpty;
    }

    /// <summary>
    /// Per-run state for one workflow execution. Holds the broadcast queue
    /// of <see cref="WorkflowRuntimeEvent"/>s, the gate broker, the cancel
    /// token, and the lifecycle bookkeeping (active step, finished timestamp,
    /// catastrophic error message, cancellation marker). Singleton-like
    /// per-run state lives here rather than on the handler so concurrent
    /// requests against the same run pick up the same broker.
    ///
    /// Terminal state (finished, error, cancel) and the active-step pointer
    /// are mutated from the background run loop AND read from HTTP/run-list
    /// threads, so they are lock-protected — without the lock a read could
    /// observe a torn "a cancel/finish arrived without a terminal flag"
    /// combination the state machine never intends. The event queue and the
    /// cancel CTS are concurrency-safe on their own; the delta replay buffer
    /// is Volatile + Interlocked because its two int fields are
    /// cross-read monotonic counters.
    /// </summary>
    internal sealed partial class WorkflowRunState : IDisposable
    {
        // All of the below is read from BOTH the single-threaded background
        // run loop (MarkFinished/MarkError/MarkCancelled/ActiveStepId) and
        // the HTTP / run-list threads (everything else), so it is
        // lock-protected. Without the lock a read could observe a torn "a
        // cancel/finish arrived without a flag" combination the state
        // machine never intends.
        private string? _activeStepId;
        private long? _finishedAt;
        private string? _error;
        private bool _cancelled;

        private readonly Action<WorkflowRunState> _changed;
    }
}
