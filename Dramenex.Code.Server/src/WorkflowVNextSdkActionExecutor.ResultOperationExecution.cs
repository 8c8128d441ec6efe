/*
 * Serves three SDK entry points for workflow nodes: result operations (read, reference, pin,
 * revoke) against a native result consumer, session turns forwarded to the gateway, and the list
 * of operation descriptors a node may see. Result operations check the input shape, confirm the
 * authority was built for the same invocation, resolve the consumer and a matching intent, and
 * then call resultConsumers. Grant, authorization, cancellation and infrastructure exceptions are
 * turned into Failure codes. Session turns resolve a "process" target, limit the prompt size and
 * hold the purpose to the node's policy before calling the gateway. Descriptor listing parses the
 * source graph, filters catalog actions by grant and appends the native result descriptors.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Workflow;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.FileProviders;
using Npgsql;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    private async Task<JsonNode> ExecuteResultOperationAsync(
        string operation,
        JsonElement input,
        WorkflowVNextSdkExecutionAuthority authority,
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken)
    {
        // Parsing must succeed and must yield an intent id, because every result operation is
        // authorized through a consumer intent.
        if (!WorkflowVNextResultSdkInputs.TryParse(operation, input, out var intentId, out var resultKey, out var referenceId)
            || intentId == null)
        {
            throw Failure("result_input_invalid", "failed", null, null);
        }

        // Revoke takes a referenceId and no resultKey, and the other operations take the reverse.
        // For example, result.read carrying both fields is rejected here as invalid input.
        var isRevoke = string.Equals(operation, "result.revoke", StringComparison.Ordinal);
        if (isRevoke
                ? referenceId == null || resultKey != null
                : resultKey == null || referenceId != null)
        {
            throw Failure("result_input_invalid", "failed", null, null);
        }

        // ReferenceEquals requires the authority to hold this exact invocation object, so an equal
        // but separate instance is denied. Missing consumer or work-plan services are also denied.
        if (!ReferenceEquals(authority.Invocation, invocation) || resultConsumers == null || resultWorkPlans == null)
        {
            throw Failure("result_authority_unavailable", "denied", null, null);
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var consumer = await ResolveNativeResultConsumerAsync(authority, cancellationToken).ConfigureAwait(false)
                ?? throw Failure("result_consumer_context_denied", "denied", null, null);

            // The intent must match both the id and the requested operation, so an intent granted
            // for result.read cannot be used for result.pin. With no match the operation is not
            // granted. SingleOrDefault throws if more than one entry matches.
            var intent = consumer.Intents.SingleOrDefault(entry =>
                    string.Equals(entry.IntentId, intentId, StringComparison.Ordinal)
                    && string.Equals(entry.Operation, operation, StringComparison.Ordinal))
                ?? throw Failure("result_operation_not_granted", "denied", null, null);

            var account = WorkflowAuthContext.Create(authority.AccountId, authority.PrincipalId);
            // The request carries only the field that applies: the reference id for revoke, or the
            // result key for the other operations.
            var request = isRevoke
                ? new WorkflowRunResultConsumerCapabilityIssueRequest(consumer.ExecutionId, intent.IntentId, null, referenceId)
                : new WorkflowRunResultConsumerCapabilityIssueRequest(consumer.ExecutionId, intent.IntentId, resultKey, null);

            switch (operation)
            {
                case "result.read":
                {
                    var result = await resultConsumers.ReadAsync(account, request, cancellationToken).ConfigureAwait(false);
                    // The consumer's result is not returned raw; ProjectVerifiedResult builds the
                    // JSON that the node receives.
                    return ProjectVerifiedResult(result);
                }
                case "result.reference":
                case "result.pin":
                {
                    var createdReferenceId = await resultConsumers
                        .CreateReferenceAsync(account, request, operation, cancellationToken)
                        .ConfigureAwait(false);
                    // A null or blank id from the consumer is reported as a denial, not returned
                    // as an empty reference.
                    if (string.IsNullOrWhiteSpace(createdReferenceId))
                    {
                        throw Failure("result_operation_denied", "denied", null, null);
                    }

                    return new JsonObject { ["referenceId"] = createdReferenceId };
                }
                case "result.revoke":
                {
                    var revoked = await resultConsumers.RevokeReferenceAsync(account, request, cancellationToken).ConfigureAwait(false);
                    // The response echoes the caller's referenceId next to the revoked flag the
                    // consumer returned.
                    return new JsonObject { ["referenceId"] = referenceId, ["revoked"] = revoked };
                }
                default:
                    throw Failure("unknown_sdk_operation", "failed", null, null);
            }
        }
        catch (WorkflowVNextSdkActionException)
        {
            // WorkflowVNextSdkActionException instances pass through unchanged, ahead of the
            // broader handlers below.
            throw;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // This maps to "cancelled" only when this call's token was cancelled. Any other
            // OperationCanceledException reaches the remaining filters.
            throw Failure("cancelled", "cancelled", null, null);
        }
        catch (ExecutionGrantException)
        {
            throw Failure("result_operation_denied", "denied", null, null);
        }
        catch (AccountAuthorizationException)
        {
            throw Failure("result_operation_denied", "denied", null, null);
        }
        catch (Exception ex) when (IsResultInfrastructureFailure(ex))
        {
            // Exceptions that IsResultInfrastructureFailure does not accept match no handler here
            // and propagate unmapped.
            throw Failure("result_operation_unavailable", "failed", null, null);
        }
    }

    private async Task<JsonElement> RunSessionTurnAsync(
        WorkflowVNextSdkExecutionAuthority authority,
        JsonElement input,
        CancellationToken cancellationToken)
    {
        var target = await ResolveTargetAsync(authority, "process", cancellationToken).ConfigureAwait(false);
        var prompt = RequiredString(input, "prompt", "prompt");
        // The limit counts UTF-8 bytes, not characters. 20,000 three-byte characters give 60,000
        // bytes and pass, 22,000 give 66,000 and are rejected, and an empty prompt gives 0 and is
        // rejected.
        var promptBytes = Encoding.UTF8.GetByteCount(prompt);
        if (promptBytes < 1 || promptBytes > 65536)
        {
            throw Failure("workflow_session_turn_prompt_invalid", "denied", null, null);
        }

        // The purpose comes from the node's own session-turn policy, not from the caller.
        if (!WorkflowVNextSessionTurnPolicy.TryGetSessionRunPurpose(authority.Invocation.Node, out var purpose))
        {
            throw Failure("workflow_session_turn_purpose_invalid", "denied", null, null);
        }

        // A caller may supply a purpose, but it must be a string, parse, and equal the node's
        // purpose. This lets a caller confirm the purpose but never change it.
        if (input.TryGetProperty("purpose", out var requestedPurposeElement)
            && (requestedPurposeElement.ValueKind != JsonValueKind.String
                || !WorkflowVNextSessionTurnPolicy.TryParsePurpose(requestedPurposeElement.GetString(), out var requestedPurpose)
                || requestedPurpose != purpose))
        {
            throw Failure("workflow_session_turn_purpose_invalid", "denied", null, null);
        }

        // When the target has no MachineId or ExecutionEnvironmentId, the TargetId is sent in its
        // place.
        var result = await gateway.RunSessionTurnAsync(
            new WorkflowVNextSessionSpawnRequest(
                authority.AccountId,
                authority.Workspace.ProjectId,
                authority.Workspace.Id,
                target.MachineId ?? target.TargetId,
                target.TargetId,
                target.ExecutionEnvironmentId ?? target.TargetId,
                authority.Workspace.Cwd,
                ScopedCaller(authority, "session.run"),
                OperationKey(authority.Invocation),
                authority.Invocation.RunId,
                authority.Invocation.NodeId,
                authority.Invocation.AttemptNumber,
                authority.Invocation.ExecutionOwner,
                prompt,
                authority.WorkflowId,
                authority.Source.Instance?.Id,
                authority.Invocation.VersionId,
                purpose),
            cancellationToken).ConfigureAwait(false);
        // The gateway result is serialized with WorkflowSessionTurnJsonOptions so the node
        // receives a JsonElement.
        return JsonSerializer.SerializeToElement(result, WorkflowSessionTurnJsonOptions);
    }

    public async Task<IReadOnlyList<WorkflowVNextSdkOperationDescriptor>> GetOperationDescriptorsAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken)
    {
        var authority = await ResolveAuthorityAsync(invocation, cancellationToken).ConfigureAwait(false);
        // The parsed graph is disposed when the method returns, after the catalog has been built
        // from its root element.
        using var graph = JsonDocument.Parse(authority.Source.GraphJson);
        var catalog = await ListOperationDescriptorsCoreAsync(
            invocation.AccountId,
            authority.Workspace.Id,
            graph.RootElement,
            false,
            cancellationToken,
            null).ConfigureAwait(false);

        var descriptors = new List<WorkflowVNextSdkOperationDescriptor>();
        foreach (var descriptor in catalog.Actions)
        {
            // mcp.invoke and the capability invoke operation use their own filters, which may
            // narrow the descriptor or return null to hide it. Other actions appear only when the
            // grant allows their required scope.
            if (descriptor.Name == "mcp.invoke")
            {
                var filtered = FilterMcpDescriptor(descriptor, authority, invocation.Node);
                if (filtered is not null)
                {
                    descriptors.Add(filtered);
                }
            }
            else if (descriptor.Name == CapabilityInvokeOperation)
            {
                var filtered = FilterCapabilityInvokeDescriptor(descriptor, authority, invocation.Node);
                if (filtered is not null)
                {
                    descriptors.Add(filtered);
                }
            }
            else if (GrantAllows(authority, descriptor.Name, RequiredScope(descriptor.Name, invocation.Node, authority)))
            {
                // For agent nodes, project.intelligence is copied with the read schema and a
                // read-only description. Other nodes get the catalog descriptor unchanged.
                descriptors.Add(
                    descriptor.Name == "project.intelligence"
                    && WorkflowVNextAgents.StringProp(invocation.Node, "kind") == "agent"
                        ? descriptor with
                        {
                            InputSchema = ProjectIntelligenceProcessService.ReadSchema,
                            Description = "Read pinned project source text and source/evidence pages for this run.",
                        }
                        : descriptor);
            }
        }

        // Native result descriptors are appended after the filtered catalog and skip the grant
        // filtering above.
        descriptors.AddRange(await GetNativeResultOperationDescriptorsAsync(authority, cancellationToken).ConfigureAwait(false));
        return descriptors;
    }
}
