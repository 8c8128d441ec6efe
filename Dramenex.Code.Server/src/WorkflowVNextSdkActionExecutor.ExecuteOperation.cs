/*
 * Runs the SDK operations a workflow node attempt asks for. Each call first rebuilds the attempt's
 * authority from stored rows: the execution source the run owns, the run, the workspace and the
 * permissions published with the source. It then checks the input size and the operation's grant,
 * and dispatches to one handler per operation. Session, notification and MCP handlers find the
 * workspace's execution target and forward a request to the gateway, tagged with a scoped caller
 * and an operation key taken from the invocation. Grants match only on the exact operation name
 * and the exact scope.
 */
using Dramenex.Auth;
using Dramenex.Contracts;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Runs one operation for a node attempt: the run's own source, workspace and granted
    /// permissions decide whether the operation and its exact scope are allowed.
    /// </summary>
    public async Task<JsonNode?> ExecuteOperationAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string operation,
        JsonElement input,
        CancellationToken cancellationToken = default)
    {
        // The authority is resolved before the input is read. An unresolvable source, a missing
        // run or workspace, or a workspace from another project fails here with a
        // "workflow_action_authority_unavailable" denial.
        var authority = await ResolveAuthorityAsync(invocation, cancellationToken).ConfigureAwait(false);
        DemandSelectedResources(invocation.Node, authority);
        // A default JsonElement has kind Undefined, and GetRawText would throw on it, so it skips
        // the size check. The size counts UTF-8 bytes, not characters, so "é" counts as 2.
        if (input.ValueKind is not JsonValueKind.Undefined
            && System.Text.Encoding.UTF8.GetByteCount(input.GetRawText()) > MaximumActionBodyBytes)
            throw Failure("action_body_too_large", "failed");
        // Result operations return here, so they skip the MCP, capability and grant checks below
        // and the dispatch switch.
        if (IsResultOperationPermission(new AgentPermission(operation)))
            return await ExecuteResultOperationAsync(operation, input, authority, invocation, cancellationToken).ConfigureAwait(false);
        // An mcp-tool node names its tool itself and its input is the tool's arguments; other
        // callers pass {tool, arguments}.
        var mcpNode = WorkflowVNextAgents.StringProp(invocation.Node, "kind") == "mcp-tool";
        // This branch checks only DemandMcpToolAllowed, not GrantAllows. For an mcp-tool node the
        // tool name comes from the node, otherwise from the input's "tool" property, which matches
        // what InvokeMcpAsync sends.
        if (operation == "mcp.invoke")
            DemandMcpToolAllowed(authority, invocation.Node,
                mcpNode ? RequiredString(invocation.Node, "tool", "tool") : RequiredString(input, "tool", "tool"));
        else if (operation == CapabilityInvokeOperation)
        {
            // The scope is taken from the request, so a request with no derivable scope is denied.
            // Otherwise it needs both an exact-scope grant and the tool on the node's allowlist.
            var scope = ToolScopeFromRequest(input);
            if (scope is null || !GrantAllows(authority, operation, scope) || !IsCapabilityToolAllowlisted(invocation.Node, scope))
                throw Failure("workflow_action_not_granted", "denied");
        }
        else if (!GrantAllows(authority, operation, RequiredScope(operation, invocation.Node, authority)))
            throw Failure("workflow_action_not_granted", "denied");

        // Any operation name not listed here fails as "unknown_sdk_operation", even if it passed a
        // grant check above.
        JsonElement result = operation switch
        {
            "filesystem.read" or "filesystem.list" or "filesystem.write" or "filesystem.create" or "filesystem.delete" =>
                await ExecuteFileAsync(authority, operation, input, cancellationToken).ConfigureAwait(false),
            "target.command" => await ExecuteCommandAsync(authority, invocation, input, cancellationToken).ConfigureAwait(false),
            "session.spawn" => await SpawnSessionAsync(authority, cancellationToken).ConfigureAwait(false),
            "session.run" => await RunSessionTurnAsync(authority, input, cancellationToken).ConfigureAwait(false),
            "notification.send" => await SendNotificationAsync(authority, input, cancellationToken).ConfigureAwait(false),
            "mcp.invoke" => await InvokeMcpAsync(authority, mcpNode, input, cancellationToken).ConfigureAwait(false),
            "project.intelligence" => await ExecuteProjectIntelligenceAsync(authority, input, cancellationToken).ConfigureAwait(false),
            _ => throw Failure("unknown_sdk_operation", "failed")
        };
        // Parsing the raw text again gives a JsonNode that does not depend on the document behind
        // the handler's element.
        return JsonNode.Parse(result.GetRawText());
    }

    /// <summary>
    /// A spawned session needs an online target that reports the "process" capability. The machine
    /// and execution environment ids fall back to the target id when the target leaves them null.
    /// </summary>
    private async Task<JsonElement> SpawnSessionAsync(WorkflowVNextSdkExecutionAuthority authority, CancellationToken cancellationToken)
    {
        var target = await ResolveTargetAsync(authority, "process", cancellationToken).ConfigureAwait(false);
        var invocation = authority.Invocation;
        return await gateway.SpawnSessionAsync(new WorkflowVNextSessionSpawnRequest(
            authority.AccountId, authority.Workspace.ProjectId, authority.Workspace.Id,
            target.MachineId ?? target.TargetId, target.TargetId, target.ExecutionEnvironmentId ?? target.TargetId,
            authority.Workspace.Cwd, ScopedCaller(authority, "session.spawn"), OperationKey(invocation),
            invocation.RunId, invocation.NodeId, invocation.AttemptNumber, invocation.ExecutionOwner),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike ResolveTargetAsync, this path does not check whether the target is online or what
    /// capabilities it reports.
    /// </summary>
    private async Task<JsonElement> SendNotificationAsync(WorkflowVNextSdkExecutionAuthority authority, JsonElement input, CancellationToken cancellationToken)
    {
        // A notification needs no online target, only the machine that delivers it.
        var targetId = authority.Workspace.ExecutionEnvironmentId;
        var target = string.IsNullOrWhiteSpace(targetId) ? null
            : await targets.TryResolveAsync(authority.AccountId, targetId, cancellationToken).ConfigureAwait(false);
        // The machine id is the target's MachineId, then its TargetId, then the workspace's raw
        // environment id. For example, environment "env-1" that does not resolve still sends to
        // "env-1". Only a blank environment id fails.
        var machineId = target?.MachineId ?? target?.TargetId ?? (string.IsNullOrWhiteSpace(targetId)
            ? throw Failure("execution_target_unavailable", "denied") : targetId);
        // The "message" property is required. Level defaults to "info" and severity to "normal";
        // title and url stay null when absent.
        return await gateway.SendNotificationAsync(new WorkflowVNextNotificationActionRequest(
            authority.AccountId, authority.WorkflowId, authority.Invocation.RunId, machineId,
            RequiredString(input, "message", "message"), OptionalString(input, "title"),
            OptionalString(input, "level") ?? "info", OptionalString(input, "severity") ?? "normal",
            OptionalString(input, "url"), OperationKey(authority.Invocation), ScopedCaller(authority, "notification.send")),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<JsonElement> InvokeMcpAsync(WorkflowVNextSdkExecutionAuthority authority, bool mcpNode, JsonElement input, CancellationToken cancellationToken)
    {
        // A null capability means the target only has to be online.
        var target = await ResolveTargetAsync(authority, null, cancellationToken).ConfigureAwait(false);
        // For an mcp-tool node with object input, the whole input is the arguments. Otherwise the
        // input's "arguments" object is used, and anything else becomes an empty object:
        // {"tool":"x","arguments":5} sends {}. Cloning keeps the arguments valid after the input's
        // document is gone.
        var arguments = mcpNode && input.ValueKind == JsonValueKind.Object ? input.Clone()
            : input.ValueKind == JsonValueKind.Object && input.TryGetProperty("arguments", out var value) && value.ValueKind == JsonValueKind.Object
                ? value.Clone() : JsonSerializer.SerializeToElement(new { });
        return await gateway.InvokeMcpAsync(new WorkflowVNextMcpActionRequest(
            authority.AccountId, authority.Workspace.Id, target.MachineId ?? target.TargetId,
            mcpNode ? RequiredString(authority.Invocation.Node, "tool", "tool") : RequiredString(input, "tool", "tool"),
            arguments, ScopedCaller(authority, "mcp.invoke"),
            OperationKey(authority.Invocation), authority.WorkflowId), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The authority of one node attempt, rebuilt from server-side rows: the source the run still
    /// owns, its workspace, the permissions published with it and the run's workflow principal.
    /// </summary>
    private async Task<WorkflowVNextSdkExecutionAuthority> ResolveAuthorityAsync(
        WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken)
    {
        WorkflowVNextExecutionSource source;
        try
        {
            // When ExecutionSourceId is null, the run's VersionId is used as the source id. The
            // store call also takes the execution owner and source kind along with the account and
            // run ids.
            source = await new WorkflowVNextStore(contextFactory).ResolveOwnedExecutionSourceAsync(
                invocation.AccountId, invocation.RunId, invocation.ExecutionOwner, invocation.ExecutionSourceKind,
                invocation.ExecutionSourceId ?? invocation.VersionId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is WorkflowVNextNotFoundException or WorkflowVNextConflictException or InvalidOperationException)
        {
            // Only these three exception types become a denial; any other exception from the store
            // propagates unchanged.
            throw Failure("workflow_action_authority_unavailable", "denied", exception);
        }
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Both lookups are read-only and filtered by the invocation's account, so a run or
        // workspace from another account counts as missing.
        var run = await db.WorkflowVNextRuns.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == invocation.AccountId && row.Id == invocation.RunId, cancellationToken).ConfigureAwait(false);
        var workspace = await db.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == invocation.AccountId && row.Id == source.WorkspaceId, cancellationToken).ConfigureAwait(false);
        // Requiring the workspace's project to equal the source's project keeps a source from
        // acting on a workspace in another project.
        if (run is null || workspace is null || workspace.ProjectId != source.ProjectId)
            throw Failure("workflow_action_authority_unavailable", "denied");
        // The same principal form the execution foundation rebuilds for a workflow action.
        var principalId = source.Kind == "draft-snapshot"
            ? $"workflow-vnext:draft:{run.Id}:{source.Id}"
            : $"workflow-vnext:{source.Instance?.Id}:{run.Id}:{source.Id}";
        // ParseOptional can return null, in which case ReadPermissions gets a null element. The
        // document is disposed when the method returns.
        using var permissions = ParseOptional(source.PermissionsJson);
        // Missing input snapshots on the run become "{}", so later readers always get a JSON
        // object string.
        return new WorkflowVNextSdkExecutionAuthority(
            invocation, invocation.AccountId, source.DefinitionId, workspace, source,
            WorkflowVNextAgents.ReadPermissions(permissions?.RootElement), principalId,
            run.InstanceInputsSnapshotJson ?? "{}", run.InputSnapshotJson ?? "{}");
    }

    /// <summary>
    /// The workspace's execution target; it must be online and, when a capability is named,
    /// report it.
    /// </summary>
    private async Task<ExecutionTargetDescriptor> ResolveTargetAsync(
        WorkflowVNextSdkExecutionAuthority authority, string? capability, CancellationToken cancellationToken)
    {
        var targetId = authority.Workspace.ExecutionEnvironmentId;
        // A blank environment id skips the lookup and ends in the failure below. So do a target
        // that does not resolve, one that is offline, and one without a requested capability.
        var target = string.IsNullOrWhiteSpace(targetId) ? null
            : await targets.TryResolveAsync(authority.AccountId, targetId, cancellationToken).ConfigureAwait(false);
        if (target is null || !target.Online || (capability is not null && !target.Capabilities.Contains(capability)))
            throw Failure("execution_target_unavailable", "denied");
        return target;
    }

    /// <summary>An operation is granted only by a permission with its exact name and exact scope.</summary>
    private static bool GrantAllows(WorkflowVNextSdkExecutionAuthority authority, string operation, string? scope)
        => !string.IsNullOrWhiteSpace(scope) && authority.Permissions.Any(permission =>
            string.Equals(permission.Name, operation, StringComparison.Ordinal)
            && string.Equals(permission.Scope, scope, StringComparison.Ordinal));

    /// <summary>The delegation action an SDK permission needs; null when none is defined.</summary>
    private static string? DelegationAction(string operation) =>
        operation switch
        {
            "filesystem.read" or "filesystem.list" => "workflows.sdk.filesystem.read.delegate",
            "filesystem.write" or "filesystem.create" or "filesystem.delete" => "workflows.sdk.filesystem.write.delegate",
            "target.command" => "workflows.sdk.terminal.delegate",
            "session.spawn" or "session.run" => "workflows.sdk.session.spawn.delegate",
            "notification.send" => "workflows.sdk.notification.delegate",
            "mcp.invoke" => "workflows.sdk.mcp.invoke.delegate",
            "http.request" => "workflows.sdk.http.request.delegate",
            CapabilityInvokeOperation => "workflows.sdk.capability.invoke.delegate",
            _ => null
        };
}
