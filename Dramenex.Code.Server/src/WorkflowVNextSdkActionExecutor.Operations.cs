/*
 * Builds the catalog of operations that a workflow author can use in a workspace, and runs the
 * file and command operations on that workspace's execution target. Listing finds the workspace
 * under the account and then its execution target. It adds target-bound descriptors only for
 * capabilities that an online target reports, and adds notification, HTTP, optional
 * project-intelligence, MCP and installed-capability descriptors beside them. ExecuteAsync
 * resolves a node's operation, shapes its input and hands both to ExecuteOperationAsync. Commands
 * either go to the native dispatcher under the durable profile, or through a durable execution
 * record that is submitted, marked running, sent to the machine gateway and then completed with
 * the outcome.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Linq;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Extensions.Broker;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using Dramenex.ExtensionHost;
using Microsoft.EntityFrameworkCore;
using ModelContextProtocol.Client;

namespace Dramenex.Code.Server;

sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Returns an empty catalog when either id is blank or the workspace is not in the account. A
    /// caller that already holds the MCP server list can pass it as authoringMcpInventory, so the
    /// machine is not asked for it again.
    /// </summary>
    private async Task<WorkflowVNextSdkAuthoringCatalog> ListOperationDescriptorsCoreAsync(
        string accountId, string workspaceId, JsonElement? graph,
        bool authoringInventory, CancellationToken cancellationToken,
        IReadOnlyList<InstalledMcpServer>? authoringMcpInventory = null)
    {
        // Blank ids return early, so no database context is created for them.
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(workspaceId))
            return new([], []);
        await using var database = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Matching on both AccountId and Id means a workspace id from another account finds
        // nothing and yields the empty catalog.
        var workspace = await database.Workspaces.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == workspaceId, cancellationToken);
        if (workspace is null) return new([], []);

        var descriptors = new List<WorkflowVNextSdkOperationDescriptor>();
        // Every file descriptor made through AddFileDescriptor carries this workspace resource
        // requirement.
        WorkflowVNextSdkResourceRequirement resource = new("workspace", workspace.Id, "Selected workspace root");
        void AddFileDescriptor(string name, string description, bool write) => AddFileOperation(descriptors, resource, name, description, write);
        // When the workspace has no execution environment id, target stays null and only the
        // target-independent descriptors are added.
        var targetId = workspace.ExecutionEnvironmentId;
        ExecutionTargetDescriptor? target = null;
        if (!string.IsNullOrWhiteSpace(targetId))
        {
            // Resolution may return null, and that has the same effect as having no target id.
            target = await targets.TryResolveAsync(accountId, targetId, cancellationToken);
        }
        if (target is not null)
        {
            WorkflowVNextSdkResourceRequirement targetResource = new("target", target.TargetId, "Selected execution target");
            // Each target-bound group needs the target to be online and to list its own
            // capability. An offline target adds none of them, even when it reports capabilities.
            if (target.Online && target.Capabilities.Contains("filesystem"))
            {
                foreach (var (name, description, write) in FileOperations)
                    AddFileDescriptor(name, description, write);
            }
            // A command needs both the target and the workspace, so both resources are required.
            if (target.Online && target.Capabilities.Contains("command"))
                descriptors.Add(Descriptor("target.command", "Run a command on the selected execution target.", CommandSchema,
                    ["machine.terminal.use"],
                    new[] { targetResource, resource }));
            // The process capability adds two session descriptors. Both require the owning
            // project, the workspace and the target.
            if (target.Online && target.Capabilities.Contains("process"))
            {
                descriptors.Add(Descriptor("session.spawn", "Start a Dramenex Code session in the selected project and workspace.", SessionSchema,
                    ["sessions.execute"],
                    new[] { new WorkflowVNextSdkResourceRequirement("project", workspace.ProjectId, "Owning project"),
                        resource, targetResource }));
                descriptors.Add(Descriptor("session.run", "Start a Dramenex Code session, send one prompt, and return its terminal report and artifacts.", SessionTurnSchema,
                    ["sessions.execute"],
                    new[] { new WorkflowVNextSdkResourceRequirement("project", workspace.ProjectId, "Owning project"),
                        resource, targetResource }));
            }
        }

        // Notification and HTTP descriptors are added whenever the workspace exists, whether or
        // not a target was found.
        descriptors.Add(Descriptor("notification.send", "Send an account notification for this workflow run.", NotificationSchema,
            ["notifications.manage"],
            new[] { new WorkflowVNextSdkResourceRequirement("workflow", "workflow", "This workflow definition") }));
        // Project intelligence is offered only when that service is available to this executor.
        if (projectIntelligence is not null)
        {
            descriptors.Add(Descriptor("project.intelligence",
                "Discover project sources, save reviewable knowledge and link supported findings to work.",
                ProjectIntelligenceProcessService.ActionSchema,
                ["project.intelligence"],
                new[] { new WorkflowVNextSdkResourceRequirement("project",
                    workspace.ProjectId, "Owning project and this definition's selected workspace") }));
        }
        // The host resource refers to the request URL's host, which the workflow permission has to
        // allow.
        descriptors.Add(Descriptor("http.request", "Make an explicitly granted HTTP request and return its typed response.", HttpSchema,
            ["http.request"],
            new[] { new WorkflowVNextSdkResourceRequirement("host", "url.host", "HTTP host allowed by the workflow permission") }));
        // Stays empty unless the target is online, so the returned MCP source status list is empty
        // in that case too.
        IReadOnlyList<InstalledMcpServer> mcpServers = [];
        if (target?.Online == true)
        {
            // Precedence: an inventory passed by the caller comes first, then the authoring
            // listing when authoringInventory is set, and otherwise the ordinary listing.
            mcpServers = authoringMcpInventory
                ?? (authoringInventory
                    ? await machine.ListMcpForAuthoringAsync(accountId, workspaceId, cancellationToken)
                    : await machine.ListMcpAsync(accountId, workspaceId, cancellationToken));
            var tools = mcpServers.SelectMany(server => server.Tools).ToList();
            // mcp.invoke is added only when the servers expose at least one tool in total. Servers
            // with no tools still appear in the returned status list.
            if (tools.Count > 0)
            {
                descriptors.Add(Descriptor("mcp.invoke", "Invoke an installed MCP tool.", McpSchema(tools), ["mcp.invoke"], new[] { new WorkflowVNextSdkResourceRequirement("mcp-tool", "tool", "Selected installed MCP tool") }));
            }
        }
        var capabilities = ListInstalledToolBindings();
        // capability.invoke is added only when at least one installed tool binding exists.
        if (capabilities.Count > 0) descriptors.Add(CreateCapabilityInvokeDescriptor(capabilities));
        // The second part of the catalog reports each listed MCP server's id, display name and
        // status.
        return new(descriptors, mcpServers.Select(server => new
            WorkflowVNextSdkAuthoringMcpSourceStatus(server.Id, server.DisplayName, server.Status)).ToArray());
    }

    public async Task<JsonNode?> ExecuteAsync(WorkflowVNextMafNodeInvocation invocation, CancellationToken cancellationToken = default)
    {
        var operation = ResolveOperation(invocation.Node);
        // An mcp-tool node passes its input through as a deep copy, which leaves the invocation's
        // node untouched. Every other kind has its input built by BuildNodeInput against the
        // resolved operation.
        var nodeInput = WorkflowVNextAgents.StringProp(invocation.Node, "kind") == "mcp-tool"
            ? invocation.Input?.DeepClone() : BuildNodeInput(invocation.Node, invocation.Input, operation);
        // A null input becomes the JSON text "null", so the operation receives a Null element. The
        // document is disposed only after ExecuteOperationAsync has been awaited, which keeps the
        // element valid while it runs.
        using var input = JsonDocument.Parse(nodeInput?.ToJsonString() ?? "null");
        return await ExecuteOperationAsync(invocation, operation, input.RootElement, cancellationToken);
    }

    private async Task<JsonElement> ExecuteFileAsync(
        WorkflowVNextSdkActionExecutor.WorkflowVNextSdkExecutionAuthority authority,
        string operation, JsonElement input, CancellationToken cancellationToken)
    {
        // Reject contradictory machine/folder intent before the target is resolved.
        foreach (var clientProperty in new[] { "handle", "folder" })
        {
            // A handle or folder counts as present unless it is undefined, null or a blank string.
            // For example "folder": "" passes, while "folder": "docs" or "folder": 0 is denied.
            if (input.TryGetProperty(clientProperty, out var value) && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null
                && (value.ValueKind != JsonValueKind.String || !string.IsNullOrWhiteSpace(value.GetString())))
                throw Failure("workflow_action_resource_mismatch", "denied");
        }

        // Resolves the target that the file action needs, asking for the filesystem capability.
        var target = await ResolveTargetAsync(authority, "filesystem", cancellationToken);
        var path = RequiredString(input, "path", "file path");
        // The path is checked against the operation before any request reaches the gateway.
        DemandFileActionPath(path, operation);
        // Content that is not a JSON string is treated as absent.
        string? content = input.TryGetProperty("content", out var contentValue) && contentValue.ValueKind == JsonValueKind.String ? contentValue.GetString() : null;
        // Only a write requires content. Other operations forward whatever string content was
        // given, or null.
        if (operation == "filesystem.write" && content is null) throw Failure("file_content_required", "failed");

        // The gateway receives the operation suffix, so "filesystem.read" is sent as "read". A
        // missing machine id or environment id falls back to the target id.
        var response = await gateway.ExecuteFileAsync(new
            (
                authority.AccountId, authority.Workspace.Id, target.MachineId ?? target.TargetId, target.TargetId,
                target.ExecutionEnvironmentId ?? target.TargetId, authority.Workspace.Cwd, path,
                operation["filesystem.".Length..], content, OperationKey(authority.Invocation),
                ScopedCaller(authority, operation)), cancellationToken);
        // Only an explicit false in success counts as failure, so a response without the property
        // is treated as success. The error code comes from "error" when present and is otherwise
        // file_action_failed.
        if (response.TryGetProperty("success", out var success) && success.ValueKind == JsonValueKind.False)
            throw Failure(response.TryGetProperty("error", out var error) ? error.GetString() ?? "file_action_failed" : "file_action_failed", "failed");
        var result = new JsonObject { ["path"] = path };
        // An operation name not listed here returns an object that holds only the path.
        switch (operation)
        {
            case "filesystem.read":
                result["content"] = OptionalString(response, "content");
                // The encoding is set to base64 here for every read, whatever the response
                // contains.
                result["encoding"] = "base64";
                CopyNumber(response, result, "size");
                CopyNumber(response, result, "modifiedAt");
                break;
            case "filesystem.list":
                // Entries are re-parsed from raw text into a new node. A response without entries
                // gives an empty array.
                result["entries"] = response.TryGetProperty("entries", out var entries)
                    ? JsonNode.Parse(entries.GetRawText()) : new JsonArray();
                break;
            case "filesystem.write":
                result["written"] = true;
                CopyString(response, result, "hash");
                CopyNumber(response, result, "size");
                CopyNumber(response, result, "modifiedAt");
                break;
            case "filesystem.create":
                result["created"] = true;
                break;
            case "filesystem.delete":
                result["deleted"] = true;
                break;
        }
        return JsonSerializer.SerializeToElement(result);
    }

    private async Task<JsonElement> ExecuteCommandAsync(
        WorkflowVNextSdkActionExecutor.WorkflowVNextSdkExecutionAuthority authority,
        WorkflowVNextMafNodeInvocation invocation, JsonElement input, CancellationToken cancellationToken)
    {
        var target = await ResolveTargetAsync(authority, "command", cancellationToken);
        var command = OptionalString(input, "command");
        string[]? argv = null;
        if (input.TryGetProperty("argv", out var argvElement))
        {
            // argv must be a non-empty array of at most 256 strings. For example, 257 items or a
            // single number item both fail with invalid_command_argv.
            if (argvElement.ValueKind != JsonValueKind.Array || argvElement.GetArrayLength() == 0 ||
                argvElement.GetArrayLength() > 256 || argvElement.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String))
                throw Failure("invalid_command_argv", "failed");
            argv = argvElement.EnumerateArray().Select(item => item.GetString()!).ToArray();
        }
        var hasCommand = !string.IsNullOrWhiteSpace(command);
        // Exactly one of command and argv is allowed. Both gives command_and_argv_exclusive and
        // neither gives command_or_argv_required. A whitespace-only command counts as absent.
        if (hasCommand == (argv is not null)) throw Failure(hasCommand ? "command_and_argv_exclusive" : "command_or_argv_required", "failed");
        // A missing command becomes an empty string, so the size check and the durable submission
        // both get a non-null value.
        command ??= string.Empty;
        // The 16 KiB limit (16,384) is counted in UTF-8 bytes. For example, 6,000 three-byte
        // characters make 18,000 bytes and are rejected.
        if (Encoding.UTF8.GetByteCount(command) > 16 * 1024) throw Failure("command_too_large", "failed");
        if (argv is not null && argv.Any(value => Encoding.UTF8.GetByteCount(value) > 16 * 1024))
            throw Failure("command_argument_too_large", "failed");
        // An integer timeout is clamped to between 100 ms and 86,400,000 ms (one day), so 50
        // becomes 100. A missing or non-integer value uses 60,000.
        var timeoutMs = input.TryGetProperty("timeoutMs", out var timeout) && timeout.TryGetInt32(out var milliseconds) ? Math.Clamp(milliseconds, 100, 86_400_000) : 60_000;
        // A non-string cwd falls back to ".", and the result is then checked as a
        // workspace-relative path.
        var cwd = input.TryGetProperty("cwd", out var cwdElement) && cwdElement.ValueKind == JsonValueKind.String ? cwdElement.GetString() ?? "." : ".";
        DemandWorkspaceRelativePath(cwd, true);
        // The same key is used by the durable submission, by the gateway call and by the payload
        // of the execution_foundation_unavailable error.
        var idempotencyKey = OperationKey(invocation);
        if (input.TryGetProperty("executionProfile", out var profile))
        {
            // Only the durable profile value is accepted. Any other string, or a value that is not
            // a string, fails.
            if (profile.ValueKind != JsonValueKind.String || profile.GetString() != WorkflowVNextSdkActionExecutor.ResultDurableProfile)
                throw Failure("execution_profile_invalid", "failed");
            ScopedCaller(authority, "target.command");
            if (nativeDispatcher is not null)
            {
                // The native path accepts argv only, so a request with a command string is denied.
                if (argv is null) throw Failure("native_argv_required", "denied");
                try
                {
                    // Attach-only controllers attach to a dispatch that already exists and pass no
                    // cwd or timeout. All other invocations start a new dispatch.
                    var nativeSnapshot = invocation.NativeController is { AttachOnly: true }
                        ? await nativeDispatcher.AttachAsync(
                            invocation, ScopedCaller(authority, "target.command"), authority.Workspace.Id,
                            target, argv, cancellationToken)
                        : await nativeDispatcher.DispatchAsync(
                            invocation, ScopedCaller(authority, "target.command"), authority.Workspace.Id,
                            authority.Workspace.Cwd, target, argv, cwd, timeoutMs, cancellationToken);
                    return await CommandOutputAsync(nativeSnapshot, cancellationToken);
                }
                catch (ExecutionNativeControllerDetachedException)
                {
                    // A detached controller propagates unchanged instead of being turned into a
                    // workflow failure.
                    throw;
                }
                catch (ExecutionNativeWorkflowDispatchException error)
                {
                    // Dispatch and work-plan errors keep their own code, with the outcome denied.
                    throw Failure(error.Code, "denied", error);
                }
                catch (ExecutionNativeWorkPlanException error)
                {
                    throw Failure(error.Code, "denied", error);
                }
                catch (ExecutionNativeWorkflowOutcomeUnknownException error)
                {
                    // When the native outcome is unknown it is reported as outcome-unknown, not as
                    // a denial.
                    throw Failure("native_execution_outcome_unknown", "outcome-unknown", error);
                }
            }
            // Without a native dispatcher, a durable-profile request always ends in denial. When
            // the execution foundation is available its missing prerequisites are listed;
            // otherwise the list holds one fixed entry.
            var readiness = executionFoundation is null ? null : await executionFoundation.InspectWorkflowActionAsync(
                invocation, authority.AccountId, authority.PrincipalId, authority.Workspace.Id,
                target.MachineId ?? target.TargetId, target.TargetId, cancellationToken);
            throw new WorkflowVNextSdkActionException(JsonSerializer.SerializeToElement(new
            {
                code = "execution_foundation_unavailable", idempotencyKey,
                missing = readiness?.MissingPrerequisites ?? ["execution_foundation_composition_unavailable"]
            }), "denied");
        }
        // The state of the returned record decides the path. A terminal record is answered from
        // its stored output without contacting the machine.
        var existing = await durableExecutions.SubmitAsync(new DurableExecutionSubmit(
            authority.AccountId, target.MachineId ?? target.TargetId, target.TargetId, idempotencyKey,
            command, cwd, timeoutMs, null, authority.PrincipalId, argv), cancellationToken);
        if (DurableExecutionStates.Terminal.Contains(existing.State))
            return await CommandOutputAsync(existing, cancellationToken);
        // Any non-terminal state other than queued is reported as outcome unknown, and the command
        // is not started again.
        if (existing.State != "queued") throw Failure("command_outcome_unknown", "outcome-unknown");
        // Only an invocation whose transition actually started the execution goes on to call the
        // gateway. A missing record fails, and a record that became terminal meanwhile is returned
        // as is.
        var transition = await durableExecutions.TryMarkRunningAsync(authority.AccountId, existing.Id, cancellationToken);
        if (transition is null) throw Failure("execution_not_found", "failed");
        if (DurableExecutionStates.Terminal.Contains(transition.Snapshot.State))
            return await CommandOutputAsync(transition.Snapshot, cancellationToken);
        if (!transition.Started) throw Failure("command_outcome_unknown", "outcome-unknown");

        // A cancel request through the execution's routes stops the call to the machine.
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, durableExecutions.RegisterLiveWait(existing.Id));
        try
        {
            // The call uses the linked token, so either the caller's cancellation or a cancel
            // registered on the execution ends it with OperationCanceledException.
            var response = await gateway.ExecuteCommandAsync(new
                (
                    authority.AccountId, authority.Workspace.Id, target.MachineId ?? target.TargetId,
                    target.TargetId, target.ExecutionEnvironmentId ?? target.TargetId,
                    authority.Workspace.Cwd, command, argv, cwd, timeoutMs, idempotencyKey,
                    ScopedCaller(authority, "target.command")), stop.Token);
            // The daemon answers ok when the command's outcome is known (an exit code, a timeout or a
            // cancel). Only a literal true counts as completion. Anything else leaves the outcome unknown.
            if (!response.TryGetProperty("ok", out var completedElement) || completedElement.ValueKind != JsonValueKind.True)
                throw Failure("command_outcome_unknown", "outcome-unknown");
            // Success requires an integer exit code of 0, with neither timedOut nor cancelled set
            // to true. For example, exitCode 0 together with timedOut true is not a success.
            var succeeded = response.TryGetProperty("exitCode", out var exit) && exit.ValueKind == JsonValueKind.Number && exit.TryGetInt32(out var exitCode) && exitCode == 0
                && (!response.TryGetProperty("timedOut", out var timedOutFlag) || timedOutFlag.ValueKind != JsonValueKind.True)
                && (!response.TryGetProperty("cancelled", out var cancelFlag) || cancelFlag.ValueKind != JsonValueKind.True);
            // When the command did not succeed, timed_out takes priority over cancelled, and
            // anything else is failed.
            var state = succeeded ? "succeeded"
                : response.TryGetProperty("timedOut", out var timedOut) && timedOut.ValueKind == JsonValueKind.True ? "timed_out"
                : response.TryGetProperty("cancelled", out var cancelled) && cancelled.ValueKind == JsonValueKind.True ? "cancelled" : "failed";
            // CancellationToken.None lets the outcome be recorded even after the caller has
            // cancelled. For a non-success without an error field, the error text is
            // command_failed.
            await durableExecutions.CompleteAsync(authority.AccountId, existing.Id, state,
                response.TryGetProperty("exitCode", out var finalExit) && finalExit.ValueKind == JsonValueKind.Number && finalExit.TryGetInt32(out var finalCode) ? finalCode : null,
                response.TryGetProperty("error", out var error) ? error.GetString() : succeeded ? null : "command_failed",
                response.TryGetProperty("stdout", out var stdout) ? stdout.GetString() : null,
                response.TryGetProperty("stderr", out var stderr) ? stderr.GetString() : null, CancellationToken.None);
            // Re-reads the stored record so the state and output reported come from what was
            // actually persisted.
            var snapshot = await durableExecutions.GetAsync(authority.AccountId, existing.Id, cancellationToken)
                ?? throw Failure("execution_not_found", "failed");
            // Every stored state other than succeeded throws, using the error code if there is one
            // and otherwise the state. transport_lost maps to outcome-unknown.
            if (snapshot.State != "succeeded")
                throw Failure(snapshot.ErrorCode ?? snapshot.State,
                    snapshot.State switch { "timed_out" => "timed-out",
                        "cancelled" => "cancelled", "transport_lost" => "outcome-unknown", _ => "failed" });
            return await CommandOutputAsync(snapshot, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Reads with CancellationToken.None because the incoming token may already be
            // cancelled. CancelRequested separates a cancel made through the execution from a lost
            // connection or a caller abort.
            var latest = await durableExecutions.GetAsync(authority.AccountId, existing.Id, CancellationToken.None);
            await durableExecutions.CompleteAsync(authority.AccountId, existing.Id,
                latest?.CancelRequested == true ? "cancelled" : "transport_lost", null,
                latest?.CancelRequested == true ? "cancelled" : "outcome_unknown", null, null, CancellationToken.None);
            throw Failure(latest?.CancelRequested == true ? "cancelled" : "command_outcome_unknown",
                latest?.CancelRequested == true ? "cancelled" : "outcome-unknown");
        }
        catch (WorkflowMachineGatewayException error)
        {
            // Gateway outcomes use hyphens and stored states use underscores. outcome-unknown is
            // stored as transport_lost, and anything unrecognised is stored as failed.
            var state = error.Outcome switch { "timed-out" => "timed_out",
                "cancelled" => "cancelled", "outcome-unknown" => "transport_lost", _ => "failed" };
            await durableExecutions.CompleteAsync(authority.AccountId, existing.Id, state, null, error.Code, null, null, CancellationToken.None);
            throw Failure(error.Code, error.Outcome, error);
        }
    }
}
