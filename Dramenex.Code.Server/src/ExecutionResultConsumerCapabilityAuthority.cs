using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Answers whether a workflow run's current native execution may consume a producer's sealed
/// result through one result-operation intent of its published workflow. The binding needs the
/// consumer's current native plan, the intent of its published version (with a permission scoped
/// to it), and the producer's sealed result receipt (or, for a revoke, the live reference). The
/// policy, result-intent and permission digests cover the consumer node's declared operations, the
/// intent and the published permissions text.
/// </summary>
internal sealed class ExecutionResultConsumerCapabilityAuthority : IWorkflowRunResultConsumerCapabilityAuthority
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly CellCoordinationStore _coordination;
    private readonly IExecutionNativeWorkPlanResolver _plans;
    private readonly WorkflowVNextCodeArtifactStore _artifacts;
    private readonly string _storageIdentity;
    private readonly IExecutionNativeStartedIsolationProofReader _proofs;

    public ExecutionResultConsumerCapabilityAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        CellCoordinationStore coordination,
        IExecutionNativeWorkPlanResolver plans,
        WorkflowVNextCodeArtifactStore artifacts,
        string storageIdentity,
        IExecutionNativeStartedIsolationProofReader proofs)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _coordination = coordination ?? throw new ArgumentNullException(nameof(coordination));
        _plans = plans ?? throw new ArgumentNullException(nameof(plans));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _storageIdentity = storageIdentity ?? throw new ArgumentNullException(nameof(storageIdentity));
        _proofs = proofs ?? throw new ArgumentNullException(nameof(proofs));
    }

    public async Task<WorkflowRunResultConsumerCapabilityBinding> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunResultConsumerCapabilityIssueRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(workflowCaller);
        ArgumentNullException.ThrowIfNull(request);
        // Only the workflow runtime's principals are bound, as for native-work capabilities.
        if (!workflowCaller.IsWorkflow || workflowCaller.ApplicationId != "app.dramenex-workflow-runtime")
            return null!;
        return (await ResolveAsync(workflowCaller.AccountId, workflowCaller.PrincipalId, request, cancellationToken).ConfigureAwait(false))!;
    }

    /// <summary>
    /// Re-derives the binding from the selector it was issued for; any changed field (plan, fence,
    /// published version, producer receipt or reference) makes it stale.
    /// </summary>
    public async Task<bool> IsCurrentAsync(WorkflowRunResultConsumerCapabilityBinding binding, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var selector = binding.ResultOperation == "result.revoke"
            ? new WorkflowRunResultConsumerCapabilityIssueRequest(binding.ExecutionId, binding.ResultOperationIntentId, null, binding.ReferenceId)
            : new WorkflowRunResultConsumerCapabilityIssueRequest(binding.ExecutionId, binding.ResultOperationIntentId, binding.ProducerAttemptId, null);
        var current = await ResolveAsync(binding.AccountId, binding.WorkflowPrincipalId, selector, cancellationToken).ConfigureAwait(false);
        return current is not null && current == binding;
    }

    private async Task<WorkflowRunResultConsumerCapabilityBinding?> ResolveAsync(
        string accountId, string principalId, WorkflowRunResultConsumerCapabilityIssueRequest request, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(request.ConsumerExecutionId) ||
            string.IsNullOrWhiteSpace(request.ResultOperationIntentId))
            return null;
        // The consumer is the current native work of the execution, validated as the native-work
        // capability authority validates it, under the same workflow principal.
        var consumer = await new ExecutionNativeWorkflowCapabilityAuthority(_plans)
            .ResolveCurrentAsync(accountId, request.ConsumerExecutionId, cancellationToken).ConfigureAwait(false);
        if (consumer is null || consumer.WorkflowPrincipalId != principalId ||
            consumer.ExecutionSourceKind != "published-version" || consumer.VersionId is null)
            return null;

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var version = await context.WorkflowVNextPublishedVersions.AsNoTracking()
            .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == consumer.VersionId, cancellationToken).ConfigureAwait(false);
        if (version is not { Immutable: true } || version.PermissionsJson is not { } permissionsJson)
            return null;
        WorkflowNativeExecutionResultOperationIntentEntry? entry;
        IReadOnlyList<WorkflowNativeExecutionResultOperationIntentEntry> policy;
        try
        {
            using var graph = JsonDocument.Parse(version.GraphJson, new JsonDocumentOptions { MaxDepth = 64 });
            var parsed = WorkflowNativeExecutionDeclarationParser.Parse(graph.RootElement);
            if (!parsed.IsValid || parsed.Index is not { ContractVersion: 2 } index || !index.BindingsByNodeId.ContainsKey(consumer.NodeId))
                return null;
            // The consumer node's declared operations are its consumption policy; the one intent
            // named by the request is the result intent the grant carries out.
            policy = index.ResultOperationIntent.Operations.Where(item => item.ConsumerNodeId == consumer.NodeId).ToArray();
            entry = policy.SingleOrDefault(item => item.IntentId == request.ResultOperationIntentId);
            using var permissions = JsonDocument.Parse(permissionsJson, new JsonDocumentOptions { MaxDepth = 16 });
            // The published permissions must grant the operation scoped to exactly this intent.
            if (entry is null || !WorkflowRunResultOperations.IsAllowed(entry.Operation) ||
                !WorkflowVNextAgents.ReadPermissions(permissions.RootElement).Any(permission =>
                    permission.Name == entry.Operation && permission.Scope == entry.IntentId))
                return null;
        }
        catch (JsonException)
        {
            return null;
        }

        var revoke = entry.Operation == "result.revoke";
        if (revoke != (request.ReferenceId is not null) || revoke == (request.ProducerAttemptId is not null))
            return null;
        string producerIntentId, producerExecutionId, producerResultId, producerAttemptId, manifestDigest;
        string? referenceKind = entry.ReferenceKind, referenceId = null, referenceIntentId = null;
        if (revoke)
        {
            // A revoke addresses a live reference this consumer node's run holds, created through
            // the intent the revoke names.
            var reference = await context.ExecutionResultReferences.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == accountId && row.ReferenceId == request.ReferenceId, cancellationToken).ConfigureAwait(false);
            var target = reference is null ? null : policy.SingleOrDefault(item => item.IntentId == entry.ReferenceIntentId);
            if (reference is null || target is null || reference.RevokedAtUnixMilliseconds is not null ||
                reference.ConsumerRunId != consumer.RunId || reference.ConsumerNodeId != consumer.NodeId ||
                reference.ReferenceKind != target.ReferenceKind || reference.ProducerIntentId != target.ProducerIntentId ||
                reference.PublishedVersionId != consumer.VersionId)
                return null;
            (producerIntentId, producerExecutionId, producerResultId, producerAttemptId, manifestDigest) = (reference.ProducerIntentId!,
                reference.ProducerExecutionId, reference.ResultId, reference.ProducerAttemptId, reference.ProducerManifestDigest);
            (referenceKind, referenceId, referenceIntentId) = (reference.ReferenceKind, reference.ReferenceId, entry.ReferenceIntentId);
        }
        else
        {
            // The producer intent names the producer's bound node. Its attempt in the consumer's run
            // is the one the request names, and its durable command holds the sealed result receipt.
            var attempt = await context.WorkflowVNextNodeAttempts.AsNoTracking()
                .SingleOrDefaultAsync(row => row.AccountId == accountId && row.Id == request.ProducerAttemptId, cancellationToken).ConfigureAwait(false);
            if (attempt is null || attempt.RunId != consumer.RunId || attempt.NodeId != entry.ProducerIntentId || attempt.NodeId == consumer.NodeId)
                return null;
            var operationKey = WorkflowVNextReceipts.OperationKey(attempt.RunId, attempt.NodeId, checked((int)attempt.AttemptNumber), "effect");
            var executions = await context.CommandExecutions.AsNoTracking()
                .Where(row => row.AccountId == accountId && row.ExecutionProfile == "durable-v1" && row.IdempotencyKey == operationKey)
                .Take(2).ToArrayAsync(cancellationToken).ConfigureAwait(false);
            if (executions.Length != 1 || executions[0].ResultReceiptJson is not { } receiptJson)
                return null;
            ExecutionResultReceipt? receipt;
            try { receipt = JsonSerializer.Deserialize<ExecutionResultReceipt>(receiptJson, ReceiptJson); }
            catch (JsonException) { return null; }
            var sealedPlan = _plans is IExecutionNativeSealedEvidenceWorkPlanResolver sealedPlans
                ? await sealedPlans.ResolveSealedEvidenceAsync(accountId, executions[0].Id, cancellationToken).ConfigureAwait(false)
                : null;
            if (receipt is null || sealedPlan is null || receipt.AccountId != accountId || receipt.StorageIdentity != _storageIdentity ||
                receipt.ProducerAttemptId != attempt.Id || receipt.ResultId != executions[0].ExecutionResultId ||
                sealedPlan.Identity.ResultId != receipt.ResultId || sealedPlan.Identity.AttemptId != attempt.Id)
                return null;
            (producerIntentId, producerExecutionId, producerResultId, producerAttemptId, manifestDigest) =
                (entry.ProducerIntentId!, executions[0].Id, receipt.ResultId, attempt.Id, receipt.ManifestDigest);
        }

        return new WorkflowRunResultConsumerCapabilityBinding(
            accountId, consumer.WorkflowPrincipalId, consumer.WorkflowId, consumer.RunId, consumer.InstanceId, consumer.VersionId,
            consumer.ProjectId, consumer.WorkspaceId, consumer.MachineId, consumer.TargetId, consumer.ExecutionEnvironmentId,
            consumer.NodeId, consumer.AttemptNumber, consumer.AttemptId, consumer.OperationKey, consumer.ExecutionOwner,
            consumer.WorkspaceRoot, consumer.WriterFencingToken, consumer.ExecutionId, consumer.WorkId, consumer.ResultId,
            consumer.InvocationDigest, consumer.WorkIdentityDigest, consumer.PlanDigest, entry.IntentId, entry.Operation,
            producerIntentId, producerExecutionId, producerResultId, producerAttemptId, manifestDigest,
            Digest(JsonSerializer.Serialize(policy)), Digest(JsonSerializer.Serialize(entry)), Digest(permissionsJson),
            referenceKind, referenceId, referenceIntentId);
    }

    private static readonly JsonSerializerOptions ReceiptJson = new() { MaxDepth = 32 };

    /// <summary>"sha256:" and the 64 lowercase hex characters of the text's UTF-8 bytes.</summary>
    private static string Digest(string text) =>
        "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
