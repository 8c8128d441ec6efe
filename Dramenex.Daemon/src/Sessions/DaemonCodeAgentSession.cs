using System.Collections.Concurrent;
using System.Threading.Channels;
using Dramenex.CodeAgent;
using Dramenex.Wire;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// One live code-agent session hosted by the daemon: user turns arrive through
/// <see cref="Push"/>, envelopes and stream deltas leave through the sinks the session was created
/// with, and permission and plan-review questions wait in pending registries until answered.
/// </summary>
public sealed class DaemonCodeAgentSession : ICodeAgentSession
{
    private readonly Action<SessionEnvelope> _sendEnvelope;
    private readonly Action<string?, string, bool, string?>? _emitStreamDelta;
    private readonly Channel<CodeAgentUserTurn> _turns = Channel.CreateUnbounded<CodeAgentUserTurn>();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<PlanReviewAnswer>> _planReviews = new(StringComparer.Ordinal);
    private readonly Lock _turnLock = new();
    private CancellationTokenSource? _currentTurn;

    public DaemonCodeAgentSession(
        string sessionId,
        Action<SessionEnvelope> sendEnvelope,
        Action<string?, string, bool, string?>? emitStreamDelta = null)
    {
        SessionId = sessionId;
        _sendEnvelope = sendEnvelope;
        _emitStreamDelta = emitStreamDelta;
    }

    public string SessionId { get; }

    public PendingPermissionRegistry Permissions { get; } = new();

    /// <summary>The permission mode the current turn runs under (null: the turn's own).</summary>
    public string? TurnPermissionMode { get; private set; }

    public void SendEnvelope(SessionEnvelope envelope) => _sendEnvelope(envelope);

    /// <summary>Streams in-flight answer text to the session's stream sink, when it has one.</summary>
    public void EmitStreamDelta(string? turnId, string text, bool thinking, string? model) =>
        _emitStreamDelta?.Invoke(turnId, text, thinking, model);

    /// <summary>The permission mode the session was launched under.</summary>
    public string? LaunchPermissionMode { get; init; }

    /// <summary>Queues a user turn, under the launch mode when it names none; false once the session is closed.</summary>
    public bool Push(CodeAgentUserTurn turn) =>
        _turns.Writer.TryWrite(turn.PermissionMode is null ? turn with { PermissionMode = LaunchPermissionMode } : turn);

    public Task<CodeAgentUserTurn> NextUserTurnAsync(CancellationToken ct) => _turns.Reader.ReadAsync(ct).AsTask();

    public Task<PermissionAnswer> WaitPermissionAsync(PermissionRequest request, CancellationToken ct) =>
        Permissions.RegisterAsync(request.Id, ct, request.ToolName, request);

    public Task<PlanReviewAnswer> WaitPlanReviewAsync(PlanReviewRequest request, CancellationToken ct)
    {
        var pending = new TaskCompletionSource<PlanReviewAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        _planReviews[request.Id] = pending;
        ct.Register(() =>
        {
            if (_planReviews.TryRemove(new KeyValuePair<string, TaskCompletionSource<PlanReviewAnswer>>(request.Id, pending)))
            {
                pending.TrySetCanceled(ct);
            }
        });
        return pending.Task;
    }

    /// <summary>Answers a pending plan review; false when no review with that id waits.</summary>
    public bool ResolvePlanReview(string requestId, PlanReviewAnswer answer) =>
        _planReviews.TryRemove(requestId, out var pending) && pending.TrySetResult(answer);

    public void SetTurnPermissionMode(string permissionMode) => TurnPermissionMode = permissionMode;

    /// <summary>
    /// Switches the turn's permission mode and, when a request id is given, resolves that pending
    /// request under the new mode. Returns whether the request was resolved.
    /// </summary>
    public bool SetTurnPermissionModeAndResolve(string permissionMode, string? requestId)
    {
        SetTurnPermissionMode(permissionMode);
        return requestId is not null && Permissions.ResolveForMode(requestId, permissionMode);
    }

    public CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken)
    {
        var cts = CancellationTokenSource.CreateLinkedTokenSource(hostToken);
        lock (_turnLock)
        {
            _currentTurn = cts;
        }
        return new CodeAgentTurnCancellationScope(cts, ended =>
        {
            lock (_turnLock)
            {
                if (ReferenceEquals(_currentTurn, ended))
                {
                    _currentTurn = null;
                }
            }
        });
    }

    /// <summary>The running turn's token; None between turns.</summary>
    public CancellationToken CurrentTurnToken
    {
        get
        {
            lock (_turnLock)
            {
                return _currentTurn?.Token ?? CancellationToken.None;
            }
        }
    }

    /// <summary>Cancels the running turn; false when no turn runs.</summary>
    public bool AbortCurrentTurn(string? reason)
    {
        CancellationTokenSource? current;
        lock (_turnLock)
        {
            current = _currentTurn;
        }
        if (current is null || current.IsCancellationRequested)
        {
            return false;
        }
        current.Cancel();
        Permissions.CancelAll();
        return true;
    }

    /// <summary>Ends the session: no more turns are accepted and pending questions are cancelled.</summary>
    public void Close()
    {
        _turns.Writer.TryComplete();
        AbortCurrentTurn("closed");
        Permissions.CancelAll();
        foreach (var pending in _planReviews.Values)
        {
            pending.TrySetCanceled();
        }
        _planReviews.Clear();
    }
}
