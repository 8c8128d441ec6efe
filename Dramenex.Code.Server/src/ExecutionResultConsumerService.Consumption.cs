using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

/// <summary>
/// Each operation issues a one-use result-consumer grant for the consumer execution and its
/// declared intent, validates it for the operation (the grant's binding then names the producer
/// result and the consumer's identity), does the work and revokes the grant.
/// </summary>
internal sealed partial class ExecutionResultConsumerService(
    ExecutionGrantService grants,
    ExecutionResultStore results,
    ExecutionNativeWorkPlanStore plans,
    CellExecutionResultReferenceRepository references)
{
    /// <summary>The producer's current verified result, as the grant names it.</summary>
    public Task<ExecutionVerifiedResult> ReadAsync(
        AuthorizedAccountContext account,
        WorkflowRunResultConsumerCapabilityIssueRequest request,
        CancellationToken cancellationToken = default) =>
        WithGrantAsync(account, request, "result.read", async context =>
        {
            var binding = context.Binding;
            var producer = await plans.ResolveSealedEvidenceAsync(binding.AccountId, binding.ProducerExecutionId, cancellationToken).ConfigureAwait(false)
                ?? throw new ExecutionGrantException("result_producer_unavailable", "The producer result is not sealed.");
            var verified = await results.ResolveCurrentVerifiedAsync(binding.AccountId, producer.Identity, cancellationToken).ConfigureAwait(false);
            // Only the exact result, attempt and manifest the grant was issued for may be read.
            if (verified?.Receipt is not { } receipt || receipt.ResultId != binding.ProducerResultId ||
                receipt.ProducerAttemptId != binding.ProducerAttemptId || receipt.ManifestDigest != binding.ProducerManifestDigest)
                throw new ExecutionGrantException("result_producer_unavailable", "The producer result changed.");
            return verified;
        }, cancellationToken);

    /// <summary>Records a dependency or pin reference of the consumer on the producer result; returns its id.</summary>
    public Task<string?> CreateReferenceAsync(
        AuthorizedAccountContext account,
        WorkflowRunResultConsumerCapabilityIssueRequest request,
        string operation,
        CancellationToken cancellationToken = default) =>
        WithGrantAsync(account, request, operation, async context =>
        {
            var binding = context.Binding;
            var created = await references.AddAsync(new CellExecutionResultReference
            {
                AccountId = binding.AccountId,
                ReferenceId = binding.ReferenceId,
                ReferenceIntentId = null,
                ProducerIntentId = binding.ProducerIntentId,
                ProducerExecutionId = binding.ProducerExecutionId,
                ResultId = binding.ProducerResultId,
                ProducerAttemptId = binding.ProducerAttemptId,
                ProducerManifestDigest = binding.ProducerManifestDigest,
                ReferenceKind = binding.ReferenceKind,
                PublishedVersionId = binding.VersionId,
                PublishedPermissionsDigest = binding.PublishedPermissionsDigest,
                ConsumerRunId = binding.RunId,
                ConsumerNodeId = binding.NodeId,
                ConsumerAttemptId = binding.AttemptId,
                ConsumerWorkIdentityDigest = binding.WorkIdentityDigest,
                ConsumerInvocationDigest = binding.InvocationDigest,
                ConsumerOperationKey = binding.OperationKey,
                OperationKey = binding.OperationKey,
                ConsumerGrantId = context.GrantId,
                ConsumerGrantGeneration = context.GrantGeneration,
                ConsumerWriterFencingToken = binding.WriterFencingToken,
                CreatedAtUnixMilliseconds = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            }, cancellationToken).ConfigureAwait(false);
            return (string?)created.ReferenceId;
        }, cancellationToken);

    /// <summary>Revokes the consumer's live reference the grant names; false when none matched.</summary>
    public Task<bool> RevokeReferenceAsync(
        AuthorizedAccountContext account,
        WorkflowRunResultConsumerCapabilityIssueRequest request,
        CancellationToken cancellationToken = default) =>
        WithGrantAsync(account, request, "result.revoke", context => references.RevokeAsync(
            context.Binding.AccountId, context.Binding.ReferenceId, context.Binding.WorkIdentityDigest, context.GrantId,
            context.Binding.OperationKey, context.Binding.WriterFencingToken, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            cancellationToken), cancellationToken);

    private async Task<T> WithGrantAsync<T>(
        AuthorizedAccountContext account,
        WorkflowRunResultConsumerCapabilityIssueRequest request,
        string operation,
        Func<WorkflowRunResultConsumerExecutionGrantContext, Task<T>> work,
        CancellationToken cancellationToken)
    {
        var issued = await grants.IssueWorkflowRunResultConsumerAsync(account, request, cancellationToken).ConfigureAwait(false);
        var context = await grants.ValidateWorkflowRunResultConsumerAsync(account,
            new ValidateWorkflowRunResultConsumerExecutionGrantRequest(issued.GrantToken, operation, issued.WriterFencingToken),
            cancellationToken).ConfigureAwait(false);
        try
        {
            return await work(context).ConfigureAwait(false);
        }
        finally
        {
            await grants.RevokeWorkflowRunResultConsumerGrantAsync(account, context, cancellationToken: CancellationToken.None).ConfigureAwait(false);
        }
    }
}
