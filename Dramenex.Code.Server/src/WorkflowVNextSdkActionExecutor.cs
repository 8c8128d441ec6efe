/*
 * Checks the permissions that a workflow graph asks to delegate and lists the SDK operation
 * catalog for a workspace. ValidateRequestedPermissionsAsync first checks the calling application,
 * then loads the workspace and checks result-operation permissions. It then matches every SDK
 * permission scope against concrete workspace, project, definition, tool or host values and
 * authorizes it. Finally it walks the graph nodes so that each tool or HTTP node is backed by an
 * exact grant. The three catalog methods all forward to ListOperationDescriptorsCoreAsync with
 * true as the fourth argument; only the inventory-taking variant passes a prepared MCP inventory.
 */
namespace Dramenex.Code.Server;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Broker;
using Dramenex.ExtensionHost;
using Dramenex.PlatformServices;
using Dramenex.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using Npgsql;
using JsonElement = System.Text.Json.JsonElement;

internal sealed partial class WorkflowVNextSdkActionExecutor(
    IDbContextFactory<CellDbContext> contextFactory,
    IWorkflowMachineGateway machine,
    ExecutionTargetRegistry targets,
    DurableExecutionStore durableExecutions,
    IExtensionCapabilityBroker broker,
    IInstalledPackageDirectory? installedPackages = null,
    IInvocationCapabilityResolver? capabilityResolver = null,
    ExtensionSidecarRegistry? sidecars = null,
    INativeServiceBrokerDispatcher? nativeServiceDispatcher = null,
    WorkflowVNextHttpCredentialService? httpCredentials = null,
    WorkflowVNextInputSecretService? inputSecrets = null,
    WorkflowVNextSessionAdmissionService? sessionAdmission = null,
    Dramenex.ServiceCatalog.IHostedExtensionAuthorityClient? hostedAuthorityClient = null,
    ExecutionFoundationRuntime? executionFoundation = null,
    ExecutionNativeWorkflowCommandDispatcher? nativeDispatcher = null,
    ExecutionResultConsumerService? resultConsumers = null,
    IExecutionNativeWorkPlanResolver? resultWorkPlans = null,
    ProjectIntelligenceProcessService? projectIntelligence = null) : IWorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Returns nothing on success and throws on the first failed check, so a caller treats a normal
    /// return as approval of the whole permission list against this graph.
    /// </summary>
    internal async Task ValidateRequestedPermissionsAsync(
        DeviceAuthClaims claims,
        ApplicationAuthorizationService authorization,
        string workspaceId,
        string definitionId,
        JsonElement graph,
        IReadOnlyList<AgentPermission> permissions,
        CancellationToken cancellationToken = default)
    {
        RegisteredApplication caller = RegisteredApplications.Resolve(claims.Product, claims.ApplicationId);
        // The caller check runs before any database or gateway work, and it is an exact ordinal
        // match on the resolved application id, so any other application is rejected at once.
        if (!string.Equals(caller.Id, "app.dramenex-workflow-designer", StringComparison.Ordinal))
        {
            throw new AccountAuthorizationException("workflow_permission_delegation_forbidden", "Only Workflow Designer can delegate workflow runtime actions.");
        }
        // This coarse delegate check runs before the workspace is loaded, so it can only pass a
        // null project id.
        authorization.Authorize(
            claims,
            "workflows.permissions.delegate",
            AuthorizationResource.ForWorkspace(claims.AccountId, workspaceId, null));
        await using CellDbContext context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The lookup filters on both account and workspace id, so a workspace owned by another
        // account gives the same not-found result as one that does not exist.
        CellWorkspace workspace = await context.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == claims.AccountId && item.Id == workspaceId, cancellationToken)
            .ConfigureAwait(false)
            ?? throw new WorkflowVNextNotFoundException();
        // Result permissions are checked first, using the project id read from the stored
        // workspace rather than from the request.
        ValidateRequestedResultOperationPermissions(
            claims,
            authorization,
            workspace.Id,
            workspace.ProjectId,
            definitionId,
            graph,
            permissions);
        // This set stays null unless some permission is mcp.invoke; every later check uses
        // `?.Contains(...) == true`, so a null set counts as nothing installed.
        HashSet<string>? installedTools = null;
        if (permissions.Any(permission => permission.Name == "mcp.invoke"))
        {
            IReadOnlyList<InstalledMcpServer> inventory = await machine.ListMcpForAuthoringAsync(claims.AccountId, workspaceId, cancellationToken).ConfigureAwait(false);
            installedTools = inventory
                .SelectMany(server => server.Tools)
                .Select(tool => tool.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .ToHashSet(StringComparer.Ordinal);
            string[] unavailableRequestedTools = permissions
                .Where(permission => permission.Name == "mcp.invoke")
                .Select(permission => permission.Scope)
                .Where(scope => !string.IsNullOrWhiteSpace(scope))
                .Select(scope => scope!)
                .Where(scope => !installedTools.Contains(scope))
                .ToArray();
            // A requested tool that is missing from the inventory gives 503 only when its scope
            // starts with the display name of a server reported offline. For example, if server
            // "git" is offline, an uninstalled scope "git.status" gives 503. If that server is
            // online, the same scope falls through and fails later as an invalid resource scope.
            if (unavailableRequestedTools.Any(scope => inventory.Any(server =>
                string.Equals(server.Status, "offline", StringComparison.OrdinalIgnoreCase)
                && scope.StartsWith(server.DisplayName + ".", StringComparison.Ordinal))))
            {
                throw new WorkflowMachineGatewayException("workflow_mcp_catalog_unavailable", "failed", StatusCodes.Status503ServiceUnavailable);
            }
        }
        HashSet<string> installedContributionTools = new(StringComparer.Ordinal);
        // Every capability.invoke scope must resolve to an installed tool. The set is built before
        // the main loop so the scope switch below can test membership, and a repeated scope adds
        // nothing new.
        foreach (AgentPermission permission in permissions.Where(permission => permission.Name == CapabilityInvokeOperation))
        {
            string? scope = permission.Scope;
            if (string.IsNullOrWhiteSpace(scope) || !TryResolveInstalledTool(scope, out _))
            {
                throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
            }
            installedContributionTools.Add(scope);
        }
        // Only permissions named in the SDK operation set and not starting with "result." are
        // scope-checked and authorized here; result permissions were handled above.
        foreach (AgentPermission permission in permissions.Where(permission =>
            !IsResultOperationPermission(permission)
            && WorkflowVNextDataflow.SdkOperations.Contains(permission.Name)))
        {
            // Broad scopes are refused before any matching: blank, "*", "all" and anything ending
            // in ".*", such as "files.*".
            if (string.IsNullOrWhiteSpace(permission.Scope) || permission.Scope == "*" || permission.Scope == "all" || permission.Scope.EndsWith(".*", StringComparison.Ordinal))
            {
                throw new WorkflowAuthorizationException("workflow_sdk_scope_must_be_exact");
            }
            // Each operation's scope must equal one concrete value: the workspace id for
            // filesystem operations, the execution environment for commands, the project for
            // sessions and intelligence, the definition for notifications, an installed tool for
            // tool calls, or an exact host for HTTP. Any other name matches nothing.
            bool scopeMatches = permission.Name switch
            {
                "filesystem.read" or "filesystem.list" or "filesystem.write" or "filesystem.create" or "filesystem.delete" => string.Equals(permission.Scope, workspace.Id, StringComparison.Ordinal),
                "target.command" => string.Equals(permission.Scope, workspace.ExecutionEnvironmentId, StringComparison.Ordinal),
                "session.spawn" => string.Equals(permission.Scope, workspace.ProjectId, StringComparison.Ordinal),
                "session.run" => string.Equals(permission.Scope, workspace.ProjectId, StringComparison.Ordinal),
                "project.intelligence" => string.Equals(permission.Scope, workspace.ProjectId, StringComparison.Ordinal),
                "notification.send" => string.Equals(permission.Scope, definitionId, StringComparison.Ordinal),
                "mcp.invoke" => installedTools?.Contains(permission.Scope!) == true,
                CapabilityInvokeOperation => installedContributionTools.Contains(permission.Scope!),
                "http.request" => IsExactHttpHostScope(permission.Scope),
                _ => false
            };
            if (!scopeMatches)
            {
                throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
            }
            // The delegation action is looked up only after the scope has matched, so an unmapped
            // operation with a good scope still fails as unsupported.
            string? action = DelegationAction(permission.Name);
            if (action is null)
            {
                throw new WorkflowAuthorizationException("workflow_sdk_permission_unsupported");
            }
            AuthorizationResource workspaceResource = AuthorizationResource.ForWorkspace(
                claims.AccountId,
                workspace.Id,
                workspace.ProjectId);
            AuthorizationResource graphResource = AuthorizationResource.ForWorkflow(
                claims.AccountId,
                definitionId,
                workspace.ProjectId,
                workspace.Id);
            // Each operation is authorized against a fixed list of resources: the workspace alone
            // for filesystem access, project then workspace for sessions and intelligence, the
            // workflow alone for notifications, and workflow then workspace for commands, tools
            // and HTTP.
            foreach (AuthorizationResource resource in permission.Name switch
            {
                "filesystem.read" or "filesystem.list" =>
                    [workspaceResource],
                "filesystem.write" or "filesystem.create" or "filesystem.delete" =>
                    [workspaceResource],
                "target.command" => [graphResource, workspaceResource],
                "session.spawn" => [
                    AuthorizationResource.ForProject(claims.AccountId, workspace.ProjectId),
                    workspaceResource],
                "session.run" => [
                    AuthorizationResource.ForProject(claims.AccountId, workspace.ProjectId),
                    workspaceResource],
                "project.intelligence" => [
                    AuthorizationResource.ForProject(claims.AccountId, workspace.ProjectId),
                    workspaceResource],
                "notification.send" => [graphResource],
                "mcp.invoke" => [graphResource, workspaceResource],
                CapabilityInvokeOperation => [graphResource, workspaceResource],
                "http.request" => [graphResource, workspaceResource],
                _ => Array.Empty<AuthorizationResource>()
            })
            {
                // The same delegation action is authorized once for each resource in the list.
                authorization.Authorize(claims, action, resource);
            }
        }
        // The node walk runs only when the graph is an object with a "nodes" array; any other
        // shape skips these node checks.
        if (graph.ValueKind == JsonValueKind.Object
            && graph.TryGetProperty("nodes", out JsonElement nodes)
            && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement node in nodes.EnumerateArray())
            {
                string kind = WorkflowVNextAgents.StringProp(node, "kind");
                if (kind == "mcp-tool")
                {
                    // An mcp-tool node must name a tool that is both in the installed inventory
                    // and granted by an mcp.invoke permission with that exact scope. Without any
                    // mcp.invoke permission the set is null, so such a node always fails.
                    string? tool = OptionalString(node, "tool");
                    if (string.IsNullOrWhiteSpace(tool) || installedTools?.Contains(tool) != true || !permissions.Any(permission =>
                        permission.Name == "mcp.invoke" && permission.Scope == tool))
                    {
                        throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
                    }
                }
                else if (UsesMcpInvoke(node))
                {
                    // Other nodes that use MCP invocation must list at least one tool, and every
                    // listed tool must be installed and granted exactly; an empty list is
                    // rejected.
                    IReadOnlyList<string> requestedTools = ReadToolScopes(node);
                    if (requestedTools.Count == 0 || requestedTools.Any(tool =>
                        installedTools?.Contains(tool) != true || !permissions.Any(permission =>
                            permission.Name == "mcp.invoke" && permission.Scope == tool)))
                    {
                        throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
                    }
                }
                if (kind == "sdk-action"
                    && WorkflowVNextAgents.StringProp(node, "operation") == CapabilityInvokeOperation)
                {
                    // An sdk-action node that runs capability.invoke must carry a tool scope that
                    // passed the earlier resolution check and is granted exactly.
                    string? scope = ToolScopeFromNode(node);
                    if (scope is null
                        || !installedContributionTools.Contains(scope)
                        || !permissions.Any(permission =>
                            permission.Name == CapabilityInvokeOperation
                            && permission.Scope == scope))
                    {
                        throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
                    }
                }
                else if (UsesCapabilityInvoke(node))
                {
                    // As with MCP, other nodes using capability invocation need a non-empty tool
                    // list in which every entry was resolved and granted.
                    IReadOnlyList<string> requestedContributionTools = ReadToolScopes(node);
                    if (requestedContributionTools.Count == 0
                        || requestedContributionTools.Any(scope =>
                            !installedContributionTools.Contains(scope)
                            || !permissions.Any(permission =>
                                permission.Name == CapabilityInvokeOperation
                                && permission.Scope == scope)))
                    {
                        throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
                    }
                }
                if (kind == "http-request")
                {
                    string? url = OptionalString(node, "url");
                    if (url is not null
                        && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
                        && !permissions.Any(permission =>
                            permission.Name == "http.request"
                            && string.Equals(permission.Scope, uri.IdnHost, StringComparison.OrdinalIgnoreCase)))
                    {
                        throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
                    }
                }
            }
        }
    }

    /// <summary>
    /// Static check for "result." permissions. It returns at once when none are requested and
    /// otherwise requires each one to be declared in the graph's native execution declaration.
    /// </summary>
    internal static void ValidateRequestedResultOperationPermissions(
        DeviceAuthClaims claims,
        ApplicationAuthorizationService authorization,
        string workspaceId,
        string projectId,
        string definitionId,
        JsonElement graph,
        IReadOnlyList<AgentPermission> permissions)
    {
        AgentPermission[] requestedResultPermissions = permissions
            .Where(IsResultOperationPermission)
            .ToArray();
        if (requestedResultPermissions.Length == 0)
        {
            return;
        }
        // Unsupported names are rejected before the graph is parsed. For example, "result.delete"
        // fails as unsupported even when the graph has no declaration.
        if (requestedResultPermissions.Any(permission => ResultOperationDelegationAction(permission.Name) is null))
        {
            throw new WorkflowAuthorizationException("workflow_sdk_permission_unsupported");
        }
        // These permissions may only come from the graph's strict v2 intent list.
        WorkflowNativeExecutionDeclarationParseResult parsed =
            WorkflowNativeExecutionDeclarationParser.Parse(graph);
        // The result-operation intent is read through null-conditional access, so a parse without
        // an index leaves it null.
        WorkflowNativeExecutionResultOperationIntent? declaredSemantics =
            parsed.Index?.ResultOperationIntent;
        // The declaration must parse validly, be declared, use contract version 2 and carry a
        // result-operation intent; otherwise no result permission can be delegated.
        if (!parsed.IsValid || !parsed.IsDeclared || parsed.Index?.ContractVersion != 2 || declaredSemantics is null)
        {
            throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
        }
        foreach (AgentPermission permission in requestedResultPermissions)
        {
            string? action = ResultOperationDelegationAction(permission.Name);
            if (action is null)
            {
                throw new WorkflowAuthorizationException("workflow_sdk_permission_unsupported");
            }
            string? operationId = permission.Scope;
            // The permission scope is an intent id. For example, result.pin with scope "i1" needs
            // a declared operation whose Operation is "result.pin" and whose IntentId is "i1",
            // both compared ordinally.
            if (string.IsNullOrWhiteSpace(operationId)
                || !declaredSemantics.Operations.Any(
                    operation => string.Equals(operation.Operation, permission.Name, StringComparison.Ordinal)
                        && string.Equals(operation.IntentId, operationId, StringComparison.Ordinal)))
            {
                throw new WorkflowAuthorizationException("workflow_sdk_resource_scope_invalid");
            }
            // Each result permission is authorized twice with the same action: first against the
            // workflow definition, then against the workspace.
            authorization.Authorize(
                claims,
                action,
                AuthorizationResource.ForWorkflow(
                    claims.AccountId,
                    definitionId,
                    projectId,
                    workspaceId));
            authorization.Authorize(
                claims,
                action,
                AuthorizationResource.ForWorkspace(
                    claims.AccountId,
                    workspaceId,
                    projectId));
        }
    }

    /// <summary>
    /// Maps only the four exact lowercase result operation names to their delegate actions; any
    /// other name returns null, which callers treat as unsupported.
    /// </summary>
    private static string? ResultOperationDelegationAction(string operation) =>
        operation switch
        {
            "result.read" => "workflows.sdk.result.read.delegate",
            "result.reference" => "workflows.sdk.result.reference.delegate",
            "result.pin" => "workflows.sdk.result.pin.delegate",
            "result.revoke" => "workflows.sdk.result.revoke.delegate",
            _ => null
        };

    /// <summary>
    /// The prefix test trims leading whitespace and ignores case, while the action map is exact. A
    /// name such as " Result.Read" is therefore classed as a result permission and then rejected as
    /// unsupported.
    /// </summary>
    private static bool IsResultOperationPermission(AgentPermission permission) =>
        permission.Name.TrimStart().StartsWith("result.", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// 262,144 bytes is 256 KiB.
    /// </summary>
    const int MaximumActionBodyBytes = 262_144;
    /// <summary>
    /// 1,048,576 bytes is 1 MiB.
    /// </summary>
    const int MaximumHttpResponseBytes = 1_048_576;
    /// <summary>
    /// The same string serves as a permission name and as the "operation" value of sdk-action
    /// nodes, so the two checks above stay in step.
    /// </summary>
    const string CapabilityInvokeOperation = "capability.invoke";
    const int MaximumResultResponseBytes = 1_048_576;
    const string ResultPublishedSourceKind = "published-version";
    const string ResultDurableProfile = "durable-v1";

    /// <summary>
    /// The gateway is created once per executor from the machine gateway and the optional session
    /// admission service, which may be null.
    /// </summary>
    private readonly WorkflowVNextSdkGateway gateway = new(machine, sessionAdmission);
    /// <summary>
    /// When no client is injected, a default hosted authority client is created; the null is cast
    /// to HttpClient to pick that constructor.
    /// </summary>
    private readonly Dramenex.ServiceCatalog.IHostedExtensionAuthorityClient _hostedAuthorityClient =
        hostedAuthorityClient ?? new Dramenex.ServiceCatalog.HostedExtensionAuthorityClient((HttpClient?)null);

    /// <summary>Lists the SDK operation catalog for a workspace.</summary>
    public async Task<IReadOnlyList<WorkflowVNextSdkOperationDescriptor>> ListOperationDescriptorsAsync(
        string accountId,
        string workspaceId,
        JsonElement? graph = null,
        CancellationToken cancellationToken = default)
    {
        // Passes no prepared MCP inventory and returns only the Actions list, dropping the rest of
        // the authoring catalog.
        var catalog = await ListOperationDescriptorsCoreAsync(
            accountId,
            workspaceId,
            graph,
            true,
            cancellationToken,
            null).ConfigureAwait(false);
        return catalog.Actions;
    }

    /// <summary>
    /// Same call as the public listing, but returns the whole authoring catalog instead of only its
    /// actions.
    /// </summary>
    internal Task<WorkflowVNextSdkAuthoringCatalog> ListAuthoringCatalogAsync(
        string accountId,
        string workspaceId,
        JsonElement? graph = null,
        CancellationToken cancellationToken = default) =>
        ListOperationDescriptorsCoreAsync(
            accountId,
            workspaceId,
            graph,
            true,
            cancellationToken,
            null);

    // An authoring-only catalog with an already prepared MCP inventory.
    internal Task<WorkflowVNextSdkAuthoringCatalog> ListAuthoringCatalogWithMcpInventoryAsync(
        string accountId,
        string workspaceId,
        IReadOnlyList<InstalledMcpServer> authoringMcpInventory,
        JsonElement? graph = null,
        CancellationToken cancellationToken = default) =>
        ListOperationDescriptorsCoreAsync(
            accountId,
            workspaceId,
            graph,
            true,
            cancellationToken,
            authoringMcpInventory);
}
