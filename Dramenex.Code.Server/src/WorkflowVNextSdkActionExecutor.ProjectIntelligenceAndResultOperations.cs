/*
 * Runs project-intelligence requests and native result operations for a workflow node, checking
 * each request against the workflow execution authority before it does anything.
 * Project-intelligence requests are refused unless the source is a published workflow, the project
 * matches and agent nodes only read; then they run under a write fence for the current run and
 * node. Result-operation descriptors are built from the approved intents in the published graph,
 * one per operation, each with an input schema whose intent id is limited to those intents.
 * Verified sealed results are turned into a size-capped JSON response after every artifact is
 * checked against its reference and digest.
 */
using System.Buffers;
using System.Data.Common;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.ProjectIntelligence;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class WorkflowVNextSdkActionExecutor : IWorkflowVNextSdkActionExecutor
{
    /// <summary>
    /// Every check before the call to ExecuteAsync throws a "denied" failure, so a request that
    /// fails any of them never reaches the project-intelligence service.
    /// </summary>
    async Task<JsonElement> ExecuteProjectIntelligenceAsync(
        WorkflowVNextSdkExecutionAuthority authority, JsonElement request,
        CancellationToken cancellationToken)
    {
        // Both Instance and PublishedVersion must be present because their ids are used below for
        // the write fence and the workflow reference.
        if (projectIntelligence is null
            || authority.Source.Kind != ResultPublishedSourceKind
            || authority.Source.Instance is null
            || authority.Source.PublishedVersion is null)
            throw Failure("project_intelligence_authority_unavailable", "denied");
        // An omitted projectId is allowed and defaults to the workspace's project; only an
        // explicit id for a different project is rejected.
        var requestedProject = OptionalString(request, "projectId");
        if (requestedProject is not null
            && requestedProject != authority.Workspace.ProjectId)
            throw Failure("workflow_action_resource_mismatch", "denied");
        // Agent nodes may only use the read_source and source_page actions; any other action,
        // including a missing one, is denied.
        if (Dramenex.Contracts.Workflow.WorkflowVNextAgents.StringProp(
            authority.Invocation.Node, "kind") == "agent"
            && OptionalString(request, "action") is not "read_source"
            and not "source_page")
            throw Failure(
                "workflow_agent_pi_write_forbidden", "denied");
        // The synthetic account context grants only the projects.read and projects.manage scopes
        // and the project and workspace resource kinds, under the workflow runtime's app identity.
        var context = new AuthorizedAccountContext(
            authority.AccountId, authority.PrincipalId, "workflow", null, null, 1, 1, 1,
            new HashSet<string>(new[] { "projects.read", "projects.manage" },
                StringComparer.Ordinal),
            "app.dramenex-workflow-runtime", "", "", new HashSet<string>(
                new[] { "project", "workspace" }, StringComparer.Ordinal));
        // The fence is disposed when the method returns, so it is held for the whole ExecuteAsync
        // call and is tied to this account, project, workspace, run, source instance, published
        // version and execution owner.
        using var fence = ProjectIntelligenceWorkflowWriteFence.Enter(
            new ProjectIntelligenceWorkflowWriteIdentity(
                authority.AccountId,
                authority.Workspace.ProjectId,
                authority.Workspace.Id,
                authority.Invocation.RunId,
                authority.Source.Instance.Id,
                authority.Source.PublishedVersion.Id,
                authority.Invocation.ExecutionOwner));
        try
        {
            return await projectIntelligence.ExecuteAsync(context,
                authority.Workspace.ProjectId,
                new ProjectIntelligenceWorkflowReference(
                    authority.WorkflowId, authority.Source.Instance.Id,
                    authority.Invocation.RunId,
                    authority.Source.PublishedVersion.Id,
                    authority.Workspace.Id),
                authority.Invocation.NodeId, request, cancellationToken);
        }
        catch (AccountAuthorizationException exception)
        {
            // Authorization failures keep their own error code but are reported as "denied", with
            // the original exception attached as the inner exception.
            throw Failure(exception.Code, "denied", exception);
        }
    }

    /// <summary>
    /// The result is one descriptor per distinct operation, ordered by ordinal name, and each
    /// requires the "workflows.run" permission.
    /// </summary>
    async Task<IReadOnlyList<WorkflowVNextSdkOperationDescriptor>>
        GetNativeResultOperationDescriptorsAsync(
            WorkflowVNextSdkExecutionAuthority authority,
            CancellationToken cancellationToken)
    {
        NativeResultConsumer? consumer;
        try
        {
            // A null consumer means this node attempt has no native result consumer context, and
            // the result is then an empty list.
            consumer = await ResolveNativeResultConsumerAsync(
                authority, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // Only a cancellation from this call's own token propagates; a cancellation from
            // another token goes on to the next filter.
            throw;
        }
        catch (Exception exception) when (
            IsResultInfrastructureFailure(exception))
        {
            // Infrastructure failures while resolving the consumer leave the node with no result
            // operations rather than failing the whole descriptor listing.
            return Array.Empty<WorkflowVNextSdkOperationDescriptor>();
        }

        if (consumer is null)
            return Array.Empty<WorkflowVNextSdkOperationDescriptor>();
        // Intents are grouped by operation, so two intents for "result.pin" give one result.pin
        // descriptor whose schema accepts both intent ids.
        return consumer.Intents
            .GroupBy(item => item.Operation, StringComparer.Ordinal)
            .OrderBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => Descriptor(
                group.Key,
                ResultOperationDescription(group.Key),
                CreateResultOperationSchema(
                    group.Key,
                    group.Select(item => item.IntentId)),
                new[] { "workflows.run" },
                Array.Empty<WorkflowVNextSdkResourceRequirement>()))
            .ToArray();
    }

    /// <summary>
    /// Any operation other than result.read, result.reference or result.pin gets the revoke
    /// description.
    /// </summary>
    static string ResultOperationDescription(string operation)
    {
        return operation switch
        {
            "result.read" =>
                "Read the verified sealed result of an explicitly selected producer attempt for an approved result.read intent. Requires the current native target.command consumer context of this running node attempt; unavailable to any other node.",
            "result.reference" =>
                "Create a dependency reference to an explicitly selected producer attempt's result for an approved result.reference intent. Requires the current native target.command consumer context of this running node attempt; unavailable to any other node.",
            "result.pin" =>
                "Pin an explicitly selected producer attempt's result for an approved result.pin intent. Requires the current native target.command consumer context of this running node attempt; unavailable to any other node.",
            _ =>
                "Revoke a result reference or pin created by this consumer for an approved result.revoke intent. Requires the current native target.command consumer context of this running node attempt; unavailable to any other node.",
        };
    }

    /// <summary>
    /// The schema for the operation is copied into a mutable node; it must contain a
    /// properties.resultOperationIntentId object, because the code reads that path without checks.
    /// </summary>
    static JsonElement CreateResultOperationSchema(
        string operation, IEnumerable<string> intentIds)
    {
        var schema = JsonNode.Parse(
            WorkflowVNextResultSdkInputs.SchemaFor(operation).GetRawText())!.AsObject();
        var intentProperty = schema["properties"]!["resultOperationIntentId"]!.AsObject();
        // Intent ids are deduplicated and sorted ordinally, so the same set of intents always
        // yields the same enum, whatever order the intents came in.
        intentProperty["enum"] = new JsonArray(intentIds
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal)
            .Select(id => (JsonNode?)JsonValue.Create(id))
            .ToArray());
        // The edited node is serialized back to a standalone JsonElement, so the returned schema
        // does not depend on any JsonDocument.
        return JsonSerializer.SerializeToElement(schema);
    }

    /// <summary>
    /// Returns null whenever the graph is not a valid declared contract-version 2 native plan with
    /// a result-operation intent, or the invoked node is not a canonical static durable
    /// target.command node bound in it.
    /// </summary>
    static IReadOnlyList<WorkflowNativeExecutionResultOperationIntentEntry>?
        ReadApprovedConsumerIntents(WorkflowVNextSdkExecutionAuthority authority)
    {
        var invocation = authority.Invocation;
        try
        {
            // The depth limit of 64 means a deeper graph throws JsonException, which is caught
            // below and gives null.
            using var document = JsonDocument.Parse(authority.Source.GraphJson,
                new JsonDocumentOptions { MaxDepth = 64 });
            var graph = document.RootElement;
            var parse = WorkflowNativeExecutionDeclarationParser.Parse(graph);
            if (!parse.IsValid || !parse.IsDeclared)
                return null;
            var graphIndex = parse.Index;
            if (graphIndex is null || graphIndex.ContractVersion != 2)
                return null;
            var intent = graphIndex.ResultOperationIntent;
            if (intent is null
                || !graphIndex.BindingsByNodeId.ContainsKey(invocation.NodeId)
                || !ExecutionNativePublishedWorkPlanQualificationAuthority
                    .IsStaticDurableCommandNode(graph, invocation.NodeId,
                        authority.Workspace.ExecutionEnvironmentId)
                || !IsCanonicalConsumerNode(graph, invocation))
                return null;
            // An intent entry is kept only if it names this node as consumer, its operation is
            // allowed, and the authority holds a permission whose name equals the operation and
            // whose scope equals the intent id.
            return intent.Operations
                .Where(item =>
                    string.Equals(item.ConsumerNodeId, invocation.NodeId,
                        StringComparison.Ordinal)
                    && WorkflowRunResultOperations.IsAllowed(item.Operation)
                    && authority.Permissions.Any(permission =>
                        string.Equals(permission.Name, item.Operation,
                            StringComparison.Ordinal)
                        && string.Equals(permission.Scope, item.IntentId,
                            StringComparison.Ordinal)))
                .ToArray();
        }
        catch (JsonException)
        {
            // Only JSON parse errors are turned into null; any other exception from the parser or
            // the checks propagates.
            return null;
        }
    }

    /// <summary>
    /// True only when the graph declares exactly one node with the invoked id, and that declaration
    /// is an sdk-action target.command node identical to the invoked node.
    /// </summary>
    static bool IsCanonicalConsumerNode(
        JsonElement graph, WorkflowVNextMafNodeInvocation invocation)
    {
        if (invocation.Node.ValueKind != JsonValueKind.Object
            || !graph.TryGetProperty("nodes", out var nodes)
            || nodes.ValueKind != JsonValueKind.Array)
            return false;
        JsonElement? match = null;
        foreach (var node in nodes.EnumerateArray())
        {
            if (node.ValueKind == JsonValueKind.Object
                && node.TryGetProperty("id", out var id)
                && id.ValueKind == JsonValueKind.String
                && string.Equals(id.GetString(), invocation.NodeId,
                    StringComparison.Ordinal))
            {
                // A second node with the same id makes the node ambiguous, so the method returns
                // false.
                if (match.HasValue)
                    return false;
                match = node;
            }
        }
        if (match is not { } declared)
            return false;
        // The explicit kind and operation checks on both sides come first, and then DeepEquals
        // compares the full declared and invoked JSON, so any extra or changed property in the
        // invoked node fails the match.
        return string.Equals(OptionalString(invocation.Node, "id"),
                invocation.NodeId, StringComparison.Ordinal)
            && string.Equals(OptionalString(declared, "kind"), "sdk-action",
                StringComparison.Ordinal)
            && string.Equals(OptionalString(declared, "operation"), "target.command",
                StringComparison.Ordinal)
            && string.Equals(OptionalString(invocation.Node, "kind"), "sdk-action",
                StringComparison.Ordinal)
            && string.Equals(OptionalString(invocation.Node, "operation"),
                "target.command", StringComparison.Ordinal)
            && JsonNode.DeepEquals(
                JsonNode.Parse(declared.GetRawText()),
                JsonNode.Parse(invocation.Node.GetRawText()));
    }

    /// <summary>
    /// Every plan field and its workflow section must match the authority, run, attempt, command
    /// and operation key exactly, using ordinal comparison for strings.
    /// </summary>
    static bool IsSameResultConsumerPlan(
        ExecutionNativeWorkPlanBinding plan,
        WorkflowVNextSdkExecutionAuthority authority,
        string runId,
        CellWorkflowVNextNodeAttempt attempt,
        CellCommandExecution command,
        string operationKey)
    {
        var invocation = authority.Invocation;
        var workflow = plan.Workflow;
        var source = authority.Source;
        // The plan must also come from a published source with no draft source, and it must have a
        // positive writer fencing token equal to the workflow's, so a plan with token 0 never
        // matches.
        return string.Equals(plan.AccountId, authority.AccountId, StringComparison.Ordinal)
            && string.Equals(plan.ExecutionId, command.Id, StringComparison.Ordinal)
            && string.Equals(plan.Identity.RunId, runId, StringComparison.Ordinal)
            && string.Equals(plan.Identity.NodeId, invocation.NodeId, StringComparison.Ordinal)
            && string.Equals(plan.Identity.AttemptId, attempt.Id, StringComparison.Ordinal)
            && plan.Identity.AttemptNumber == attempt.AttemptNumber
            && string.Equals(plan.Identity.OperationKey, operationKey, StringComparison.Ordinal)
            && string.Equals(plan.Identity.ResultId, command.ExecutionResultId,
                StringComparison.Ordinal)
            && string.Equals(plan.InvocationDigest, command.InvocationDigest,
                StringComparison.Ordinal)
            && string.Equals(plan.CanonicalWorkPlanDigest, command.CanonicalWorkPlanDigest,
                StringComparison.Ordinal)
            && string.Equals(plan.OriginalExecutionOwner, invocation.ExecutionOwner,
                StringComparison.Ordinal)
            && string.Equals(workflow.PrincipalId, authority.PrincipalId,
                StringComparison.Ordinal)
            && string.Equals(workflow.SourceKind, ResultPublishedSourceKind,
                StringComparison.Ordinal)
            && string.Equals(workflow.SourceId, source.Id, StringComparison.Ordinal)
            && string.Equals(workflow.VersionId, invocation.VersionId, StringComparison.Ordinal)
            && workflow.DraftSourceId is null
            && string.Equals(workflow.DefinitionId, source.DefinitionId,
                StringComparison.Ordinal)
            && string.Equals(workflow.WorkspaceId, authority.Workspace.Id,
                StringComparison.Ordinal)
            && string.Equals(workflow.ProjectId, authority.Workspace.ProjectId,
                StringComparison.Ordinal)
            && string.Equals(workflow.TargetId, authority.Workspace.ExecutionEnvironmentId,
                StringComparison.Ordinal)
            && string.Equals(workflow.ExecutionEnvironmentId,
                authority.Workspace.ExecutionEnvironmentId, StringComparison.Ordinal)
            && string.Equals(workflow.NodeId, invocation.NodeId, StringComparison.Ordinal)
            && string.Equals(workflow.AttemptId, attempt.Id, StringComparison.Ordinal)
            && workflow.AttemptNumber == attempt.AttemptNumber
            && string.Equals(workflow.OperationKey, operationKey, StringComparison.Ordinal)
            && string.Equals(workflow.OriginalExecutionOwner, invocation.ExecutionOwner,
                StringComparison.Ordinal)
            && workflow.WriterFencingToken > 0
            && plan.WriterFencingToken == workflow.WriterFencingToken;
    }

    /// <summary>
    /// Throws "result_operation_unavailable" for any missing or inconsistent part and
    /// "result_response_too_large" when the JSON response would go over 1 MiB.
    /// </summary>
    internal static JsonNode ProjectVerifiedResult(ExecutionVerifiedResult verified)
    {
        var receipt = verified.Receipt;
        var manifest = verified.Manifest;
        var artifacts = verified.Artifacts;
        // A result is rejected if its receipt, manifest or artifact list is missing, or if it has
        // more than 289 artifacts.
        if (receipt is null || manifest is null || artifacts is null
            || artifacts.Count > 289)
            throw Failure("result_operation_unavailable", "failed");
        var projectedArtifacts = new JsonArray();
        long encodedContentLength = 0;
        foreach (var artifact in artifacts)
        {
            var reference = artifact.Reference;
            var content = artifact.Content;
            // Each artifact needs content whose length equals its declared size, a size between 1
            // byte and 32 MiB, a safe kind token, a well-formed digest and a valid relative path.
            if (reference is null || content is null
                || content.Length != reference.SizeBytes
                || reference.SizeBytes <= 0
                || reference.SizeBytes > 32L * 1024 * 1024
                || !ExecutionResultManifestPolicy.IsSafeToken(reference.Kind)
                || !ExecutionResultManifestPolicy.IsDigest(reference.Digest)
                || !IsSafeResultArtifactPath(reference.RelativePath))
                throw Failure("result_operation_unavailable", "failed");
            // The Base64 length is (n + 2) / 3 * 4; for a 10-byte artifact that is 12 / 3 * 4 = 16
            // characters, so the estimate is exact, not a guess.
            encodedContentLength += (content.Length + 2L) / 3L * 4L;
            // contentBase64 is left empty at first, so the size check below can measure the
            // metadata without encoding any content.
            projectedArtifacts.Add(new JsonObject
            {
                ["reference"] = new JsonObject
                {
                    ["kind"] = reference.Kind,
                    ["relativePath"] = reference.RelativePath,
                    ["mediaType"] = reference.MediaType,
                    ["sizeBytes"] = reference.SizeBytes,
                    ["digest"] = reference.Digest,
                },
                ["contentBase64"] = string.Empty,
            });
        }
        var tests = manifest.StructuredTests;
        var result = new JsonObject
        {
            ["receipt"] = new JsonObject
            {
                ["resultId"] = receipt.ResultId,
                ["producerAttemptId"] = receipt.ProducerAttemptId,
                ["manifestDigest"] = receipt.ManifestDigest,
            },
            ["manifest"] = new JsonObject
            {
                ["manifestVersion"] = manifest.ManifestVersion,
                ["producerStatus"] = manifest.ProducerStatus,
                ["processOutcome"] = manifest.ProcessOutcome,
                ["processExitCode"] = manifest.ProcessExitCode,
                ["testReportStatus"] = manifest.TestReportStatus,
                ["sealedAtUnixMilliseconds"] = manifest.SealedAtUnixMilliseconds,
                ["tests"] = tests is null
                    ? null
                    : new JsonObject
                    {
                        ["status"] = tests.Status,
                        ["total"] = tests.Total,
                        ["passed"] = tests.Passed,
                        ["failed"] = tests.Failed,
                        ["skipped"] = tests.Skipped,
                        ["unknown"] = tests.Unknown,
                    },
            },
            ["artifacts"] = projectedArtifacts,
        };
        // This first check adds the metadata size to the estimated Base64 total, so an oversized
        // response fails before any artifact is hashed or encoded.
        if (Encoding.UTF8.GetByteCount(result.ToJsonString()) + encodedContentLength
            > 1024L * 1024)
            throw Failure("result_response_too_large", "failed");
        // The loop indexes artifacts in the same order as projectedArtifacts, and the first loop
        // already made sure every Reference and Content is non-null.
        for (var index = 0; index < artifacts.Count; index++)
        {
            var artifact = artifacts[index];
            // The digest is recomputed as "sha256:" plus lowercase hex, and it must match the
            // reference digest exactly, so a digest that differs only in letter case also fails.
            var digest = "sha256:"
                + Convert.ToHexStringLower(SHA256.HashData(artifact.Content));
            if (!string.Equals(digest, artifact.Reference.Digest, StringComparison.Ordinal))
                throw Failure("result_operation_unavailable", "failed");
            projectedArtifacts[index]!["contentBase64"] =
                Convert.ToBase64String(artifact.Content);
        }
        // The second check measures the real serialized JSON, including any escaping, after the
        // content has been filled in.
        if (Encoding.UTF8.GetByteCount(result.ToJsonString()) > 1024 * 1024)
            throw Failure("result_response_too_large", "failed");
        return result;
    }

    /// <summary>
    /// Validity is decided only by whether ValidateRelativePath throws ArgumentException; null is
    /// rejected before the call.
    /// </summary>
    static bool IsSafeResultArtifactPath(string? path)
    {
        if (path is null)
            return false;
        try
        {
            ExecutionResultManifestPolicy.ValidateRelativePath(path);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// These exception types are treated as an unavailable result store or bad stored data; an
    /// OperationCanceledException is not among them, so one from another token propagates.
    /// </summary>
    static bool IsResultInfrastructureFailure(Exception exception)
    {
        return exception is InvalidOperationException
            or ArgumentException
            or JsonException
            or IOException
            or InvalidDataException
            or UnauthorizedAccessException
            or DbUpdateException
            or DbException;
    }
}
