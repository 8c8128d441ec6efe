/*
 * Decides whether a worker admission request may go ahead on a target, by getting evidence from
 * `_authority` and checking it in a fixed order. The order is: the evidence binds to the request,
 * the target is online, the capability snapshot is fresh and belongs to the target, the target is
 * not draining or disabled, platform and capabilities are compatible, worker-slot capacity is
 * present, and the resources bind to the request. An eligible result is (evidence, null). Evidence
 * that does not belong to the request, or is out of range, returns null evidence with
 * Unauthorized, while ordinary state failures keep the evidence alongside their queue reason. The
 * retained path first checks a continuation candidate against the lease and request without any
 * I/O. Further helpers normalize resource demands, build occupancy demands in ordinal order, and
 * compare stored occupancy rows with a lease's reservations.
 */
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionWorkerAdmission
{
    /// <summary>
    /// Each check returns as soon as it fails, so a request reports only the first reason reached:
    /// Unauthorized before Offline, then Draining, Incompatible and NoCapacity.
    /// </summary>
    private async Task<(ExecutionWorkerAdmissionEvidence? Evidence, ExecutionWorkerAdmissionQueueReason? Reason)> ResolveEligibleAsync(
        ExecutionWorkerAdmissionRequest request,
        CancellationToken cancellationToken)
    {
        var evidence = await _authority.ResolveAsync(request, cancellationToken).ConfigureAwait(false);
        // `EvidenceBindsRequest` also null-checks the target, snapshot, requirements and
        // resources, so every dereference below depends on it passing first.
        if (!EvidenceBindsRequest(request, evidence))
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);

        if (!evidence.Target.Online)
            return (evidence, ExecutionWorkerAdmissionQueueReason.Offline);

        var snapshot = evidence.Capabilities;
        var now = _timeProvider.GetUtcNow();
        // A snapshot reported for another target is treated like a stale one and gives Offline,
        // not Unauthorized.
        if (!string.Equals(snapshot.TargetId, request.TargetId, StringComparison.Ordinal) || !IsSnapshotFresh(snapshot, now))
            return (evidence, ExecutionWorkerAdmissionQueueReason.Offline);
        // Target status is compared without regard to case, so "Draining" and "DISABLED" both
        // count.
        if (!snapshot.Enabled
            || snapshot.Draining
            || string.Equals(evidence.Target.Status, "draining", StringComparison.OrdinalIgnoreCase)
            || string.Equals(evidence.Target.Status, "disabled", StringComparison.OrdinalIgnoreCase))
            return (evidence, ExecutionWorkerAdmissionQueueReason.Draining);
        // A blank snapshot field or a blank required capability makes the target incompatible.
        // Each required capability must appear both in the snapshot's list and in the target's own
        // list.
        if (string.IsNullOrWhiteSpace(snapshot.OperatingSystem)
            || string.IsNullOrWhiteSpace(snapshot.Architecture)
            || string.IsNullOrWhiteSpace(snapshot.ToolchainDigest)
            || evidence.Requirements.Capabilities.Any(string.IsNullOrWhiteSpace)
            || !MatchesRequirement(evidence.Requirements.OperatingSystem, snapshot.OperatingSystem)
            || !MatchesRequirement(evidence.Requirements.Architecture, snapshot.Architecture)
            || !MatchesRequirement(evidence.Requirements.ToolchainDigest, snapshot.ToolchainDigest)
            || evidence.Requirements.Capabilities.Any(capability =>
                !snapshot.Capabilities.Contains(capability)
                || !evidence.Target.Capabilities.Contains(capability)))
        {
            return (evidence, ExecutionWorkerAdmissionQueueReason.Incompatible);
        }

        // A capacity outside 0 to `MaximumCapacityPerResource` is treated as evidence that cannot
        // be used, so it is dropped. Zero is valid but means no slot can be granted.
        if (snapshot.WorkerSlotCapacity < 0 || snapshot.WorkerSlotCapacity > MaximumCapacityPerResource)
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);
        if (snapshot.WorkerSlotCapacity == 0)
            return (evidence, ExecutionWorkerAdmissionQueueReason.NoCapacity);
        // Resource binding comes after the capacity checks, so a target that has no slots reports
        // NoCapacity even when its resources would not bind.
        if (!ResourcesBindRequest(request, evidence))
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);

        return (evidence, null);
    }

    /// <summary>
    /// Follows the same sequence as `ResolveEligibleAsync`, but first checks the retained candidate
    /// and also requires the resolved requirements to equal both the expected ones and the
    /// candidate's.
    /// </summary>
    private async Task<(ExecutionWorkerAdmissionEvidence? Evidence, ExecutionWorkerAdmissionQueueReason? Reason)> ResolveEligibleRetainedAsync(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerAdmissionRequest request,
        ExecutionWorkerWorkRequirements expectedRequirements,
        ExecutionNativeWorkPlanBinding retainedCandidate,
        CancellationToken cancellationToken)
    {
        // These checks need no I/O, so a candidate that does not fit the lease, the request or the
        // expected requirements never reaches `_authority`.
        if (!IsRetainedCandidateForLease(lease, request, retainedCandidate)
            || !WorkRequirementsMatch(retainedCandidate.WorkerRequirements, expectedRequirements)
            || !RetainedResourceDemandsMatch(request.Resources ?? [], retainedCandidate.ResourceDemands))
        {
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);
        }

        var evidence = await _authority.ResolveRetainedAsync(lease, retainedCandidate, cancellationToken).ConfigureAwait(false);
        if (!EvidenceBindsRequest(request, evidence))
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);

        if (!evidence.Target.Online)
            return (evidence, ExecutionWorkerAdmissionQueueReason.Offline);

        var snapshot = evidence.Capabilities;
        var now = _timeProvider.GetUtcNow();
        if (!string.Equals(snapshot.TargetId, request.TargetId, StringComparison.Ordinal)
            || !IsSnapshotFresh(snapshot, now))
        {
            return (evidence, ExecutionWorkerAdmissionQueueReason.Offline);
        }

        if (!snapshot.Enabled
            || snapshot.Draining
            || string.Equals(evidence.Target.Status, "draining", StringComparison.OrdinalIgnoreCase)
            || string.Equals(evidence.Target.Status, "disabled", StringComparison.OrdinalIgnoreCase))
        {
            return (evidence, ExecutionWorkerAdmissionQueueReason.Draining);
        }

        // Compared with the non-retained path, this adds the two requirement comparisons and the
        // container-capability check against the candidate.
        if (!WorkRequirementsMatch(evidence.Requirements, expectedRequirements)
            || !WorkRequirementsMatch(evidence.Requirements, retainedCandidate.WorkerRequirements)
            || string.IsNullOrWhiteSpace(snapshot.OperatingSystem)
            || string.IsNullOrWhiteSpace(snapshot.Architecture)
            || string.IsNullOrWhiteSpace(snapshot.ToolchainDigest)
            || !ExecutionNativeMachineBindingQualificationResolver.HasMatchingContainerCapability(snapshot, retainedCandidate)
            || evidence.Requirements.Capabilities.Any(string.IsNullOrWhiteSpace)
            || !MatchesRequirement(evidence.Requirements.OperatingSystem, snapshot.OperatingSystem)
            || !MatchesRequirement(evidence.Requirements.Architecture, snapshot.Architecture)
            || !MatchesRequirement(evidence.Requirements.ToolchainDigest, snapshot.ToolchainDigest)
            || evidence.Requirements.Capabilities.Any(capability =>
                !snapshot.Capabilities.Contains(capability)
                || !evidence.Target.Capabilities.Contains(capability)))
        {
            return (evidence, ExecutionWorkerAdmissionQueueReason.Incompatible);
        }

        if (snapshot.WorkerSlotCapacity < 0 || snapshot.WorkerSlotCapacity > MaximumCapacityPerResource)
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);
        if (snapshot.WorkerSlotCapacity == 0)
            return (evidence, ExecutionWorkerAdmissionQueueReason.NoCapacity);
        if (!ResourcesBindRequest(request, evidence))
            return (null, ExecutionWorkerAdmissionQueueReason.Unauthorized);

        return (evidence, null);
    }

    /// <summary>
    /// The candidate must be a retained continuation of plan version 4 with an isolation binding
    /// that fits its source trust and passes the isolation policy for its OS. It must also have a
    /// claim id. Its AccountId must equal the lease's, its identity must equal the request's
    /// account, work, attempt and target, and its resource demands must normalize.
    /// </summary>
    private static bool IsRetainedCandidateForLease(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerAdmissionRequest request,
        ExecutionNativeWorkPlanBinding candidate)
    {
        return candidate.Use == ExecutionNativeWorkPlanUse.RetainedContinuationCandidate
            && candidate.PlanVersion == 4
            && candidate.IsolationBinding is { } isolation
            && ExecutionNativeCurrentAuthority.SourceTrustMatchesIsolation(
                candidate.SourceTrust,
                candidate.PlanVersion,
                isolation)
            && IsValidIsolationBinding(isolation, candidate.WorkerRequirements.OperatingSystem)
            && string.Equals(candidate.NativeOperationId, candidate.ExecutionId, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(candidate.RetainedClaimId)
            && string.Equals(candidate.AccountId, lease.AccountId, StringComparison.Ordinal)
            && string.Equals(candidate.Identity.AccountId, request.AccountId, StringComparison.Ordinal)
            && string.Equals(candidate.Identity.WorkId, request.WorkId, StringComparison.Ordinal)
            && string.Equals(candidate.Identity.AttemptId, request.AttemptId, StringComparison.Ordinal)
            && string.Equals(candidate.Identity.WorkerTargetId, request.TargetId, StringComparison.Ordinal)
            && string.Equals(candidate.ExecutionId, candidate.NativeOperationId, StringComparison.Ordinal)
            && NormalizeRetainedResourceDemands(candidate.ResourceDemands) is not null;
    }

    private static bool IsValidIsolationBinding(
        ExecutionNativeIsolationBinding isolation,
        string operatingSystem)
    {
        // Turns a policy rejection into false. Any other exception from `Require` still
        // propagates.
        try
        {
            ExecutionNativeIsolationPolicy.Require(isolation, operatingSystem);
            return true;
        }
        catch (ExecutionNativeIsolationPolicyException)
        {
            return false;
        }
    }

    private static bool RetainedResourceDemandsMatch(
        IReadOnlyList<ExecutionWorkerResourceDemand> requested,
        IReadOnlyList<ExecutionWorkerResourceDemand> qualified)
    {
        // Normalization sorts by reference id in ordinal order, so the Zip below pairs entries
        // with the same id when both lists hold the same ids.
        var normalizedRequested = NormalizeRetainedResourceDemands(requested);
        var normalizedQualified = NormalizeRetainedResourceDemands(qualified);
        return normalizedRequested is not null
            && normalizedQualified is not null
            && normalizedRequested.Count == normalizedQualified.Count
            && normalizedRequested.Zip(normalizedQualified).All(pair =>
                string.Equals(pair.First.ResourceReferenceId, pair.Second.ResourceReferenceId, StringComparison.Ordinal)
                && pair.First.Units == pair.Second.Units);
    }

    /// <summary>
    /// Returns null for any invalid input; otherwise returns one demand per reference id with
    /// summed units, ordered by ordinal id. For example, [("b",2),("a",1),("b",1)] becomes
    /// [("a",1),("b",3)].
    /// </summary>
    private static IReadOnlyList<ExecutionWorkerResourceDemand>? NormalizeRetainedResourceDemands(
        IReadOnlyList<ExecutionWorkerResourceDemand>? demands)
    {
        // Every valid demand has at least one unit, so a list longer than
        // `MaximumUnitsPerAdmission` cannot fit under the unit limit and is rejected without
        // iterating.
        if (demands is null || demands.Count > MaximumUnitsPerAdmission)
            return null;

        var aggregated = new SortedDictionary<string, int>(StringComparer.Ordinal);
        var totalUnits = 0;
        foreach (var demand in demands)
        {
            // Checking `Units` against the remaining allowance, rather than adding first, keeps
            // the running total from overflowing `int`.
            if (demand is null
                || string.IsNullOrWhiteSpace(demand.ResourceReferenceId)
                || demand.ResourceReferenceId.Length > 200
                || demand.Units <= 0
                || demand.Units > MaximumUnitsPerAdmission - totalUnits)
            {
                return null;
            }
            totalUnits += demand.Units;
            var current = aggregated.GetValueOrDefault(demand.ResourceReferenceId);
            if (current > MaximumUnitsPerAdmission - demand.Units)
                return null;
            aggregated[demand.ResourceReferenceId] = current + demand.Units;
            // Limits the number of distinct reference ids; repeated ids do not add to this count.
            if (aggregated.Count > MaximumResourceReferencesPerAdmission)
                return null;
        }

        return aggregated
            .Select(pair => new ExecutionWorkerResourceDemand(pair.Key, pair.Value))
            .ToArray();
    }

    /// <summary>
    /// An unset `ObservedAt` or a future one is rejected. An age exactly equal to
    /// `_snapshotFreshness` still counts as fresh. The worker must also be Connected and Healthy.
    /// </summary>
    private bool IsSnapshotFresh(ExecutionWorkerCapabilitySnapshot snapshot, DateTimeOffset now) =>
        snapshot.ObservedAt != default
        && snapshot.ObservedAt <= now
        && now - snapshot.ObservedAt <= _snapshotFreshness
        && snapshot.Connectivity == ExecutionWorkerConnectivity.Connected
        && snapshot.Health == ExecutionWorkerHealth.Healthy;

    /// <summary>
    /// Evidence must be authorized, match the request's account, work and attempt, name the same
    /// target for the same account, carry a machine id, and have all nested collections present.
    /// </summary>
    private static bool EvidenceBindsRequest(
        ExecutionWorkerAdmissionRequest request,
        ExecutionWorkerAdmissionEvidence? evidence) =>
        evidence is not null
        && evidence.Authorized
        && string.Equals(evidence.AccountId, request.AccountId, StringComparison.Ordinal)
        && string.Equals(evidence.WorkId, request.WorkId, StringComparison.Ordinal)
        && string.Equals(evidence.AttemptId, request.AttemptId, StringComparison.Ordinal)
        && evidence.Target is not null
        && string.Equals(evidence.Target.AccountId, request.AccountId, StringComparison.Ordinal)
        && string.Equals(evidence.Target.TargetId, request.TargetId, StringComparison.Ordinal)
        && !string.IsNullOrWhiteSpace(evidence.Target.MachineId)
        && evidence.Capabilities is not null
        && evidence.Capabilities.Capabilities is not null
        && evidence.Requirements is not null
        && evidence.Requirements.Capabilities is not null
        && evidence.Resources is not null;

    /// <summary>
    /// Each requested reference id must resolve to one valid evidence resource, and every resource
    /// key must be distinct from the others and from the worker-slot key.
    /// </summary>
    private static bool ResourcesBindRequest(
        ExecutionWorkerAdmissionRequest request,
        ExecutionWorkerAdmissionEvidence evidence)
    {
        var requested = request.Resources ?? [];
        // Equal counts plus distinct evidence reference ids mean each requested id can match at
        // most one evidence entry in the lookup below.
        if (evidence.Resources.Count != requested.Count) return false;
        if (evidence.Resources.Select(resource => resource.ResourceReferenceId)
                .Distinct(StringComparer.Ordinal).Count() != requested.Count)
        {
            return false;
        }
        foreach (var demand in requested)
        {
            var resolved = evidence.Resources.SingleOrDefault(resource =>
                string.Equals(resource.ResourceReferenceId, demand.ResourceReferenceId, StringComparison.Ordinal));
            // Exclusive resources may only have capacity 0 or 1. `Enum.IsDefined` rejects mode
            // values outside the enum.
            if (resolved is null
                || string.IsNullOrWhiteSpace(resolved.ResourceKey)
                || resolved.ResourceKey.Length > 400
                || string.IsNullOrWhiteSpace(resolved.IdentityDigest)
                || resolved.IdentityDigest.Length > 128
                || resolved.Capacity < 0
                || resolved.Capacity > MaximumCapacityPerResource
                || (resolved.Mode == ExecutionResourceCapacityMode.Exclusive && resolved.Capacity is not (0 or 1))
                || !Enum.IsDefined(resolved.Mode))
            {
                return false;
            }
        }
        // With resources keyed k1 and k2, the set {k1, k2, worker key} must hold 3 distinct keys.
        // A duplicate key, or a resource key equal to the worker key, makes it smaller.
        return evidence.Resources.Select(resource => resource.ResourceKey)
            .Append(WorkerResourceKey(request.AccountId, request.TargetId))
            .Distinct(StringComparer.Ordinal)
            .Count() == evidence.Resources.Count + 1;
    }

    /// <summary>
    /// Each key a lease holds must still be among the demand keys built from the current evidence.
    /// The lease need not hold every key, but an empty lease fails.
    /// </summary>
    private static bool IdentityStillMatches(
        ExecutionWorkerAdmissionLease lease,
        ExecutionWorkerAdmissionRequest request,
        ExecutionWorkerAdmissionEvidence evidence)
    {
        if (!ResourcesBindRequest(request, evidence)) return false;
        var expectedKeys = BuildDemands(request, evidence).Select(demand => demand.ResourceKey).ToHashSet(StringComparer.Ordinal);
        return lease.Reservations.Count > 0
            && lease.Reservations.All(item => expectedKeys.Contains(item.ResourceKey));
    }

    /// <summary>
    /// The first demand is always the worker slot, taking 1 unit of the snapshot's slot capacity.
    /// Then one demand is added per requested resource. `Single` throws unless exactly one evidence
    /// entry matches, so `ResourcesBindRequest` must pass before this is called.
    /// </summary>
    private static IReadOnlyList<OccupancyDemand> BuildDemands(
        ExecutionWorkerAdmissionRequest request,
        ExecutionWorkerAdmissionEvidence evidence)
    {
        var items = new List<OccupancyDemand>
        {
            new(
                WorkerResourceKey(request.AccountId, request.TargetId),
                "worker-slot",
                "counting",
                null,
                "worker-slot-v1",
                evidence.Capabilities.WorkerSlotCapacity,
                1)
        };
        foreach (var requested in request.Resources ?? [])
        {
            var resolved = evidence.Resources.Single(item =>
                string.Equals(item.ResourceReferenceId, requested.ResourceReferenceId, StringComparison.Ordinal));
            items.Add(new(
                resolved.ResourceKey,
                "suite-resource",
                CapacityModeName(resolved.Mode),
                resolved.ResourceReferenceId,
                resolved.IdentityDigest,
                resolved.Capacity,
                requested.Units));
        }
        // Sorting by ordinal key gives the same order for the same demands, however the request
        // listed its resources.
        return items.OrderBy(demand => demand.ResourceKey, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Rows must be exactly the lease's set of (ResourceKey, UnitIndex) pairs, each held by this
    /// lease with the same fence. When evidence is given, each row is also checked against current
    /// capacity and identity.
    /// </summary>
    private bool LeaseRowsMatch(
        ExecutionWorkerAdmissionLease lease,
        IReadOnlyCollection<CellExecutionResourceOccupancy> rows,
        DateTimeOffset now,
        ExecutionWorkerAdmissionEvidence? evidence = null,
        bool requireUnexpired = true)
    {
        // Pairs repeated within the lease, or any difference between row keys and lease keys, fail
        // the match.
        if (lease.Reservations.Count == 0 || rows.Count != lease.Reservations.Count) return false;
        var expectedUnits = lease.Reservations.Select(fence => (fence.ResourceKey, fence.UnitIndex)).ToArray();
        if (expectedUnits.Distinct().Count() != expectedUnits.Length) return false;
        var rowsByUnit = rows.ToDictionary(row => (row.ResourceKey, row.UnitIndex));
        if (rowsByUnit.Count != rows.Count || !rowsByUnit.Keys.ToHashSet().SetEquals(expectedUnits))
            return false;
        foreach (var expected in lease.Reservations)
        {
            // `ExpiresAt` must be set. When `requireUnexpired` is true it must be strictly later
            // than now in Unix milliseconds, so a row expiring exactly now counts as expired.
            if (!rowsByUnit.TryGetValue((expected.ResourceKey, expected.UnitIndex), out var row)
                || row.Fence != expected.Fence
                || !string.Equals(row.ResourceReferenceId, expected.ResourceReferenceId, StringComparison.Ordinal)
                || !string.Equals(row.HolderLeaseId, lease.LeaseId, StringComparison.Ordinal)
                || !string.Equals(row.HolderAccountId, lease.AccountId, StringComparison.Ordinal)
                || !string.Equals(row.HolderWorkId, lease.WorkId, StringComparison.Ordinal)
                || !string.Equals(row.HolderAttemptId, lease.AttemptId, StringComparison.Ordinal)
                || !string.Equals(row.HolderTargetId, lease.TargetId, StringComparison.Ordinal)
                || row.ExpiresAt is null
                || (requireUnexpired && row.ExpiresAt <= now.ToUnixTimeMilliseconds()))
                return false;
            // Checks each row again against the current evidence. For example, if slot capacity
            // dropped from 4 to 2, a worker-slot row at unit index 3 no longer matches.
            if (evidence is not null)
            {
                // Worker-slot rows carry no reference id, use counting mode, and must sit on the
                // lease's own worker key.
                if (string.Equals(row.ResourceKind, "worker-slot", StringComparison.Ordinal))
                {
                    if (row.ResourceReferenceId is not null
                        || !string.Equals(row.CapacityMode, "counting", StringComparison.Ordinal)
                        || !string.Equals(row.ResourceKey, WorkerResourceKey(lease.AccountId, lease.TargetId), StringComparison.Ordinal)
                        || row.UnitIndex >= evidence.Capabilities.WorkerSlotCapacity)
                    {
                        return false;
                    }
                }
                else if (string.Equals(row.ResourceKind, "suite-resource", StringComparison.Ordinal))
                {
                    // Suite-resource rows are looked up by ResourceKey, and their index, mode
                    // name, identity digest and reference id must agree with the evidence. A row
                    // of any other kind fails.
                    var resource = evidence.Resources.SingleOrDefault(item =>
                        string.Equals(item.ResourceKey, row.ResourceKey, StringComparison.Ordinal));
                    if (resource is null
                        || row.UnitIndex >= resource.Capacity
                        || !string.Equals(row.CapacityMode, CapacityModeName(resource.Mode), StringComparison.Ordinal)
                        || !string.Equals(row.ResourceIdentityDigest, resource.IdentityDigest, StringComparison.Ordinal)
                        || !string.Equals(row.ResourceReferenceId, resource.ResourceReferenceId, StringComparison.Ordinal))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
        return true;
    }
}
