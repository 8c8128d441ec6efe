using System.Security.Cryptography;
using System.Text;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// The native worker-admission authority: a request is answered for the one live durable-v1
/// command whose work identity names the request's work and attempt on its target, with the
/// command's current work plan giving the worker requirements and the resources it may reserve,
/// the target as the registry resolves it and the target's current worker report. It also pins the
/// at-start cleanup of an admitted native execution.
/// </summary>
internal sealed partial class ExecutionNativeAdmissionAuthority : IExecutionWorkerAdmissionAuthority, IExecutionNativeAtStartCleanupPinProducer
{
    /// <summary>
    /// One row past the cap is read so that overflow is detectable. Over 256 live candidates the
    /// request is refused rather than judged on a partial set.
    /// </summary>
    private const int MaximumCandidateRows = 256;
    private const string NativeWorkOperation = "terminal.use";
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly ExecutionFoundationAdmissionAuthority _admission;
    private readonly ExecutionEnvironmentWorkerReportStore _reports;
    private readonly ExecutionTargetRegistry _targets;
    private readonly IExecutionNativeWorkPlanResolver _plans;
    private readonly IExecutionNativeMachineBindingQualificationResolver _bindings;
    private readonly IExecutionNativeAdmissionGrantResolver _grants;

    public ExecutionNativeAdmissionAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        ExecutionFoundationWorkflowAuthority workflow,
        ExecutionEnvironmentWorkerReportStore reports,
        ExecutionTargetRegistry targets,
        IExecutionNativeWorkPlanResolver plans,
        IExecutionNativeMachineBindingQualificationResolver bindings,
        IExecutionNativeAdmissionGrantResolver grants)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _admission = new ExecutionFoundationAdmissionAuthority(contextFactory, workflow, reports, targets);
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
        _plans = plans ?? throw new ArgumentNullException(nameof(plans));
        _bindings = bindings ?? throw new ArgumentNullException(nameof(bindings));
        _grants = grants ?? throw new ArgumentNullException(nameof(grants));
    }

    /// <summary>
    /// Null (unauthorized) unless exactly one live durable-v1 command binds the request's work and
    /// attempt on its target, its plan is current, the target resolves on the command's machine
    /// with a worker report, and every requested resource is one the plan demands (no more units)
    /// and a live suite resource reference of the account. A reference is exclusive, one unit.
    /// </summary>
    public async Task<ExecutionWorkerAdmissionEvidence> ResolveAsync(ExecutionWorkerAdmissionRequest request, CancellationToken cancellationToken)
    {
        // A missing request or any blank id is refused before the database is touched.
        if (request is null || new[] { request.AccountId, request.WorkId, request.AttemptId, request.TargetId }.Any(string.IsNullOrWhiteSpace))
            return null!;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.CommandExecutions.AsNoTracking()
            .Where(row => row.AccountId == request.AccountId && row.TargetId == request.TargetId && row.ExecutionProfile == "durable-v1"
                && row.WorkIdentityJson != null && (row.State == "queued" || row.State == "dispatched" || row.State == "running"))
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.Id).Take(MaximumCandidateRows + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (rows.Count > MaximumCandidateRows) return null!;
        // Every candidate is checked; two or more matches make the request ambiguous.
        var matches = new List<ExecutionNativeWorkPlanBinding>(2);
        foreach (var row in rows)
        {
            // The current plan is resolved once per candidate, up to 256 calls per request.
            var plan = await _plans.ResolveCurrentAsync(row.AccountId, row.Id, cancellationToken).ConfigureAwait(false);
            if (plan is not null && plan.Identity.WorkId == request.WorkId && plan.Identity.AttemptId == request.AttemptId
                && plan.Identity.WorkerTargetId == request.TargetId && plan.Identity.WorkerMachineId == row.MachineId)
                matches.Add(plan);
        }
        if (matches.Count != 1) return null!;
        var bound = matches[0];
        ExecutionTargetDescriptor? target;
        // A registry failure counts as unauthorized instead of propagating.
        try { target = await _targets.TryResolveAsync(request.AccountId, request.TargetId, cancellationToken).ConfigureAwait(false); }
        catch (ExecutionTargetException) { return null!; }
        // The target must resolve onto the machine the plan binds the worker to.
        if (target is null || target.MachineId != bound.Identity.WorkerMachineId) return null!;
        var report = await _reports.GetCurrentAsync(request.AccountId, target.MachineId, request.TargetId, cancellationToken).ConfigureAwait(false);
        if (report is null) return null!;
        // Demands are summed per reference. For example, plan demands of 1 and 2 units on "r"
        // allow a request of up to 3 units of "r".
        var demanded = bound.ResourceDemands.GroupBy(item => item.ResourceReferenceId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Sum(item => item.Units), StringComparer.Ordinal);
        var resources = new List<ExecutionWorkerResolvedResource>();
        // A request without resources is admitted with an empty resource list.
        foreach (var demand in request.Resources ?? [])
        {
            if (demand is null || !demanded.TryGetValue(demand.ResourceReferenceId, out var units) || demand.Units > units) return null!;
            var reference = await context.SuiteResourceReferences.AsNoTracking().SingleOrDefaultAsync(item =>
                item.Id == demand.ResourceReferenceId && item.AccountId == request.AccountId && item.RemovedAt == null, cancellationToken).ConfigureAwait(false);
            if (reference is null) return null!;
            // Whatever unit count was requested, each admitted reference is one exclusive unit.
            // Its key is "suite-resource:{account}:{id}" and its digest covers kind, a newline and
            // the resource id.
            resources.Add(new ExecutionWorkerResolvedResource(reference.Id, "suite-resource:" + reference.AccountId + ":" + reference.Id,
                Digest(reference.Kind + "\n" + reference.ResourceId), ExecutionResourceCapacityMode.Exclusive, 1));
        }
        return new ExecutionWorkerAdmissionEvidence(true, request.AccountId, request.WorkId, request.AttemptId, target, report,
            bound.WorkerRequirements, resources);
    }

    /// <summary>
    /// A lease is released only as it is stored: its rows are exactly its reservations, held for
    /// its account, work, attempt and target, and a native command of the account names the lease
    /// as its admission.
    /// </summary>
    public async Task<bool> CanReleaseAsync(ExecutionWorkerAdmissionLease lease, ExecutionWorkerReleaseDisposition disposition, CancellationToken cancellationToken)
    {
        // An undefined disposition, blank lease id or empty reservation list is never releasable.
        if (lease is null || !Enum.IsDefined(disposition) || string.IsNullOrWhiteSpace(lease.LeaseId) || lease.Reservations is not { Count: > 0 })
            return false;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var rows = await context.ExecutionResourceOccupancies.AsNoTracking().Where(row => row.HolderLeaseId == lease.LeaseId)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // The stored rows and the lease must match in both directions: equal counts, every row
        // held for the lease's account, work, attempt and target, and every reservation found with
        // the same key, unit and fence.
        if (rows.Count != lease.Reservations.Count || rows.Any(row => row.HolderAccountId != lease.AccountId || row.HolderWorkId != lease.WorkId
                || row.HolderAttemptId != lease.AttemptId || row.HolderTargetId != lease.TargetId)
            || lease.Reservations.Any(reservation => !rows.Any(row => row.ResourceKey == reservation.ResourceKey
                && row.UnitIndex == reservation.UnitIndex && row.Fence == reservation.Fence)))
            return false;
        // Matching reservations are not enough; a native command of the account must also name
        // this lease as its admission.
        return await context.CommandExecutions.AsNoTracking().AnyAsync(row => row.AccountId == lease.AccountId
            && row.TargetId == lease.TargetId && row.NativeAdmissionLeaseId == lease.LeaseId, cancellationToken).ConfigureAwait(false);
    }

    public Task<bool> CanDiscloseHolderAccountAsync(string viewerAccountId, string holderAccountId, string resourceReferenceId, CancellationToken cancellationToken)
        => _admission.CanDiscloseHolderAccountAsync(viewerAccountId, holderAccountId, resourceReferenceId, cancellationToken);

    /// <summary>
    /// Lowercase hex with a "sha256:" prefix, over the UTF-8 bytes.
    /// </summary>
    private static string Digest(string value) => "sha256:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Pins the admitted, started command: its lease and held reservations, current grant, machine
    /// binding generation and digests. Returns null when any of them is missing or differs.
    /// </summary>
    public async Task<ExecutionNativeAtStartCleanupPin> CaptureAtStartCleanupPinAsync(
        DurableNativeExecutionIdentity identity, string claimId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        // The ambient authenticated scope must name the identity's account, machine and target, so
        // a pin is never taken on another machine's behalf.
        var scope = ExecutionNativeMachineOperationContext.CurrentScope;
        if (string.IsNullOrWhiteSpace(claimId) || scope is null || scope.AccountId != identity.AccountId
            || scope.MachineId != identity.MachineId || scope.TargetId != identity.TargetId)
            return null!;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == identity.AccountId && item.Id == identity.ExecutionId, cancellationToken)
            .ConfigureAwait(false);
        // The command must already carry this claim's admission, a lease id, a positive start time
        // and all three stored digests.
        if (row is null || row.MachineId != identity.MachineId || row.TargetId != identity.TargetId
            || row.NativeAdmissionClaimId != claimId || row.NativeAdmissionLeaseId is not { Length: > 0 } leaseId
            || row.StartedAt is not > 0L || row.WorkIdentityJson is not { Length: > 0 } identityJson
            || row.InvocationDigest is not { Length: > 0 } invocationDigest
            || row.CanonicalWorkPlanDigest is not { Length: > 0 } planDigest)
            return null!;
        // The pin is taken before it is stored, so the plan and grant are the current ones.
        var plan = await _plans.ResolveCurrentAsync(identity, cancellationToken).ConfigureAwait(false);
        // Without an ambient machine context no grant resolves, and the pin is refused.
        var machine = ExecutionNativeMachineOperationContext.Current;
        var grant = machine is null ? null
            : await _grants.ResolveCurrentAsync(machine, identity.ExecutionId, NativeWorkOperation, cancellationToken).ConfigureAwait(false);
        // The freshly resolved plan must still hash to the digest stored on the command.
        if (plan is null || plan.CanonicalWorkPlanDigest != planDigest || grant is null
            || grant.GrantId is not { Length: > 0 } grantId || grant.GrantGeneration is not { Length: > 0 } grantGeneration)
            return null!;
        var binding = await _bindings.ResolveAsync(scope, cancellationToken).ConfigureAwait(false);
        if (!binding.Ready || binding.Qualification is null) return null!;
        // Only unreleased reservations of the lease count, and a lease holding none cannot be
        // pinned.
        var held = await context.ExecutionResourceOccupancies.AsNoTracking()
            .Where(item => item.HolderLeaseId == leaseId && item.HolderAccountId == identity.AccountId && item.ReleasedAt == null)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        if (held.Count == 0) return null!;
        // The work identity digest is taken over the stored JSON text as is.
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
