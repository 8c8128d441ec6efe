/*
 * Authorizes a client's operation on a machine session in these steps: resolve the persisted
 * target, confine the requested paths to its workspace root, issue an execution grant, validate
 * that grant as a broker operation, then revoke it. Only the validated grant context and the
 * resolved paths reach the caller. The browser entry point retries once after a stale writer fence
 * failure, acquiring the project's writer lease without transfer first.
 */
using Dramenex.Auth;

namespace Dramenex.Code.Server;

internal sealed class MachineExecutionGrantAuthorizer
{
    private readonly DeviceAuthDatabase database;
    private readonly ExecutionGrantService grants;

    public MachineExecutionGrantAuthorizer(DeviceAuthDatabase database, ExecutionGrantService grants)
    {
        this.database = database;
        this.grants = grants;
    }

    public async Task<MachineOperationAuthorization> AuthorizeBrowserAsync(
        AuthorizedAccountContext client,
        string machineId,
        string sessionId,
        string operation,
        CellCoordinationStore coordinationStore,
        long writerLeaseDurationMs,
        CancellationToken cancellationToken)
    {
        // Browser callers pass no paths, so the issued grant covers only the workspace root and no
        // resolved paths are returned.
        if (operation is not "browser.view" and not "browser.control")
            throw new ArgumentException("A browser operation is required.", nameof(operation));
        try
        {
            return await AuthorizeAsync(client, machineId, sessionId, operation,
                Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        }
        catch (ExecutionGrantException exception) when (exception.Code == "stale_writer_fence")
        {
            // The stale fence means the target has no current writer lease, so the target is
            // looked up again to get the project and execution environment that the lease is keyed
            // on.
            var exactTarget = await database.GetExecutionGrantIssueTargetAsync(
                client, machineId.Trim(), sessionId.Trim(), DateTimeOffset.UtcNow,
                cancellationToken).ConfigureAwait(false)
                ?? throw new ExecutionGrantException(
                    "execution_target_not_found",
                    "The requested browser session target was not found.");
            // allowTransfer: false never takes the lease from another execution environment; that case
            // fails as writer_lease_conflict.
            if (!coordinationStore.TryAcquireWriterLease(
                    client.AccountId, exactTarget.ProjectId,
                    exactTarget.ExecutionEnvironmentId, allowTransfer: false,
                    writerLeaseDurationMs, out _, out _))
                throw new ExecutionGrantException(
                    "writer_lease_conflict",
                    "This project is active in another execution environment.");
            // The retry sits inside the catch block, so a second stale_writer_fence failure
            // propagates to the caller instead of looping.
            return await AuthorizeAsync(client, machineId, sessionId, operation,
                Array.Empty<string>(), cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<MachineOperationAuthorization> AuthorizeAsync(
        AuthorizedAccountContext client,
        string machineId,
        string sessionId,
        string operation,
        IReadOnlyList<string> requestedPaths,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(client);

        // Only a device-bound client principal may execute; other account contexts fail before any
        // database read.
        if (!client.IsClient || string.IsNullOrWhiteSpace(client.ClientDeviceId))
            throw new ExecutionGrantException(
                "client_principal_required",
                "A proof-bound client principal is required for machine execution.");

        // Blank identifiers are reported as a missing target rather than as argument errors.
        if (string.IsNullOrWhiteSpace(machineId) || string.IsNullOrWhiteSpace(sessionId))
            throw new ExecutionGrantException(
                "execution_target_not_found",
                "A persisted session and its execution environment are required for execution.");

        var now = DateTimeOffset.UtcNow;
        var target = await database.GetExecutionGrantIssueTargetAsync(client, machineId.Trim(),
                sessionId.Trim(), now, cancellationToken).ConfigureAwait(false)
            ?? throw new ExecutionGrantException(
                "execution_target_not_found",
                "The requested account project, workspace, session, or execution environment was not found.");

        // Every requested path is resolved against this normalized root, and the root itself is
        // the only root placed in the grant.
        if (!ExecutionTargetPathPolicy.TryNormalizeAbsolute(target.WorkspaceRoot, out var workspaceRoot))
            throw new ExecutionGrantException("root_not_allowed", "The session workspace root is invalid.");
        var resolvedPaths = new List<string>();
        // A null list counts as empty. One path that fails to resolve within the root fails the
        // whole request, so no partial list is ever returned.
        foreach (var requestedPath in requestedPaths ?? Array.Empty<string>())
        {
            if (!ExecutionTargetPathPolicy.TryResolveWithin(workspaceRoot, requestedPath,
                    out var resolved))
                throw new ExecutionGrantException(
                    "root_not_allowed",
                    "The requested operation resolves outside its session workspace.");
            resolvedPaths.Add(resolved);
        }

        // Operations without a fence carry 0. Fenced operations need a token of at least 1, and
        // anything lower raises the stale_writer_fence code that AuthorizeBrowserAsync treats as
        // its retry trigger.
        var requiresFence = ExecutionOperations.RequiresWriterFence(operation);
        var writerFence = requiresFence ? target.WriterFencingToken : 0L;
        if (requiresFence && writerFence < 1)
            throw new ExecutionGrantException("stale_writer_fence", "Writable execution requires the current writer lease.");

        // The grant is scoped to exactly this one operation, this session and the workspace root,
        // and it carries the fence chosen above.
        var issued = await grants.IssueAsync(client, new IssueExecutionGrantRequest(
                target.ProjectId,
                target.WorkspaceId,
                sessionId.Trim(),
                target.ExecutionEnvironmentId,
                new[] { operation },
                new[] { workspaceRoot },
                Array.Empty<string>(),
                writerFence),
            cancellationToken).ConfigureAwait(false);

        try
        {
            // Validation runs against the target's machine id and repeats the same operation and
            // fence, so the grant must hold up as a broker would check it.
            var validated = await grants.ValidateBrokerOperationAsync(
                client,
                target.MachineId,
                new ValidateExecutionGrantRequest(issued.GrantToken, operation, writerFence),
                cancellationToken).ConfigureAwait(false);
            // A token that validates is still rejected when any of its four bound ids differs
            // ordinally from the resolved target.
            if (!string.Equals(validated.SessionId, sessionId.Trim(), StringComparison.Ordinal) ||
                !string.Equals(validated.WorkspaceId, target.WorkspaceId, StringComparison.Ordinal) ||
                !string.Equals(validated.ProjectId, target.ProjectId, StringComparison.Ordinal) ||
                !string.Equals(validated.ExecutionEnvironmentId, target.ExecutionEnvironmentId, StringComparison.Ordinal))
                throw new ExecutionGrantException("invalid_execution_grant", "The execution grant target binding is invalid.");
            return new MachineOperationAuthorization(validated, resolvedPaths);
        }
        finally
        {
            // Revocation ignores the caller's cancellation so that the grant is removed whether
            // validation succeeded, failed or was cancelled.
            await grants.RevokeAsync(client, issued.GrantId, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Pairs the validated grant context with absolute paths resolved inside the workspace root, in
/// request order.
/// </summary>
internal sealed record MachineOperationAuthorization(
    ExecutionGrantContext Grant,
    IReadOnlyList<string> ResolvedPaths);
