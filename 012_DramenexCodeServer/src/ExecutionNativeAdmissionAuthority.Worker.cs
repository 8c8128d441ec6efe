using System.Security.Cryptography;
using System.Text;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The worker-admission role is answered by ExecutionFoundationAdmissionAuthority; this class adds
/// the at-start cleanup pin of an admitted native execution.
/// </summary>
internal sealed partial class ExecutionNativeAdmissionAuthority : IExecutionWorkerAdmissionAuthority, IExecutionNativeAtStartCleanupPinProducer
{
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly ExecutionFoundationAdmissionAuthority _admission;
    private readonly IExecutionNativeWorkPlanResolver _plans;
    private readonly IExecutionNativeMachineBindingQualificationResolver _bindings;

    public ExecutionNativeAdmissionAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        ExecutionFoundationWorkflowAuthority workflow,
        ExecutionEnvironmentWorkerReportStore reports,
        ExecutionTargetRegistry targets,
        IExecutionNativeWorkPlanResolver plans,
        IExecutionNativeMachineBindingQualificationResolver bindings)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _admission = new ExecutionFoundationAdmissionAuthority(contextFactory, workflow, reports, targets);
        _plans = plans ?? throw new ArgumentNullException(nameof(plans));
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
    }

    public Task<ExecutionWorkerAdmissionEvidence> ResolveAsync(ExecutionWorkerAdmissionRequest request, CancellationToken cancellationToken)
        => _admission.ResolveAsync(request, cancellationToken)!;

    public Task<bool> CanReleaseAsync(ExecutionWorkerAdmissionLease lease, ExecutionWorkerReleaseDisposition disposition, CancellationToken cancellationToken)
        => _admission.CanReleaseAsync(lease, disposition, cancellationToken);

    public Task<bool> CanDiscloseHolderAccountAsync(string viewerAccountId, string holderAccountId, string resourceReferenceId, CancellationToken cancellationToken)
        => _admission.CanDiscloseHolderAccountAsync(viewerAccountId, holderAccountId, resourceReferenceId, cancellationToken);

    /// <summary>
    /// Pins the admitted, started command: its lease and held reservations, retained grant, machine
    /// binding generation and digests. Returns null when any of them is missing or differs.
    /// </summary>
    public async Task<ExecutionNativeAtStartCleanupPin> CaptureAtStartCleanupPinAsync(
        DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var scope = ExecutionNativeMachineOperationContext.CurrentScope;
        if (string.IsNullOrWhiteSpace(claimId) || scope is null || scope.AccountId != identity.AccountId
            || scope.MachineId != identity.MachineId || scope.TargetId != identity.TargetId)
            return null!;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == identity.AccountId && item.Id == identity.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        if (row is null || row.MachineId != identity.MachineId || row.TargetId != identity.TargetId
            || row.NativeAdmissionClaimId != claimId || row.NativeAdmissionLeaseId is not { Length: > 0 } leaseId
            || row.StartedAt is not > 0L || row.WorkIdentityJson is not { Length: > 0 } identityJson
            || row.InvocationDigest is not { Length: > 0 } invocationDigest
            || row.CanonicalWorkPlanDigest is not { Length: > 0 } planDigest)
            return null!;
        var plan = await _plans.ResolveRetainedContinuationCandidateAsync(identity.AccountId, identity.ExecutionId, cancellationToken).ConfigureAwait(false);
        if (plan is null || plan.RetainedClaimId != claimId || plan.RetainedAdmissionLeaseId != leaseId
            || plan.RetainedGrantId is not { Length: > 0 } grantId || plan.RetainedGrantGeneration is not { Length: > 0 } grantGeneration
            || plan.CanonicalWorkPlanDigest != planDigest)
            return null!;
        var binding = await _bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false);
        if (!binding.Ready || binding.Qualification is null) return null!;
        var held = await context.ExecutionResourceOccupancies.AsNoTracking()
            .Where(item => item.HolderLeaseId == leaseId && item.HolderAccountId == identity.AccountId && item.ReleasedAt == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (held.Count == 0) return null!;
        return new ExecutionNativeAtStartCleanupPin
        {
            ContractVersion = ExecutionNativeAtStartCleanupPinProtocol.ContractVersion,
            AccountId = row.AccountId,
            MachineId = row.MachineId,
            TargetId = row.TargetId,
            ExecutionId = row.Id,
            RunId = identity.RunId,
            AttemptId = identity.AttemptId,
            OperationId = identity.OperationId,
            Fence = identity.Fence,
            ClaimId = claimId,
            AdmissionLeaseId = leaseId,
            AdmissionReservationDigest = ComputeAdmissionReservationDigest(held),
            GrantId = grantId,
            GrantGeneration = grantGeneration,
            MachineBindingGeneration = binding.Qualification.BindingGeneration,
            WorkIdentityDigest = "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(identityJson))),
            PayloadHash = row.PayloadHash,
            CanonicalWorkPlanDigest = planDigest,
            InvocationDigest = invocationDigest,
            StartedAtUnixMilliseconds = row.StartedAt.Value
        };
    }
}
