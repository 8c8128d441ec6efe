using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Admission of a workflow session: reserve the session under the step's operation key, take the
/// project writer lease, issue the provider lease and execution grant bound to the current run
/// attempt, dispatch the admitted spawn to the machine and wait until the session is ready. A turn
/// runs on the admitted session and is polled until it leaves the accepted/started states.
/// </summary>
internal sealed partial class WorkflowVNextSessionAdmissionService
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    public async Task<JsonElement> SpawnAsync(
        WorkflowVNextSessionSpawnRequest request,
        CancellationToken cancellationToken = default)
    {
        var (binding, _) = await AdmitAsync(request, cancellationToken).ConfigureAwait(false);
        return SessionResult(binding, request.TargetId);
    }

    public async Task<WorkflowVNextSessionTurnResult> RunTurnAsync(
        WorkflowVNextSessionSpawnRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request.Prompt is null)
            throw new WorkflowMachineGatewayException("workflow_session_turn_prompt_invalid", "denied");
        var (binding, turn) = await AdmitAsync(request, cancellationToken).ConfigureAwait(false);
        turn ??= CreateSessionTurnBinding(request, binding, binding.SessionId)!;
        var turnRequest = new WorkflowVNextSessionTurnRequest(
            turn.AccountId, turn.MachineId, turn.Caller, turn.Target, turn.WorkflowId, turn.InstanceId,
            turn.PublishedVersionId, turn.RunId, turn.NodeId, turn.AttemptNumber, turn.ExecutionOwner,
            turn.WriterFencingToken, turn.OperationKey, turn.TurnId, turn.Purpose, request.Prompt);
        var status = new WorkflowVNextSessionTurnStatusRequest(
            turn.AccountId, turn.MachineId, turn.Caller, turn.Target, turn.WorkflowId, turn.InstanceId,
            turn.PublishedVersionId, turn.RunId, turn.NodeId, turn.AttemptNumber, turn.ExecutionOwner,
            turn.WriterFencingToken, turn.OperationKey, turn.TurnId, turn.RequestFingerprint, turn.Purpose);
        var result = await machine.StartVNextSessionTurnAsync(turnRequest, cancellationToken).ConfigureAwait(false);
        ValidateTurnResult(result, turnRequest);
        while (result.Status is WorkflowVNextSessionTurnPolicy.Accepted or WorkflowVNextSessionTurnPolicy.Started)
        {
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
            result = await machine.GetVNextSessionTurnStatusAsync(status, cancellationToken).ConfigureAwait(false);
            ValidateTurnResult(result, turnRequest);
        }
        return result;
    }

    private async Task<(WorkflowRunCapabilityBinding Binding, WorkflowVNextSessionTurnBinding? Turn)> AdmitAsync(
        WorkflowVNextSessionSpawnRequest request,
        CancellationToken cancellationToken)
    {
        if (!WorkflowVNextSessionTurnPolicy.IsKnownPurpose(request.Purpose))
            throw new WorkflowMachineGatewayException("workflow_session_purpose_invalid", "denied");
        BundledLocalDataStore.ReservedSession reservation;
        try
        {
            reservation = sessions.ReserveSession(request.AccountId, request.WorkspaceId, request.ProjectId, "code",
                spawnReason: "workflow", sessionPurpose: WorkflowVNextSessionTurnPolicy.SessionPurpose(request.Purpose),
                operationKey: request.IdempotencyKey);
        }
        catch (InvalidOperationException error)
        {
            throw new WorkflowMachineGatewayException(error.Message, "denied");
        }
        if (!coordination.TryAcquireWriterLease(request.AccountId, request.ProjectId, request.ExecutionEnvironmentId,
                false, WriterLeaseDurationMs, out var lease, out _))
        {
            DeleteNewReservation(reservation, request);
            throw new WorkflowMachineGatewayException("workflow_session_writer_lease_conflict", "denied");
        }
        var issue = new WorkflowRunCapabilityIssueRequest(request.RunId, request.NodeId, request.AttemptNumber,
            reservation.Id, request.MachineId, request.ExecutionEnvironmentId, lease.FencingToken, request.ExecutionOwner);
        var binding = await authority.ResolveForIssueAsync(request.Caller, issue, cancellationToken).ConfigureAwait(false);
        if (binding is null || !SamePath(binding.WorkspaceRoot, request.WorkspaceRoot))
        {
            DeleteNewReservation(reservation, request);
            throw new WorkflowMachineGatewayException("workflow_run_authority_invalid", "denied");
        }
        var turn = CreateSessionTurnBinding(request, binding, reservation.Id);
        // A session finalized by an earlier call with the same key is reused once it is ready.
        if (reservation.State != BundledLocalDataStore.WorkflowSessionReservationState.Reserved)
        {
            return await WaitReadyAsync(binding, cancellationToken).ConfigureAwait(false)
                ? (binding, turn)
                : throw new WorkflowMachineGatewayException("workflow_session_start_unconfirmed", "outcome-unknown");
        }

        var (providerAccountId, model) = await ResolveModelAsync(request, cancellationToken).ConfigureAwait(false);
        if (providerAccountId is null || model is null)
        {
            DeleteNewReservation(reservation, request);
            throw new WorkflowMachineGatewayException("workflow_session_model_unavailable", "denied");
        }
        IssueWorkflowRunProviderCredentialLeaseResponse? providerLease = null;
        IssueWorkflowRunExecutionGrantResponse? executionGrant = null;
        try
        {
            providerLease = await providerLeases.IssueWorkflowRunAsync(request.Caller, issue, providerAccountId, model,
                "session.spawn", cancellationToken).ConfigureAwait(false);
            executionGrant = await executionGrants.IssueWorkflowRunAsync(request.Caller, issue, [providerLease.LeaseId],
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is ProviderCredentialLeaseException or ExecutionGrantException)
        {
            await RevokePreDispatchAsync(binding, providerLease, executionGrant).ConfigureAwait(false);
            DeleteNewReservation(reservation, request);
            throw new WorkflowMachineGatewayException(
                IsCapabilityOperationInProgress(error) ? "workflow_capability_operation_in_progress" : "workflow_session_capability_denied",
                IsCapabilityOperationInProgress(error) ? "outcome-unknown" : "denied");
        }
        if (!sessions.TryMarkWorkflowSessionDispatching(request.AccountId, request.IdempotencyKey, reservation.Id,
                request.WorkspaceId, request.ProjectId))
        {
            await RevokePreDispatchAsync(binding, providerLease, executionGrant).ConfigureAwait(false);
            throw new WorkflowMachineGatewayException("workflow_session_dispatch_in_progress", "outcome-unknown");
        }
        try
        {
            await machine.SpawnAdmittedVNextSessionAsync(new WorkflowVNextAdmittedSessionSpawn(
                request.AccountId, request.ProjectId, request.WorkspaceId, request.MachineId, request.TargetId,
                request.ExecutionEnvironmentId, binding.WorkspaceRoot, request.Caller, request.IdempotencyKey,
                reservation.Id, reservation.Tag, model, providerAccountId, executionGrant.GrantToken,
                new Dictionary<string, string>(StringComparer.Ordinal) { [providerLease.LeaseId] = providerLease.LeaseToken },
                lease.FencingToken, turn), cancellationToken).ConfigureAwait(false);
        }
        catch (WorkflowMachineGatewayException error) when (IsKnownPreEffectRejection(error))
        {
            await ResetKnownFailureAsync(request, reservation, binding, providerLease, executionGrant).ConfigureAwait(false);
            throw;
        }
        return await WaitReadyAsync(binding, cancellationToken).ConfigureAwait(false)
            ? (binding, turn)
            : throw new WorkflowMachineGatewayException("workflow_session_start_unconfirmed", "outcome-unknown");
    }

    /// <summary>
    /// The workspace's, then the project's, then the account's default model, on the LLM account
    /// that serves it on the machine; an alias ("auto", "default" or none) becomes that account's
    /// auto or default model. A managed CLI proxy account must be usable on the machine.
    /// </summary>
    private async Task<(string? ProviderAccountId, string? Model)> ResolveModelAsync(
        WorkflowVNextSessionSpawnRequest request, CancellationToken cancellationToken)
    {
        var model = sessions.FindWorkspace(request.AccountId, request.WorkspaceId)?.DefaultModel
            ?? sessions.FindProject(request.AccountId, request.ProjectId)?.DefaultModel
            ?? sessions.GetAccountDefaultModel(request.AccountId);
        var alias = string.IsNullOrWhiteSpace(model) || model.Trim() is var trimmed &&
            (trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase) || trimmed.Equals("default", StringComparison.OrdinalIgnoreCase));
        var (integration, _) = BundledLocalRuntime.ResolveIntegrationForModel(
            sessions, request.AccountId, null, alias ? null : model, request.MachineId);
        if (integration is null)
            return (null, null);
        var provider = sessions.GetIntegrationProvider(request.AccountId, integration);
        if (ManagedCliProxyAccountService.IsManagedProvider(provider) &&
            await managedCliProxyAccounts.ResolveProviderCredentialProfileAsync(request.AccountId, integration, request.MachineId, cancellationToken).ConfigureAwait(false) is null)
            return (null, null);
        if (!alias)
            return (integration, model!.Trim());
        return llmProviders.IsInstalledProvider(provider)
            ? (integration, sessions.GetAutoModelForIntegration(request.AccountId, integration)
                ?? sessions.GetDefaultModelForIntegration(request.AccountId, integration))
            : (null, null);
    }

    private async Task<bool> WaitReadyAsync(WorkflowRunCapabilityBinding binding, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + StartupReadinessTimeout;
        while (!await IsReadyAsync(binding, cancellationToken).ConfigureAwait(false))
        {
            if (DateTimeOffset.UtcNow >= deadline)
                return false;
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);
        }
        return true;
    }
}
