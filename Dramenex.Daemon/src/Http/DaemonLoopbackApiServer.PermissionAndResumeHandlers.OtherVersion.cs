/*
 * Handles two loopback API requests: answering a pending permission or user-input prompt for a
 * session, and resuming a workflow run from a saved checkpoint. The permission handler turns the
 * JSON body into either a UserInputAnswer or a PermissionRpcMessage and passes it to the
 * permission hub. The resume handler finds the prior run's newest checkpoint in the workspace
 * memory pack. It then registers and persists a new run state, and executes the workflow on a
 * background task while returning the new run's DTO at once. Run state is shared through the
 * _workflowRuns map and the run journal.
 */
using Dramenex.Auth;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Memory;
using Dramenex.CodeAgent.Memory.Workflows;
using Dramenex.CodeAgent.Runtime;
using Dramenex.ControlPlane;
using Dramenex.Daemon.Browser;
using Dramenex.Contracts;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Sessions;
using Dramenex.Crypto;
using Dramenex.Hosting.Abstractions;
using Dramenex.ServiceCatalog;
using Dramenex.Wire;

using Microsoft.Agents.AI;
using Microsoft.Agents.AI.Workflows;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DramenexContracts = Dramenex.Contracts;

namespace Dramenex.Daemon.Http;

public sealed partial class DaemonLoopbackApiServer : IAsyncDisposable
{
    /// <summary>
    /// Keys are read in both snake_case and camelCase, and the first one present wins. Failures
    /// come back as an ok=false object rather than as a thrown exception.
    /// </summary>
    private async Task<object?> SessionPermissionDecisionAsync(JsonElement body)
    {
        try
        {
            string? sessionId = GetString(body, "session_id") ?? GetString(body, "sessionId");
            string? requestId = GetString(body, "request_id") ?? GetString(body, "id");
            // The user-input branch matches the response type exactly and case-sensitively. If
            // "state" is missing it defaults to answered.
            if (string.Equals(GetString(body, "response_type") ?? GetString(body, "responseType"), "user_input", StringComparison.Ordinal))
            {
                // Lowercasing makes the state match case-insensitive. For example, "Cancelled"
                // maps to Cancelled, while "done" maps to null and produces invalid_state.
                var state = (GetString(body, "state") ?? "answered").ToLowerInvariant() switch
                {
                    "cancelled" => UserInputRequestState.Cancelled,
                    "answered" => UserInputRequestState.Answered,
                    "stale" => UserInputRequestState.Stale,
                    _ => (UserInputRequestState?)null,
                };
                if (!state.HasValue)
                    return new { ok = false, error = "invalid_state" };
                // A missing request id is passed to the hub as an empty string.
                var solved = await _permissionHub.ResolveUserInputAsync(
                    sessionId!,
                    requestId ?? string.Empty,
                    new UserInputAnswer(
                        state.Value,
                        GetString(body, "choice_id") ?? GetString(body, "choiceId"),
                        GetString(body, "text"))).ConfigureAwait(false);
                // If the hub reports that nothing was resolved, the answer is treated as stale.
                return new { ok = solved, error = solved ? null : "stale" };
            }
            string? decision = GetString(body, "decision");
            // Approval requires an exact, case-sensitive match, so "Allow" is not approved. Every
            // other decision leaves Approved null rather than false.
            bool approved = decision is "allow" or "APPROVE" or "CONTINUE";
            var message = new PermissionRpcMessage
            {
                Id = requestId ?? string.Empty,
                Approved = approved ? true : null,
                Reason = GetString(body, "reason") ?? GetString(body, "guidance"),
                Decision = decision == "abort" ? "abort" : decision == "allow_for_session" ? "approved_for_session" : null,
                Mode = decision == "allow_all_edits" ? "acceptEdits" : null,
            };
            return new { ok = _permissionHub.Resolve(sessionId!, message) };
        }
        catch (Exception ex)
        {
            // Any exception raised while reading the body or resolving the prompt becomes its
            // message with ok=false.
            return new { ok = false, error = ex.Message };
        }
    }

    private async Task<object?> ResumeWorkflowHandler(JsonElement body, CancellationToken _ct)
    {
        // Resume a crashed/aborted MAF workflow run from the latest checkpoint
        // recorded under the prior run's id.
        string? priorRunId = GetString(body, "run_id");
        // This ArgumentException is thrown to the caller, not converted into an ok=false result.
        if (string.IsNullOrWhiteSpace(priorRunId))
            throw new ArgumentException("run_id is required.");
        // The new id is "wf-resume-" followed by a version 7 GUID written as 32 hex digits with no
        // hyphens.
        string newRunId = $"wf-resume-{Guid.CreateVersion7():N}";
        _workflowRuns.TryGetValue(priorRunId, out var prior);
        // When the prior run is not in memory, the prior run id doubles as the slug.
        string slug = prior?.Slug ?? priorRunId;
        // Re-derive the request shape from the prior run if available; else from body.
        var inputs = new Dictionary<string, string>();
        // Values from the prior run take precedence over values supplied in the body.
        string requestModel = prior?.RequestModel ?? GetString(body, "model") ?? string.Empty;
        string? integrationAccountId = prior?.IntegrationAccountId ?? GetString(body, "integration_account_id");
        string? sessionId = prior?.SessionId ?? GetString(body, "session_id");

        Func<MemoryPackHttpRequest, Task<object?>> resume = async request =>
        {
            // CleanupWorkflowRuns runs before this second lookup, so the map is checked again here
            // instead of reusing the earlier result.
            CleanupWorkflowRuns();
            Dramenex.CodeAgent.Memory.WorkspaceMemoryPack pack = LoadMemoryPack(
                request.WorkspaceId,
                request.Cwd,
                request.MemoryRoot);
            string checkpointOwner;
            if (_workflowRuns.TryGetValue(priorRunId, out var priorState))
            {
                // A resumed run keeps its predecessor's CheckpointRunId. If run B resumed run A
                // and B is then resumed, the search still uses A's checkpoint series.
                checkpointOwner = priorState.CheckpointRunId;
            }
            else
            {
                // Prior run may have been pruned; fall back to the run journal.
                checkpointOwner = _workflowRunJournal.Snapshots
                    .FirstOrDefault(snapshot => string.Equals(snapshot.RunId, priorRunId, StringComparison.Ordinal))?.CheckpointRunId
                    ?? priorRunId;
            }
            // The newest checkpoint is searched only within the memory pack built from the
            // request's workspace, cwd and memory root.
            var checkpoint = await Dramenex.CodeAgent.Memory.Workflows.WorkflowMafRunner.FindLatestCheckpointStaticAsync(pack, checkpointOwner).ConfigureAwait(false);
            // This return happens before any provider is claimed or any state is registered, so a
            // missing checkpoint leaves nothing behind.
            if (checkpoint is null)
                return new { ok = false, error = "no_checkpoint_for_prior_run" };
            WorkflowProviderAuthorization authorization = await ClaimWorkflowProviderAsync(body, _ct).ConfigureAwait(false);
            var state = new WorkflowRunState(
                newRunId,
                request.WorkspaceId,
                slug,
                new PendingWorkflowGateBroker(),
                PersistWorkflowRun,
                CheckpointRunId: checkpointOwner)
            {
                SessionId = sessionId,
                IntegrationAccountId = integrationAccountId,
                RequestModel = requestModel,
                CredentialSessionId = authorization.CredentialSessionId,
            };
            // The state is registered, persisted and marked running before execution starts, so
            // other handlers can see the run immediately.
            _workflowRuns[state.RunId] = state;
            PersistWorkflowRun(state);
            _activeRunRegistry.MarkRunning(state.RunId);
            await StartWorkflowBackgroundTaskAsync(state).ConfigureAwait(false);
            state.AddEvent(new
            {
                type = "run_started",
                phase = slug,
                kind = slug,
                message = $"Workflow run {state.RunId} resumed from checkpoint of {priorRunId}.",
                text = true,
            });

            // The task is fire-and-forget and the handler does not await it. Execution observes
            // state.CancellationToken, not the request's _ct.
            _ = Task.Run(async () =>
            {
                try
                {
                    await ExecuteWorkflowRunAsync(
                        state,
                        request,
                        slug,
                        inputs,
                        authorization,
                        state.CancellationToken,
                        checkpoint,
                        state.CheckpointRunId).ConfigureAwait(false);
                    // The state is completed before the background-task record is finalized as
                    // succeeded.
                    state.Complete();
                    await CompleteWorkflowBackgroundTaskAsync(state, "succeeded", "Workflow completed.", null).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogInformation("Workflow resume cancelled: runId={RunId} slug={Slug}.", state.RunId, slug);
                    // Cancellation is recorded as cancelled rather than failed and carries no
                    // error code.
                    state.MarkCancelled();
                    await CompleteWorkflowBackgroundTaskAsync(state, "cancelled", "Workflow cancelled.", null).ConfigureAwait(false);
                }
                catch (Exception error)
                {
                    _logger.LogWarning(error, "Workflow resume failed: runId={RunId} slug={Slug}.", state.RunId, slug);
                    state.Fail(error.Message);
                    // Other exceptions fail the run with the error message and the
                    // "workflow_failed" code.
                    await CompleteWorkflowBackgroundTaskAsync(state, "failed", "Workflow failed.", "workflow_failed").ConfigureAwait(false);
                }
                finally
                {
                    state.BackgroundTaskCancellationRegistration?.Dispose();
                    // This runs whatever the outcome, releasing the cancellation registration and
                    // the LLM cache entries for the claimed credential session.
                    _llmCache.ClearSession(authorization.CredentialSessionId);
                }
            });

            return state.ToDto();
        };

        // The lambda is invoked only once, with a memory-pack request built from workspace_id, cwd
        // and memory_root in the body.
        return await resume(new MemoryPackHttpRequest
        {
            WorkspaceId = GetString(body, "workspace_id"),
            Cwd = GetString(body, "cwd"),
            MemoryRoot = GetString(body, "memory_root"),
        }).ConfigureAwait(false);
    }
}
