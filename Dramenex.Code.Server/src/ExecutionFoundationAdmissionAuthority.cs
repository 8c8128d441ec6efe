/*
 * Decides whether a worker may run or release one command attempt by cross-checking stored command
 * rows, the workflow authority, the target registry and the current Execution Environment report.
 * FindPersistedAttemptAsync is the shared core: it loads the active command rows for an account
 * and target, parses each row's stored work identity, and requires exactly one row to match the
 * requested work and attempt. It then asks the workflow authority for readiness and a preflight,
 * and checks that the preflight agrees with the row. ResolveAsync and CanReleaseAsync both run
 * that lookup and then demand an online matching target and a fresh, healthy report;
 * CanReleaseAsync first checks the lease against its stored occupancy rows. Each query opens its
 * own short-lived DbContext, and the class holds no mutable state of its own.
 */
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Resolves a session command into live evidence only when the durable command binds every source,
/// invocation, queue/session fact, resource unit, and the current Execution Environment report.
/// </summary>
internal sealed partial class ExecutionFoundationAdmissionAuthority : IExecutionWorkerAdmissionAuthority
{
    /// <summary>
    /// Caps the candidate rows scanned per lookup, and in IsValidRequest also caps the units of one
    /// demand and the total units of a request.
    /// </summary>
    private const int MaximumCandidateRows = 256;
    /// <summary>
    /// Measured in UTF-8 bytes rather than characters, so multi-byte text reaches the limit sooner
    /// than its Length suggests.
    /// </summary>
    private const int MaximumWorkIdentityJsonBytes = 16 * 1024;
    /// <summary>
    /// Nesting deeper than 32 makes deserialization throw JsonException, which TryReadBoundIdentity
    /// turns into an unbound row.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { MaxDepth = 32 };
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly ExecutionFoundationWorkflowAuthority _workflow;
    private readonly ExecutionEnvironmentWorkerReportStore _reports;
    private readonly ExecutionTargetRegistry _targets;
    public ExecutionFoundationAdmissionAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        ExecutionFoundationWorkflowAuthority workflow,
        ExecutionEnvironmentWorkerReportStore reports,
        ExecutionTargetRegistry targets)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _workflow = workflow ?? throw new ArgumentNullException(nameof(workflow));
        _reports = reports ?? throw new ArgumentNullException(nameof(reports));
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
    }
    /// <summary>
    /// Runs request validation, the single-attempt lookup, the target check and the report check in
    /// turn, returning null as soon as one fails; every path, including the one where all checks
    /// pass, returns null.
    /// </summary>
    public async Task<ExecutionWorkerAdmissionEvidence?> ResolveAsync(
        ExecutionWorkerAdmissionRequest request, CancellationToken cancellationToken)
    {
        if (!IsValidRequest(request)) return null;
        var bound = await FindPersistedAttemptAsync(request, cancellationToken).ConfigureAwait(false);
        if (bound is null) return null;
        ExecutionTargetDescriptor? target;
        // The registry can return null or throw ExecutionTargetException; the exception is treated
        // as a refusal, and a null target is rejected by TargetMatchesBoundCommand.
        try { target = await _targets.TryResolveAsync(
            request.AccountId, request.TargetId, cancellationToken).ConfigureAwait(false); }
        catch (ExecutionTargetException) { return null; }
        if (!TargetMatchesBoundCommand(target, bound.Command, bound.Identity)) return null;
        // The machine id comes from the stored command, not the request, so only a report from the
        // machine the command was bound to is considered.
        var report = await _reports.GetCurrentAsync(
            request.AccountId, bound.Command.MachineId, request.TargetId, cancellationToken).ConfigureAwait(false);
        if (!HasFreshHealthyEnabledReport(report, request.TargetId, target)) return null;
        if (bound.Readiness.CurrentWorkflow && bound.Readiness.MissingPrerequisites.Count == 0
            && bound.Preflight is not null)
        {
            // The workflow proof is current, but the queue intentionally does not reserve resources. Synthesizing
            // occupancy fences here would turn a preflight answer into a false exclusive holder.
        }
        return null;
    }
    /// <summary>
    /// Returns true only when the lease exactly matches its occupancy rows and the attempt, target
    /// and report still pass the same checks used for admission, with a complete, current workflow
    /// and a non-null preflight.
    /// </summary>
    public async Task<bool> CanReleaseAsync(
        ExecutionWorkerAdmissionLease lease, ExecutionWorkerReleaseDisposition disposition,
        CancellationToken cancellationToken)
    {
        // Enum.IsDefined rejects integers cast to the disposition type that name no declared
        // value.
        if (!IsStructurallyValidLease(lease) || !Enum.IsDefined(disposition)) return false;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        List<Dramenex.Cell.Db.Entities.CellExecutionResourceOccupancy> rows = await context.ExecutionResourceOccupancies
            .AsNoTracking().Where(row => row.HolderLeaseId == lease.LeaseId).ToListAsync(cancellationToken).ConfigureAwait(false);
        // Equal counts, every reservation matching a row, and the lease's distinct (ResourceKey,
        // UnitIndex) pairs together give a one-to-one match; for example, a lease with 2
        // reservations against 3 stored rows fails here.
        if (rows.Count != lease.Reservations.Count || rows.Any(row =>
                !string.Equals(row.HolderAccountId, lease.AccountId, StringComparison.Ordinal)
                || !string.Equals(row.HolderWorkId, lease.WorkId, StringComparison.Ordinal)
                || !string.Equals(row.HolderAttemptId, lease.AttemptId, StringComparison.Ordinal)
                || !string.Equals(row.HolderTargetId, lease.TargetId, StringComparison.Ordinal))) return false;
        if (lease.Reservations.Any(reservation => !rows.Any(row =>
                string.Equals(row.ResourceKey, reservation.ResourceKey, StringComparison.Ordinal)
                && row.UnitIndex == reservation.UnitIndex && row.Fence == reservation.Fence
                && string.Equals(row.ResourceReferenceId, reservation.ResourceReferenceId,
                    StringComparison.Ordinal)))) return false;
        // Each distinct non-null reference id becomes a demand of 1 unit, so references a, a, b
        // yield two demands; only IsValidRequest reads them, and more than 32 distinct references
        // make the lookup return null.
        var references = lease.Reservations
            .Where(item => item.ResourceReferenceId is not null)
            .Select(item => item.ResourceReferenceId!)
            .Distinct(StringComparer.Ordinal)
            .Select(referenceId => new ExecutionWorkerResourceDemand(referenceId, 1))
            .ToArray();
        var request = new ExecutionWorkerAdmissionRequest(
            lease.AccountId, lease.WorkId, lease.AttemptId, lease.TargetId, references);
        var attempt = await FindPersistedAttemptAsync(request, cancellationToken).ConfigureAwait(false);
        // Admission accepts a null preflight or missing prerequisites from the lookup, but release
        // refuses both.
        if (attempt is null || !attempt.Readiness.CurrentWorkflow
            || attempt.Readiness.MissingPrerequisites.Count != 0 || attempt.Preflight is null) return false;
        ExecutionTargetDescriptor? target;
        try { target = await _targets.TryResolveAsync(lease.AccountId, lease.TargetId, cancellationToken)
            .ConfigureAwait(false); } catch (ExecutionTargetException) { return false; }
        if (!TargetMatchesBoundCommand(target, attempt.Command, attempt.Identity)) return false;
        var report = await _reports.GetCurrentAsync(lease.AccountId, attempt.Command.MachineId, lease.TargetId,
            cancellationToken).ConfigureAwait(false);
        return HasFreshHealthyEnabledReport(report, lease.TargetId, target);
    }
    /// <summary>
    /// Returns false for every input; blank arguments return before a context is opened.
    /// </summary>
    public async Task<bool> CanDiscloseHolderAccountAsync(
        string viewerAccountId, string holderAccountId, string resourceReferenceId, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(viewerAccountId) || string.IsNullOrWhiteSpace(holderAccountId)
            || string.IsNullOrWhiteSpace(resourceReferenceId)) return false;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Holder identity remains hidden until a dedicated authorization aggregate has been reviewed independently.
        _ = viewerAccountId;
        _ = await context.SuiteResourceReferences.AsNoTracking().AnyAsync(reference =>
            reference.Id == resourceReferenceId && reference.AccountId == holderAccountId
            && reference.RemovedAt == null, cancellationToken).ConfigureAwait(false);
        return false;
    }
    private async Task<PersistedAttempt?> FindPersistedAttemptAsync(
        ExecutionWorkerAdmissionRequest request, CancellationToken cancellationToken)
    {
        if (!IsValidRequest(request)) return null;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Only rows in queued, dispatched or running state with identity, digest, result id and
        // source trust all present are candidates. The stable CreatedAt-then-Id order makes Take
        // choose the same window on each call.
        List<Dramenex.Cell.Db.Entities.CellCommandExecution> rows = await context.CommandExecutions
            .AsNoTracking().Where(row => row.AccountId == request.AccountId && row.TargetId == request.TargetId
                && row.WorkIdentityJson != null && row.InvocationDigest != null && row.ExecutionResultId != null
                && row.SourceTrust != null && (row.State == "queued"
                    || row.State == "dispatched" || row.State == "running"))
            .OrderBy(row => row.CreatedAt).ThenBy(row => row.Id).Take(MaximumCandidateRows + 1)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Fetching one row past the cap shows that more than 256 candidates exist; the lookup then
        // refuses rather than match inside a partial window.
        if (rows.Count > MaximumCandidateRows) return null;
        // Capacity 2 is enough because a second match ends the lookup.
        var matches = new List<BoundRow>(2);
        foreach (var row in rows)
        {
            // A row whose identity cannot be read is skipped rather than failing the whole lookup.
            if (!TryReadBoundIdentity(row, out var identity)) continue;
            if (!string.Equals(identity.AccountId, request.AccountId, StringComparison.Ordinal)
                || !string.Equals(identity.WorkId, request.WorkId, StringComparison.Ordinal)
                || !string.Equals(identity.AttemptId, request.AttemptId, StringComparison.Ordinal)
                || !string.Equals(identity.WorkerTargetId, request.TargetId, StringComparison.Ordinal)) continue;
            matches.Add(new BoundRow(row, identity));
            // Two rows claiming the same work and attempt are ambiguous, so no attempt is
            // returned.
            if (matches.Count > 1) return null;
        }
        var match = matches.SingleOrDefault();
        if (match is null) return null;
        var readiness = await _workflow.InspectCommandAsync(
            match.Command.AccountId, match.Command.Id, cancellationToken).ConfigureAwait(false);
        // Readiness is checked before the preflight is requested, so a stale workflow never
        // reaches ResolveAsync on the workflow authority.
        if (!readiness.CurrentWorkflow) return null;
        var preflight = await _workflow.ResolveAsync(ToFacts(match.Command), cancellationToken)
            .ConfigureAwait(false);
        // A null preflight still yields an attempt; only a non-null preflight must agree with the
        // row's identity, invocation digest and session id.
        if (preflight is not null)
        {
            var identity = ExecutionWorkIdentityPolicy.Require(preflight.Identity);
            if (!SameIdentity(identity, match.Identity)
                || !ExecutionWorkIdentityPolicy.IsDigest(preflight.InvocationDigest)
                || !string.Equals(preflight.InvocationDigest, match.Command.InvocationDigest, StringComparison.Ordinal)
                || !string.Equals(preflight.ExpectedSessionId, match.Command.SessionId, StringComparison.Ordinal))
                return null;
        }
        return new PersistedAttempt(match.Command, match.Identity, readiness, preflight);
    }
    /// <summary>
    /// Ids must be non-blank and at most 128 characters, and there may be at most 32 demands with
    /// distinct ordinal ids. Each demand needs 1 to 256 units and the total must not exceed 256,
    /// summed as long so it cannot overflow; three demands of 100 units total 300 and are rejected.
    /// A null Resources counts as empty.
    /// </summary>
    private static bool IsValidRequest(ExecutionWorkerAdmissionRequest request)
    {
        if (request is null || string.IsNullOrWhiteSpace(request.AccountId)
            || string.IsNullOrWhiteSpace(request.WorkId) || string.IsNullOrWhiteSpace(request.AttemptId)
            || string.IsNullOrWhiteSpace(request.TargetId) || request.AccountId.Length > 128
            || request.WorkId.Length > 128 || request.AttemptId.Length > 128 || request.TargetId.Length > 128)
            return false;
        var resources = request.Resources ?? Array.Empty<ExecutionWorkerResourceDemand>();
        return resources.Count <= 32 && resources.All(item =>
            item is not null && !string.IsNullOrWhiteSpace(item.ResourceReferenceId)
            && item.ResourceReferenceId.Length <= 128 && item.Units > 0 && item.Units <= MaximumCandidateRows)
            && resources.Select(item => item.ResourceReferenceId).Distinct(StringComparer.Ordinal).Count()
                == resources.Count && resources.Sum(item => (long)item.Units) <= MaximumCandidateRows;
    }
    /// <summary>
    /// The target must be online, belong to the command's account, target and machine, expose the
    /// identity's worker target as its execution environment, advertise the process capability, and
    /// not report draining or disabled status in any letter case.
    /// </summary>
    private static bool TargetMatchesBoundCommand(
        ExecutionTargetDescriptor? target, Dramenex.Cell.Db.Entities.CellCommandExecution command,
        ValidatedExecutionWorkIdentitySnapshot identity) => target is not null && target.Online
        && string.Equals(target.AccountId, command.AccountId, StringComparison.Ordinal)
        && string.Equals(target.TargetId, command.TargetId, StringComparison.Ordinal)
        && string.Equals(target.MachineId, command.MachineId, StringComparison.Ordinal)
        && string.Equals(target.ExecutionEnvironmentId, identity.WorkerTargetId, StringComparison.Ordinal)
        && !string.Equals(target.Status, "draining", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(target.Status, "disabled", StringComparison.OrdinalIgnoreCase)
        && target.Capabilities.Contains("process");
    /// <summary>
    /// A report counts as fresh when it is not dated in the future and is no older than
    /// DefaultSnapshotFreshness. It must also be connected, healthy, enabled, not draining and
    /// process-capable, with slot capacity between 0 and 512 inclusive.
    /// </summary>
    private static bool HasFreshHealthyEnabledReport(
        ExecutionWorkerCapabilitySnapshot? report, string targetId, ExecutionTargetDescriptor? target)
    {
        // One clock read is shared by both time comparisons so they judge the report against the
        // same instant.
        var now = DateTimeOffset.UtcNow;
        return report is not null && target is not null
            && string.Equals(report.TargetId, targetId, StringComparison.Ordinal)
            && report.ObservedAt <= now && now - report.ObservedAt <= ExecutionWorkerAdmission.DefaultSnapshotFreshness
            && report.Connectivity == ExecutionWorkerConnectivity.Connected
            && report.Health == ExecutionWorkerHealth.Healthy && report.Enabled && !report.Draining
            && report.Capabilities.Contains("process") && report.WorkerSlotCapacity is >= 0 and <= 512;
    }
    /// <summary>
    /// Requires non-blank ids, expiry after acquisition, at least one reservation, and non-negative
    /// unit indexes with positive fences. No (ResourceKey, UnitIndex) pair may repeat, which
    /// CanReleaseAsync relies on for its one-to-one row match.
    /// </summary>
    private static bool IsStructurallyValidLease(ExecutionWorkerAdmissionLease? lease)
    {
        return lease is not null && !string.IsNullOrWhiteSpace(lease.LeaseId) && !string.IsNullOrWhiteSpace(lease.AccountId)
            && !string.IsNullOrWhiteSpace(lease.WorkId) && !string.IsNullOrWhiteSpace(lease.AttemptId)
            && !string.IsNullOrWhiteSpace(lease.TargetId) && lease.ExpiresAt > lease.AcquiredAt
            && lease.Reservations is { Count: > 0 } && lease.Reservations.All(item =>
            !string.IsNullOrWhiteSpace(item.ResourceKey) && item.UnitIndex >= 0 && item.Fence > 0)
            && lease.Reservations.Select(item=>(item.ResourceKey,item.UnitIndex)).Distinct().Count()==lease.Reservations.Count;
    }
    /// <summary>
    /// Arguments are positional, so their order must follow the facts record's constructor.
    /// </summary>
    private static DurableExecutionCommandFacts ToFacts(Dramenex.Cell.Db.Entities.CellCommandExecution row) => new(
        row.Id, row.AccountId, row.MachineId, row.TargetId, row.SessionId, row.IdempotencyKey, row.PayloadHash, row.Command,
        row.Cwd, row.TimeoutMs, row.State, row.StartedAt);
    /// <summary>
    /// Compares all listed identity fields ordinally, plus AttemptNumber numerically; two null
    /// strings compare equal, so an absent PreviousAttemptId matches another absent one.
    /// </summary>
    private static bool SameIdentity(ValidatedExecutionWorkIdentitySnapshot left, ValidatedExecutionWorkIdentitySnapshot right) =>
        string.Equals(left.AccountId, right.AccountId, StringComparison.Ordinal)
        && string.Equals(left.WorkId, right.WorkId, StringComparison.Ordinal)
        && string.Equals(left.SourceClosureDigest, right.SourceClosureDigest, StringComparison.Ordinal)
        && string.Equals(left.RecipeId, right.RecipeId, StringComparison.Ordinal)
        && string.Equals(left.RecipeVersion, right.RecipeVersion, StringComparison.Ordinal)
        && string.Equals(left.RecipeDigest, right.RecipeDigest, StringComparison.Ordinal)
        && string.Equals(left.GraphInterfaceId, right.GraphInterfaceId, StringComparison.Ordinal)
        && string.Equals(left.GraphInterfaceVersion, right.GraphInterfaceVersion, StringComparison.Ordinal)
        && string.Equals(left.GraphInterfaceDigest, right.GraphInterfaceDigest, StringComparison.Ordinal)
        && string.Equals(left.ParameterDigest, right.ParameterDigest, StringComparison.Ordinal)
        && string.Equals(left.EnvironmentDigest, right.EnvironmentDigest, StringComparison.Ordinal)
        && string.Equals(left.WorkerTargetId, right.WorkerTargetId, StringComparison.Ordinal)
        && string.Equals(left.WorkerMachineId, right.WorkerMachineId, StringComparison.Ordinal)
        && string.Equals(left.ToolchainId, right.ToolchainId, StringComparison.Ordinal)
        && string.Equals(left.ToolchainDigest, right.ToolchainDigest, StringComparison.Ordinal)
        && string.Equals(left.JobId, right.JobId, StringComparison.Ordinal)
        && string.Equals(left.StageId, right.StageId, StringComparison.Ordinal)
        && string.Equals(left.AttemptId, right.AttemptId, StringComparison.Ordinal)
        && left.AttemptNumber == right.AttemptNumber
        && string.Equals(left.PreviousAttemptId, right.PreviousAttemptId, StringComparison.Ordinal)
        && string.Equals(left.RunId, right.RunId, StringComparison.Ordinal)
        && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
        && string.Equals(left.OperationKey, right.OperationKey, StringComparison.Ordinal)
        && string.Equals(left.ResultId, right.ResultId, StringComparison.Ordinal);
    /// <summary>
    /// Reads the row's persisted work identity (at most 16 KiB of JSON) through the identity policy.
    /// A missing, oversized, malformed or invalid identity makes the row unbound.
    /// </summary>
    private static bool TryReadBoundIdentity(Dramenex.Cell.Db.Entities.CellCommandExecution row, out ValidatedExecutionWorkIdentitySnapshot identity)
    {
        // The null placeholder only satisfies the out parameter; callers read identity only after
        // a true result.
        identity = null!;
        // A null or empty string, or one over 16 KiB once encoded, is rejected before any parsing.
        if (row.WorkIdentityJson is not { Length: > 0 } json
            || System.Text.Encoding.UTF8.GetByteCount(json) > MaximumWorkIdentityJsonBytes) return false;
        try
        {
            // Only JsonException and ArgumentException are absorbed below; any other exception
            // from parsing or the policy propagates to the caller.
            identity = ExecutionWorkIdentityPolicy.Require(JsonSerializer.Deserialize<Dramenex.Contracts.ExecutionWorkIdentity>(json, JsonOptions));
            return true;
        }
        catch (Exception error) when (error is JsonException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Pairs a candidate row with the identity parsed from it, so the JSON is not parsed a second
    /// time.
    /// </summary>
    private sealed record BoundRow(Dramenex.Cell.Db.Entities.CellCommandExecution Command, ValidatedExecutionWorkIdentitySnapshot Identity);
    /// <summary>
    /// Preflight is nullable because FindPersistedAttemptAsync returns an attempt even when the
    /// workflow authority gives no preflight.
    /// </summary>
    private sealed record PersistedAttempt(Dramenex.Cell.Db.Entities.CellCommandExecution Command,
        ValidatedExecutionWorkIdentitySnapshot Identity, ExecutionFoundationWorkflowReadiness Readiness,
        CanonicalExecutionWorkPreflight? Preflight);
}
