using Dramenex.Auth;
using System.Buffers;
using Dramenex.CodeAgent;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Browser;
using Dramenex.Daemon.ControlPlane;
using Dramenex.Daemon.Sessions;
using Dramenex.Daemon.Screen;
using Dramenex.Daemon.Transport;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;
using Microsoft.Extensions.Hosting;

namespace Dramenex.Daemon.Http;

/// <summary>
/// Private loopback listener for the daemon's own HTTP control surface.
/// </summary>
public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Memory-only runtime for one spawned native agent. It starts on its assigned
    /// session collection and intentionally rejects every non-agent operation.
    /// </summary>
    private sealed class WorkflowAgentSession : ICodeAgentSession
    {
        /// <summary>Source session that created the workflow cell.</summary>
        private readonly string _originatingSessionId;
        /// <summary>Resolves remote route approval by exact current route and attempt ids.</summary>
        private readonly PermissionRoutingHub _permissionHub;

        /// <summary>
        /// Permission waits go to originatingSessionId, not to an id of this session. Plan reviews
        /// complete at once as denials, so no plan is ever approved here. Each turn is linked to
        /// hostToken: cancelling the host ends the turn, while cancelling the turn leaves the host
        /// running. CurrentTurnToken is CancellationToken.None, so nothing observing it is ever
        /// cancelled.
        /// </summary>
        public WorkflowAgentSession(string originatingSessionId, PermissionRoutingHub permissionHub)
        {
            // Fixed at construction, so every permission request from this agent goes to that one
            // session.
            _originatingSessionId = originatingSessionId;
            // Permission answers reach this agent only through WaitExactSessionAsync on this hub.
            _permissionHub = permissionHub;
        }

        /// <summary>Ignores daemon-to-agent envelopes addressed to the old native runtime.</summary>
        public void SendEnvelope(SessionEnvelope envelope)
        {
        }

        /// <summary>Sends a route permission request back to its originating session.</summary>
        public Task<PermissionAnswer> WaitPermissionAsync(
            PermissionRequest request,
            CancellationToken ct) => _permissionHub.WaitExactSessionAsync(
                _originatingSessionId,
                request,
                ct);

        /// <summary>Answers every plan review with a denial.</summary>
        public Task<PlanReviewAnswer> WaitPlanReviewAsync(
            PlanReviewRequest request,
            CancellationToken ct) => Task.FromResult(
                new PlanReviewAnswer(PlanReviewDecision.Cancel, null));

        /// <summary>Ignores turn permission mode changes.</summary>
        public void SetTurnPermissionMode(string permissionMode)
        {
        }

        /// <summary>Supplies no further user turns because its prompt is supplied once during creation.</summary>
        public Task<CodeAgentUserTurn> NextUserTurnAsync(CancellationToken ct)
            => WaitUntilCanceledAsync(ct);

        /// <summary>Stays pending until ct is cancelled, then completes as cancelled.</summary>
        private static async Task<CodeAgentUserTurn> WaitUntilCanceledAsync(CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct).ConfigureAwait(false);
            throw new OperationCanceledException(ct);
        }

        /// <summary>Creates an independently cancellable workflow agent turn.</summary>
        public CodeAgentTurnCancellationScope BeginTurn(CancellationToken hostToken) =>
            new(CancellationTokenSource.CreateLinkedTokenSource(hostToken),
                static _ => { });

        /// <summary>No conversation turn is interrupted by workflow execution.</summary>
        public CancellationToken CurrentTurnToken => CancellationToken.None;
    }
}
