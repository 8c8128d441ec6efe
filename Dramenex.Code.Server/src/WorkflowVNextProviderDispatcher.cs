/*
 * Runs as a hosted polling loop that claims one queued workflow run at a time and executes its
 * single provider node. Each pass first fails runs whose execution lease has expired. It then
 * picks the oldest eligible queued run whose published graph the provider route accepts and whose
 * identity snapshots validate, and claims it with a revision-guarded update committed together
 * with a new node attempt. The node then runs through the LLM node executor, and the run is
 * completed through the store as a success or a classified failure. The per-instance owner string
 * ties the claim, completion and requeue calls to this dispatcher, while recovery matches every
 * owner with the shared prefix.
 */
using System.Text.Json.Nodes;
using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Auth;
using Dramenex.CodeAgent.Runtime;
using Dramenex.Contracts.Workflow;
using Dramenex.Extensions.Abstractions.Llm;
using Dramenex.Extensions.Abstractions.Registry;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Hosting;
namespace Dramenex.Code.Server;
/// <summary>
/// Each instance polls independently, and coordination between several dispatchers happens only
/// through the database claim predicate and the owner and lease columns.
/// </summary>
internal sealed class WorkflowVNextProviderDispatcher : BackgroundService
{
    // The executor sends a durable start marker immediately before provider I/O. Keep the atomic claim open
    // for at least that much real time after the final marker so a dispatcher which has just incremented
    // the revision after the model returned cannot reclaim and re-request the provider.
    private const long ExecutionLeaseMilliseconds = 7L * 60L * 1000L;
    private IDbContextFactory<CellDbContext> contextFactory;
    private WorkflowVNextStore store;
    private IWorkflowPublisherEventAuthority publisherEvents;
    /// <summary>
    /// Looks like "workflow-vnext:&lt;machine&gt;:&lt;32 hex digits&gt;", unique per dispatcher
    /// instance. RecoverInterruptedAsync matches only the "workflow-vnext:" prefix, so it covers
    /// claims made by any instance.
    /// </summary>
    private readonly string owner;
    /// <summary>
    /// Either the injected executor or one built from the constructor's provider dependencies, and
    /// it is shared by every dispatch this instance performs.
    /// </summary>
    private readonly WorkflowVNextLlmNodeExecutor executor;
    private ILogger<WorkflowVNextProviderDispatcher> logger;

    public WorkflowVNextProviderDispatcher(
        IDbContextFactory<CellDbContext> contextFactory,
        WorkflowVNextStore store,
        AdapterRegistry adapters,
        IHttpClientFactory httpClients,
        BundledLocalDataStore providerProfiles,
        IProviderApplicationGrantStore providerGrants,
        IWorkflowPublisherEventAuthority publisherEvents,
        ILogger<WorkflowVNextProviderDispatcher> logger,
        InstalledLlmProviderRegistry? installedLlmProviders = null,
        IInstalledPackageDirectory? installedPackages = null,
        IContributionRegistry<IDramenexLlmProvider>? llmContributions = null,
        ContributionConfigurationService? contributionConfigurations = null,
        WorkflowVNextLlmNodeExecutor? llmNodeExecutor = null)
    {
        this.contextFactory = contextFactory;
        this.store = store;
        this.publisherEvents = publisherEvents;
        this.logger = logger;
        owner =
            $"workflow-vnext:{Environment.MachineName}:{Guid.NewGuid():N}";
        // When an executor is injected, the adapter, HTTP, profile, grant and contribution
        // arguments are not used by this class at all.
        executor = llmNodeExecutor ?? new WorkflowVNextLlmNodeExecutor(
            this.contextFactory,
            this.store,
            adapters,
            httpClients,
            providerProfiles,
            providerGrants,
            this.publisherEvents,
            NullLogger<WorkflowVNextLlmNodeExecutor>.Instance,
            installedLlmProviders,
            installedPackages,
            llmContributions,
            contributionConfigurations);
    }
    /// <summary>
    /// Returns 1 whenever a run was claimed, whether execution then succeeded or failed, and
    /// returns 0 when nothing could be claimed. ExecuteAsync uses the 0 to decide when to back off.
    /// </summary>
    public async Task<int> DispatchOnceAsync(
        CancellationToken cancellationToken = default)
    {
        // Recovery runs in its own context before selection, so expired claims are settled before
        // new work is picked.
        await RecoverInterruptedAsync(cancellationToken);
        // An atomic claim below determines who executes, so multiple Dramenex instances cannot start the
        // same queued row simultaneously.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        // This single timestamp feeds the lease expiry, UpdatedAt and the attempt's CreatedAt,
        // which keeps them consistent within one claim.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Live runs are the normal projection: events, workers and cancellation all read them.
        // An explicit draft selects one revisioned draft snapshot. Never merge the two projections.
        var candidates = await EligibleQueuedRuns(context)
            .AsNoTracking()
            .OrderBy(run => run.CreatedAt)
            .Select(run => new
            {
                run.AccountId, run.Id, run.VersionId, run.TriggerKind
            })
            .Take(16)
            .ToListAsync(cancellationToken);
        (string AccountId, string Id, string VersionId, string TriggerKind)? candidate = null;
        // Candidates are examined in creation order, and the first one that passes every check
        // wins. A skipped row stays queued and is re-examined on later ticks.
        foreach (var possible in candidates)
        {
            // Draft-debug rows returned by EligibleQueuedRuns have no VersionId, so this
            // dispatcher always passes over them.
            if (possible.VersionId is null) continue;
            // VersionId remains the immutable graph authority even when an event/schedule carries its own
            // manifest claim. Keep that manifest bound to the same version/source before routing.
            string? graph = await context.WorkflowVNextPublishedVersions.AsNoTracking()
                .Where(version => version.AccountId == possible.AccountId && version.Id == possible.VersionId)
                .Select(version => version.GraphJson)
                .SingleOrDefaultAsync(cancellationToken);
            // A missing version row, or a trigger/graph pair the provider route rejects, skips the
            // row without changing it.
            if (graph is null || !WorkflowVNextDispatchRouting.CanDispatchProvider(
                possible.TriggerKind, graph)) continue;
            // A run whose snapshots fail identity validation is skipped too, so it cannot hold back later runs.
            CellWorkflowVNextRun possibleRun = await context.WorkflowVNextRuns.AsNoTracking()
                .SingleAsync(row => row.AccountId == possible.AccountId && row.Id == possible.Id, cancellationToken);
            // Require throws on an invalid snapshot. Only the exception type name is logged, which
            // keeps snapshot content out of the log.
            try { WorkflowVNextPublishedRunIdentity.Require(possibleRun); }
            catch (Exception ex)
            {
                logger.LogWarning("VNext queued run skipped: run={RunId} exceptionType={ExceptionType}.", possible.Id, ex.GetType().Name);
                continue;
            }
            candidate = (possible.AccountId, possible.Id, possible.VersionId, possible.TriggerKind);
            break;
        }
        // Null means none of the up to 16 rows examined qualified.
        if (candidate == null) return 0;
        // Re-read the full bounded identity and immutable graph via a tracked account/run query. The identity below validates
        // every JSON snapshot once, so the selected run, instance and version cannot be spliced. Only the selected
        // queued row is claimed; the claim's race predicate also rejects mid-run draft publication.
        CellWorkflowVNextRun run = await context.WorkflowVNextRuns
            .SingleAsync(row => row.AccountId == candidate.Value.AccountId && row.Id == candidate.Value.Id, cancellationToken);
        // Validation is repeated on the tracked row. If the row changed since the no-tracking
        // read, the exception escapes DispatchOnceAsync and ExecuteAsync logs it and waits before
        // the next tick.
        WorkflowVNextPublishedRunIdentity identity = WorkflowVNextPublishedRunIdentity.Require(run);
        // SingleAsync throws if the instance or version named by the identity is missing, and
        // nothing has been claimed at that point.
        CellWorkflowVNextInstance instance = await context.WorkflowVNextInstances.SingleAsync(
            row => row.AccountId == run.AccountId && row.Id == identity.InstanceId,
            cancellationToken);
        CellWorkflowVNextPublishedVersion version = await context.WorkflowVNextPublishedVersions.SingleAsync(
            row => row.AccountId == run.AccountId && row.Id == identity.VersionId,
            cancellationToken);
        // Begin the claim's transaction first, atomically update exactly the selected queued revision, then
        // commit together with the attempt.
        await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken);
        // The update re-applies the full eligibility filter and requires the exact revision that
        // was read. For example, if two dispatchers both read revision 4 and one moves the row to
        // 5 first, the other's predicate matches 0 rows. The winner sets state "running", its
        // owner, a lease of now + 420,000 ms and revision 5.
        int claimed = await EligibleQueuedRuns(context)
            .Where(row => row.AccountId == run.AccountId && row.Id == run.Id &&
                row.VersionId == candidate.Value.VersionId &&
                row.TriggerKind == candidate.Value.TriggerKind &&
                row.Revision == run.Revision)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.State, "running")
                .SetProperty(row => row.ExecutionOwner, owner)
                .SetProperty(row => row.ExecutionLeaseExpiresAt, now + ExecutionLeaseMilliseconds)
                .SetProperty(row => row.Revision, row => row.Revision + 1)
                .SetProperty(row => row.UpdatedAt, now),
                cancellationToken);
        // Losing the race rolls back and reports no work, so the loop waits 2 seconds before
        // trying again.
        if (claimed != 1)
        {
            await transaction.RollbackAsync(cancellationToken);
            return 0;
        }
        // Null when the graph cannot be parsed or does not have the provider node count, in which
        // case the attempt is recorded under "$graph".
        string? nodeId = GetSingleProviderNodeId(version.GraphJson);
        var attempt = new CellWorkflowVNextNodeAttempt
        {
            Id = $"wattempt_{Guid.NewGuid():N}",
            AccountId = run.AccountId,
            RunId = run.Id,
            NodeId = nodeId ?? "$graph",
            AttemptNumber = 1,
            State = "running",
            Outcome = null,
            CreatedAt = now
        };
        // ExecuteUpdateAsync bypasses the change tracker, so the in-memory run still carries its
        // pre-claim state and revision. SaveChanges here writes only the attempt.
        context.WorkflowVNextNodeAttempts.Add(attempt);
        await context.SaveChangesAsync(cancellationToken);
        // From this commit on, the run is running under this owner and has a running attempt.
        // Every path below must settle it through the store.
        await transaction.CommitAsync(cancellationToken);
        // The executor flips this through the callback just before provider I/O. It separates "the
        // provider may have acted" from "nothing was sent".
        var providerEffectStarted = false;
        try
        {
            // Event-triggered runs are re-authorized after the claim. A denial lands in the
            // generic catch with code "event_subscription_not_authorized", because no provider
            // effect has started yet.
            if (run.TriggerKind == "event" && !await store.IsAuthorizedEventRunAsync(
                run.AccountId, run.Id, publisherEvents, cancellationToken))
            {
                throw new WorkflowAuthorizationException("event_subscription_not_authorized");
            }
            JsonNode output = await ExecuteProviderAsync(run,
                instance,
                version,
                attempt,
                () => providerEffectStarted = true,
                cancellationToken);
            // The attempt and run both end as "succeeded" with outcome "success", and the provider
            // output is stored.
            await store.CompleteOwnedExecutionAsync(
                run.AccountId,
                run.Id,
                attempt.Id,
                owner,
                "succeeded",
                "success",
                output,
                null,
                cancellationToken);
        }
        catch (Exception ex)
        {
            // Providers and AgentHub clients are untrusted workflow nodes. A deadline or caller cancellation can
            // race with a child write or an external side effect, so never report those as ordinary failures.
            if (ex is OperationCanceledException)
            {
                // The provider may already have acted, so the run is recorded as outcome-unknown
                // rather than cancelled.
                if (providerEffectStarted)
                {
                    await FinishFailureAsync(run, attempt, "outcome-unknown");
                }
                else
                {
                    // No model/A2A byte has been committed.  Keep the claim owned as durable recovery context;
                    // a later doomed-publication cancellation can atomically revoke it instead of executing it.
                    await store.RequeueOwnedPreEffectExecutionAsync(
                        run.AccountId,
                        run.Id,
                        attempt.Id,
                        owner,
                        // The request token may already be cancelled.
                        CancellationToken.None);
                }
            }
            else if (ex is WorkflowVNextLlmNodeException providerFailure)
            {
                // The provider's own code and requested outcome pass straight through to
                // FinishFailureAsync.
                logger.LogWarning(
                    "VNext workflow provider node failed: run={RunId} node={NodeId} code={Code} category={Category} outcome={Outcome}.",
                    run.Id,
                    attempt.NodeId,
                    providerFailure.Code,
                    providerFailure.Category,
                    providerFailure.Outcome);

                await FinishFailureAsync(
                    run,
                    attempt,
                    providerFailure.Code,
                    providerFailure.Outcome);
            } else {
                // Only the exception type is logged here, and the full exception is not attached.
                logger.LogWarning("VNext provider run failed: run={RunId} exceptionType={ExceptionType}.", run.Id, ex.GetType().Name);
                // A started provider effect overrides every other classification. Otherwise the
                // typed code is used; for a payload error this is its message, for example
                // "unsupported_workflow_graph". Anything else becomes "provider_execution_failed".
                string code = providerEffectStarted ? "outcome-unknown" :
                    ex is WorkflowAuthorizationException authorization ? authorization.Code :
                    ex is ProviderCredentialLeaseException credential ? credential.Code :
                    ex is WorkflowPayloadException payload ? payload.Message :
                    "provider_execution_failed";

                await FinishFailureAsync(run, attempt, code);
            }
        }
        // Because failures also return 1, the loop immediately tries the next run without delay.
        return 1;
    }

    /// <summary>
    /// Polls until the host stops. It sleeps 2 seconds after an idle pass or after a failed pass,
    /// and exits when cancellation is caused by shutdown.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // A successful claim skips the delay, so a backlog is drained one run per pass
                // back to back.
                if (await DispatchOnceAsync(stoppingToken) == 0) await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                logger.LogWarning(
                    ex,
                    "VNext workflow provider dispatcher tick failed");
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
            }
        }
    }
    /// <summary>
    /// Re-validates the published graph shape and its first node before building the invocation.
    /// Any mismatch throws WorkflowPayloadException, whose message becomes the failure code.
    /// </summary>
    private async Task<JsonNode> ExecuteProviderAsync(
        CellWorkflowVNextRun run,
        CellWorkflowVNextInstance instance,
        CellWorkflowVNextPublishedVersion version,
        CellWorkflowVNextNodeAttempt attempt,
        Action providerEffectStarting,
        CancellationToken cancellationToken)
    {
        using var graphDoc = JsonDocument.Parse(version.GraphJson);
        // "edges" is optional, but when it is present it must be an array of exactly
        // ProviderEdgeCount entries. "nodes" is required and must have exactly ProviderNodeCount
        // entries.
        if (graphDoc.RootElement.ValueKind != JsonValueKind.Object ||
            !graphDoc.RootElement.TryGetProperty("nodes", out var nodes) ||
            nodes.ValueKind != JsonValueKind.Array ||
            nodes.GetArrayLength() != WorkflowVNextRunnerCapabilities.ProviderNodeCount ||
            (graphDoc.RootElement.TryGetProperty("edges", out var edges) &&
                (edges.ValueKind != JsonValueKind.Array ||
                    edges.GetArrayLength() != WorkflowVNextRunnerCapabilities.ProviderEdgeCount)))
        {
            throw new WorkflowPayloadException("unsupported_workflow_graph");
        }
        JsonElement node = nodes[0];
        string? kind = WorkflowVNextAgents.StringProp(node, "kind");
        bool provider =
            kind == WorkflowVNextRunnerCapabilities.ProviderNodeKind &&
            WorkflowVNextAgents.ResolveCompletion(node) == WorkflowVNextRunnerCapabilities.ProviderCompletion &&
            WorkflowVNextAgents.IsProviderCompletion(node);
        // The node must match the provider kind, resolve to the provider completion, and pass
        // IsProviderCompletion; all three are required.
        if (!provider) throw new WorkflowPayloadException("unsupported_workflow_node");
        var nodeDiagnostics = new List<WorkflowDiagnostic>();
        WorkflowVNextAgents.ValidateNode(node, "/nodes/0", nodeDiagnostics);
        // Only the first diagnostic's code is reported, even when validation produces several.
        if (nodeDiagnostics.Count != 0) throw new WorkflowPayloadException(nodeDiagnostics[0].Code);
        // If the node has no id, the attempt's NodeId is used as a fallback in the invocation.
        string? nodeId = WorkflowVNextAgents.StringProp(node, "id");
        // Workflow instance template first, then an explicit per-run input snapshot.
        using JsonDocument input = JsonDocument.Parse(MergeInputs(
            run.InstanceInputsSnapshotJson, run.InputSnapshotJson));
        // Route through the injected VNext LLM worker boundary.
        var invocation = new WorkflowVNextMafNodeInvocation(
            run.AccountId,
            run.Id,
            version.Id,
            owner,
            nodeId ?? attempt.NodeId,
            node.Clone(),
            JsonNode.Parse(input.RootElement.GetRawText())
                ?? new JsonObject(),
            null,
            null,
            null,
            1,
            null,
            false,
            null,
            null,
            null,
            null,
            null,
            null,
            "published-version",
            null,
            false);
        // The start callback is handed to the executor, which is what sets providerEffectStarted
        // in DispatchOnceAsync.
        WorkflowVNextLlmNodeResult result = await executor.ExecuteAsync(
            invocation,
            providerEffectStarting,
            cancellationToken).ConfigureAwait(false);
        // The returned node is a deep copy, detached from the executor's result.
        return result.Output.DeepClone();
    }
    /// <summary>
    /// Selects up to 8 running rows owned by any "workflow-vnext:" dispatcher whose lease is
    /// missing or expired, oldest update first. For each one it passes the observed owner, lease
    /// and revision to the store so the store can settle that specific claim.
    /// </summary>
    internal async Task RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var interrupted = await context.WorkflowVNextRuns
            .Where(row => row.State == "running" &&
                (row.ExecutionSourceKind == "published-version" || row.ExecutionSourceKind == "draft-snapshot") &&
                row.ExecutionOwner != null &&
                row.ExecutionOwner.StartsWith("workflow-vnext:") &&
                (row.ExecutionLeaseExpiresAt == null ||
                    row.ExecutionLeaseExpiresAt <= (long?)now))
            .OrderBy(row => row.UpdatedAt)
            .Take(8)
            .Select(row => new
            {
                row.AccountId, row.Id, row.ExecutionOwner, row.ExecutionLeaseExpiresAt, row.Revision
            })
            .ToListAsync(cancellationToken);
        foreach (var run in interrupted)
        {
            await store.FailInterruptedRunAsync(
                run.AccountId,
                run.Id,
                run.ExecutionOwner!,
                run.ExecutionLeaseExpiresAt,
                run.Revision,
                now,
                cancellationToken);
        }
    }
    /// <summary>
    /// Queued, unfinished published-version runs whose execution source is their own version and
    /// that have no draft source. The instance must be active and neither paused nor stopping in
    /// desired or observed state. No held or draining lifecycle hold may cover the run. Queued
    /// draft-debug runs of a draft snapshot (no instance, no version, the snapshot as their
    /// execution source) are eligible too; only the graph dispatcher takes them.
    /// </summary>
    internal static IQueryable<CellWorkflowVNextRun> EligibleQueuedRuns(CellDbContext context)
    {
        // The first branch covers instance-bound published-version runs; the second covers the
        // draft-debug branch. A lifecycle hold blocks a run only when it names that exact run as
        // "queued-run" work.
        return context.WorkflowVNextRuns.Where(run =>
            run.State == "queued" && run.FinishedAt == null &&
            (run.ExecutionSourceKind == "published-version" &&
            run.InstanceId != null && run.VersionId != null &&
            run.ExecutionSourceId == run.VersionId &&
            run.DraftExecutionSourceId == null &&
            context.WorkflowVNextInstances.Any(instance =>
                instance.AccountId == run.AccountId && instance.Id == run.InstanceId &&
                instance.LifecycleStatus == "active" &&
                instance.DesiredState != "paused" && instance.DesiredState != "stopping" &&
                instance.ObservedState != "paused" && instance.ObservedState != "stopping") &&
            !context.WorkflowVNextLifecycleHolds.Any(hold =>
                hold.AccountId == run.AccountId && hold.InstanceId == run.InstanceId &&
                hold.WorkKind == "queued-run" && hold.WorkId == run.Id &&
                (hold.Status == "held" || hold.Status == "draining"))
            || run.ExecutionSourceKind == "draft-snapshot" && run.TriggerKind == "draft-debug" &&
            run.InstanceId == null && run.VersionId == null &&
            run.DraftExecutionSourceId != null && run.ExecutionSourceId == run.DraftExecutionSourceId));
    }

    /// <summary>
    /// Turns a failure code and an optional requested outcome into a terminal completion owned by
    /// this dispatcher. For example, code "outcome-unknown" gives outcome and state
    /// "outcome-unknown" with public code "provider_outcome_unknown". A requested "timed-out" gives
    /// outcome "timed-out" with state "failed". A plain code such as "provider_execution_failed"
    /// gives "failed".
    /// </summary>
    private async Task FinishFailureAsync(
        CellWorkflowVNextRun run,
        CellWorkflowVNextNodeAttempt attempt,
        string code,
        string? requestedOutcome = null)
    {
        // Requested outcomes other than the three listed are ignored, and the outcome is then
        // derived from the code.
        string outcome =
            requestedOutcome is "outcome-unknown" or "timed-out" or "cancelled" ? requestedOutcome :
            code == "outcome-unknown" ? "outcome-unknown" :
            code == "cancelled" ? "cancelled" : "failed";
        string publicCode = outcome == "outcome-unknown" ? "provider_outcome_unknown" : code;
        var mapped = WorkflowVNextOutcomes.MapLegacyError(publicCode);
        string materialized = outcome == "outcome-unknown" ? "outcome-unknown" :
            outcome == "cancelled" ? "cancelled" : "failed";
        await store.CompleteOwnedExecutionAsync(
            run.AccountId,
            run.Id,
            attempt.Id,
            owner,
            materialized,
            outcome,
            null,
            JsonNode.Parse(mapped.Error.GetRawText())!,
            // Failure completion is part of cancellation cleanup. A request token cannot stall it.
            CancellationToken.None);
    }
    /// <summary>
    /// Reads the node id only when the graph has exactly the provider node count. Any parse or
    /// shape error yields null instead of throwing.
    /// </summary>
    private static string? GetSingleProviderNodeId(string graphJson)
    {
        try
        {
            using var doc = JsonDocument.Parse(graphJson);
            var nodes = doc.RootElement.GetProperty("nodes");
            return nodes.GetArrayLength() == WorkflowVNextRunnerCapabilities.ProviderNodeCount
                ? WorkflowVNextAgents.StringProp(nodes[0], "id")
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }
    /// <summary>
    /// Performs a shallow, key-by-key merge where later sources win. For example, {"a":1,"b":2}
    /// merged with {"b":3} gives {"a":1,"b":3}. Null, blank or non-object inputs contribute
    /// nothing, while invalid JSON throws from Parse.
    /// </summary>
    internal static string MergeInputs(string? instanceJson, string? runJson)
    {
        var merged = new JsonObject();
        foreach (string? json in new[] { instanceJson, runJson })
        {
            if (string.IsNullOrWhiteSpace(json)) continue;
            if (JsonNode.Parse(json) is not JsonObject obj) continue;
            // Values are deep-cloned because a JsonNode can belong to only one parent.
            foreach (var property in obj) merged[property.Key] = property.Value?.DeepClone();
        }
        return merged.ToJsonString();
    }
}
