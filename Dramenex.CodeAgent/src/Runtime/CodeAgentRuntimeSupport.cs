/*
 * Holds the turn request, checkpoint capability flags and runtime event records for the code
 * agent, plus a registry that maps session ids to checkpoint controls. The registry also runs
 * operations one at a time per session. A caller awaits AcquireSessionOperationAsync and must
 * dispose the returned lease so the next caller for that id can proceed.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Dramenex.CodeAgent.Runtime;

public sealed record CodeAgentTurn(
  string Id,
  string Text,
  string? PermissionMode = null,
  string? Model = null,
  string? Thinking = null,
  int? MaxIterationsOverride = null,
  AgentFlagRuntimeState? AgentFlagState = null,
  bool FastMode = false,
  string? DeliveryStyle = null,
  string? WorkItemId = null,
  string? SourceMessageId = null,
  IReadOnlyList<CodeAgentProjectIntelligenceReference>? ProjectIntelligenceReferences = null,
  WorkflowEventContext? WorkflowEventContext = null,
  string? IntegrationAccountId = null,
  string? AcceptedMessageId = null,
  string? SourceUserText = null);

public sealed record CodeAgentCheckpointCapabilities(
        bool CanSave,
        bool CanRevertCode,
        bool CanRevertAgentState,
        bool CanRevertBoth);

public sealed class CodeAgentCheckpointRegistry
{
    /// <summary>
    /// Keys compare ordinally, so "Abc" and "abc" are separate sessions. Register overwrites any
    /// control already stored under the same id.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICodeAgentCheckpointControl> _sessions =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionOperationGates =
        new(StringComparer.Ordinal);

    public void Register(string sessionId, ICodeAgentCheckpointControl control) =>
        _sessions[sessionId] = control;

    public void Unregister(string sessionId) =>
        _sessions.TryRemove(sessionId, out _);

    public bool TryGet(string sessionId, out ICodeAgentCheckpointControl? control) =>
        _sessions.TryGetValue(sessionId, out control);

    public async Task<IDisposable> AcquireSessionOperationAsync(
        string sessionId,
        CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // Every caller for one id shares a single semaphore of count 1, so at most one lease per
        // session is held at a time. If the token is cancelled while waiting, WaitAsync throws and
        // no lease is returned.
        var gate = _sessionOperationGates.GetOrAdd(
            sessionId,
            _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct).ConfigureAwait(false);
        return new SessionOperationLease(gate);
    }

    private sealed class SessionOperationLease(SemaphoreSlim gate) : IDisposable
    {
        private SemaphoreSlim? _gate = gate;

        /// <summary>
        /// Exchange clears the gate atomically, so disposing a lease twice releases the semaphore
        /// only once.
        /// </summary>
        public void Dispose() =>
            Interlocked.Exchange(ref _gate, null)?.Release();
    }
}

public abstract record CodeAgentRuntimeEvent
{
    /// <summary>
    /// Events report "root" unless an initializer sets another agent id.
    /// </summary>
    public string AgentId { get; init; } = "root";
}

public sealed record CodeAgentModelEvent(string Model) : CodeAgentRuntimeEvent;

public sealed record CodeAgentTextEvent(string Text) : CodeAgentRuntimeEvent;
