/*
 * Binds a canonical native work plan onto a queued durable command-execution row, then resolves
 * that stored plan into an ExecutionNativeWorkPlanBinding for starting, continuation, evidence and
 * cancellation. Binding loads the current workflow context twice and builds the plan twice, and
 * rejects the bind if the two builds differ. It then rechecks the row inside a serializable
 * transaction and writes the plan with a conditional update that matches only the unchanged,
 * still-unplanned row. Every resolver delegates to ResolvePlanAsync with an
 * ExecutionNativeWorkPlanUse value. Static helpers compare rows, plans, start pins and proofs
 * field by field, and failures are thrown as ExecutionNativeWorkPlanException codes built by
 * Invalid.
 */
using System.Data;
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class ExecutionNativeWorkPlanStore :
    IExecutionNativeWorkPlanResolver,
    IExecutionNativeTerminalEvidenceWorkPlanResolver,
    IExecutionNativeSealedEvidenceWorkPlanResolver,
    IExecutionNativeCancellationStatusWorkPlanResolver,
    IExecutionNativeCancellationCompletionWorkPlanResolver
{
    /// <summary>
    /// Each database operation in this class creates and disposes its own context from this
    /// factory, so no tracked state is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> _contextFactory;
    private readonly CellCoordinationStore _coordination;
    private readonly ExecutionTargetRegistry _targets;
    /// <summary>
    /// Decides whether a plan request qualifies and supplies its source trust and allowed
    /// environment names. Non-Start uses also need this object to implement the matching narrower
    /// authority interface.
    /// </summary>
    private readonly IExecutionNativeWorkPlanQualificationAuthority _qualificationAuthority;

    /// <summary>
    /// Every dependency is required; a null argument fails construction immediately rather than at
    /// first use.
    /// </summary>
    public ExecutionNativeWorkPlanStore(
        IDbContextFactory<CellDbContext> contextFactory,
        CellCoordinationStore coordination,
        ExecutionTargetRegistry targets,
        IExecutionNativeWorkPlanQualificationAuthority qualificationAuthority)
    {
        _contextFactory = contextFactory ?? throw new ArgumentNullException(nameof(contextFactory));
        _coordination = coordination ?? throw new ArgumentNullException(nameof(coordination));
        _targets = targets ?? throw new ArgumentNullException(nameof(targets));
        _qualificationAuthority = qualificationAuthority
            ?? throw new ArgumentNullException(nameof(qualificationAuthority));
    }

    /// <summary>
    /// Fixes the canonical work plan for a queued execution and returns the binding read back from
    /// storage. A row that already has a plan is accepted only if rebuilding reproduces exactly
    /// what is stored, so repeating the call is idempotent. Otherwise the plan is built twice from
    /// two separate loads and written under a serializable transaction with a compare-and-set
    /// update. Any mismatch, race or missing row throws an ExecutionNativeWorkPlanException with a
    /// code.
    /// </summary>
    public async Task<ExecutionNativeWorkPlanBinding> BindQueuedPlanAsync(
        string accountId,
        string executionId,
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(executionId);
        ArgumentNullException.ThrowIfNull(invocation);
        ArgumentNullException.ThrowIfNull(process);

        // Copies and revalidates the caller's inputs first, so later changes to the caller's
        // collections cannot make the two builds below see different data.
        var input = SnapshotInvocation(invocation);
        var processSnapshot = SnapshotProcess(process);
        // requireQueued limits this to executions still in the queued state; a null result becomes
        // current_workflow_binding_unavailable.
        var initial = await LoadCurrentWorkflowAsync(
            accountId,
            executionId,
            requireQueued: true,
            cancellationToken).ConfigureAwait(false) ?? throw Invalid("current_workflow_binding_unavailable");
        var first = await BuildCurrentPlanAsync(initial, input, processSnapshot, cancellationToken)
            .ConfigureAwait(false);
        // The plan is stored as UTF-8 text decoded from the serialized bytes, while the digest is
        // computed over those same bytes.
        var firstJson = Encoding.UTF8.GetString(first.PlanBytes);
        var firstDigest = ExecutionNativeWorkPlanner.ComputePlanDigest(first.PlanBytes);
        var invocationJson = ExecutionNativeWorkPlanner.SerializeInvocationBinding(first.Invocation, first.Process);
        // This first-load row is the baseline that RequireSameCommand later compares against the
        // row re-read inside the transaction.
        var row = initial.Row;
        // Re-bind path: an already planned row must match this build exactly. The row's own Id is
        // passed as the expected result id, so a stored result id that differs from the execution
        // id counts as a conflict.
        if (row.CanonicalWorkPlanJson is not null)
        {
            if (!SameBoundPlan(
                    row,
                    firstJson,
                    firstDigest,
                    first.IdentityJson,
                    first.Invocation,
                    invocationJson,
                    first.Qualification.SourceTrust,
                    row.Id))
                throw Invalid("canonical_work_plan_conflict");
            // Returns the stored binding instead of the freshly built one, so callers always
            // receive what resolution reads from the database.
            return await ResolveCurrentAsync(accountId, executionId, cancellationToken)
                       .ConfigureAwait(false)
                ?? throw Invalid("canonical_work_plan_no_longer_current");
        }

        // Second independent load and build. If workflow state such as the attempt, fencing token
        // or source changed between the two reads, the outputs differ and binding stops.
        var current = await LoadCurrentWorkflowAsync(
            accountId,
            executionId,
            requireQueued: true,
            cancellationToken).ConfigureAwait(false) ?? throw Invalid("current_workflow_binding_unavailable");
        var second = await BuildCurrentPlanAsync(current, input, processSnapshot, cancellationToken)
            .ConfigureAwait(false);
        var secondJson = Encoding.UTF8.GetString(second.PlanBytes);
        var secondDigest = ExecutionNativeWorkPlanner.ComputePlanDigest(second.PlanBytes);
        var secondInvocationJson = ExecutionNativeWorkPlanner.SerializeInvocationBinding(second.Invocation, second.Process);
        // All four serialized forms must be byte-for-byte equal under ordinal comparison; even
        // whitespace or ordering differences count as a change.
        if (!string.Equals(firstJson, secondJson, StringComparison.Ordinal)
            || !string.Equals(firstDigest, secondDigest, StringComparison.Ordinal)
            || !string.Equals(invocationJson, secondInvocationJson, StringComparison.Ordinal)
            || !string.Equals(first.IdentityJson, second.IdentityJson, StringComparison.Ordinal))
            throw Invalid("work_plan_changed_during_binding");

        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Serializable isolation makes the re-read and the conditional update below behave as one
        // step with respect to other writers.
        await using var transaction = await context.Database.BeginTransactionAsync(
            IsolationLevel.Serializable,
            cancellationToken).ConfigureAwait(false);
        // Tracked load inside the transaction; a missing row now means it was removed after the
        // earlier loads.
        var currentRow = await context.CommandExecutions.SingleOrDefaultAsync(
            item => item.AccountId == accountId && item.Id == executionId,
            cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("execution_not_found");
        // Compares every identifying and state column, including UpdatedAt, against the first-load
        // row, so any write since then aborts the bind.
        RequireSameCommand(row, currentRow);
        // Checked against the second build's values, because those are the values the update below
        // writes.
        RequireUnplannedQueuedRow(
            currentRow,
            second.IdentityJson,
            second.Invocation.InvocationDigest,
            second.InvocationJson,
            second.Qualification.SourceTrust);
        // Unix milliseconds; becomes the new UpdatedAt, so any later RequireSameCommand or
        // conditional update keyed on the old UpdatedAt stops matching.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Compare-and-set: the WHERE clause repeats the state, identity and emptiness checks done
        // in memory. A concurrent writer that slipped in after the read therefore matches zero
        // rows instead of being overwritten. Nullable columns such as SessionId are compared with
        // ==, which for the bind columns still allows rows where both sides are null.
        var rows = await context.CommandExecutions
            .Where(item =>
                item.AccountId == accountId
                && item.Id == executionId
                && item.State == "queued"
                && item.ExecutionProfile == currentRow.ExecutionProfile
                && item.PayloadHash == currentRow.PayloadHash
                && item.IdempotencyKey == currentRow.IdempotencyKey
                && item.MachineId == currentRow.MachineId
                && item.TargetId == currentRow.TargetId
                && item.SessionId == currentRow.SessionId
                && item.Command == currentRow.Command
                && item.Cwd == currentRow.Cwd
                && item.TimeoutMs == currentRow.TimeoutMs
                && item.PrincipalId == currentRow.PrincipalId
                && item.UpdatedAt == currentRow.UpdatedAt
                && item.CancelRequested == false
                && item.ClaimId == null
                && item.ClaimLeaseExpiresAt == null
                && item.AttemptCount == 0
                && item.DispatchedAt == null
                && item.StartedAt == null
                && item.FinishedAt == null
                && item.ExitCode == null
                && item.ErrorCode == null
                && item.OutputTruncated == false
                && item.ResultReceiptJson == null
                && item.CanonicalWorkPlanJson == null
                && item.CanonicalWorkPlanDigest == null
                && item.OriginalExecutionOwner == null
                && item.NativeAdmissionLeaseId == null
                && item.NativeAdmissionClaimId == null
                && item.CanonicalInvocationJson == currentRow.CanonicalInvocationJson
                && item.WorkIdentityJson == currentRow.WorkIdentityJson
                && item.InvocationDigest == currentRow.InvocationDigest
                && item.ExecutionResultId == currentRow.ExecutionResultId
                && item.SourceTrust == currentRow.SourceTrust)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(item => item.WorkIdentityJson, second.IdentityJson)
                .SetProperty(item => item.InvocationDigest, second.Invocation.InvocationDigest)
                .SetProperty(item => item.ExecutionResultId, second.Identity.ResultId)
                .SetProperty(item => item.SourceTrust, second.Qualification.SourceTrust)
                .SetProperty(item => item.CanonicalInvocationJson, second.InvocationJson)
                .SetProperty(item => item.CanonicalWorkPlanJson, secondJson)
                .SetProperty(item => item.CanonicalWorkPlanDigest, secondDigest)
                .SetProperty(item => item.OriginalExecutionOwner, second.Plan.OriginalExecutionOwner)
                .SetProperty(item => item.UpdatedAt, now),
                cancellationToken).ConfigureAwait(false);
        // Anything other than one affected row leaves the transaction uncommitted; disposing it
        // rolls back.
        if (rows != 1) throw Invalid("canonical_work_plan_bind_race");
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // After commit the plan is resolved afresh for Start, so the returned binding goes through
        // the same checks as any later resolution.
        return await ResolveCurrentAsync(accountId, executionId, cancellationToken).ConfigureAwait(false)
            ?? throw Invalid("canonical_work_plan_no_longer_current");
    }

    /// <summary>
    /// Resolves the stored plan for starting the process, the use under which the plan was
    /// originally built.
    /// </summary>
    public Task<ExecutionNativeWorkPlanBinding?> ResolveCurrentAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => ResolvePlanAsync(
            accountId,
            executionId,
            ExecutionNativeWorkPlanUse.Start,
            cancellationToken);

    /// <summary>
    /// Same lookup for deciding whether a retained process can be continued; this use also needs a
    /// validated retained start pin.
    /// </summary>
    public Task<ExecutionNativeWorkPlanBinding?> ResolveRetainedContinuationCandidateAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => ResolvePlanAsync(
            accountId,
            executionId,
            ExecutionNativeWorkPlanUse.RetainedContinuationCandidate,
            cancellationToken);

    /// <summary>
    /// Same lookup for recording terminal evidence; a valid retained start pin is attached when
    /// present.
    /// </summary>
    public Task<ExecutionNativeWorkPlanBinding?> ResolveTerminalEvidenceAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => ResolvePlanAsync(
            accountId,
            executionId,
            ExecutionNativeWorkPlanUse.TerminalEvidence,
            cancellationToken);

    /// <summary>
    /// Same lookup for evidence that has already been sealed.
    /// </summary>
    public Task<ExecutionNativeWorkPlanBinding?> ResolveSealedEvidenceAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => ResolvePlanAsync(
            accountId,
            executionId,
            ExecutionNativeWorkPlanUse.SealedEvidence,
            cancellationToken);

    /// <summary>
    /// Same lookup for reporting the status of a pending cancellation.
    /// </summary>
    public Task<ExecutionNativeWorkPlanBinding?> ResolveCancellationPendingStatusAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => ResolvePlanAsync(
            accountId,
            executionId,
            ExecutionNativeWorkPlanUse.CancellationPendingStatus,
            cancellationToken);

    /// <summary>
    /// Same lookup for completing a cancellation.
    /// </summary>
    public Task<ExecutionNativeWorkPlanBinding?> ResolveCancellationCompletionAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => ResolvePlanAsync(
            accountId,
            executionId,
            ExecutionNativeWorkPlanUse.CancellationCompletion,
            cancellationToken);

    /// <summary>
    /// Resolves for Start and then requires all seven identity fields to match the stored binding
    /// ordinally. For example, the caller's OperationId must equal the binding's OperationKey, and
    /// MachineId must equal WorkerMachineId. Any mismatch returns null rather than throwing.
    /// </summary>
    public async Task<ExecutionNativeWorkPlanBinding?> ResolveCurrentAsync(
        DurableNativeExecutionIdentity identity,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var binding = await ResolveCurrentAsync(
                identity.AccountId,
                identity.ExecutionId,
                cancellationToken)
            .ConfigureAwait(false);
        return binding is null
               || !string.Equals(identity.AccountId, binding.AccountId, StringComparison.Ordinal)
               || !string.Equals(identity.ExecutionId, binding.ExecutionId, StringComparison.Ordinal)
               || !string.Equals(identity.MachineId, binding.Identity.WorkerMachineId, StringComparison.Ordinal)
               || !string.Equals(identity.TargetId, binding.Identity.WorkerTargetId, StringComparison.Ordinal)
               || !string.Equals(identity.RunId, binding.Identity.RunId, StringComparison.Ordinal)
               || !string.Equals(identity.AttemptId, binding.Identity.AttemptId, StringComparison.Ordinal)
               || !string.Equals(identity.OperationId, binding.Identity.OperationKey, StringComparison.Ordinal)
            ? null
            : binding;
    }

    /// <summary>
    /// Builds one plan from a loaded workflow context and a validated invocation. It checks the
    /// invocation digest, principal, owner, payload hash and timeout, asks the qualification
    /// authority matching the use, and serializes and revalidates the result. The use defaults to
    /// Start; other uses rebuild the plan from the owner already stored on the row.
    /// </summary>
    private async Task<BuiltPlan> BuildCurrentPlanAsync(
        CurrentWorkflow current,
        ValidatedExecutionInvocationInput candidate,
        DurableNativeExecutionProcessDescriptor process,
        CancellationToken cancellationToken,
        ExecutionNativeWorkPlanUse use = ExecutionNativeWorkPlanUse.Start)
    {
        // Literal environment entries and secret handles are merged into one list in that order
        // before digesting, matching how SnapshotInvocation combines them.
        var invocationCandidate = ExecutionNativeWorkInvocationCandidate.Create(
            candidate.Arguments,
            candidate.Parameters,
            candidate.Environment.Select(pair =>
                    ExecutionEnvironmentEntry.Literal(pair.Key, pair.Value))
                .Concat(candidate.SecretHandles.Select(item =>
                    ExecutionEnvironmentEntry.SecretHandle(item.Name, item.ValueOrHandle))));
        // The candidate's recomputed input digest must equal the digest carried by the validated
        // input, or the invocation is treated as changed.
        if (!string.Equals(
                invocationCandidate.InputDigest,
                candidate.InvocationDigest,
                StringComparison.Ordinal))
            throw Invalid("invocation_changed_during_plan");
        // The principal is derived from the source kind and run. An empty result, produced for
        // unknown kinds or for a published version without an instance, always fails this check.
        var expectedPrincipal = ExpectedPrincipal(current.Source, current.Run);
        if (string.IsNullOrWhiteSpace(expectedPrincipal)
            || !string.Equals(current.Row.PrincipalId, expectedPrincipal, StringComparison.Ordinal))
            throw Invalid("workflow_principal_binding_mismatch");
        // Start takes the run's current execution owner. Every other use reuses the owner written
        // onto the row at bind time, so a later owner change on the run does not alter the rebuilt
        // plan.
        var originalExecutionOwner = use == ExecutionNativeWorkPlanUse.Start
            ? current.Run.ExecutionOwner
            : current.Row.OriginalExecutionOwner;
        if (string.IsNullOrWhiteSpace(originalExecutionOwner))
            throw Invalid("original_execution_owner_unavailable");
        // Throws unless the source is an immutable published version or a draft snapshot with its
        // draft source present.
        var sourceHash = SourceContentHash(current.Source);
        // The checked cast throws OverflowException when the attempt number does not fit in an
        // int, instead of silently wrapping.
        var request = new ExecutionNativeWorkPlanQualificationRequest(
            current.Run.AccountId,
            current.Run.Id,
            current.Attempt.NodeId,
            current.Attempt.Id,
            checked((int)current.Attempt.AttemptNumber),
            current.Source.Kind,
            current.Source.Id,
            sourceHash,
            current.Run.ProjectId,
            current.Run.WorkspaceId,
            current.Target.TargetId,
            current.Target.MachineId,
            current.WriterFencingToken,
            originalExecutionOwner,
            current.Source.GraphJson,
            current.Source.RuntimeJson,
            current.Source.PermissionsJson,
            current.Source.InstanceInputSchemaJson,
            current.Source.RunInputSchemaJson,
            current.Run.InstanceInputsSnapshotJson,
            current.Run.InputSnapshotJson,
            expectedPrincipal,
            current.Source.DefinitionId,
            current.Run.InstanceId,
            current.Run.VersionId,
            current.Run.DraftExecutionSourceId,
            current.Workspace.Cwd,
            current.Workspace.ExecutionEnvironmentId,
            current.Row.IdempotencyKey,
            invocationCandidate,
            current.Row.Cwd,
            current.Row.TimeoutMs);
        // Start calls the base authority. Each other listed use needs the authority to implement
        // the matching narrower interface; otherwise, and for any use without an arm, the result
        // is null.
        var qualification = use switch
        {
            ExecutionNativeWorkPlanUse.Start =>
                await _qualificationAuthority.ResolveAsync(request, cancellationToken)
                    .ConfigureAwait(false),
            ExecutionNativeWorkPlanUse.RetainedContinuationCandidate when
                _qualificationAuthority is IExecutionNativeRetainedContinuationQualificationAuthority authority =>
                await authority.ResolveRetainedContinuationAsync(request, cancellationToken)
                    .ConfigureAwait(false),
            ExecutionNativeWorkPlanUse.TerminalEvidence when
                _qualificationAuthority is IExecutionNativeTerminalEvidenceQualificationAuthority authority =>
                await authority.ResolveTerminalEvidenceAsync(request, cancellationToken)
                    .ConfigureAwait(false),
            ExecutionNativeWorkPlanUse.CancellationPendingStatus when
                _qualificationAuthority is IExecutionNativeCancellationStatusQualificationAuthority authority =>
                await authority.ResolveCancellationPendingStatusAsync(request, cancellationToken)
                    .ConfigureAwait(false),
            ExecutionNativeWorkPlanUse.CancellationCompletion when
                _qualificationAuthority is IExecutionNativeCancellationCompletionQualificationAuthority authority =>
                await authority.ResolveCancellationCompletionAsync(request, cancellationToken)
                    .ConfigureAwait(false),
            _ => null,
        };
        // A null qualification means no authority accepted this use, and the build stops with
        // work_plan_authority_unavailable.
        if (qualification is null)
            throw Invalid("work_plan_authority_unavailable");
        // Recomputes the submitted payload hash from the row and these arguments, so the plan
        // cannot be built for arguments other than those originally submitted.
        RequirePayloadHash(current.Row, candidate.Arguments, process);
        if (process.TimeoutMs != current.Row.TimeoutMs)
            throw Invalid("process_timeout_mismatch");
        // Looked up only after qualification succeeds; it can still fail if the previous attempt
        // is missing or ambiguous.
        var previousAttemptId = await ResolvePreviousAttemptIdAsync(
            current,
            cancellationToken).ConfigureAwait(false);
        var plan = ExecutionNativeWorkPlanner.Build(
            request,
            qualification,
            invocationCandidate,
            process,
            current.Row.Id,
            current.Row.IdempotencyKey,
            previousAttemptId,
            originalExecutionOwner);
        // These bytes are the canonical form: callers decode them as the stored JSON text and
        // digest them for the stored digest.
        var planBytes = ExecutionNativeWorkPlanner.Serialize(plan);
        // Reads the invocation back out of the plan itself, so the binding reflects what the plan
        // document actually contains.
        var invocation = RevalidateForPlan(plan, candidate, qualification);
        var invocationJson = ExecutionNativeWorkPlanner.SerializeInvocationBinding(invocation, process);
        // Validates the plan's identity once more; BuiltPlan carries both the validated snapshot
        // and its serialized JSON for storage and comparison.
        var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
        return new BuiltPlan(
            plan,
            planBytes,
            identity,
            ExecutionNativeWorkPlanner.SerializeWorkIdentity(identity),
            invocation,
            process,
            qualification,
            invocationJson);
    }

    /// <summary>
    /// Deserializes the plan's embedded invocation snapshot, allowing only the environment names
    /// the qualification permits. The snapshot's identity must equal the plan identity and its
    /// digest must equal the candidate's digest.
    /// </summary>
    private static ValidatedExecutionInvocationInput RevalidateForPlan(
        ExecutionNativeWorkPlanDocument plan,
        ValidatedExecutionInvocationInput candidate,
        ExecutionNativeWorkPlanQualification qualification)
    {
        // A qualification without an allowed-names list is treated as incomplete rather than as
        // permitting nothing or everything.
        var environment = qualification.AllowedEnvironmentNames
            ?? throw Invalid("work_plan_qualification_incomplete");
        var invocation = ExecutionInvocationSnapshot.Deserialize(
            plan.InvocationSnapshotJson,
            new HashSet<string>(environment, StringComparer.Ordinal));
        var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
        if (!ExecutionNativeWorkPlanner.SameIdentity(invocation.Identity, identity)
            || !string.Equals(invocation.InvocationDigest, candidate.InvocationDigest, StringComparison.Ordinal))
            throw Invalid("invocation_changed_during_plan");
        return invocation;
    }

    /// <summary>
    /// Finds the attempt immediately before the current one on the same account, run and node. For
    /// attempt 3 it looks for attempt number 2 and returns its Id. The first attempt has no
    /// predecessor and yields null.
    /// </summary>
    private async Task<string?> ResolvePreviousAttemptIdAsync(
        CurrentWorkflow current,
        CancellationToken cancellationToken)
    {
        if (current.Attempt.AttemptNumber == 1) return null;
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // Read-only, untracked query; only the Ids are fetched.
        var ids = await context.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(attempt => attempt.AccountId == current.Attempt.AccountId
                              && attempt.RunId == current.Attempt.RunId
                              && attempt.NodeId == current.Attempt.NodeId
                              && attempt.AttemptNumber == current.Attempt.AttemptNumber - 1)
            .Select(attempt => attempt.Id)
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Zero or several matching attempts both mean the history cannot identify a single
        // predecessor.
        if (ids.Count != 1) throw Invalid("previous_attempt_unavailable");
        return ids[0];
    }

    /// <summary>
    /// Convenience overload that unpacks a freshly built plan into the general overload.
    /// </summary>
    private static ExecutionNativeWorkPlanBinding ToBinding(
        BuiltPlan built,
        CurrentWorkflow current,
        string executionId,
        string planDigest,
        ExecutionNativeWorkPlanUse use)
        => ToBinding(
            built.Plan,
            built.Identity,
            built.Invocation,
            built.Process,
            current,
            executionId,
            planDigest,
            use);

    /// <summary>
    /// Converts a plan document into the immutable binding handed to callers. Collections are
    /// copied into frozen sets with ordinal comparison or into read-only arrays, and records are
    /// copied with with { }, so the binding does not share mutable lists with the plan document.
    /// Controller fields come from the run as currently loaded, not from the plan.
    /// </summary>
    private static ExecutionNativeWorkPlanBinding ToBinding(
        ExecutionNativeWorkPlanDocument plan,
        ValidatedExecutionWorkIdentitySnapshot identity,
        ValidatedExecutionInvocationInput invocation,
        DurableNativeExecutionProcessDescriptor process,
        CurrentWorkflow current,
        string executionId,
        string planDigest,
        ExecutionNativeWorkPlanUse use)
    {
        var allowedEnvironmentNames = plan.AllowedEnvironmentNames.ToFrozenSet(StringComparer.Ordinal);
        var workflow = plan.Workflow;
        var allowedOperations = workflow.AllowedNativeOperations.ToFrozenSet(StringComparer.Ordinal);
        var workerRequirements = new ExecutionWorkerWorkRequirements(
            plan.WorkerRequirements.OperatingSystem,
            plan.WorkerRequirements.Architecture,
            plan.WorkerRequirements.ToolchainDigest,
            plan.WorkerRequirements.Capabilities.ToFrozenSet(StringComparer.Ordinal));
        // Every use except Start tries to attach the retained start pin. A pin that fails
        // validation yields null, leaving all Retained* properties null instead of failing the
        // resolution.
        var startPin = (use switch
        {
            ExecutionNativeWorkPlanUse.CancellationPendingStatus
                or ExecutionNativeWorkPlanUse.CancellationCompletion
                or ExecutionNativeWorkPlanUse.SealedEvidence
                or ExecutionNativeWorkPlanUse.TerminalEvidence
                or ExecutionNativeWorkPlanUse.RetainedContinuationCandidate => true,
            _ => false,
        })
            ? ReadValidatedRetainedStartPin(
                current.Row,
                plan,
                current.Attempt)
            : null;
        // Account id and worker target/machine come from the validated identity, while workflow
        // fields come from the plan's workflow section.
        return new ExecutionNativeWorkPlanBinding(
            identity.AccountId,
            executionId,
            identity,
            invocation.InvocationDigest,
            plan.OriginalExecutionOwner,
            planDigest,
            plan.WriterFencingToken,
            Array.AsReadOnly(plan.ResourceDemands.Select(item => item with { }).ToArray()),
            workerRequirements,
            Array.AsReadOnly(plan.Outputs.Select(item => item with { }).ToArray()),
            allowedEnvironmentNames,
            plan.SourceTrust,
            new ExecutionNativeWorkProcessBinding(
                plan.Process.Executable,
                plan.Process.WorkingDirectory,
                plan.Process.TimeoutMs,
                Array.AsReadOnly(plan.Process.ToolchainDirectories.ToArray()),
                plan.Process.ArgumentDigest),
            invocation,
            SnapshotProcess(process),
            new ExecutionNativeWorkflowCapabilityBinding(
                workflow.PrincipalId,
                workflow.DefinitionId,
                workflow.InstanceId,
                workflow.VersionId,
                plan.SourceKind,
                plan.SourceId,
                workflow.DraftSourceId,
                workflow.ProjectId,
                workflow.WorkspaceId,
                workflow.WorkspaceRoot,
                workflow.DeclaredWorkspaceRoot,
                identity.WorkerTargetId,
                identity.WorkerMachineId,
                workflow.ExecutionEnvironmentId,
                workflow.NodeId,
                workflow.AttemptId,
                workflow.AttemptNumber,
                workflow.OperationKey,
                workflow.OriginalExecutionOwner,
                workflow.WriterFencingToken,
                allowedOperations))
        {
            // Init-only extras. RetainedStartPinDigest is taken from the row only when a validated
            // pin was read, so pin fields and digest are either all set or all null.
            PlanVersion = plan.Version,
            NativeOperationId = plan.NativeOperationId,
            IsolationBinding = plan.IsolationBinding with { },
            ContainerImageDigest = plan.ContainerImageDigest,
            ContainerRuntimeId = plan.ContainerRuntimeId,
            ProcessLimit = plan.ProcessLimit,
            CpuLimitMillicores = plan.CpuLimitMillicores,
            ProcessMemoryLimitBytes = plan.ProcessMemoryLimitBytes,
            Use = use,
            RetainedClaimId = startPin?.ClaimId,
            RetainedAdmissionLeaseId = startPin?.AdmissionLeaseId,
            RetainedGrantId = startPin?.GrantId,
            RetainedGrantGeneration = startPin?.GrantGeneration,
            RetainedFence = startPin?.Fence,
            RetainedStartPinDigest = startPin is null ? null : current.Row.AtStartCleanupPinDigest,
            CurrentControllerOwner = current.Run.ExecutionOwner,
            CurrentControllerRevision = current.Run.Revision,
            CurrentControllerLeaseExpiresAtUnixMilliseconds = current.Run.ExecutionLeaseExpiresAt,
        };
    }

    /// <summary>
    /// Returns the parsed pin only when the full cross-check in MatchesRetainedStartPin passes and
    /// the stored pin JSON is non-empty; otherwise null.
    /// </summary>
    private static ExecutionNativeAtStartCleanupPin? ReadValidatedRetainedStartPin(
        CellCommandExecution row,
        ExecutionNativeWorkPlanDocument plan,
        CellWorkflowVNextNodeAttempt attempt)
        => MatchesRetainedStartPin(row, plan, attempt)
           && !string.IsNullOrEmpty(row.AtStartCleanupPinJson)
            ? ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(
                row.AtStartCleanupPinJson,
                row.AccountId,
                row.MachineId,
                row.TargetId)
            : null;

    /// <summary>
    /// True only when all seven stored columns equal the rebuilt values under ordinal comparison; a
    /// null column never equals a built string.
    /// </summary>
    private static bool SameBoundPlan(
        CellCommandExecution row,
        string canonicalPlanJson,
        string planDigest,
        string identityJson,
        ValidatedExecutionInvocationInput invocation,
        string invocationJson,
        string sourceTrust,
        string resultId)
        => string.Equals(row.CanonicalWorkPlanJson, canonicalPlanJson, StringComparison.Ordinal)
           && string.Equals(row.CanonicalWorkPlanDigest, planDigest, StringComparison.Ordinal)
           && string.Equals(row.WorkIdentityJson, identityJson, StringComparison.Ordinal)
           && string.Equals(row.InvocationDigest, invocation.InvocationDigest, StringComparison.Ordinal)
           && string.Equals(row.ExecutionResultId, resultId, StringComparison.Ordinal)
           && string.Equals(row.SourceTrust, sourceTrust, StringComparison.Ordinal)
           && string.Equals(row.CanonicalInvocationJson, invocationJson, StringComparison.Ordinal);

    /// <summary>
    /// Accepts only a durable-v1 row that is queued, not cancelled, never claimed, dispatched,
    /// started or finished, and has no plan, owner or admission ids. The four work-binding columns
    /// must be either all null or all equal to the expected values, with the result id equal to the
    /// row's own Id. A partly filled set is a conflict.
    /// </summary>
    private static void RequireUnplannedQueuedRow(
        CellCommandExecution row,
        string expectedIdentity,
        string expectedInvocationDigest,
        string expectedInvocationJson,
        string expectedTrust)
    {
        if (row.ExecutionProfile != "durable-v1"
            || row.State != "queued"
            || row.CancelRequested
            || row.ClaimId is not null
            || row.ClaimLeaseExpiresAt is not null
            || row.AttemptCount != 0
            || row.DispatchedAt is not null
            || row.StartedAt is not null
            || row.FinishedAt is not null
            || row.ExitCode is not null
            || row.ErrorCode is not null
            || row.OutputTruncated
            || row.ResultReceiptJson is not null
            || row.CanonicalWorkPlanJson is not null
            || row.CanonicalWorkPlanDigest is not null
            || row.OriginalExecutionOwner is not null
            || row.NativeAdmissionLeaseId is not null
            || row.NativeAdmissionClaimId is not null)
            throw Invalid("execution_not_bindable");
        // Fully unbound: none of the four work-binding columns has been written.
        var unbound = row.WorkIdentityJson is null
                      && row.InvocationDigest is null
                      && row.ExecutionResultId is null
                      && row.SourceTrust is null;
        // Already bound to exactly what this build would write. Note the result id is compared
        // with row.Id, not with a value from the build.
        var sameBinding = string.Equals(row.WorkIdentityJson, expectedIdentity, StringComparison.Ordinal)
                          && string.Equals(row.InvocationDigest, expectedInvocationDigest, StringComparison.Ordinal)
                          && string.Equals(row.ExecutionResultId, row.Id, StringComparison.Ordinal)
                          && string.Equals(row.SourceTrust, expectedTrust, StringComparison.Ordinal);
        if (!unbound && !sameBinding)
            throw Invalid("legacy_work_binding_conflict");
        // A stored canonical invocation is optional, but when present it must match the one being
        // bound.
        if (row.CanonicalInvocationJson is not null
            && !string.Equals(row.CanonicalInvocationJson, expectedInvocationJson, StringComparison.Ordinal))
            throw Invalid("canonical_invocation_conflict");
    }

    /// <summary>
    /// Throws when any identifying, state, claim, binding or plan column differs between the two
    /// loads of the same row. UpdatedAt is included, so any write that refreshes it is detected.
    /// </summary>
    private static void RequireSameCommand(
        CellCommandExecution expected,
        CellCommandExecution actual)
    {
        if (expected.Id != actual.Id
            || expected.AccountId != actual.AccountId
            || expected.MachineId != actual.MachineId
            || expected.TargetId != actual.TargetId
            || expected.IdempotencyKey != actual.IdempotencyKey
            || expected.PayloadHash != actual.PayloadHash
            || expected.Command != actual.Command
            || expected.Cwd != actual.Cwd
            || expected.TimeoutMs != actual.TimeoutMs
            || expected.SessionId != actual.SessionId
            || expected.PrincipalId != actual.PrincipalId
            || expected.ExecutionProfile != actual.ExecutionProfile
            || expected.State != actual.State
            || expected.UpdatedAt != actual.UpdatedAt
            || expected.CancelRequested != actual.CancelRequested
            || expected.ClaimId != actual.ClaimId
            || expected.ClaimLeaseExpiresAt != actual.ClaimLeaseExpiresAt
            || expected.WorkIdentityJson != actual.WorkIdentityJson
            || expected.InvocationDigest != actual.InvocationDigest
            || expected.ExecutionResultId != actual.ExecutionResultId
            || expected.SourceTrust != actual.SourceTrust
            || expected.CanonicalInvocationJson != actual.CanonicalInvocationJson
            || expected.CanonicalWorkPlanJson != actual.CanonicalWorkPlanJson
            || expected.CanonicalWorkPlanDigest != actual.CanonicalWorkPlanDigest
            || expected.OriginalExecutionOwner != actual.OriginalExecutionOwner
            || expected.NativeAdmissionLeaseId != actual.NativeAdmissionLeaseId
            || expected.NativeAdmissionClaimId != actual.NativeAdmissionClaimId)
            throw Invalid("execution_changed_during_binding");
    }

    /// <summary>
    /// Produces a private, policy-checked copy of the caller's invocation. Null argument,
    /// parameter, environment or secret-handle collections each throw a specific code. The snapshot
    /// is rebuilt through ExecutionInputPolicy and its digest must equal the caller's digest.
    /// </summary>
    private static ValidatedExecutionInvocationInput SnapshotInvocation(
        ValidatedExecutionInvocationInput invocation)
    {
        var identity = ExecutionNativeWorkPlanner.ToIdentityDto(invocation.Identity);
        var arguments = invocation.Arguments?.ToArray()
            ?? throw Invalid("invocation_arguments_invalid");
        // Each parameter record is shallow-copied with with { }.
        var parameters = invocation.Parameters?
                .Select(item => item with { })
                .ToArray()
            ?? throw Invalid("invocation_parameters_invalid");
        // A null Environment short-circuits the whole chain to null and a null SecretHandles
        // throws inside it; both report invocation_environment_invalid.
        var environment = invocation.Environment?
                .Select(pair => ExecutionEnvironmentEntry.Literal(pair.Key, pair.Value))
                .Concat(invocation.SecretHandles?
                        .Select(item => ExecutionEnvironmentEntry.SecretHandle(
                            item.Name,
                            item.ValueOrHandle))
                    ?? throw Invalid("invocation_environment_invalid"))
                .ToArray()
            ?? throw Invalid("invocation_environment_invalid");
        // The allowed-name set is taken from the entries themselves, so every name present in the
        // merged environment is permitted in this snapshot.
        var names = environment.Select(item => item.Name)
            .ToHashSet(StringComparer.Ordinal);
        var snapshot = ExecutionInputPolicy.Require(
            identity,
            arguments,
            parameters,
            environment,
            names);
        if (!string.Equals(
                snapshot.InvocationDigest,
                invocation.InvocationDigest,
                StringComparison.Ordinal))
            throw Invalid("invocation_changed_during_plan");
        return snapshot;
    }

    /// <summary>
    /// Rejects a descriptor whose argument, toolchain or environment-binding lists are null, or
    /// that contains a null binding. Returns a copy whose lists are new read-only arrays, with each
    /// binding record shallow-copied.
    /// </summary>
    private static DurableNativeExecutionProcessDescriptor SnapshotProcess(
        DurableNativeExecutionProcessDescriptor process)
    {
        if (process.Arguments is null
            || process.ToolchainDirectories is null
            || process.EnvironmentBindings is null
            || process.EnvironmentBindings.Any(item => item is null))
            throw Invalid("process_descriptor_invalid");
        return process with
        {
            Arguments = Array.AsReadOnly(process.Arguments.ToArray()),
            ToolchainDirectories = Array.AsReadOnly(process.ToolchainDirectories.ToArray()),
            EnvironmentBindings = Array.AsReadOnly(process.EnvironmentBindings
                .Select(item => item with { })
                .ToArray()),
        };
    }

    /// <summary>
    /// Recomputes the payload hash from the row's stored submission columns plus the given
    /// arguments. Both the recomputed hash and the descriptor's hash must equal the row's
    /// PayloadHash.
    /// </summary>
    private static void RequirePayloadHash(
        CellCommandExecution row,
        IReadOnlyList<string> arguments,
        DurableNativeExecutionProcessDescriptor process)
    {
        var recomputed = DurableExecutionStore.HashPayload(new DurableExecutionSubmit(
            row.AccountId,
            row.MachineId,
            row.TargetId,
            row.IdempotencyKey,
            row.Command,
            row.Cwd,
            row.TimeoutMs,
            row.SessionId,
            row.PrincipalId,
            arguments,
            null,
            row.Id,
            row.ExecutionProfile));
        if (!string.Equals(recomputed, row.PayloadHash, StringComparison.Ordinal)
            || !string.Equals(process.PayloadHash, row.PayloadHash, StringComparison.Ordinal))
            throw Invalid("execution_payload_mismatch");
    }

    /// <summary>
    /// True only when the graph JSON is an object whose nodes array has exactly one object with a
    /// string id equal to nodeId. Two nodes sharing that id, a missing nodes array or malformed
    /// JSON all return false.
    /// </summary>
    private static bool HasExactNode(string graphJson, string nodeId)
    {
        try
        {
            // Nesting depth is capped at 64; deeper input raises JsonException and is reported as
            // false.
            using var graph = JsonDocument.Parse(graphJson, new JsonDocumentOptions { MaxDepth = 64 });
            if (graph.RootElement.ValueKind != JsonValueKind.Object
                || !graph.RootElement.TryGetProperty("nodes", out var nodes)
                || nodes.ValueKind != JsonValueKind.Array)
                return false;
            // Counts matches instead of returning at the first one, so duplicates can be rejected.
            var matches = 0;
            foreach (var item in nodes.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("id", out var identifier)
                    && identifier.ValueKind == JsonValueKind.String
                    && string.Equals(identifier.GetString(), nodeId, StringComparison.Ordinal))
                    matches++;
            }
            return matches == 1;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the principal a row must carry for this run. With instance i1, run r1 and source s1,
    /// a published version gives "workflow-vnext:i1:r1:s1" and a draft gives
    /// "workflow-vnext:draft:r1:s1". Any other case returns an empty string.
    /// </summary>
    private static string ExpectedPrincipal(
        WorkflowVNextExecutionSource source,
        CellWorkflowVNextRun run)
        => source.Kind switch
        {
            "published-version" when source.Instance is not null =>
                $"workflow-vnext:{source.Instance.Id}:{run.Id}:{source.Id}",
            "draft-snapshot" => $"workflow-vnext:draft:{run.Id}:{source.Id}",
            _ => string.Empty,
        };

    /// <summary>
    /// Only an immutable published version or a present draft source supplies a content hash;
    /// everything else throws immutable_source_hash_unavailable.
    /// </summary>
    private static string SourceContentHash(WorkflowVNextExecutionSource source)
        => source.Kind switch
        {
            "published-version"
                when source.PublishedVersion is { Immutable: true } version => version.ContentHash,
            "draft-snapshot" when source.DraftSource is not null =>
                source.DraftSource.ContentHash,
            _ => throw Invalid("immutable_source_hash_unavailable"),
        };

    /// <summary>
    /// Loads one execution row without tracking, using a short-lived context; returns null when no
    /// row matches.
    /// </summary>
    private async Task<CellCommandExecution?> LoadRowAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        await using var context = await _contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefaultAsync throws InvalidOperationException if more than one row matches the
        // account and id.
        return await context.CommandExecutions.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.Id == executionId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// True for exactly 64 hexadecimal characters; Uri.IsHexDigit accepts both upper and lower
    /// case.
    /// </summary>
    private static bool IsPayloadHash(string value)
        => value.Length == 64 && value.All(Uri.IsHexDigit);

    /// <summary>
    /// Checks that a stored plan still describes this row and the currently loaded workflow
    /// history. The plan must be version 4, owners must equal the row's stored owner, and workflow
    /// and identity fields must match the row, run, attempt, source and workspace. The writer
    /// fencing token must also equal the current one, so a newer fencing token makes the stored
    /// plan stale.
    /// </summary>
    private static bool StoredPlanMatchesCurrentHistory(
        ExecutionNativeWorkPlanDocument plan,
        CellCommandExecution row,
        CurrentWorkflow current)
    {
        var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
        var workflow = plan.Workflow;
        return plan.Version == 4
            && string.Equals(plan.NativeOperationId, row.Id, StringComparison.Ordinal)
            && string.Equals(plan.OriginalExecutionOwner, row.OriginalExecutionOwner, StringComparison.Ordinal)
            && string.Equals(workflow.OriginalExecutionOwner, row.OriginalExecutionOwner, StringComparison.Ordinal)
            && string.Equals(plan.SourceKind, current.Source.Kind, StringComparison.Ordinal)
            && string.Equals(plan.SourceId, current.Source.Id, StringComparison.Ordinal)
            && string.Equals(workflow.PrincipalId, row.PrincipalId, StringComparison.Ordinal)
            && string.Equals(workflow.DefinitionId, current.Source.DefinitionId, StringComparison.Ordinal)
            && string.Equals(workflow.InstanceId, current.Run.InstanceId, StringComparison.Ordinal)
            && string.Equals(workflow.VersionId, current.Run.VersionId, StringComparison.Ordinal)
            && string.Equals(workflow.DraftSourceId, current.Run.DraftExecutionSourceId, StringComparison.Ordinal)
            && string.Equals(workflow.ProjectId, current.Run.ProjectId, StringComparison.Ordinal)
            && string.Equals(workflow.WorkspaceId, current.Run.WorkspaceId, StringComparison.Ordinal)
            && string.Equals(workflow.DeclaredWorkspaceRoot, current.Workspace.Cwd, StringComparison.Ordinal)
            && string.Equals(workflow.ExecutionEnvironmentId, current.Workspace.ExecutionEnvironmentId, StringComparison.Ordinal)
            && string.Equals(workflow.NodeId, current.Attempt.NodeId, StringComparison.Ordinal)
            && string.Equals(workflow.AttemptId, current.Attempt.Id, StringComparison.Ordinal)
            && workflow.AttemptNumber == current.Attempt.AttemptNumber
            && string.Equals(workflow.OperationKey, row.IdempotencyKey, StringComparison.Ordinal)
            && workflow.WriterFencingToken == plan.WriterFencingToken
            && current.WriterFencingToken == plan.WriterFencingToken
            && string.Equals(identity.AccountId, row.AccountId, StringComparison.Ordinal)
            && string.Equals(identity.RunId, current.Run.Id, StringComparison.Ordinal)
            && string.Equals(identity.AttemptId, current.Attempt.Id, StringComparison.Ordinal)
            && string.Equals(identity.NodeId, current.Attempt.NodeId, StringComparison.Ordinal)
            && identity.AttemptNumber == current.Attempt.AttemptNumber
            && string.Equals(identity.OperationKey, row.IdempotencyKey, StringComparison.Ordinal)
            && string.Equals(identity.WorkerMachineId, row.MachineId, StringComparison.Ordinal)
            && string.Equals(identity.WorkerTargetId, row.TargetId, StringComparison.Ordinal)
            && string.Equals(identity.ResultId, row.ExecutionResultId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Validates the stored at-start cleanup pin against the row, the plan and the attempt. All
    /// required row columns must be present and the identity JSON at most 16384 UTF-8 bytes. The
    /// pin digest is recomputed, and the pin fields must match the row's claim, lease, payload,
    /// plan and invocation values. The listed parse and validation exceptions become false; other
    /// exceptions propagate.
    /// </summary>
    internal static bool MatchesRetainedStartPin(
        CellCommandExecution row,
        ExecutionNativeWorkPlanDocument plan,
        CellWorkflowVNextNodeAttempt attempt)
    {
        try
        {
            // startedAt is captured here so the pin's start time can be compared with the row's
            // StartedAt below.
            if (string.IsNullOrEmpty(row.AtStartCleanupPinJson)
                || string.IsNullOrEmpty(row.AtStartCleanupPinDigest)
                || string.IsNullOrEmpty(row.WorkIdentityJson)
                || string.IsNullOrEmpty(row.CanonicalWorkPlanDigest)
                || string.IsNullOrEmpty(row.InvocationDigest)
                || string.IsNullOrEmpty(row.PayloadHash)
                || string.IsNullOrEmpty(row.NativeAdmissionLeaseId)
                || string.IsNullOrEmpty(row.NativeAdmissionClaimId)
                || row.StartedAt is not { } startedAt
                || string.IsNullOrEmpty(row.OriginalExecutionOwner)
                || Encoding.UTF8.GetByteCount(row.WorkIdentityJson) > 16384)
                return false;

            // Parsing is scoped to the row's account, machine and target.
            var pin = ExecutionNativeAtStartCleanupPinProtocol.ParseCanonicalPin(
                row.AtStartCleanupPinJson,
                row.AccountId,
                row.MachineId,
                row.TargetId);
            var identity = ExecutionNativeWorkPlanner.ValidateIdentity(plan.Identity);
            // The pin stores a digest of the row's work-identity JSON; it is recomputed here from
            // the stored text rather than trusted.
            var recomputedIdentity = ExecutionNativeWorkPlanner.ComputePlanDigest(
                Encoding.UTF8.GetBytes(row.WorkIdentityJson));
            // Fence and grant are tied together. With fencing token 7, the fence must start with
            // "native-v1:7:". If the fence is "native-v1:7:a:b", splitting on colons gives "b" at
            // index 3, so the grant generation must be "sha256:b". The stored plan digest is also
            // recomputed from the stored plan JSON.
            return string.Equals(
                       row.AtStartCleanupPinDigest,
                       ExecutionNativeAtStartCleanupPinProtocol.ComputePinDigest(pin),
                       StringComparison.Ordinal)
                   && string.Equals(pin.ExecutionId, row.Id, StringComparison.Ordinal)
                   && string.Equals(pin.RunId, identity.RunId, StringComparison.Ordinal)
                   && string.Equals(pin.AttemptId, identity.AttemptId, StringComparison.Ordinal)
                   && string.Equals(pin.OperationId, row.IdempotencyKey, StringComparison.Ordinal)
                   && string.Equals(pin.ClaimId, row.NativeAdmissionClaimId, StringComparison.Ordinal)
                   && string.Equals(
                       pin.AdmissionLeaseId,
                       row.NativeAdmissionLeaseId,
                       StringComparison.Ordinal)
                   && string.Equals(
                       pin.WorkIdentityDigest,
                       recomputedIdentity,
                       StringComparison.Ordinal)
                   && string.Equals(pin.PayloadHash, row.PayloadHash, StringComparison.Ordinal)
                   && string.Equals(
                       pin.CanonicalWorkPlanDigest,
                       row.CanonicalWorkPlanDigest,
                       StringComparison.Ordinal)
                   && string.Equals(
                       pin.InvocationDigest,
                       row.InvocationDigest,
                       StringComparison.Ordinal)
                   && pin.Fence.StartsWith(
                       $"native-v1:{plan.WriterFencingToken.ToString(CultureInfo.InvariantCulture)}:",
                       StringComparison.Ordinal)
                   && string.Equals(
                       pin.GrantGeneration,
                       $"sha256:{pin.Fence.Split(':')[3]}",
                       StringComparison.Ordinal)
                   && pin.StartedAtUnixMilliseconds == startedAt
                   && string.Equals(
                       row.CanonicalWorkPlanDigest,
                       ExecutionNativeWorkPlanner.ComputePlanDigest(
                           Encoding.UTF8.GetBytes(row.CanonicalWorkPlanJson)),
                       StringComparison.Ordinal)
                   && plan.Version == 4
                   && string.Equals(plan.NativeOperationId, row.Id, StringComparison.Ordinal)
                   && string.Equals(plan.OriginalExecutionOwner, row.OriginalExecutionOwner, StringComparison.Ordinal)
                   && string.Equals(
                       plan.Workflow.OriginalExecutionOwner,
                       row.OriginalExecutionOwner,
                       StringComparison.Ordinal)
                   && string.Equals(row.ExecutionResultId, identity.ResultId, StringComparison.Ordinal)
                   && string.Equals(
                       plan.InvocationDigest,
                       row.InvocationDigest,
                       StringComparison.Ordinal)
                   && string.Equals(identity.OperationKey, row.IdempotencyKey, StringComparison.Ordinal)
                   && string.Equals(identity.AttemptId, attempt.Id, StringComparison.Ordinal)
                   && string.Equals(identity.RunId, attempt.RunId, StringComparison.Ordinal)
                   && string.Equals(identity.NodeId, attempt.NodeId, StringComparison.Ordinal)
                   && identity.AttemptNumber == attempt.AttemptNumber;
        }
        catch (Exception exception)
            when (exception is ExecutionNativeAtStartCleanupContractException
                or ExecutionNativeWorkPlanException
                or ExecutionIdentityValidationException
                or JsonException
                or InvalidOperationException
                or ArgumentException)
        {
            // Covers malformed pins, invalid identities, bad JSON and argument errors, such as a
            // null plan JSON passed to GetBytes.
            return false;
        }
    }

    /// <summary>
    /// Checks that the persisted started-isolation proof belongs to this row and plan. The row's
    /// claim id must equal its admission claim id and the proof's claim id, the pin and plan
    /// digests must match, and the isolation bindings must be equal. The proof identity must then
    /// match the plan identity field by field.
    /// </summary>
    private static bool MatchesCancellationStartedProof(
        CellCommandExecution row,
        ExecutionNativeWorkPlanDocument plan)
    {
        // A null proof, meaning none was persisted or it failed validation, makes the check false.
        var proof = ExecutionNativeStartedIsolationProofStore.ReadValidatedPersistedRow(row);
        if (proof is null
            || string.IsNullOrEmpty(row.ClaimId)
            || !string.Equals(row.ClaimId, row.NativeAdmissionClaimId, StringComparison.Ordinal)
            || !string.Equals(proof.ClaimId, row.ClaimId, StringComparison.Ordinal)
            || !string.Equals(proof.StartPinDigest, row.AtStartCleanupPinDigest, StringComparison.Ordinal)
            || !string.Equals(proof.CanonicalWorkPlanDigest, row.CanonicalWorkPlanDigest, StringComparison.Ordinal)
            || proof.IsolationBinding != plan.IsolationBinding)
            return false;
        var identity = plan.Identity;
        // Execution id is compared with the plan's NativeOperationId, and operation id with the
        // identity's OperationKey.
        return proof.Identity.AccountId == identity.AccountId
               && proof.Identity.ExecutionId == plan.NativeOperationId
               && proof.Identity.MachineId == identity.WorkerMachineId
               && proof.Identity.TargetId == identity.WorkerTargetId
               && proof.Identity.RunId == identity.RunId
               && proof.Identity.AttemptId == identity.AttemptId
               && proof.Identity.OperationId == identity.OperationKey;
    }

    /// <summary>
    /// True for the two cancellation uses, pending status and completion.
    /// </summary>
    private static bool IsCancellationPurpose(ExecutionNativeWorkPlanUse use) =>
        use is ExecutionNativeWorkPlanUse.CancellationPendingStatus
            or ExecutionNativeWorkPlanUse.CancellationCompletion;

    /// <summary>
    /// Builds, but does not throw, the exception carrying a stable error code; callers write throw
    /// Invalid(...) so the code is the only detail reported.
    /// </summary>
    private static ExecutionNativeWorkPlanException Invalid(string code)
        => new(code, null);

    /// <summary>
    /// Everything loaded for one build: the execution row, its workflow run, node attempt,
    /// execution source, workspace and target, plus the writer fencing token current at load time.
    /// </summary>
    private sealed record CurrentWorkflow(
        CellCommandExecution Row,
        CellWorkflowVNextRun Run,
        CellWorkflowVNextNodeAttempt Attempt,
        WorkflowVNextExecutionSource Source,
        CellWorkspace Workspace,
        ExecutionTargetDescriptor Target,
        long WriterFencingToken);

    /// <summary>
    /// The result of one plan build. PlanBytes holds the serialized plan from which both the stored
    /// JSON and the digest are derived, and IdentityJson and InvocationJson are the serialized
    /// forms written to and compared against the row.
    /// </summary>
    private sealed record BuiltPlan(
        ExecutionNativeWorkPlanDocument Plan,
        byte[] PlanBytes,
        ValidatedExecutionWorkIdentitySnapshot Identity,
        string IdentityJson,
        ValidatedExecutionInvocationInput Invocation,
        DurableNativeExecutionProcessDescriptor Process,
        ExecutionNativeWorkPlanQualification Qualification,
        string InvocationJson);
}
