/*
 * Helpers for admitting workflow sessions against a run capability binding. They check that a
 * session, its launch witness and the project's writer lease still match the binding, and build
 * the spawn result and optional turn binding. They also bound the size and shape of a turn result
 * and undo pre-dispatch state after a known failure. Failures surface as
 * WorkflowMachineGatewayException with a code and an outcome of "denied" or "outcome-unknown".
 * Cleanup revokes the execution grant, then the provider lease, then resets dispatch and deletes
 * only a reservation this call created.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db.Snapshot;
using Dramenex.Contracts.Workflow;
using ModelContextProtocol.Protocol;
using System.Text;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSessionAdmissionService(
    BundledLocalDataStore sessions,
    CellCoordinationStore coordination,
    ExecutionTargetRegistry targets,
    IWorkflowMachineGateway machine,
    WorkflowVNextRunCapabilityAuthority authority,
    ExecutionGrantService executionGrants,
    ProviderCredentialLeaseService providerLeases,
    InstalledLlmProviderRegistry llmProviders,
    ManagedCliProxyAccountService managedCliProxyAccounts)
{
    /// <summary>
    /// 90,000 ms, that is 90 seconds.
    /// </summary>
    private const long WriterLeaseDurationMs = 90_000;
    private static readonly TimeSpan StartupReadinessTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Ready means an active, unarchived "code" session with non-blank metadata, and a launch
    /// witness for the binding's machine. Session and witness must both match its workspace,
    /// project and environment. The project's writer lease must carry the binding's fencing token
    /// and environment and expire after now, in Unix milliseconds. Because &amp;&amp;
    /// short-circuits, the async authority check runs only after every local check passes.
    /// </summary>
    private async Task<bool> IsReadyAsync(WorkflowRunCapabilityBinding binding, CancellationToken cancellationToken)
    {
        var session = sessions.FindSession(binding.AccountId, binding.SessionId);
        var witness = coordination.FindLaunchWitness(binding.AccountId, binding.SessionId);
        var writerLease = coordination.CurrentWriterLease(binding.AccountId, binding.ProjectId);
        return session is not null && !session.Archived && session.Active &&
            !string.IsNullOrWhiteSpace(session.Metadata) &&
            session.WorkspaceId == binding.WorkspaceId && session.ProjectId == binding.ProjectId &&
            session.ExecutionEnvironmentId == binding.ExecutionEnvironmentId &&
            session.Kind == "code" && witness is not null &&
            witness.MachineId == binding.MachineId && witness.WorkspaceId == binding.WorkspaceId &&
            witness.ProjectId == binding.ProjectId && witness.EnvironmentId == binding.ExecutionEnvironmentId &&
            writerLease is not null && writerLease.ExecutionEnvironmentId == binding.ExecutionEnvironmentId &&
            writerLease.FencingToken == binding.WriterFencingToken &&
            writerLease.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() &&
            await authority.IsCurrentAsync(binding, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Property names are written as given, so the JSON keys are camelCase. Only targetId comes
    /// from the argument; the rest come from the binding.
    /// </summary>
    private static JsonElement SessionResult(WorkflowRunCapabilityBinding binding, string targetId) =>
        JsonSerializer.SerializeToElement(new
        {
            sessionId = binding.SessionId,
            workspaceRoot = binding.WorkspaceRoot,
            projectId = binding.ProjectId,
            workspaceId = binding.WorkspaceId,
            targetId
        });

    /// <summary>
    /// Returns null when there is no prompt, so no turn is bound. The fencing token is taken from
    /// the binding rather than the request.
    /// </summary>
    private static WorkflowVNextSessionTurnBinding? CreateSessionTurnBinding(
        WorkflowVNextSessionSpawnRequest request,
        WorkflowRunCapabilityBinding binding,
        string sessionId)
    {
        if (request.Prompt is null)
            return null;
        // A request naming a different workflow, instance or published version than the binding is
        // denied before any turn is built.
        if (request.WorkflowId != binding.WorkflowId || request.InstanceId != binding.InstanceId ||
            request.PublishedVersionId != binding.VersionId)
            throw new WorkflowMachineGatewayException(
                "workflow_session_turn_binding_mismatch", "denied", httpStatus: null);
        var caller = WorkflowCaller(request.Caller, request.AccountId, request.ProjectId,
            request.WorkspaceId, request.TargetId, request.WorkflowId);
        var turnTarget = new WorkflowVNextSessionTurnTarget(
            sessionId, request.ProjectId, request.WorkspaceId,
            request.ExecutionEnvironmentId, request.TargetId);
        var turnRequest = new WorkflowVNextSessionTurnRequest(
            request.AccountId, request.MachineId, caller, turnTarget,
            request.WorkflowId, request.InstanceId, request.PublishedVersionId,
            request.RunId, request.NodeId, request.AttemptNumber, request.ExecutionOwner,
            binding.WriterFencingToken, request.IdempotencyKey,
            WorkflowVNextSessionTurnPolicy.ComputeTurnId(request.IdempotencyKey),
            request.Purpose, request.Prompt);
        // The stored binding keeps this fingerprint of the full request, prompt included, but not
        // the prompt itself.
        var fingerprint = WorkflowVNextSessionTurnPolicy.ComputeRequestFingerprint(turnRequest);
        return new WorkflowVNextSessionTurnBinding(
            turnRequest.AccountId, turnRequest.MachineId, turnRequest.Caller, turnRequest.Target,
            turnRequest.WorkflowId, turnRequest.InstanceId, turnRequest.PublishedVersionId,
            turnRequest.RunId, turnRequest.NodeId, turnRequest.AttemptNumber,
            turnRequest.ExecutionOwner, turnRequest.OperationKey, turnRequest.TurnId,
            fingerprint, binding.WriterFencingToken, turnRequest.Purpose);
    }

    /// <summary>
    /// Whatever the caller held, the resulting caller gets exactly the "sessions.execute"
    /// permission and the seven fixed scope names. The account comes from the argument and the
    /// principal and application from the caller.
    /// </summary>
    private static WorkflowAgentEventCaller WorkflowCaller(
        AuthorizedAccountContext caller,
        string accountId,
        string projectId,
        string workspaceId,
        string targetId,
        string workflowId) =>
        new(accountId, caller.PrincipalId, caller.PrincipalKind, caller.ApplicationId,
            ["sessions.execute"],
            ["account", "project", "workspace", "target", "workflow", "execution", "session"]);

    /// <summary>
    /// Checks run after the turn has executed, so a rejected result is reported as
    /// "outcome-unknown" rather than a clean failure.
    /// </summary>
    private static void ValidateTurnResult(
        WorkflowVNextSessionTurnResult result,
        WorkflowVNextSessionTurnRequest request)
    {
        // The report limit counts UTF-8 bytes, not characters: 30,000 three-byte characters make
        // 90,000 bytes and fail. A null artifact list makes the lifted Count comparison false, so
        // it passes.
        if (result.SessionId != request.Target.SessionId || result.TurnId != request.TurnId ||
            !WorkflowVNextSessionTurnPolicy.IsKnown(result.Status) ||
            (result.ReportMarkdown is { } report &&
                Encoding.UTF8.GetByteCount(report) > 65536) ||
            (result.Artifacts?.Count > 32))
            throw new WorkflowMachineGatewayException(
                "workflow_session_turn_response_invalid", "outcome-unknown", httpStatus: null);
        // An artifact URL may be absent, but if present it must be exactly the escaped file path.
        // For example, ref "a b" needs "/v1/files/a%20b".
        if (result.Artifacts is { } artifacts && artifacts.Any(artifact =>
                string.IsNullOrWhiteSpace(artifact.Ref) || artifact.Ref.Length > 256 ||
                string.IsNullOrWhiteSpace(artifact.Name) || artifact.Name.Length > 240 ||
                artifact.Size < 0 || artifact.MediaType?.Length > 128 == true ||
                (artifact.Url is not null &&
                    artifact.Url != $"/v1/files/{Uri.EscapeDataString(artifact.Ref)}")))
            throw new WorkflowMachineGatewayException(
                "workflow_session_turn_response_invalid", "outcome-unknown", httpStatus: null);
        if (result.Error?.Length > 120)
            throw new WorkflowMachineGatewayException(
                "workflow_session_turn_response_invalid", "outcome-unknown", httpStatus: null);
    }

    /// <summary>
    /// Revocation comes first so credentials issued for a dispatch that never started are withdrawn
    /// before the dispatch is reset. The reservation is deleted only when this call created it.
    /// </summary>
    private async Task ResetKnownFailureAsync(
        WorkflowVNextSessionSpawnRequest request,
        BundledLocalDataStore.ReservedSession reservation,
        WorkflowRunCapabilityBinding binding,
        IssueWorkflowRunProviderCredentialLeaseResponse? providerLease,
        IssueWorkflowRunExecutionGrantResponse? executionGrant)
    {
        await RevokePreDispatchAsync(binding, providerLease, executionGrant).ConfigureAwait(false);
        sessions.TryResetWorkflowSessionDispatch(request.AccountId, request.IdempotencyKey,
            reservation.Id, request.WorkspaceId, request.ProjectId);
        if (reservation.Created)
            sessions.DeleteWorkflowSessionReservation(request.AccountId, request.IdempotencyKey,
                reservation.Id, request.WorkspaceId, request.ProjectId);
    }

    /// <summary>
    /// CancellationToken.None lets cleanup run even if the caller was cancelled. Each revoke
    /// swallows its own exception, so a failed grant revoke still lets the lease revoke run.
    /// </summary>
    private async Task RevokePreDispatchAsync(
        WorkflowRunCapabilityBinding binding,
        IssueWorkflowRunProviderCredentialLeaseResponse? providerLease,
        IssueWorkflowRunExecutionGrantResponse? executionGrant)
    {
        if (executionGrant is not null)
        {
            try
            {
                await executionGrants.RevokeWorkflowRunGrantAsync(binding, executionGrant.GrantId,
                    executionGrant.GrantToken, "workflow-dispatch-not-started", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }
        if (providerLease is not null)
        {
            try
            {
                await executionGrants.RevokeWorkflowRunProviderLeaseAsync(binding, providerLease.LeaseId,
                    providerLease.LeaseToken, "workflow-dispatch-not-started", CancellationToken.None).ConfigureAwait(false);
            }
            catch { }
        }
    }

    /// <summary>
    /// A reservation found from an earlier call with the same idempotency key has Created false and
    /// is kept.
    /// </summary>
    private void DeleteNewReservation(
        BundledLocalDataStore.ReservedSession reservation,
        WorkflowVNextSessionSpawnRequest request)
    {
        if (reservation.Created)
            sessions.DeleteWorkflowSessionReservation(request.AccountId, request.IdempotencyKey,
                reservation.Id, request.WorkspaceId, request.ProjectId);
    }

    /// <summary>
    /// True only for a "failed" outcome with a 4xx status other than 408, 409 or 429. For example,
    /// 403 is true, while 409 or a null status is false.
    /// </summary>
    private static bool IsKnownPreEffectRejection(WorkflowMachineGatewayException exception) =>
        exception.Outcome == "failed" && exception.HttpStatus is >= 400 and < 500
        and not (408 or 409 or 429);

    /// <summary>
    /// Only the exact code "workflow_capability_operation_in_progress" from either capability
    /// service counts; any other exception type gives false.
    /// </summary>
    private static bool IsCapabilityOperationInProgress(Exception exception) => exception switch
    {
        ProviderCredentialLeaseException provider => provider.Code == "workflow_capability_operation_in_progress",
        ExecutionGrantException grant => grant.Code == "workflow_capability_operation_in_progress",
        _ => false
    };

    /// <summary>
    /// Both paths are made absolute and normalised before comparing, so "/a/b/../c" equals "/a/c".
    /// Case is ignored only on Windows.
    /// </summary>
    private static bool SamePath(string left, string right)
    {
        try
        {
            var comparison = OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase
                : StringComparison.Ordinal;
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), comparison);
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or
            System.IO.PathTooLongException)
        {
            // A path that cannot be normalised is treated as not matching rather than raising.
            return false;
        }
    }
}
