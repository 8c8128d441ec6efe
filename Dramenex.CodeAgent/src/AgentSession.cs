using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dramenex.Wire;

namespace Dramenex.CodeAgent;

public interface ICodeAgentSession
{
    void SendEnvelope(SessionEnvelope envelope);
    Task<PermissionAnswer> WaitPermissionAsync(PermissionRequest request, CancellationToken ct);
    Task<PlanReviewAnswer> WaitPlanReviewAsync(PlanReviewRequest request, CancellationToken ct);
    void SetTurnPermissionMode(string permissionMode);
    Task<CodeAgentUserTurn> NextUserTurnAsync(CancellationToken ct);
    /// <summary>
    /// The only BeginTurn without a default; every other overload ends up calling it unless
    /// overridden.
    /// </summary>
    CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken);

    /// <summary>
    /// Returns after the next successful flush of the current controller-owned
    /// turn-start mutation batch. Runtimes that do not synchronously broker
    /// durable execution cursors should continue to return immediately.
    /// </summary>
    Task FlushTurnStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Marks a turn as owned by an explicit workflow/event delivery. Runtimes
    /// that support guaranteed workflow event execution override this to fail
    /// closed when the delivery cannot be bound to a durable session turn.
    /// </summary>
    Task MarkWorkflowEventTurnStartedAsync(
        WorkflowEventContext context,
        string turnId,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException("workflow_event_durable_session_required");

    /// <summary>
    /// Throws by default like the start hook, so a session that overrides only the start still
    /// fails when the turn finishes.
    /// </summary>
    Task MarkWorkflowEventTurnFinishedAsync(
        WorkflowEventContext context,
        string turnId,
        string outcome,
        CancellationToken cancellationToken) =>
        throw new InvalidOperationException("workflow_event_durable_session_required");

    /// <summary>
    /// Persists the artifact bytes, records the durable turn event, then emits
    /// presentation-only agent output. Sessions without durable turn tracking
    /// fail closed by returning null.
    /// </summary>
    Task<CodeAgentPublishedArtifact?> PublishArtifactAsync(
        CodeAgentToolArtifact artifact,
        CancellationToken ct) => Task.FromResult<CodeAgentPublishedArtifact?>(null);

    /// <summary>Best-effort live model/thinking deltas; never durable transcript truth.</summary>
    void EmitStreamDelta(string? turnId, string text, bool thinking, string? model) { }

    /// <summary>
    /// The shared JSON-RPC transport underlying this session, when one exists.
    /// Present-only transient notifications use it to send protocol-compliant
    /// live updates outside turn actor ownership; all durable facts continue to
    /// use the mutation ledger and durable execution event writer.
    /// </summary>
    ISessionNotificationEmitter? NotificationEmitter => null;

    /// <summary>
    /// Per-sample token accounting reported by the model adapter. Runtimes that
    /// meaningfully implement this must also carry context-window metadata in
    /// their model catalog; the strongly typed model id is the join key.
    /// </summary>
    void ReportUsage(
        string model,
        int promptTokens,
        int completionTokens,
        int totalTokens,
        int? reasoningTokens,
        int? cachedPromptTokens) { }

    /// <summary>
    /// Reports exact tool execution facts after the tool result is known.
    /// Compatibility sessions that do not yet provide execution evidence may
    /// ignore this report; controller workers retain a typed fallback context.
    /// </summary>
    void ReportLifecycle(CodeAgentLifecycleEvent lifecycle) { }
    void RevokePermissionScope(string scope) { }
    /// <summary>
    /// By default this answers Stale at once with both values null, so callers must handle a stale
    /// answer in place of a user reply.
    /// </summary>
    Task<UserInputAnswer> WaitUserInputAsync(UserInputRequest request, CancellationToken ct) =>
        Task.FromResult(new UserInputAnswer(
            UserInputRequestState.Stale,
            null,
            null));

    /// <summary>
    /// Registry-owned item identified as the token source for this turn. Native
    /// controller sessions retain the exact value; legacy/test sessions that do
    /// not expose item tokens keep the compatibility default.
    /// </summary>
    CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken, string workItemId)
    {
        // The scope is opened before the work item id is set, so the id applies to the turn just
        // begun.
        var scope = BeginTurn(hostToken);
        SetCurrentTurnWorkItemId(workItemId);
        return scope;
    }

    /// <summary>
    /// No-op by default; the work item id is discarded unless a session overrides this.
    /// </summary>
    void SetCurrentTurnWorkItemId(string? workItemId)
    {
    }

    /// <summary>
    /// False means no turn was aborted; the default never aborts by work item.
    /// </summary>
    bool AbortCurrentTurnForWorkItem(string workItemId, string reason) => false;

    /// <summary>Turn-like cancellation that can be attached before worker dispatch exists.</summary>
    /// <remarks>
    /// Controllers use this for the post-admit/pre-work window. It must be distinguishable
    /// from active-turn operability because queued items carry no token/transcript facts.
    /// </remarks>
    CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken, CancellationToken admissionToken) =>
        BeginTurn(hostToken);

    /// <summary>
    /// Admission token plus registry-owned item identity. Admitted controller
    /// turns use this so concurrent per-item abort cannot be broadcast.
    /// </summary>
    CodeAgentTurnCancellationScope BeginTurn(
        CancellationToken hostToken,
        CancellationToken admissionToken,
        string workItemId)
    {
        // Goes through the two-token overload, so a session overriding that one also gets the
        // admission token here.
        var scope = BeginTurn(hostToken, admissionToken);
        SetCurrentTurnWorkItemId(workItemId);
        return scope;
    }

    /// <summary>
    /// Exposes a turn-scoped token for provider operations. Native shell
    /// lifecycle proof also uses the token kind to keep dispatch/prestart Keep
    /// controller-owned while still allowing admitted turns to own their host.
    /// </summary>
    CancellationToken CurrentTurnToken { get; }
}

/// <summary>
/// Owns the token source: Dispose first runs the optional callback with it, then disposes it.
/// </summary>
public sealed class CodeAgentTurnCancellationScope : IDisposable
{
    private readonly CancellationTokenSource _cts;
    /// <summary>
    /// When null, Dispose only disposes the source.
    /// </summary>
    private readonly Action<CancellationTokenSource>? _onDispose;
    public CodeAgentTurnCancellationScope(
        CancellationTokenSource cts,
        Action<CancellationTokenSource>? onDispose = null)
    {
        _cts = cts;
        _onDispose = onDispose;
    }
    /// <summary>
    /// After Dispose, reading this throws ObjectDisposedException because the source is disposed.
    /// </summary>
    public CancellationToken Token => _cts.Token;
    public void Dispose()
    {
        // Keep the compatibility constructor/Dispose contract, but let callers
        // know the exact terminal outcome before the token source is disposed.
        _onDispose?.Invoke(_cts);
        _cts.Dispose();
    }
}
