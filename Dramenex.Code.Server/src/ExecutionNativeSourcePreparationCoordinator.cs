/*
 * Prepares workflow source on a native host target through the daemon control route and returns a
 * preparation receipt that matches both the current scope and the stored receipt. PrepareAsync
 * checks the caller and target, then resolves the current scope through the context authority. It
 * checks the receipt store before contacting the daemon, so an existing receipt for this scope and
 * credential version is returned without a new request. Otherwise it posts a nonce-bearing
 * request, parses the bounded response against that request, and resolves the scope again.
 * Failures surface as ExecutionNativeWorkflowDispatchException carrying a short code, and protocol
 * exception codes are passed through unchanged.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class ExecutionNativeSourcePreparationCoordinator(
    ExecutionNativeSourcePreparationContextAuthority contextAuthority,
    ExecutionNativeSourcePreparationReceiptStore receipts,
    DaemonControlRouter daemonRouter,
    string runtimeHome) : IExecutionNativeSourcePreparationCoordinator
{
    /// <summary>
    /// Web defaults make the nested request object serialize with camelCase property names,
    /// matching the anonymous route body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Matches the 120_000 ms lifetime CreatePrepareRequest gives each request, so the transport
    /// waits no longer than the request stays valid.
    /// </summary>
    private const int ControlRequestTimeoutMs = 120_000;
    private const string PreparePath = "/workflow/native-source/prepare";

    public async Task<ExecutionNativeSourcePreparationReceipt> PrepareAsync(
        AuthorizedAccountContext workflowCaller,
        WorkflowVNextMafNodeInvocation invocation,
        string workspaceId,
        string declaredWorkspaceRoot,
        ExecutionTargetDescriptor selectedTarget,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller); ArgumentNullException.ThrowIfNull(invocation); ArgumentNullException.ThrowIfNull(selectedTarget); cancellationToken.ThrowIfCancellationRequested();
        // Only the workflow runtime application, acting for the invocation's own account with a
        // non-blank principal, may prepare source.
        if (!workflowCaller.IsWorkflow || workflowCaller.ApplicationId != "app.dramenex-workflow-runtime" || workflowCaller.AccountId != invocation.AccountId || string.IsNullOrWhiteSpace(workflowCaller.PrincipalId)) throw Invalid("workflow_principal_required");
        workflowCaller.Demand("sessions.execute");
        // The target must be an online host reached over daemon-control with the process
        // capability and a machine id, and its target id must equal its execution environment id.
        if (string.IsNullOrWhiteSpace(workspaceId) || string.IsNullOrWhiteSpace(declaredWorkspaceRoot) || selectedTarget.AccountId != workflowCaller.AccountId || !selectedTarget.Online || selectedTarget.Kind != "host" || selectedTarget.TransportProtocol != "daemon-control" || !selectedTarget.Capabilities.Contains("process") || string.IsNullOrWhiteSpace(selectedTarget.MachineId) || selectedTarget.TargetId != selectedTarget.ExecutionEnvironmentId) throw Invalid("native_target_or_argv_invalid");

        var current = await ResolveCurrentAsync(workflowCaller, invocation, workspaceId, declaredWorkspaceRoot, selectedTarget, cancellationToken).ConfigureAwait(false);
        // Receipts are looked up per scope and machine credential version; the anchor is read only
        // when no current receipt exists.
        var fresh = await receipts.ReadCurrentAsync(current.Scope, current.MachineCredentialVersion, cancellationToken).ConfigureAwait(false);
        var anchor = fresh is null ? await receipts.ReadAnchorAsync(current.Scope, cancellationToken).ConfigureAwait(false) : null;
        var replay = SelectFreshRetry(current.Scope, fresh, anchor);
        // A stored receipt that passes scope and digest checks is returned as is, so a retried
        // node attempt does not trigger a second preparation.
        if (replay is not null) return replay;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var request = CreatePrepareRequest(current.Scope, now);
        var body = CreateRouteBody(workflowCaller, current.Scope, request);
        DaemonLoopbackApiProxy.ForwardJsonResponse forwarded;
        // Caller cancellation is rethrown unchanged; every other transport failure, including the
        // route's own timeout, becomes source_preparation_unavailable.
        try { forwarded = await daemonRouter.PostJsonAsync(runtimeHome, current.Scope.AccountId, current.Scope.MachineId, PreparePath, null, body, ControlRequestTimeoutMs, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch { throw Invalid("source_preparation_unavailable"); }
        if (!forwarded.Success || forwarded.Json is not { ValueKind: JsonValueKind.Object } payload) throw Invalid("source_preparation_unavailable");
        ExecutionNativeSourcePreparationResponse response;
        try
        {
            var raw = payload.GetRawText();
            // Caps the re-serialized payload at 131_072 bytes (128 KiB). This throw is not caught
            // by the protocol catch below and propagates as is.
            if (Encoding.UTF8.GetByteCount(raw) > 131_072) throw Invalid("source_preparation_unavailable");
            // The parser receives the original request and a fresh timestamp, so it can check the
            // response against that request and against the current time.
            response = ExecutionNativeSourcePreparationProtocol.ParseResponseJson(Encoding.UTF8.GetBytes(raw), request, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (ExecutionNativeSourcePreparationProtocolException exception) { throw Invalid(exception.Code); }
        if (!response.Accepted) throw Invalid("source_preparation_denied");
        // The scope is resolved a second time after the daemon call, so a change in credential
        // version or scope during preparation rejects the result.
        var latest = await ResolveCurrentAsync(workflowCaller, invocation, workspaceId, declaredWorkspaceRoot, selectedTarget, cancellationToken).ConfigureAwait(false);
        if (latest.MachineCredentialVersion != current.MachineCredentialVersion || latest.Scope != current.Scope) throw Invalid("source_preparation_scope_changed");
        var persisted = await receipts.ReadCurrentAsync(latest.Scope, latest.MachineCredentialVersion, cancellationToken).ConfigureAwait(false);
        // The receipt returned is the one read back from the store, not the one carried in the
        // daemon response; the two must have equal digests.
        return RequirePersistedReceipt(request, response, latest.Scope, persisted, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Builds a prepare-mode request with a 32-character lowercase hex nonce from 16 random bytes.
    /// For example, a now of 1_000 gives an expiry of 121_000. The checked addition throws
    /// OverflowException instead of wrapping, and RequireRequest validates the result against the
    /// same now.
    /// </summary>
    internal static ExecutionNativeSourcePreparationRequest CreatePrepareRequest(ExecutionNativeSourcePreparationScope scope, long nowUnixMilliseconds)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return ExecutionNativeSourcePreparationProtocol.RequireRequest(new()
        {
            ContractVersion = "dramenex.execution.native-source.v1",
            Mode = "prepare",
            Nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            IssuedAtUnixMilliseconds = nowUnixMilliseconds,
            ExpiresAtUnixMilliseconds = checked(nowUnixMilliseconds + 120_000L),
            Scope = scope
        }, nowUnixMilliseconds);
    }

    internal static JsonElement CreateRouteBody(AuthorizedAccountContext workflowCaller, ExecutionNativeSourcePreparationScope scope, ExecutionNativeSourcePreparationRequest request)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller); ArgumentNullException.ThrowIfNull(scope); ArgumentNullException.ThrowIfNull(request);
        // The route body must describe the same account, principal and scope as the request it
        // carries; any mismatch stops the request before it is sent.
        if (request.Mode != "prepare" || request.Scope != scope || workflowCaller.AccountId != scope.AccountId || workflowCaller.PrincipalId != scope.PrincipalId) throw Invalid("source_preparation_route_binding_invalid");
        // The caller is reduced through CreateNarrowCaller rather than serialized whole.
        return JsonSerializer.SerializeToElement(new { accountId = scope.AccountId, workspaceId = scope.WorkspaceId, targetId = scope.TargetId, executionEnvironmentId = scope.ExecutionEnvironmentId, declaredWorkspaceRoot = scope.DeclaredWorkspaceRoot, machineId = scope.MachineId, caller = ExecutionNativeWorkflowCommandDispatcher.CreateNarrowCaller(workflowCaller), preparationRequest = request }, Json);
    }

    internal static ExecutionNativeSourcePreparationReceipt? SelectFreshRetry(ExecutionNativeSourcePreparationScope scope, ExecutionNativeSourcePreparationReceipt? freshReceipt, ExecutionNativeSourcePreparationReceipt? anchorReceipt)
    {
        // The digest is computed only for its validation side effect, and its value is discarded.
        // A fresh receipt whose scope differs from the current scope is an error, not a cache
        // miss.
        if (freshReceipt is not null) { if (freshReceipt.Scope != scope) throw Invalid("source_preparation_receipt_scope_mismatch"); try { _ = ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(freshReceipt); } catch (ExecutionNativeSourcePreparationProtocolException exception) { throw Invalid(exception.Code); } return freshReceipt; }
        // An anchor with no current receipt blocks a new preparation and demands an evidence
        // refresh instead.
        if (anchorReceipt is not null) throw Invalid("source_preparation_evidence_refresh_required");
        return null;
    }

    /// <summary>
    /// Revalidates the response against its request, then binds it to the stored receipt. Both must
    /// carry the current scope, and their receipt digests must match under an ordinal comparison.
    /// </summary>
    internal static ExecutionNativeSourcePreparationReceipt RequirePersistedReceipt(ExecutionNativeSourcePreparationRequest request, ExecutionNativeSourcePreparationResponse response, ExecutionNativeSourcePreparationScope currentScope, ExecutionNativeSourcePreparationReceipt? persistedReceipt, long nowUnixMilliseconds)
    {
        try
        {
            var current = ExecutionNativeSourcePreparationProtocol.RequireResponse(response, request, nowUnixMilliseconds);
            if (!current.Accepted || current.Receipt is null || persistedReceipt is null || request.Scope != currentScope || persistedReceipt.Scope != currentScope || !string.Equals(ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(current.Receipt), ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(persistedReceipt), StringComparison.Ordinal)) throw Invalid("source_preparation_persistence_binding_invalid");
            return persistedReceipt;
        }
        catch (ExecutionNativeSourcePreparationProtocolException exception) { throw Invalid(exception.Code); }
    }

    internal static void RequireDeclaredWorkspaceRoot(string declaredWorkspaceRoot, ExecutionNativeSourcePreparationScope scope)
    {
        var operatingSystem = scope.TargetOperatingSystem;
        // Only windows and linux are accepted. The declared root must be canonical absolute for
        // that system and equal to the scope's declared root under that system's path rules.
        if (operatingSystem is not "windows" and not "linux" || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(declaredWorkspaceRoot, operatingSystem) || !ExecutionNativeRemotePaths.IsEqual(declaredWorkspaceRoot, scope.DeclaredWorkspaceRoot, operatingSystem)) throw Invalid("declared_workspace_root_mismatch");
    }

    /// <summary>
    /// Checks a receipt's digest, then requires the caller's operating system to equal the scope's,
    /// which must be windows or linux. All three roots must be canonical absolute. The source root
    /// must differ from the materialized root, IsWithin(source root, materialized root) must hold,
    /// and the planned root must equal the source root.
    /// </summary>
    internal static void RequirePlanWorkspaceRoot(ExecutionNativeSourcePreparationReceipt receipt, string plannedWorkspaceRoot, string operatingSystem)
    {
        ArgumentNullException.ThrowIfNull(receipt);
        try { _ = ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt); } catch (ExecutionNativeSourcePreparationProtocolException exception) { throw Invalid(exception.Code); }
        var scopeOperatingSystem = receipt.Scope.TargetOperatingSystem;
        if ((scopeOperatingSystem != "windows" && scopeOperatingSystem != "linux") || !string.Equals(operatingSystem, scopeOperatingSystem, StringComparison.Ordinal) || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(plannedWorkspaceRoot, scopeOperatingSystem) || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(receipt.MaterializedWorkspaceRoot, scopeOperatingSystem) || !ExecutionNativeRemotePaths.IsCanonicalAbsolute(receipt.SourceRoot, scopeOperatingSystem) || ExecutionNativeRemotePaths.IsEqual(receipt.SourceRoot, receipt.MaterializedWorkspaceRoot, scopeOperatingSystem) || !ExecutionNativeRemotePaths.IsWithin(receipt.SourceRoot, receipt.MaterializedWorkspaceRoot, scopeOperatingSystem) || !ExecutionNativeRemotePaths.IsEqual(plannedWorkspaceRoot, receipt.SourceRoot, scopeOperatingSystem))
            throw Invalid("native_plan_workspace_root_mismatch");
    }

    private async Task<ExecutionNativeSourcePreparationCurrentContext> ResolveCurrentAsync(AuthorizedAccountContext workflowCaller, WorkflowVNextMafNodeInvocation invocation, string workspaceId, string declaredWorkspaceRoot, ExecutionTargetDescriptor selectedTarget, CancellationToken cancellationToken)
    {
        // A null context from the authority is treated as an unavailable scope rather than an
        // empty one.
        var current = await contextAuthority.ResolveCurrentContextAsync(workflowCaller.AccountId, invocation.RunId, invocation.NodeId, invocation.AttemptNumber, selectedTarget.TargetId, selectedTarget.MachineId, cancellationToken).ConfigureAwait(false) ?? throw Invalid("source_preparation_current_scope_unavailable");
        var scope = current.Scope;
        RequireDeclaredWorkspaceRoot(declaredWorkspaceRoot, scope);
        // Every scope field must agree with the invocation, target and caller. The source kind
        // must be published-version, and a null ExecutionSourceId falls back to VersionId. The
        // operation key must equal the "effect" key derived from run, node and attempt.
        if (scope.AccountId != workflowCaller.AccountId || scope.RunId != invocation.RunId || scope.NodeId != invocation.NodeId || scope.AttemptNumber != invocation.AttemptNumber || scope.WorkspaceId != workspaceId || scope.TargetId != selectedTarget.TargetId || scope.MachineId != selectedTarget.MachineId || scope.ExecutionEnvironmentId != selectedTarget.ExecutionEnvironmentId || scope.PrincipalId != workflowCaller.PrincipalId || scope.OriginalExecutionOwner != invocation.ExecutionOwner || invocation.ExecutionSourceKind != "published-version" || invocation.VersionId != scope.VersionId || (invocation.ExecutionSourceId ?? invocation.VersionId) != scope.VersionId || scope.OperationKey != WorkflowVNextReceipts.OperationKey(invocation.RunId, invocation.NodeId, invocation.AttemptNumber, "effect")) throw Invalid("source_preparation_current_scope_mismatch");
        return current;
    }

    /// <summary>
    /// Wraps a code in the dispatch exception without throwing it; each call site throws the
    /// result.
    /// </summary>
    private static ExecutionNativeWorkflowDispatchException Invalid(string code) => new(code);
}
