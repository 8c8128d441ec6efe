/*
 * Runs a workflow agent session that has no interactive user: permission requests go to the hub
 * for the session that started the workflow, plan reviews are approved at once, envelopes are
 * dropped, and no user turn is ever supplied.
 */
using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using Dramenex.CodeAgent;
using Dramenex.Crypto;
using Dramenex.Extensions.Abstractions;
using Dramenex.LiteRt;
using Dramenex.Wire;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    private sealed partial class WorkflowAgentSession : ICodeAgentSession
    {
        public WorkflowAgentSession(string originatingSessionId, PermissionRoutingHub permissionHub)
        {
            _originatingSessionId = originatingSessionId;
            _permissionHub = permissionHub;
        }

        /// <summary>
        /// Envelopes are discarded; nothing is queued or forwarded.
        /// </summary>
        public void SendEnvelope(SessionEnvelope envelope)
        {
        }

        // Route to the exact originating session.
        public Task<PermissionAnswer> WaitPermissionAsync(PermissionRequest request, CancellationToken ct)
            => _permissionHub.WaitExactSessionAsync(_originatingSessionId, request, ct);

        /// <summary>
        /// Resolves immediately as approved, without asking anyone.
        /// </summary>
        public Task<PlanReviewAnswer> WaitPlanReviewAsync(PlanReviewRequest request, CancellationToken ct)
            => Task.FromResult(new PlanReviewAnswer(PlanReviewDecision.Approve));

        public void SetTurnPermissionMode(string? permissionMode)
        {
        }

        /// <summary>
        /// No user turn is ever returned. The delay ends only when ct is cancelled, and it then
        /// throws, so callers always see cancellation.
        /// </summary>
        public async Task<CodeAgentUserTurn> NextUserTurnAsync(CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new OperationCanceledException(ct);
        }

        /// <summary>
        /// The linked source cancels whenever hostToken does; the callback does nothing.
        /// </summary>
        public CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken)
            => new(CancellationTokenSource.CreateLinkedTokenSource(hostToken), _ => { });

        /// <summary>
        /// Never signals cancellation, whatever turn is running.
        /// </summary>
        public CancellationToken CurrentTurnToken => CancellationToken.None;
    }
}
