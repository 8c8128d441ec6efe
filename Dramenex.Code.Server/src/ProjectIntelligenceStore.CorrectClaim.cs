/*
 * Records a user's correction of a stored project-intelligence claim. The old claim gets a
 * superseded revision, and a new active claim is backed by a source and evidence built from the
 * client's message. The method validates input and checks project ownership. Inside a transaction
 * under an account lock it consults an idempotency receipt, then checks the expected revision
 * against the current claim row. Graph and reference validation run before and after the staged
 * writes, then one outbox event is staged per written row. The outcome is stored as a receipt so a
 * repeated request with the same key replays it.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Persists graph-ready revisions with account/project scope and a durable single current record.</summary>
internal sealed partial class ProjectIntelligenceStore
{
    /// <summary>
    /// Returns a result object for every validation, ownership, idempotency and revision failure,
    /// and only throws for the null arguments and whatever the authorization demands do. Database
    /// update failures are handed to the race-resolution helper instead of escaping.
    /// </summary>
    public async Task<ProjectIntelligenceClaimCorrectionResult> CorrectClaimAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string claimId,
        ProjectIntelligenceClaimCorrectionRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        // Permission and project-resource demands run before any input is inspected.
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));
        // A caller that is not a client principal gets a failure result, not an exception,
        // carrying back the revision it asked for.
        if (!actor.IsClient)
        {
            return CorrectionFailure("client_principal_required", request.ExpectedRevision);
        }

        // Every field is checked and all issues are collected, so one invalid response lists every
        // problem rather than only the first.
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (string.IsNullOrWhiteSpace(projectId) || projectId.Length > 200)
        {
            AddIssue(issues, "invalid_project_id", "projectId", "A valid project ID is required.");
        }
        if (string.IsNullOrWhiteSpace(claimId) || claimId.Length > 200)
        {
            AddIssue(issues, "invalid_claim_id", "claimId", "A claim ID of 1 to 200 characters is required.");
        }
        if (string.IsNullOrWhiteSpace(actor.AccountId))
        {
            AddIssue(issues, "account_required", "accountId", "An authorized account context is required.");
        }
        if (string.IsNullOrWhiteSpace(actor.PrincipalId) || actor.PrincipalId.Length > 200)
        {
            AddIssue(issues, "principal_required", "principalId", "A valid client principal is required to record correction authorship.");
        }
        // New revisions in this store start at 1, so zero or a negative value can never match a
        // current claim.
        if (request.ExpectedRevision < 1)
        {
            AddIssue(issues, "invalid_expected_revision", "expectedRevision", "A correction must name the current positive claim revision.");
        }
        if (string.IsNullOrWhiteSpace(request.Predicate) || request.Predicate.Length > MaxCorrectionFieldLength)
        {
            AddIssue(issues, "invalid_predicate", "predicate", $"A predicate of 1 to {MaxCorrectionFieldLength} characters is required.");
        }
        if (string.IsNullOrWhiteSpace(request.Value) || request.Value.Length > MaxCorrectionFieldLength)
        {
            AddIssue(issues, "invalid_value", "value", $"A corrected value of 1 to {MaxCorrectionFieldLength} characters is required.");
        }
        if (string.IsNullOrWhiteSpace(request.UserMessageId) || request.UserMessageId.Length > 200)
        {
            AddIssue(issues, "invalid_user_message_id", "userMessageId", "A client-submitted user-message ID of 1 to 200 characters is required.");
        }
        // The message limit counts UTF-8 bytes, not characters, so a message of multibyte
        // characters reaches the limit with fewer characters than its byte count.
        if (string.IsNullOrWhiteSpace(request.UserMessage) || Encoding.UTF8.GetByteCount(request.UserMessage) > MaxCorrectionMessageBytes)
        {
            AddIssue(issues, "invalid_user_message", "userMessage", $"A client-submitted correction message of 1 to {MaxCorrectionMessageBytes} UTF-8 bytes is required.");
        }
        if (string.IsNullOrWhiteSpace(request.IdempotencyKey) || request.IdempotencyKey.Length > 200)
        {
            AddIssue(issues, "invalid_idempotency_key", "idempotencyKey", "An idempotency key of 1 to 200 characters is required.");
        }
        if (issues.Count > 0)
        {
            return CorrectionInvalid(request.ExpectedRevision, issues);
        }

        // The digest covers the project, claim and request, and is computed once before any
        // database work. A reused idempotency key with a different body is told apart from a true
        // retry by this digest.
        var requestDigest = DigestCorrection(projectId, claimId, request);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Ownership is checked by account and project ID together, so a missing project and
            // one owned by another account both produce the same project_not_found result.
            var ownsProject = await context.Projects.AsNoTracking().AnyAsync(
                project => project.AccountId == actor.AccountId && project.Id == projectId,
                cancellationToken).ConfigureAwait(false);
            if (!ownsProject)
            {
                return CorrectionFailure("project_not_found", request.ExpectedRevision);
            }

            // The account lock is taken inside the transaction before the receipt lookup, so the
            // lookup, the revision check and the writes below all run while it is held.
            await using var transaction = await context.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            await DomainEventOutbox.AcquireAccountLockAsync(
                context,
                actor.AccountId,
                cancellationToken).ConfigureAwait(false);
            // A receipt is unique per account, project and idempotency key; any stored outcome,
            // including a stale-revision failure, counts as a prior attempt.
            var existing = await context.ProjectIntelligenceIdempotencyReceipts.AsNoTracking().SingleOrDefaultAsync(
                receipt => receipt.AccountId == actor.AccountId
                    && receipt.ProjectId == projectId
                    && receipt.IdempotencyKey == request.IdempotencyKey,
                cancellationToken).ConfigureAwait(false);
            if (existing is not null)
            {
                if (!string.Equals(existing.RequestDigest, requestDigest, StringComparison.Ordinal))
                {
                    // Same key but a different digest is rejected, reporting the claim's current
                    // revision so the client can rebuild its request. The revision is 0 when the
                    // claim no longer exists.
                    var currentRevision = await CurrentClaimRevisionAsync(
                        context,
                        actor.AccountId,
                        projectId,
                        claimId,
                        cancellationToken).ConfigureAwait(false);
                    return CorrectionFailure("idempotency_key_reused", currentRevision ?? 0);
                }
                // Same key and same digest replays the stored outcome without repeating any write.
                return await ReplayCorrectionAsync(context, existing, cancellationToken).ConfigureAwait(false);
            }

            var current = await CurrentClaimRowAsync(context, actor.AccountId, projectId, claimId, cancellationToken).ConfigureAwait(false);
            if (current is null)
            {
                // No current row for this claim in this account and project yields
                // record_not_found with revision 0.
                return CorrectionFailure("record_not_found", 0);
            }
            var predecessorRevision = current.Revision;
            // Optimistic concurrency check, for example expected 2 while the current row is at 3
            // returns revision_conflict carrying 3.
            if (predecessorRevision != request.ExpectedRevision)
            {
                var staleFailure = CorrectionFailure("revision_conflict", predecessorRevision);
                try
                {
                    // The conflict is stored as a receipt and committed, so a retry with the same
                    // key and body replays this same conflict rather than being judged again
                    // against a newer revision.
                    await SaveCorrectionReceiptAsync(
                        context, actor.AccountId, projectId, request.IdempotencyKey,
                        requestDigest, staleFailure, cancellationToken).ConfigureAwait(false);
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    return staleFailure;
                }
                catch (DbUpdateException)
                {
                    // A failed receipt save is rolled back and the tracker cleared so stale
                    // entities are not reused. Race resolution runs with its own arguments, and if
                    // it finds nothing the conflict result is returned unsaved.
                    await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                    context.ChangeTracker.Clear();
                    var race = await ResolveCorrectionRaceAsync(
                        actor.AccountId,
                        projectId,
                        claimId,
                        request,
                        requestDigest,
                        cancellationToken).ConfigureAwait(false);
                    return race ?? staleFailure;
                }
            }

            ProjectIntelligenceClaimRevision predecessor;
            ProjectIntelligenceScope predecessorScope;
            try
            {
                // Both the stored payload and the stored scope are parsed, so a malformed row
                // becomes a validation result instead of an exception.
                predecessor = Deserialize<ProjectIntelligenceClaimRevision>(current.PayloadJson);
                predecessorScope = Deserialize<ProjectIntelligenceScope>(current.ScopeJson);
            }
            catch (Exception exception) when (exception is JsonException or InvalidDataException)
            {
                return CorrectionInvalid(predecessorRevision, [new ProjectIntelligenceValidationIssue(
                    "invalid_current_claim", "claim", "The current claim or its scope is malformed.")]);
            }
            // The parsed payload must agree with its row and this request: same claim ID and
            // revision, a payload scope equal to the stored scope, and a scope naming this account
            // and project.
            if (predecessor.ClaimId != claimId
                || predecessor.Revision != predecessorRevision
                || predecessor.Scope != predecessorScope
                || !string.Equals(predecessorScope.AccountId, actor.AccountId, StringComparison.Ordinal)
                || !string.Equals(predecessorScope.ProjectId, projectId, StringComparison.Ordinal))
            {
                return CorrectionInvalid(predecessorRevision, [new ProjectIntelligenceValidationIssue(
                    "current_claim_scope_mismatch", "claim/scope", "The current claim identity and exact scope must match this authorized project.")]);
            }
            // Only claims in the active or candidate lifecycle can be corrected; superseded or any
            // other lifecycle is refused.
            if (predecessor.Lifecycle is not "active" and not "candidate")
            {
                return CorrectionFailure("claim_not_correctable", predecessorRevision);
            }
            // The superseded copy takes predecessorRevision + 1, so long.MaxValue is refused here
            // instead of overflowing.
            if (predecessorRevision == long.MaxValue)
            {
                return CorrectionInvalid(predecessorRevision, [new ProjectIntelligenceValidationIssue(
                    "revision_exhausted", "expectedRevision", "The predecessor claim cannot advance to another revision.")]);
            }

            // One timestamp is shared by all new revisions and their events. The source, evidence
            // and corrected claim get fresh random IDs with fixed prefixes.
            var observedAt = DateTimeOffset.UtcNow;
            var sourceId = "src_msg_" + Guid.NewGuid().ToString("N");
            var evidenceId = "evi_msg_" + Guid.NewGuid().ToString("N");
            var correctedClaimId = "claim_corrected_" + Guid.NewGuid().ToString("N");
            var sourceKey = "client-submitted-user-message:" + request.UserMessageId;
            // The content hash is "sha256:" followed by the lowercase hex SHA-256 of the message's
            // UTF-8 bytes, and the source and evidence both carry it.
            var contentHash = "sha256:" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(request.UserMessage))).ToLowerInvariant();
            // The source starts at revision 1 with no predecessor and inherits the corrected
            // claim's exact scope.
            var source = new ProjectIntelligenceSourceRevision(
                sourceId,
                1,
                null,
                predecessorScope,
                "user_message",
                contentHash,
                sourceKey,
                observedAt);
            // The evidence points at the source's revision 1 and uses the client's message ID as
            // its locator.
            var evidence = new ProjectIntelligenceEvidenceRevision(
                evidenceId,
                1,
                null,
                predecessorScope,
                sourceId,
                1,
                request.UserMessageId,
                sourceKey,
                contentHash,
                CorrectionEvidenceClass,
                observedAt);
            // The old claim is copied forward rather than edited: current revision 3 becomes
            // revision 4 with predecessor 3 and lifecycle superseded.
            var supersededPredecessor = predecessor with
            {
                Revision = predecessorRevision + 1,
                PredecessorRevision = predecessorRevision,
                Lifecycle = "superseded",
            };
            // The corrected claim is a new record at revision 1, active and asserted by the user.
            // It is supported by the new evidence and supersedes the old claim at its superseded
            // revision, for example (claimId, 4).
            var correctedClaim = new ProjectIntelligenceClaimRevision(
                correctedClaimId,
                1,
                null,
                predecessorScope,
                request.Predicate,
                request.Value,
                "user_assertion",
                "active",
                CorrectionEvidenceClass,
                [new ProjectIntelligenceEvidenceLink(evidenceId, evidence.Revision, "supports")],
                new ProjectIntelligenceClaimSupersessionReference(claimId, supersededPredecessor.Revision));

            // Each new record is validated in memory against the records it depends on: the source
            // alone, the evidence with the source, the claim with the evidence.
            var graphIssues = ProjectIntelligenceValidation.Validate(source).Issues.ToList();
            graphIssues.AddRange(ProjectIntelligenceValidation.Validate(evidence, [source]).Issues);
            graphIssues.AddRange(ProjectIntelligenceValidation.Validate(correctedClaim, [evidence]).Issues);
            if (graphIssues.Count > 0)
            {
                return CorrectionInvalid(predecessorRevision, graphIssues);
            }

            List<ProjectIntelligenceValidationIssue> statedIssues;
            try
            {
                // The superseded copy's references are checked against stored data before anything
                // is written, using the old revision as its predecessor.
                statedIssues = (await ValidateReferencesAsync(
                    context,
                    actor.AccountId,
                    projectId,
                    new ParsedRevision(
                        claimId,
                        supersededPredecessor.Revision,
                        predecessorRevision,
                        predecessorScope,
                        supersededPredecessor,
                        []),
                    cancellationToken).ConfigureAwait(false)).ToList();
            }
            catch (NullReferenceException)
            {
                statedIssues = [new ProjectIntelligenceValidationIssue(
                    "invalid_current_claim", "claim", "The predecessor claim contains a missing nested value.")];
            }
            if (statedIssues.Count != 0)
            {
                return CorrectionInvalid(predecessorRevision, statedIssues);
            }

            // Every new row stores the same serialized scope, which is the predecessor's scope.
            var sourceJson = JsonSerializer.Serialize(predecessorScope, JsonOptions);
            var sourceRow = CorrectionRevisionRow(
                actor,
                projectId,
                "source",
                sourceId,
                source.Revision,
                source.PredecessorRevision,
                sourceJson,
                source,
                request.IdempotencyKey,
                observedAt);
            var evidenceRow = CorrectionRevisionRow(
                actor,
                projectId,
                "evidence",
                evidenceId,
                evidence.Revision,
                evidence.PredecessorRevision,
                sourceJson,
                evidence,
                request.IdempotencyKey,
                observedAt);
            // The source and evidence are saved first, which lets the later reference check of the
            // corrected claim find the evidence in the database.
            context.ProjectIntelligenceRevisions.AddRange(sourceRow, evidenceRow);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            // The old row's current flag is cleared and saved on its own before the superseded
            // revision is added, so these writes reach the database in that order.
            current.IsCurrent = false;
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            var supersededRow = CorrectionRevisionRow(
                actor,
                projectId,
                "claim",
                claimId,
                supersededPredecessor.Revision,
                supersededPredecessor.PredecessorRevision,
                sourceJson,
                supersededPredecessor,
                request.IdempotencyKey,
                observedAt);
            context.ProjectIntelligenceRevisions.Add(supersededRow);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);

            List<ProjectIntelligenceValidationIssue> storedIssues;
            try
            {
                // The corrected claim is validated against the rows just written. On any issue the
                // whole transaction is rolled back, so none of the earlier saves persist.
                storedIssues = (await ValidateReferencesAsync(
                    context,
                    actor.AccountId,
                    projectId,
                    new ParsedRevision(
                        correctedClaimId,
                        correctedClaim.Revision,
                        null,
                        predecessorScope,
                        correctedClaim,
                        []),
                    cancellationToken).ConfigureAwait(false)).ToList();
            }
            catch (NullReferenceException)
            {
                storedIssues = [new ProjectIntelligenceValidationIssue(
                    "invalid_current_claim", "claim", "The predecessor claim contains a missing nested value.")];
            }
            if (storedIssues.Count != 0)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                context.ChangeTracker.Clear();
                return CorrectionInvalid(predecessorRevision, storedIssues);
            }

            var correctedRow = CorrectionRevisionRow(
                actor,
                projectId,
                "claim",
                correctedClaimId,
                correctedClaim.Revision,
                correctedClaim.PredecessorRevision,
                sourceJson,
                correctedClaim,
                request.IdempotencyKey,
                observedAt);
            // The shared scope JSON is measured in UTF-8 bytes against the correction field limit.
            var correctedRowBytes = Encoding.UTF8.GetByteCount(sourceJson);
            if (correctedRowBytes > MaxCorrectionFieldLength)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                context.ChangeTracker.Clear();
                return CorrectionInvalid(predecessorRevision, [new ProjectIntelligenceValidationIssue(
                    "scope_too_large", "scope", "The serialized exact scope exceeds the storage limit.")]);
            }
            // Each of the four rows must keep its payload within 65536 UTF-8 bytes, or the
            // transaction is rolled back.
            if (new[] { sourceRow, evidenceRow, supersededRow, correctedRow }.Any(row => Encoding.UTF8.GetByteCount(row.PayloadJson) > 65536))
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                context.ChangeTracker.Clear();
                return CorrectionInvalid(predecessorRevision, [new ProjectIntelligenceValidationIssue(
                    "payload_too_large", "claim", "A correction revision exceeds the durable payload limit.")]);
            }
            // The corrected row is added only after the size checks, and is written by the final
            // save together with the receipt and the staged events.
            context.ProjectIntelligenceRevisions.Add(correctedRow);
            var storedRows = new[] { sourceRow, evidenceRow, supersededRow, correctedRow };

            // Four events are staged, one per row, in the order source, evidence, superseded
            // claim, corrected claim. Each is keyed by the request key plus record kind and ID, so
            // a repeated staging maps to the same event key.
            var stagedEvents = new List<CellDomainEvent>(storedRows.Length);
            foreach (var row in storedRows)
            {
                var eventRef = CorrectionEventKey(request.IdempotencyKey, row.RecordKind, row.RecordId);
                stagedEvents.Add(await DomainEventOutbox.StageAsync(
                    context,
                    new DomainEventStageRequest(
                        actor.AccountId,
                        RevisionEventType,
                        row.RecordKind,
                        row.RecordId,
                        Producer,
                        JsonSerializer.Serialize(
                            new
                            {
                                projectId,
                                recordKind = row.RecordKind,
                                recordId = row.RecordId,
                                revision = row.Revision,
                                predecessorRevision = row.PredecessorRevision,
                                source = "claim_correction",
                            },
                            JsonOptions),
                        request.IdempotencyKey,
                        IdempotencyKey: eventRef,
                        OccurredAt: observedAt.ToUnixTimeMilliseconds()),
                    cancellationToken).ConfigureAwait(false));
            }

            // The primary event ID is the last staged one, the corrected claim's. All four IDs are
            // returned in staging order, and the correction is labeled client-submitted and
            // unverified.
            var result = new ProjectIntelligenceClaimCorrectionResult(
                true,
                "accepted",
                correctedClaim.Revision,
                false,
                stagedEvents[^1].Id,
                stagedEvents.Select(item => item.Id).ToArray(),
                sourceId,
                source.Revision,
                evidenceId,
                evidence.Revision,
                claimId,
                supersededPredecessor.Revision,
                correctedClaimId,
                "client_submitted_unverified",
                Map(correctedRow),
                null);
            // The receipt is written in the same transaction as the rows and events, so a later
            // request with this key replays exactly this accepted result.
            await SaveCorrectionReceiptAsync(
                context, actor.AccountId, projectId, request.IdempotencyKey,
                requestDigest, result, cancellationToken).ConfigureAwait(false);
            await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
        catch (DbUpdateException)
        {
            // Database failures anywhere in the transactional path, such as a concurrent write
            // under the same key, are handed to a helper. It either resolves the race from stored
            // state or retries the correction.
            return await ResolveCorrectionRaceOrRetryAsync(
                actor.AccountId, projectId, claimId, request, requestDigest, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (DbException)
        {
            return await ResolveCorrectionRaceOrRetryAsync(
                actor.AccountId, projectId, claimId, request, requestDigest, cancellationToken)
                .ConfigureAwait(false);
        }
    }
}
