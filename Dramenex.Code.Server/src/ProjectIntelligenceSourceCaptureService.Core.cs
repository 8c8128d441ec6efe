/*
 * Captures repository files chosen by the caller into project-intelligence source and evidence
 * revisions, and makes each capture operation idempotent through a receipt row. CaptureAsync
 * normalizes the paths and hashes the caller's key and request. It then checks for an existing
 * receipt, resolves the workspace, reads a snapshot and resolves again to detect a scope change.
 * Next it builds or reloads a pending plan, reserves a pending receipt holding that plan, writes
 * each source and its evidence through the store, and finally flips the receipt to accepted with a
 * conditional update. InventoryAsync and ReadCurrentSnapshotAsync share the authorization and
 * workspace resolution steps but never write records. All receipt lookups key on account, project
 * and the hashed operation key.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.CodeAgent;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Captures selected files from the trusted repository root by delegating persistence to the shared record authority.
/// </summary>
internal sealed class ProjectIntelligenceSourceCaptureService
{
    /// <summary>
    /// Caps the raw request path count, the collector's file limit and the number of current rows
    /// the loaders accept; the loaders fetch 33 rows so that exceeding this 32 can be detected.
    /// </summary>
    private const int MaxSelectedPaths = 32;
    private const int MaxSelectedPathLength = 512;
    /// <summary>
    /// Same 64 KiB bound that CaptureAsync also applies as a literal to the plan, preview and final
    /// response JSON.
    /// </summary>
    private const int MaxReceiptJsonBytes = 65536;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads; every receipt and record
    /// payload is written and read with this one instance, so stored JSON round-trips with the same
    /// naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly ProjectIntelligenceStore store;
    private readonly WorkflowRuntimeOptions runtimeOptions;
    /// <summary>
    /// When set, ResolveCaptureWorkspaceAsync takes the workflow path and ignores the session; when
    /// null, the workspace is found through the caller's session.
    /// </summary>
    private readonly string? trustedWorkflowWorkspaceId;

    public ProjectIntelligenceSourceCaptureService(
        IDbContextFactory<CellDbContext> contextFactory,
        ProjectIntelligenceStore store,
        WorkflowRuntimeOptions runtimeOptions,
        string? trustedWorkflowWorkspaceId = null)
    {
        this.contextFactory = contextFactory;
        this.store = store;
        this.runtimeOptions = runtimeOptions;
        this.trustedWorkflowWorkspaceId = trustedWorkflowWorkspaceId;
    }

    /// <summary>
    /// Lists candidate files under the resolved workspace root without writing anything; returns
    /// "accepted" with the inventory, or a resolution or IO code with null.
    /// </summary>
    internal async Task<(string Code, ProjectIntelligenceSourceInventory? Inventory)> InventoryAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string sessionId,
        int maxFiles,
        CancellationToken cancellationToken)
    {
        // Both authorization checks run before any database or filesystem access.
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        var resolved = await ResolveCaptureWorkspaceAsync(actor.AccountId, projectId, sessionId, cancellationToken);
        if (!resolved.Ok)
            return (resolved.Code, null);
        try
        {
            return ("accepted",
                ProjectIntelligenceSourceCollector.Inventory(
                    resolved.Workspace!.WorkspaceRoot, maxFiles, 8192, cancellationToken));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return ("workspace_root_unavailable", null);
        }
    }

    /// <summary>
    /// Performs the same read phase as CaptureAsync (normalize, resolve, snapshot, re-resolve) but
    /// returns the snapshot directly, with no receipt and no record writes.
    /// </summary>
    internal async Task<ProjectIntelligenceAnalysisSnapshotRead> ReadCurrentSnapshotAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string sessionId,
        IReadOnlyList<string> selectedPaths,
        CancellationToken cancellationToken)
    {
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        string[] paths;
        try
        {
            // Paths are normalized before any database query, so malformed input is rejected
            // cheaply and the collector only ever sees sorted, de-duplicated relative paths.
            paths = NormalizeSelectedPaths(selectedPaths);
        }
        catch (ArgumentException)
        {
            return new("invalid_selected_paths", null);
        }
        var resolved = await ResolveCaptureWorkspaceAsync(actor.AccountId, projectId, sessionId, cancellationToken)
            .ConfigureAwait(false);
        if (!resolved.Ok)
            return new(resolved.Code, null);
        var trusted = resolved.Workspace!;
        // A scope without a branch cannot be captured, so the request stops before touching the
        // filesystem.
        if (trusted.Scope.Branch is null)
            return new("repository_branch_unavailable", null);
        // Both roots must exist at this moment; the collector reads from WorkspaceRoot only.
        if (!Directory.Exists(trusted.WorkspaceRoot) || !Directory.Exists(trusted.RepositoryRoot))
            return new("workspace_root_unavailable", null);
        ProjectIntelligenceSourceSnapshot snapshot;
        try
        {
            // Limits match those in CaptureAsync, so a preview here and a capture there enforce
            // the same file and byte bounds.
            snapshot = await ProjectIntelligenceSourceCollector.CaptureAsync(
                trusted.WorkspaceRoot,
                trusted.Scope,
                paths,
                new ProjectIntelligenceSourceCollectorOptions
                {
                    MaxFiles = MaxSelectedPaths,
                    MaxFileBytes = 131_072,
                    MaxTotalBytes = 1_048_576
                },
                cancellationToken).ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from the collector is reported with the same code as a
            // normalization failure.
            return new("invalid_selected_paths", null);
        }
        catch (DirectoryNotFoundException)
        {
            return new("workspace_root_unavailable", null);
        }
        // The bytes above were grounded by the snapshot-time workspace root. Re-resolve the durable authority
        // after reading so a concurrent workspace update cannot return content from the prior root under the
        // new trusted scope.
        var after = await ResolveCaptureWorkspaceAsync(actor.AccountId, projectId, sessionId, cancellationToken)
            .ConfigureAwait(false);
        // Any failed resolution, changed scope or different root (ordinal string comparison)
        // discards the snapshot rather than returning it.
        if (!after.Ok || after.Workspace!.Scope != trusted.Scope ||
            after.Workspace.WorkspaceRoot != trusted.WorkspaceRoot)
            return new("capture_scope_changed", null);
        return new("accepted", snapshot);
    }

    /// <summary>
    /// Runs a complete idempotent capture; a repeated call with the same idempotency key and
    /// identical request replays the stored accepted result with Replayed set, while the same key
    /// with a different request returns "idempotency_key_reused".
    /// </summary>
    public async Task<ProjectIntelligenceSourceCaptureResult> CaptureAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceSourceCaptureRequest request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // The count is checked on the raw list before de-duplication, so 32 copies of one path
        // pass and normalize to a single path, while 33 entries fail even if they are all the
        // same.
        if (string.IsNullOrWhiteSpace(request?.SessionId) || request.SelectedPaths is null ||
            request.SelectedPaths.Count is < 1 or > MaxSelectedPaths ||
            string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length > 120)
            return Invalid("invalid_capture_request", request?.SessionId);
        string[] selectedPaths;
        try
        {
            selectedPaths = NormalizeSelectedPaths(request.SelectedPaths);
        }
        catch (ArgumentException)
        {
            return Invalid("invalid_selected_paths", request.SessionId);
        }
        // The caller's key is stored only as a SHA-256 hash; the digest binds account, project,
        // session and the normalized paths, so ["b", "a\\x"] and ["a/x", "b"] produce the same
        // digest.
        var operationKey = OperationIdempotencyKey(request.IdempotencyKey);
        var requestDigest = RequestDigest(actor.AccountId, projectId, request.SessionId, selectedPaths);
        // This early lookup avoids re-reading files for an already accepted operation; a pending
        // receipt falls through so its stored plan can be resumed.
        var existingReceipt = await FindReceiptAsync(actor.AccountId, projectId, operationKey, cancellationToken)
            .ConfigureAwait(false);
        if (existingReceipt is not null)
        {
            if (!string.Equals(existingReceipt.RequestDigest, requestDigest, StringComparison.Ordinal))
                return Invalid("idempotency_key_reused", request.SessionId);
            if (existingReceipt.Status == "accepted")
                return DeserializeAcceptedResult(existingReceipt, request.SessionId);
        }
        // Resolution and a fresh snapshot are needed even when resuming, because the stored plan
        // is only written if the files still match it.
        var resolved = await ResolveCaptureWorkspaceAsync(actor.AccountId, projectId, request.SessionId, cancellationToken)
            .ConfigureAwait(false);
        if (!resolved.Ok)
            return Invalid(resolved.Code, request.SessionId);
        var trustedWorkspace = resolved.Workspace!;
        if (trustedWorkspace.Scope.Branch is null)
            return Invalid("repository_branch_unavailable", request.SessionId);
        if (!Directory.Exists(trustedWorkspace.WorkspaceRoot) || !Directory.Exists(trustedWorkspace.RepositoryRoot))
            return Invalid("workspace_root_unavailable", request.SessionId);
        ProjectIntelligenceSourceSnapshot snapshot;
        try
        {
            snapshot = await ProjectIntelligenceSourceCollector.CaptureAsync(
                    trustedWorkspace.WorkspaceRoot,
                    trustedWorkspace.Scope,
                    selectedPaths,
                    new ProjectIntelligenceSourceCollectorOptions
                    {
                        MaxFiles = MaxSelectedPaths,
                        MaxFileBytes = 131_072,
                        MaxTotalBytes = 1_048_576
                    },
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (ArgumentException)
        {
            return Invalid("invalid_selected_paths", request.SessionId);
        }
        catch (DirectoryNotFoundException)
        {
            return Invalid("workspace_root_unavailable", request.SessionId);
        }
        // The post-read resolution rejects bytes read under a workspace that changed while the
        // collector ran.
        var postRead = await ResolveCaptureWorkspaceAsync(actor.AccountId, projectId, request.SessionId, cancellationToken)
            .ConfigureAwait(false);
        if (!postRead.Ok || postRead.Workspace!.Scope != trustedWorkspace.Scope ||
            postRead.Workspace.WorkspaceRoot != trustedWorkspace.WorkspaceRoot)
            return Invalid("capture_scope_changed", request.SessionId);

        // A pending receipt supplies its stored plan instead of a new one, so a retry writes
        // exactly the revision numbers, ids and timestamps that were planned first.
        var pendingPlan = existingReceipt is null
            ? await CreatePlanAsync(actor, projectId, request.SessionId, snapshot, cancellationToken).ConfigureAwait(false)
            : DeserializePendingPlan(existingReceipt, request.SessionId);
        // A failed new plan and an unreadable stored plan get different codes so callers can tell
        // them apart.
        if (pendingPlan is null)
            return Invalid(existingReceipt is null ? "capture_plan_unavailable" : "capture_receipt_invalid", sessionId: request.SessionId);
        // The plan must describe the current files (digest compared case-insensitively), scope and
        // session; on mismatch the receipt is left untouched, so later retries with this key keep
        // comparing against the same stored plan.
        if (!string.Equals(pendingPlan.SnapshotDigest, snapshot.ContentDigest, StringComparison.OrdinalIgnoreCase) ||
            pendingPlan.Scope != snapshot.Scope ||
            pendingPlan.SessionId != request.SessionId)
            return new(
                "capture_retry_snapshot_changed",
                request.SessionId,
                snapshot.Scope,
                snapshot.ContentDigest,
                snapshot.Coverage,
                [],
                false);

        // The preview mirrors the final result shape, so a plan whose eventual response would
        // exceed 64 KiB is rejected before any receipt or record is written.
        var pendingJson = JsonSerializer.Serialize(pendingPlan, JsonOptions);
        var pendingPreview = PreviewResult(pendingPlan);
        if (Encoding.UTF8.GetByteCount(pendingJson) > 65_536 ||
            Encoding.UTF8.GetByteCount(JsonSerializer.Serialize(pendingPreview, JsonOptions)) > 65_536)
            return Invalid("capture_plan_too_large", request.SessionId);

        // The returned row is whatever is stored after the insert attempt, which may belong to a
        // concurrent request that reserved the same key first, so digest and status are checked
        // again.
        var receipt = await ReservePendingReceiptAsync(actor.AccountId, projectId, operationKey, requestDigest, pendingPlan, cancellationToken)
            .ConfigureAwait(false);
        if (receipt is null)
            return Invalid("capture_receipt_unavailable", request.SessionId);
        if (!string.Equals(receipt.RequestDigest, requestDigest, StringComparison.Ordinal))
            return Invalid("idempotency_key_reused", request.SessionId);
        if (receipt.Status == "accepted")
            return DeserializeAcceptedResult(receipt, request.SessionId);
        // Re-reading the plan from the stored row means a concurrent winner with the same digest
        // dictates what is written, not the plan built in this call.
        pendingPlan = DeserializePendingPlan(receipt, request.SessionId);
        if (pendingPlan is null)
            return Invalid("capture_receipt_invalid", request.SessionId);
        // Session is not rechecked here because the matched request digest already includes the
        // session id.
        if (!string.Equals(pendingPlan.SnapshotDigest, snapshot.ContentDigest, StringComparison.OrdinalIgnoreCase) ||
            pendingPlan.Scope != snapshot.Scope)
            return new(
                "capture_retry_snapshot_changed",
                request.SessionId,
                snapshot.Scope,
                snapshot.ContentDigest,
                snapshot.Coverage,
                [],
                false);

        // Files are processed in plan order; the result is sorted by path only when it is
        // assembled after the loop.
        var resultFiles = new List<ProjectIntelligenceSourceCaptureFileResult>(pendingPlan.Files.Count);
        foreach (var file in pendingPlan.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Excluded or unmatched files carry no records; they are reported with null ids and
            // both reuse flags false.
            if (file.Source is null || file.Evidence is null)
            {
                resultFiles.Add(new(file.Path, file.Status, file.ExclusionReason, null, null, null, null, false, false));
                continue;
            }

            var source = file.Source;
            // Starts as reused when the plan found the source already current; the branches below
            // refine it.
            var sourceReused = !file.SourceNeedsWrite;
            if (file.SourceNeedsWrite)
            {
                // If the write fails, the capture still proceeds when the store's current source
                // equals the planned one (same revision, scope, locator and digest), for example
                // when a concurrent capture wrote it first.
                var sourceWrite = await WriteSourceAsync(actor, projectId, operationKey, source, cancellationToken)
                    .ConfigureAwait(false);
                if (!sourceWrite.Ok)
                {
                    var current = await ReadMatchingCurrentSourceAsync(actor, projectId, source, cancellationToken)
                        .ConfigureAwait(false);
                    if (current is null)
                        return new(
                            "capture_write_conflict",
                            request.SessionId,
                            pendingPlan.Scope,
                            pendingPlan.SnapshotDigest,
                            pendingPlan.Coverage,
                            resultFiles,
                            false);
                    source = current;
                    sourceReused = true;
                }
                else sourceReused = sourceWrite.Replayed;
            }
            else
            {
                // Even with nothing to write, the store's current source must still equal the
                // planned one; a newer revision written since planning ends the capture with a
                // conflict.
                var current = await ReadMatchingCurrentSourceAsync(actor, projectId, source, cancellationToken)
                    .ConfigureAwait(false);
                if (current is null)
                    return new(
                        "capture_write_conflict",
                        request.SessionId,
                        pendingPlan.Scope,
                        pendingPlan.SnapshotDigest,
                        pendingPlan.Coverage,
                        resultFiles,
                        false);
            }

            var evidence = file.Evidence;
            var evidenceReused = !file.EvidenceNeedsWrite;
            if (file.EvidenceNeedsWrite)
            {
                // Evidence is rebased on the source actually in use, which may be the store's copy
                // rather than the planned one, so its links and digest always agree with the
                // stored source.
                evidence = evidence with
                {
                    SourceId = source.SourceId,
                    SourceRevision = source.Revision,
                    Scope = source.Scope,
                    SourceFamilyId = source.SourceId,
                    Locator = source.Locator,
                    ContentDigest = source.ContentDigest,
                    CapturedAtUtc = source.CapturedAtUtc
                };
                // Evidence failures follow the same accept-if-identical rule as sources, matching
                // on revision, scope, source id, source revision and digest.
                var evidenceWrite = await WriteEvidenceAsync(actor, projectId, operationKey, evidence, cancellationToken)
                    .ConfigureAwait(false);
                if (!evidenceWrite.Ok)
                {
                    var current = await ReadMatchingCurrentEvidenceAsync(actor, projectId, evidence, cancellationToken)
                        .ConfigureAwait(false);
                    if (current is null)
                        return new(
                            "capture_write_conflict",
                            request.SessionId,
                            pendingPlan.Scope,
                            pendingPlan.SnapshotDigest,
                            pendingPlan.Coverage,
                            resultFiles,
                            false);
                    evidence = current;
                    evidenceReused = true;
                }
                else evidenceReused = evidenceWrite.Replayed;
            }
            else
            {
                // Unchanged evidence must still be the current record in the store with the
                // planned contents.
                var current = await ReadMatchingCurrentEvidenceAsync(actor, projectId, evidence, cancellationToken)
                    .ConfigureAwait(false);
                if (current is null)
                    return new(
                        "capture_write_conflict",
                        request.SessionId,
                        pendingPlan.Scope,
                        pendingPlan.SnapshotDigest,
                        pendingPlan.Coverage,
                        resultFiles,
                        false);
            }

            // Each written file reports the ids and revisions actually current, together with
            // whether they were reused or replayed.
            resultFiles.Add(new(
                file.Path,
                file.Status,
                file.ExclusionReason,
                source.SourceId,
                source.Revision,
                evidence.EvidenceId,
                evidence.Revision,
                sourceReused,
                evidenceReused));
        }

        // Ordinal sorting by path makes the stored response deterministic, regardless of plan
        // order.
        var result = new ProjectIntelligenceSourceCaptureResult(
            "accepted",
            request.SessionId,
            pendingPlan.Scope,
            pendingPlan.SnapshotDigest,
            pendingPlan.Coverage,
            resultFiles.OrderBy(item => item.Path, StringComparer.Ordinal).ToArray(),
            false);
        var responseJson = JsonSerializer.Serialize(result, JsonOptions);
        // If the response is too large, the receipt is not completed and remains pending.
        if (Encoding.UTF8.GetByteCount(responseJson) > 65_536)
            return Invalid("capture_result_too_large", request.SessionId);
        // Completing the operation receipt is the final commit point. A caller retry cannot distinguish a lost
        // response from "not started" until this receipt exists, so every expected same-operation outcome is
        // recorded and replayed verbatim from the authoritative database. The per-record writes above are
        // independent unless their own receipt was committed; an unexpected exception may leave the receipt
        // pending, in which case the request fails without exposing a success whose response may be lost.
        var completion = await CompleteReceiptAsync(actor.AccountId, projectId, operationKey, requestDigest, responseJson)
            .ConfigureAwait(false);
        // A null completion means no accepted receipt with this digest could be confirmed, so no
        // success is reported.
        return completion ?? Invalid("capture_receipt_unavailable", request.SessionId);
    }

    /// <summary>
    /// Maps the request to a workspace scope and root by one of two routes: the workflow fence when
    /// trustedWorkflowWorkspaceId is set, otherwise a session to workspace to environment to
    /// machine chain in which every row is filtered by account.
    /// </summary>
    private async Task<ProjectIntelligenceWorkspaceScopeResult> ResolveCaptureWorkspaceAsync(
        string accountId,
        string projectId,
        string sessionId,
        CancellationToken cancellationToken)
    {
        if (trustedWorkflowWorkspaceId is not null)
        {
            // The fence must match the exact account, project and workspace triple before any
            // lookup happens.
            if (!ProjectIntelligenceWorkflowWriteFence.Matches(accountId, projectId, trustedWorkflowWorkspaceId))
                return new("workflow_workspace_authority_required", null);
            // Workflow-internal capture is draft-only and carries an exact project/workspace pair. Unlike a
            // raw WorkspaceId, this fence does not authorize a mutable local workspace row for the later
            // draft->accepted repository mutation; the authenticated intent operation revalidates the
            // repository-owned remote execution environment and its broker-backed capabilities.
            var trusted = await ProjectIntelligenceWorkspaceScopeResolver.ResolveLocalWorkspaceAsync(
                contextFactory,
                runtimeOptions.HomeDir,
                accountId,
                projectId,
                trustedWorkflowWorkspaceId,
                cancellationToken).ConfigureAwait(false);
            return trusted ?? new("workspace_not_found", null);
        }
        // Each resolution opens its own context with no tracking, so the second call in a capture
        // sees rows committed since the first.
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var session = await context.Sessions.AsNoTracking().SingleOrDefaultAsync(
            row => row.Id == sessionId && row.AccountId == accountId,
            cancellationToken)
            .ConfigureAwait(false);
        // Archived sessions are treated as missing; an inactive session, another project, or a
        // missing workspace or environment id is a scope mismatch.
        if (session is null || session.Archived)
            return new("session_not_found", null);
        if (!session.Active || !string.Equals(session.ProjectId, projectId, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(session.WorkspaceId) || string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId))
            return new("session_scope_mismatch", null);
        // The workspace must be the session's own, in the same project and environment, and in
        // state "ready".
        var workspace = await context.Workspaces.AsNoTracking().SingleOrDefaultAsync(
            row => row.Id == session.WorkspaceId && row.AccountId == accountId && row.ProjectId == projectId &&
                row.ExecutionEnvironmentId == session.ExecutionEnvironmentId,
            cancellationToken)
            .ConfigureAwait(false);
        if (workspace is null || !string.Equals(workspace.State, "ready", StringComparison.Ordinal))
            return new("workspace_not_found", null);
        var environment = await context.ExecutionEnvironments.AsNoTracking().SingleOrDefaultAsync(
            row => row.Id == workspace.ExecutionEnvironmentId && row.AccountId == accountId,
            cancellationToken)
            .ConfigureAwait(false);
        // Only a running host environment with a machine id qualifies; every other case returns
        // "host_capture_unsupported".
        if (environment is null || !string.Equals(environment.Kind, "host", StringComparison.Ordinal) ||
            !string.Equals(environment.LifecycleState, "running", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(environment.MachineId))
            return new("host_capture_unsupported", null);
        var machine = await context.MachineMemberships.AsNoTracking().SingleOrDefaultAsync(
            row => row.Id == environment.MachineId && row.AccountId == accountId,
            cancellationToken)
            .ConfigureAwait(false);
        // The machine row must also match the local host according to the resolver before a scope
        // is produced.
        if (machine is null || !await ProjectIntelligenceWorkspaceScopeResolver.MatchesLocalHostAsync(
                runtimeOptions.HomeDir, machine, cancellationToken).ConfigureAwait(false))
            return new("host_capture_unsupported", null);
        // The read-only source surface can identify a trusted repository path, but durable mutation still
        // requires an explicit workflow or future remote intent. A direct HTTP caller must not be able to
        // make the daemon write mutable local state simply because it shares the host volume.
        return ProjectIntelligenceWorkspaceScopeResolver.Resolve(workspace, environment, machine, trustedLocalMachine: true);
    }

    /// <summary>
    /// Builds the plan in two passes: a factory pass without existing revisions yields the source
    /// ids, the current rows for those ids are loaded, and a second pass with those rows decides
    /// which sources need a new revision; only the second batch is used.
    /// </summary>
    private async Task<PendingCapturePlan?> CreatePlanAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string sessionId,
        ProjectIntelligenceSourceSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        ProjectIntelligenceSourceRevisionBatch sequential;
        try
        {
            // The factory is given the current time on each pass, so the timestamps come from the
            // second call, whose batch is the one kept.
            sequential = ProjectIntelligenceSourceRevisionCandidateFactory.Create(snapshot, DateTimeOffset.UtcNow, null);
        }
        catch (ArgumentException)
        {
            return null;
        }
        var selectedSourceIds = sequential.Candidates.Select(candidate => candidate.Revision.SourceId).ToArray();
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var existing = await LoadCurrentSourcesAsync(context, actor.AccountId, projectId, snapshot.Scope, selectedSourceIds, cancellationToken)
            .ConfigureAwait(false);
        // A null from the loader means an inconsistent, unreadable or oversized set of current
        // rows, and the caller reports "capture_plan_unavailable".
        if (existing is null)
            return null;
        ProjectIntelligenceSourceRevisionBatch batch;
        try
        {
            batch = ProjectIntelligenceSourceRevisionCandidateFactory.Create(snapshot, DateTimeOffset.UtcNow, existing);
        }
        catch (ArgumentException)
        {
            return null;
        }
        // Evidence ids are a hash of the source id, so a given source always maps to the same
        // evidence record across captures.
        var evidenceIds = batch.Candidates.Select(candidate => CreateEvidenceId(candidate.Revision.SourceId)).ToArray();
        var existingEvidence = await LoadCurrentEvidenceAsync(context, actor.AccountId, projectId, snapshot.Scope, evidenceIds, cancellationToken)
            .ConfigureAwait(false);
        if (existingEvidence is null)
            return null;
        var sourceByLocator = batch.Candidates.ToDictionary(item => item.Revision.Locator, StringComparer.Ordinal);
        var files = new List<PendingCaptureFile>(snapshot.Files.Count);
        foreach (var file in snapshot.Files)
        {
            // Candidates are matched by the "working-tree/" locator; a snapshot file without one
            // is recorded with null source and evidence.
            if (!sourceByLocator.TryGetValue("working-tree/" + file.Path, out var candidate))
            {
                files.Add(new(file.Path, file.Status, file.ExclusionReason, null, false, null, false));
                continue;
            }
            var source = candidate.Revision;
            var evidenceId = CreateEvidenceId(source.SourceId);
            existingEvidence.TryGetValue(evidenceId, out var existingEvidenceRevision);
            // Existing evidence is reused only if it already points at this exact source revision,
            // scope and content digest.
            var evidenceMatches = existingEvidenceRevision is not null &&
                existingEvidenceRevision.SourceId == source.SourceId &&
                existingEvidenceRevision.SourceRevision == source.Revision &&
                existingEvidenceRevision.Scope == source.Scope &&
                string.Equals(existingEvidenceRevision.ContentDigest, source.ContentDigest, StringComparison.OrdinalIgnoreCase);
            // Otherwise a new revision follows the current one: existing revision 3 yields
            // revision 4 with predecessor 3, no existing row yields revision 1 with predecessor
            // null, and checked arithmetic turns overflow into an exception.
            var evidence = evidenceMatches
                ? existingEvidenceRevision!
                : new ProjectIntelligenceEvidenceRevision(
                    evidenceId,
                    checked((existingEvidenceRevision?.Revision ?? 0) + 1),
                    existingEvidenceRevision?.Revision,
                    source.Scope,
                    source.SourceId,
                    source.Revision,
                    source.SourceId,
                    source.Locator,
                    source.ContentDigest,
                    "selected_file_source",
                    source.CapturedAtUtc);
            // SourceNeedsWrite comes from the factory's IsNewRevision flag, and EvidenceNeedsWrite
            // is set whenever the evidence did not match.
            files.Add(new(
                file.Path,
                file.Status,
                file.ExclusionReason,
                source,
                candidate.IsNewRevision,
                evidence,
                !evidenceMatches));
        }
        // The digest and coverage come from the batch, which is what CaptureAsync later compares
        // with the fresh snapshot's ContentDigest.
        return new(
            sessionId,
            snapshot.Scope,
            batch.SnapshotDigest,
            batch.Coverage,
            files);
    }

    /// <summary>
    /// Returns the current source revisions for the given ids, or null when any row is malformed,
    /// disagrees with its row metadata or has another scope, or when more than 32 rows exist.
    /// </summary>
    private static async Task<IReadOnlyList<ProjectIntelligenceSourceRevision>?> LoadCurrentSourcesAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceScope scope,
        IReadOnlyCollection<string> sourceIds,
        CancellationToken cancellationToken)
    {
        // An empty id set returns an empty list without querying.
        if (sourceIds.Count is 0)
            return [];
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ProjectId == projectId &&
                row.RecordKind == "source" && row.IsCurrent && sourceIds.Contains(row.RecordId))
            .Take(33)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count > MaxSelectedPaths)
            return null;
        var values = new List<ProjectIntelligenceSourceRevision>(rows.Count);
        foreach (var row in rows)
        {
            try
            {
                var value = JsonSerializer.Deserialize<ProjectIntelligenceSourceRevision>(row.PayloadJson, JsonOptions);
                // One bad row fails the whole load rather than being skipped, so a plan is never
                // built on a partial view of current sources.
                if (value is null || value.SourceId != row.RecordId || value.Revision != row.Revision || value.Scope != scope ||
                    !sourceIds.Contains(value.SourceId))
                    return null;
                values.Add(value);
            }
            catch (JsonException)
            {
                return null;
            }
        }
        return values;
    }

    /// <summary>
    /// Same contract as LoadCurrentSourcesAsync, keyed by evidence id; TryAdd also fails the load
    /// if two current rows decode to the same id.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, ProjectIntelligenceEvidenceRevision>?> LoadCurrentEvidenceAsync(
        CellDbContext context,
        string accountId,
        string projectId,
        ProjectIntelligenceScope scope,
        IReadOnlyCollection<string> evidenceIds,
        CancellationToken cancellationToken)
    {
        if (evidenceIds.Count is 0)
            return new Dictionary<string, ProjectIntelligenceEvidenceRevision>(StringComparer.Ordinal);
        var rows = await context.ProjectIntelligenceRevisions.AsNoTracking()
            .Where(row => row.AccountId == accountId && row.ProjectId == projectId &&
                row.RecordKind == "evidence" && row.IsCurrent && evidenceIds.Contains(row.RecordId))
            .Take(33)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);
        if (rows.Count > MaxSelectedPaths)
            return null;
        var values = new Dictionary<string, ProjectIntelligenceEvidenceRevision>(StringComparer.Ordinal);
        foreach (var row in rows)
        {
            try
            {
                var value = JsonSerializer.Deserialize<ProjectIntelligenceEvidenceRevision>(row.PayloadJson, JsonOptions);
                if (value is null || value.EvidenceId != row.RecordId || value.Revision != row.Revision || value.Scope != scope ||
                    !evidenceIds.Contains(value.EvidenceId) || !values.TryAdd(value.EvidenceId, value))
                    return null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
        return values;
    }

    private async Task<ProjectIntelligenceWriteResult>
        WriteSourceAsync(
            AuthorizedAccountContext actor,
            string projectId,
            string captureKey,
            ProjectIntelligenceSourceRevision source,
            CancellationToken cancellationToken)
    {
        // A missing predecessor becomes 0, so a first write is expressed as the transition from 0
        // to 1.
        var transition = new ProjectIntelligenceRevisionTransition(
            "source",
            source.SourceId,
            source.Scope,
            source.PredecessorRevision ?? 0,
            source.Revision);
        // The record key combines the operation key and source id, so a retry of the same
        // operation sends the same key for the same record.
        return await store.WriteAsync(
            actor,
            transition,
            JsonSerializer.SerializeToElement(source, JsonOptions),
            RecordIdempotencyKey("source", captureKey, source.SourceId),
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<ProjectIntelligenceWriteResult>
        WriteEvidenceAsync(
            AuthorizedAccountContext actor,
            string projectId,
            string captureKey,
            ProjectIntelligenceEvidenceRevision evidence,
            CancellationToken cancellationToken)
    {
        var transition = new ProjectIntelligenceRevisionTransition(
            "evidence",
            evidence.EvidenceId,
            evidence.Scope,
            evidence.PredecessorRevision ?? 0,
            evidence.Revision);
        return await store.WriteAsync(
            actor,
            transition,
            JsonSerializer.SerializeToElement(evidence, JsonOptions),
            RecordIdempotencyKey("evidence", captureKey, evidence.EvidenceId),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the store's current source only when it equals the expected revision, scope, locator
    /// and digest; a missing record, a different value or unreadable JSON all give null.
    /// </summary>
    private async Task<ProjectIntelligenceSourceRevision?> ReadMatchingCurrentSourceAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceSourceRevision expected,
        CancellationToken cancellationToken)
    {
        var current = await store.GetAsync(actor, projectId, "source", expected.SourceId, cancellationToken)
            .ConfigureAwait(false);
        if (current is null)
            return null;
        try
        {
            var value = JsonSerializer.Deserialize<ProjectIntelligenceSourceRevision>(current.Payload, JsonOptions);
            return value is not null && value.Revision == expected.Revision && value.Scope == expected.Scope &&
                value.Locator == expected.Locator && string.Equals(value.ContentDigest, expected.ContentDigest, StringComparison.OrdinalIgnoreCase)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Evidence counterpart of ReadMatchingCurrentSourceAsync, comparing revision, scope, source
    /// id, source revision and digest.
    /// </summary>
    private async Task<ProjectIntelligenceEvidenceRevision?> ReadMatchingCurrentEvidenceAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceEvidenceRevision expected,
        CancellationToken cancellationToken)
    {
        var current = await store.GetAsync(actor, projectId, "evidence", expected.EvidenceId, cancellationToken)
            .ConfigureAwait(false);
        if (current is null)
            return null;
        try
        {
            var value = JsonSerializer.Deserialize<ProjectIntelligenceEvidenceRevision>(current.Payload, JsonOptions);
            return value is not null && value.Revision == expected.Revision && value.Scope == expected.Scope &&
                value.SourceId == expected.SourceId && value.SourceRevision == expected.SourceRevision &&
                string.Equals(value.ContentDigest, expected.ContentDigest, StringComparison.OrdinalIgnoreCase)
                ? value
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Error results carry only a code and session id, with a null session turned into an empty
    /// string and Replayed false.
    /// </summary>
    private static ProjectIntelligenceSourceCaptureResult Invalid(string code, string? sessionId = null) => new(
        code,
        sessionId ?? string.Empty,
        null,
        null,
        null,
        null,
        false);

    /// <summary>
    /// Builds the accepted result the plan would produce, in plan order with both reuse flags
    /// false; CaptureAsync uses it only to bound the response size before reserving.
    /// </summary>
    private static ProjectIntelligenceSourceCaptureResult PreviewResult(PendingCapturePlan plan)
    {
        return new ProjectIntelligenceSourceCaptureResult(
            "accepted",
            plan.SessionId,
            plan.Scope,
            plan.SnapshotDigest,
            plan.Coverage,
            plan.Files.Select(file => new ProjectIntelligenceSourceCaptureFileResult(
                    file.Path,
                    file.Status,
                    file.ExclusionReason,
                    file.Source?.SourceId,
                    file.Source?.Revision,
                    file.Evidence?.EvidenceId,
                    file.Evidence?.Revision,
                    false,
                    false))
                .ToArray(),
            false);
    }

    /// <summary>
    /// Replays a stored accepted result with Replayed set to true; a blank or unreadable ResultJson
    /// yields "capture_receipt_invalid".
    /// </summary>
    private static ProjectIntelligenceSourceCaptureResult DeserializeAcceptedResult(
        CellProjectIntelligenceIdempotencyReceipt receipt,
        string? sessionId)
    {
        if (string.IsNullOrWhiteSpace(receipt.ResultJson))
            return Invalid("capture_receipt_invalid", sessionId);
        try
        {
            var value = JsonSerializer.Deserialize<ProjectIntelligenceSourceCaptureResult>(receipt.ResultJson, JsonOptions)
                ?? Invalid("capture_receipt_invalid", sessionId);
            // The flag is set on whatever the try block produced, including the fallback when the
            // stored JSON is the literal null.
            return value with { Replayed = true };
        }
        catch (JsonException)
        {
            return Invalid("capture_receipt_invalid", sessionId);
        }
    }

    /// <summary>
    /// Only a receipt still in "capture_pending" holds a plan; an accepted receipt or bad JSON
    /// returns null.
    /// </summary>
    private static PendingCapturePlan? DeserializePendingPlan(CellProjectIntelligenceIdempotencyReceipt receipt, string sessionId)
    {
        if (receipt.Status != "capture_pending" || string.IsNullOrWhiteSpace(receipt.ResultJson))
            return null;
        try
        {
            return JsonSerializer.Deserialize<PendingCapturePlan>(receipt.ResultJson, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Uses a fresh context on each call so it reads the currently committed receipt for account,
    /// project and hashed key.
    /// </summary>
    private async Task<CellProjectIntelligenceIdempotencyReceipt?> FindReceiptAsync(
        string accountId,
        string projectId,
        string operationKey,
        CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        return await context.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.ProjectId == projectId && row.IdempotencyKey == operationKey,
            cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reserves the operation by inserting a pending receipt that carries the plan, then returns
    /// whatever row is committed for the key: this request's row, an identical request's row or a
    /// conflicting one.
    /// </summary>
    private async Task<CellProjectIntelligenceIdempotencyReceipt?> ReservePendingReceiptAsync(
        string accountId,
        string projectId,
        string operationKey,
        string requestDigest,
        PendingCapturePlan plan,
        CancellationToken cancellationToken)
    {
        var resultJson = JsonSerializer.Serialize(plan, JsonOptions);
        // An oversized plan returns null before any insert, which CaptureAsync reports as
        // "capture_receipt_unavailable".
        if (Encoding.UTF8.GetByteCount(resultJson) > MaxReceiptJsonBytes)
            return null;
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // Receipt timestamps are Unix milliseconds.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        context.ProjectIntelligenceIdempotencyReceipts.Add(new CellProjectIntelligenceIdempotencyReceipt
        {
            Id = $"piop_{Guid.NewGuid():N}",
            AccountId = accountId,
            ProjectId = projectId,
            IdempotencyKey = operationKey,
            RequestDigest = requestDigest,
            Status = "capture_pending",
            ResultJson = resultJson,
            CreatedAt = now,
            UpdatedAt = now
        });
        try
        {
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (DbUpdateException) when (!cancellationToken.IsCancellationRequested)
        {
            // The unique operation receipt is the cross-pod compare-and-reserve authority. Any committed
            // exact-request or conflicting transaction wins; never fall back to a separate non-atomic claim.
        }
        // Cancellation during the insert is not swallowed; any other update failure falls through
        // to this read, which decides the outcome.
        return await FindReceiptAsync(accountId, projectId, operationKey, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ProjectIntelligenceSourceCaptureResult?> CompleteReceiptAsync(
        string accountId,
        string projectId,
        string operationKey,
        string requestDigest,
        string resultJson)
    {
        // The 15-second limit bounds completion on its own, independently of the caller's token.
        using var completionTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var completionToken = completionTimeout.Token;
        await using var context = await contextFactory.CreateDbContextAsync(completionToken).ConfigureAwait(false);
        var receipt = await context.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(
            row => row.AccountId == accountId && row.ProjectId == projectId && row.IdempotencyKey == operationKey,
            completionToken).ConfigureAwait(false);
        // A missing receipt or one with another request's digest yields null, never a success.
        if (receipt is null || receipt.RequestDigest != requestDigest)
            return null;
        // A receipt already accepted, for example by a concurrent identical request, is replayed
        // rather than overwritten.
        if (receipt.Status == "accepted")
            return DeserializeAcceptedResult(receipt, sessionId: string.Empty);
        // Clamping keeps UpdatedAt from falling below CreatedAt when this clock runs behind the
        // one that created the row.
        var now = Math.Max(receipt.CreatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Complete with a bounded, fail-closed conditional update: only the recorded pending request for
        // both account and project can become the accepted result. If the update did not apply, replay only
        // the same committed request digest; never synthesize a success without a committed receipt row.
        var updated = await context.ProjectIntelligenceIdempotencyReceipts.Where(row =>
                row.AccountId == accountId && row.ProjectId == projectId && row.IdempotencyKey == operationKey &&
                row.RequestDigest == requestDigest && row.Status == "capture_pending")
            .ExecuteUpdateAsync(
                setters => setters
                    .SetProperty(row => row.Status, "accepted")
                    .SetProperty(row => row.ResultJson, resultJson)
                    .SetProperty(row => row.UpdatedAt, now),
                completionToken)
            .ConfigureAwait(false);
        // Exactly one updated row means this call committed the result; it is returned as built,
        // with Replayed false.
        if (updated == 1)
            return JsonSerializer.Deserialize<ProjectIntelligenceSourceCaptureResult>(resultJson, JsonOptions);
        // No row updated: success is returned only if a re-read shows an accepted receipt with the
        // same digest.
        var committed = await FindReceiptAsync(accountId, projectId, operationKey, completionToken).ConfigureAwait(false);
        return committed?.RequestDigest == requestDigest && committed.Status == "accepted"
            ? DeserializeAcceptedResult(committed, sessionId: string.Empty)
            : null;
    }

    /// <summary>
    /// Rejects blank, over-512-character, rooted, slash-led or drive-letter paths, converts
    /// backslashes to slashes, and rejects empty, "." or ".." segments; the result is a sorted,
    /// de-duplicated set such as "src\\a.cs" becoming "src/a.cs", while "src//a.cs" and "./a"
    /// throw.
    /// </summary>
    private static string[] NormalizeSelectedPaths(IReadOnlyList<string> selectedPaths)
    {
        var ordered = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var path in selectedPaths)
        {
            if (string.IsNullOrWhiteSpace(path) || path.Length > MaxSelectedPathLength ||
                Path.IsPathRooted(path) || path.StartsWith('\\') || path.StartsWith('/') ||
                path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':')
                throw new ArgumentException("Selected paths must be short, repository-relative paths.", nameof(selectedPaths));
            var normalized = path.Replace('\\', '/');
            if (normalized.Length == 0 || normalized.Split('/').Any(segment => segment is "" or "." or ".."))
                throw new ArgumentException("Selected paths must be normalized repository-relative paths.", nameof(selectedPaths));
            ordered.Add(normalized);
        }
        return ordered.ToArray();
    }

    /// <summary>
    /// Hashing gives a fixed-length key with a constant prefix whatever the caller's key text is.
    /// </summary>
    private static string OperationIdempotencyKey(string value) =>
        "pi-capture-op-" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>
    /// Newline separators and a length prefix on each path keep boundaries unambiguous: path "ab"
    /// contributes "2:ab" plus a newline, so distinct path lists cannot concatenate to the same
    /// text.
    /// </summary>
    private static string RequestDigest(
        string accountId,
        string projectId,
        string sessionId,
        IReadOnlyList<string> selectedPaths)
    {
        var builder = new StringBuilder();
        builder.Append(accountId).Append('\n').Append(projectId).Append('\n').Append(sessionId).Append('\n');
        foreach (var path in selectedPaths)
            builder.Append(path.Length).Append(':').Append(path).Append('\n');
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static string CreateEvidenceId(string sourceId) =>
        "evi_capture_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sourceId)));

    // Bound to the complete logical capture request so a response loss never pairs one request's
    // source with a different request's evidence.
    private static string RecordIdempotencyKey(string kind, string captureKey, string recordId)
    {
        // The newline separates the two parts, so a different split of the same characters gives a
        // different hash.
        var value = Encoding.UTF8.GetBytes(captureKey + "\n" + recordId);
        return "pi-capture-" + kind + "-" + Convert.ToHexStringLower(SHA256.HashData(value));
    }

    /// <summary>
    /// One planned file; null Source or Evidence marks a file with no records, and each NeedsWrite
    /// flag says whether the store must receive a new revision.
    /// </summary>
    private sealed record PendingCaptureFile(
        string Path,
        string Status,
        string? ExclusionReason,
        ProjectIntelligenceSourceRevision? Source,
        bool SourceNeedsWrite,
        ProjectIntelligenceEvidenceRevision? Evidence,
        bool EvidenceNeedsWrite);

    /// <summary>
    /// Serialized into the pending receipt's ResultJson, so a retry of the same operation resumes
    /// from exactly this plan.
    /// </summary>
    private sealed record PendingCapturePlan(
        string SessionId,
        ProjectIntelligenceScope Scope,
        string SnapshotDigest,
        ProjectIntelligenceSourceCoverage Coverage,
        IReadOnlyList<PendingCaptureFile> Files);
}
