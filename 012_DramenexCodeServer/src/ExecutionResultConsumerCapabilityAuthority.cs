using Dramenex.Auth;
using Dramenex.Cell.Db;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Answers whether a workflow run's current native execution may consume a producer's sealed
/// result through one result-operation intent of its published workflow. The binding needs the
/// producer of the intent and the canonical result-consumption policy, published result-intent and
/// published permission digests, which no file of the program derives yet; until then every
/// result-consumer grant is refused (the grant service answers workflow_result_consumer_authority_invalid).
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

    public Task<WorkflowRunResultConsumerCapabilityBinding> ResolveForIssueAsync(
        AuthorizedAccountContext workflowCaller, WorkflowRunResultConsumerCapabilityIssueRequest request, CancellationToken cancellationToken)
        => Task.FromResult<WorkflowRunResultConsumerCapabilityBinding>(null!);

    public Task<bool> IsCurrentAsync(WorkflowRunResultConsumerCapabilityBinding binding, CancellationToken cancellationToken)
        => Task.FromResult(false);
}
