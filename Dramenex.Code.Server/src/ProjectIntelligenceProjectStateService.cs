/*
 * Reads and writes a project's durable intelligence state through ProjectIntelligenceStore: its
 * metadata, releases, links between releases and work items, and the starter phase policy. Every
 * public method checks the actor's permission and project resource before touching data. Writes
 * are optimistic: each passes an expected revision and moves a record from N to N+1, returning
 * revision_conflict or validation_failed results rather than throwing. After a metadata write
 * succeeds, ReconcilePhasePolicyAsync seeds deterministic source, evidence, decision and rule
 * records for the phase, and on a phase change it retires the prior phase's untouched starter
 * records. Reads check that each stored payload's id and scope match the requested account and
 * project, and throw InvalidDataException when they do not.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text;

namespace Dramenex.Code.Server;

/// <summary>
/// Server-side composition over the shared durable recorder. No caller-supplied file path
/// participates in persistence; every method first checks the account/project boundary.
/// </summary>
internal sealed partial class ProjectIntelligenceProjectStateService(
    ProjectIntelligenceStore store,
    IDbContextFactory<CellDbContext> contextFactory,
    BundledLocalDataStore localData)
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reads. The same options are
    /// used for every serialize and deserialize here, so stored payloads round-trip through one
    /// naming scheme.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps how many of the newest metadata revisions GetPhaseHistoryAsync loads. StableRecordId
    /// also uses it as the longest accepted idempotency key length.
    /// </summary>
    private const int MaxVisibleHistory = 200;

    /// <summary>
    /// Builds a read-only snapshot of the project's state. Returns null when any of the three store
    /// listings returns null, so callers never see a partial snapshot. Throws InvalidDataException
    /// when a stored payload's id or scope disagrees with its row.
    /// </summary>
    public async Task<ProjectIntelligenceProjectStateSnapshot?> GetAsync(
        AuthorizedAccountContext actor,
        string projectId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        // The permission check runs first, then the account-scoped project resource check, and
        // both run before any store read.
        actor.Demand("projects.read");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));

        // The three listings start together and are awaited with WhenAll. Metadata asks for one
        // row because this code writes metadata only under the id "project". Releases and
        // relations are capped at 500 rows each.
        var metadataRowsTask = store.ListAsync(actor, projectId, "project_metadata", 1, cancellationToken);
        var releaseRowsTask = store.ListAsync(actor, projectId, "release", 500, cancellationToken);
        var relationRowsTask = store.ListAsync(actor, projectId, "release_relation", 500, cancellationToken);
        await Task.WhenAll(metadataRowsTask, releaseRowsTask, relationRowsTask);
        // Awaiting the finished tasks again only unwraps their results, since WhenAll has already
        // surfaced any fault.
        var metadataRows = await metadataRowsTask;
        var releaseRows = await releaseRowsTask;
        var relationRows = await relationRowsTask;
        if (metadataRows == null || releaseRows == null || relationRows == null)
        {
            return null;
        }

        // With a limit of 1 passed above, at most one row is expected; SingleOrDefault throws if
        // two come back.
        var metadataRow = metadataRows.SingleOrDefault();
        var metadata = metadataRow == null
            ? null
            : Deserialize<ProjectIntelligenceProjectMetadata>(metadataRow.Payload);
        // A payload that fails to parse, carries another record id, or belongs to another account
        // or project is treated as corrupt data, not as a missing record.
        if (metadataRow != null && (metadata == null
            || metadata.ProjectMetadataId != metadataRow.RecordId
            || !IsRequestedScope(metadata.Scope, actor.AccountId, projectId)))
            throw new InvalidDataException("The stored project metadata does not match the requested scope.");
        // A stored payload without Products is normalized to an empty list so callers need not
        // null-check it.
        if (metadata is not null && metadata.Products is null)
            metadata = metadata with { Products = [] };

        // Each release row is checked the same way as the metadata row. Sorting puts the latest
        // planned date first, and releases with no planned date sort last because null maps to
        // DateTimeOffset.MinValue. Ties fall back to ordinal Version order, so "10.0" sorts before
        // "9.0".
        var releases = releaseRows
            .Select(row =>
            {
                var value = Deserialize<ProjectIntelligenceRelease>(row.Payload);
                if (value == null
                    || value.ReleaseId != row.RecordId
                    || !IsRequestedScope(value.Scope, actor.AccountId, projectId))
                    throw new InvalidDataException("A stored project release does not match the requested scope.");
                return value;
            })
            .OrderByDescending(value => value.PlannedAtUtc ?? DateTimeOffset.MinValue)
            .ThenBy(value => value.Version, StringComparer.Ordinal)
            .ToArray();
        // Relations are checked for id and scope, then ordered by work item id and then relation
        // name, both ordinal, so repeated reads give the same order.
        var relations = relationRows
            .Select(row =>
            {
                var value = Deserialize<ProjectIntelligenceReleaseRelation>(row.Payload);
                if (value == null
                    || value.RelationId != row.RecordId
                    || !IsRequestedScope(value.Scope, actor.AccountId, projectId))
                    throw new InvalidDataException("A stored project release relation does not match the requested scope.");
                return value;
            })
            .OrderBy(value => value.WorkItemId, StringComparer.Ordinal)
            .ThenBy(value => value.Relation, StringComparer.Ordinal)
            .ToArray();

        // History is read only when metadata exists. It is bounded by the revision just read, so
        // it stays consistent with the snapshot's metadata even if a write lands between the two
        // reads.
        var history = metadataRow == null
            ? Array.Empty<ProjectIntelligencePhaseHistoryEntry>()
            : await GetPhaseHistoryAsync(
                actor,
                projectId,
                metadataRow.Revision,
                cancellationToken);

        // The description from the projects table is looked up only while no metadata row exists.
        // Once metadata exists, its own Description is what the snapshot carries.
        var defaultProjectDescription = metadataRow == null
            ? await GetDefaultProjectDescriptionAsync(actor.AccountId, projectId, cancellationToken)
            : null;
        return new ProjectIntelligenceProjectStateSnapshot(
            actor.AccountId,
            projectId,
            metadata,
            metadataRow?.CreatedBy,
            metadataRow?.CreatedAtUtc,
            history,
            releases,
            relations,
            defaultProjectDescription,
            DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Reads the project row through a fresh no-tracking context. Filtering by both account and id
    /// means a project with the same id in another account is never matched. Blank or whitespace
    /// descriptions come back as null.
    /// </summary>
    async Task<string?> GetDefaultProjectDescriptionAsync(
        string accountId,
        string projectId,
        CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var description = await context.Projects
            .AsNoTracking()
            .Where(project => project.AccountId == accountId && project.Id == projectId)
            .Select(project => project.Description)
            .SingleOrDefaultAsync(cancellationToken);
        return string.IsNullOrWhiteSpace(description) ? null : description;
    }

    /// <summary>
    /// Writes the next metadata revision with optimistic concurrency, then reconciles the phase
    /// policy for it. A missing record counts as revision 0, so a first write must expect 0.
    /// Failures before the store write persist nothing. A reconciliation failure after the write
    /// returns Ok false but still reports the new revision and event id, because the metadata is
    /// already stored.
    /// </summary>
    public async Task<ProjectIntelligenceWriteResult> WriteMetadataAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceProjectMetadataWrite request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));

        var current = await store.GetAsync(
            actor,
            projectId,
            "project_metadata",
            "project",
            cancellationToken);
        var currentRevision = current?.Revision ?? 0;
        // Example: with stored revision 3, a request expecting 2 returns revision_conflict
        // carrying 3, so the caller can reload and retry.
        if (currentRevision != request.ExpectedRevision)
            return new ProjectIntelligenceWriteResult(false, "revision_conflict", currentRevision);

        var currentMetadata = current == null
            ? null
            : Deserialize<ProjectIntelligenceProjectMetadata>(current.Payload);
        // The stored record must be the "project" record in this account and project. Otherwise
        // the write is refused rather than building a new revision on top of an unreadable
        // predecessor.
        if (current != null && (currentMetadata == null
            || currentMetadata.ProjectMetadataId != "project"
            || !IsRequestedScope(currentMetadata.Scope, actor.AccountId, projectId)))
            return new ProjectIntelligenceWriteResult(false, "invalid_record_payload", currentRevision);

        // A phase change is possible only once metadata exists. The first write sets a phase
        // without counting as a change, so it needs no reason.
        var phaseChanged = currentMetadata is not null
            && !string.Equals(currentMetadata.Phase, request.Phase, StringComparison.Ordinal);
        // The reason is only checked for being non-blank here; it is trimmed when stored.
        if (phaseChanged && string.IsNullOrWhiteSpace(request.PhaseChangeReason))
            return Invalid(
                currentRevision,
                "phase_change_reason_required",
                "phaseChangeReason",
                "A reason is required when changing the project phase.");

        // The predecessor is null on the first write (0 to 1) and otherwise is the current
        // revision. A phase change reason is kept only when the phase actually changed.
        var proposedRevision = currentRevision + 1;
        // PhasePolicyApplicationRevision names the revision whose phase policy is in force. An
        // unchanged phase carries the existing pointer forward; a first write or a phase change
        // points at the new revision. Example: revision 3 in some phase with pointer 1, saved with
        // only a new description, becomes revision 4 still pointing at 1, while changing the phase
        // instead makes revision 4 point at 4. Products fall back from the request, to the stored
        // list, to empty.
        var value = new ProjectIntelligenceProjectMetadata(
            "project",
            proposedRevision,
            currentRevision == 0 ? null : currentRevision,
            ProjectScope(actor, projectId),
            NormalizeOptional(request.Description),
            request.DescriptionEvidence ?? [],
            request.Technologies ?? [],
            request.Phase,
            phaseChanged ? NormalizeOptional(request.PhaseChangeReason) : null,
            currentMetadata is not null && !phaseChanged
                ? currentMetadata.PhasePolicyApplicationRevision ?? proposedRevision
                : proposedRevision,
            request.Products
                ?? currentMetadata?.Products
                ?? []);
        // Validation runs on the fully built record, so defaults and trimming are included in what
        // is checked.
        var validation = ProjectIntelligenceProjectStateValidation.Validate(value);
        if (!validation.IsValid)
            return new ProjectIntelligenceWriteResult(false, "validation_failed", currentRevision, Issues: validation.Issues);

        // Moves the record from currentRevision to currentRevision + 1 under the caller's
        // idempotency key.
        var result = await WriteAsync(
            actor,
            projectId,
            "project_metadata",
            "project",
            currentRevision,
            value,
            request.IdempotencyKey,
            cancellationToken);
        // A failed or conflicting store write skips reconciliation entirely.
        if (!result.Ok)
            return result;

        // The exact policy records are constructed from the resulting scope and
        // revision so the recorder never silently accepts a semantically different edited record.
        var reconciliation = await ReconcilePhasePolicyAsync(
            actor,
            projectId,
            value,
            cancellationToken);
        // Reconciliation issues come back with the new revision, so the caller can tell the
        // metadata saved but the policy did not fully apply. A later metadata save runs
        // reconciliation again.
        if (!reconciliation.Ok)
            return new ProjectIntelligenceWriteResult(
                false,
                "phase_policy_initialization_incomplete",
                result.Revision,
                result.EventId,
                result.Replayed,
                Issues: reconciliation.Issues);
        // On success, non-blocking warnings such as preserved user rules are attached to the
        // otherwise unchanged store result.
        return reconciliation.Issues.Count == 0
            ? result
            : result with { Issues = reconciliation.Issues };
    }

    // A brand-new project has no project-metadata revision. Initializing the phase + policy as one
    // explicit revision gives every project deterministic bootstrap state and one canonical creation
    // trace. The existing-policy check is done against the same account/project state as the write.
    public async Task<ProjectIntelligenceWriteResult> InitializeNewProjectAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string? userProvidedDescription,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));

        // Refuses to run if any metadata record exists. A corrupt record reports
        // invalid_record_payload and a valid one reports project_state_already_initialized, each
        // with its current revision.
        var current = await store.GetAsync(
            actor,
            projectId,
            "project_metadata",
            "project",
            cancellationToken);
        if (current is not null)
        {
            var currentMetadata = Deserialize<ProjectIntelligenceProjectMetadata>(current.Payload);
            if (currentMetadata is null
                || currentMetadata.ProjectMetadataId != "project"
                || !IsRequestedScope(currentMetadata.Scope, actor.AccountId, projectId))
                return new ProjectIntelligenceWriteResult(false, "invalid_record_payload", current.Revision);
            return new ProjectIntelligenceWriteResult(false, "project_state_already_initialized", current.Revision);
        }

        // Delegates to WriteMetadataAsync, so initialization goes through the same revision check,
        // validation and reconciliation as any edit. With nothing stored, the write goes from
        // revision 0 to 1, needs no phase change reason, and sets the policy application revision
        // to 1, which sends reconciliation down its first-revision path. With the zero expected
        // revision here, an initialization that wins a race shows up as revision_conflict.
        return await WriteMetadataAsync(
            actor,
            projectId,
            new ProjectIntelligenceProjectMetadataWrite(
                0,
                NormalizeOptional(userProvidedDescription),
                [],
                [],
                "prototyping",
                null,
                "pi-new-project-phase-policy:v1"),
            cancellationToken);
    }

    /// <summary>
    /// Ok false means reconciliation stopped early. Issues may hold warnings even when Ok is true.
    /// </summary>
    sealed record PhasePolicyReconciliationResult(bool Ok, IReadOnlyList<ProjectIntelligenceValidationIssue> Issues);

    // Resolve the saved application revision, not the newest edited phase record. This preserves the
    // starter policy attached to that revision while still applying deterministic per-record merge rules.
    async Task<PhasePolicyReconciliationResult> ReconcilePhasePolicyAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceProjectMetadata currentMetadata,
        CancellationToken cancellationToken)
    {
        // Falls back to the current revision when no pointer is set. The revision named here, not
        // the current one, supplies the phase, scope and creation time behind every deterministic
        // id and timestamp below, so repeated reconciliations build identical records.
        var applicationRevision = currentMetadata.PhasePolicyApplicationRevision ?? currentMetadata.Revision;
        var metadataEnvelope = await store.GetRevisionAsync(
            actor,
            projectId,
            "project_metadata",
            "project",
            applicationRevision,
            cancellationToken);
        // A pointer to a revision the store cannot return stops reconciliation before anything is
        // written.
        if (metadataEnvelope is null)
            return PolicyFailure(
                "phase_policy_application_revision_missing",
                "phasePolicyApplicationRevision",
                "The phase policy application must point to a stored project metadata revision.");
        var applicationMetadata = Deserialize<ProjectIntelligenceProjectMetadata>(metadataEnvelope.Payload);
        // The application revision must be self-consistent: its revision number matches, any
        // pointer it carries points at itself, its scope is this project, and its phase equals the
        // current phase. A mismatch means the pointer no longer describes the policy in force.
        if (applicationMetadata is null
            || applicationMetadata.Revision != applicationRevision
            || (applicationMetadata.PhasePolicyApplicationRevision is { } selfReference && selfReference != applicationRevision)
            || !IsRequestedScope(applicationMetadata.Scope, actor.AccountId, projectId)
            || !string.Equals(applicationMetadata.Phase, currentMetadata.Phase, StringComparison.Ordinal))
            return PolicyFailure(
                "phase_policy_application_revision_invalid",
                "phasePolicyApplicationRevision",
                "The phase policy application revision does not match the current project phase and scope.");

        // A phase without a bundled template fails here instead of quietly seeding nothing.
        var template = ProjectIntelligencePhasePolicy.Find(applicationMetadata.Phase);
        if (template is null)
            return PolicyFailure(
                "phase_policy_template_missing",
                "phase",
                "No versioned starter policy exists for the saved project phase.");

        var scope = applicationMetadata.Scope;
        // Each id combines a per-kind prefix with the scope, the application revision and the
        // phase. Every application revision therefore gets its own set of records, while retrying
        // the same revision targets the same ids.
        var contentDigest = ProjectIntelligencePhasePolicy.ContentDigest(template);
        var sourceId = ProjectIntelligencePhasePolicy.RecordId("pipsrc_", scope, applicationRevision, $"{template.Phase}:source");
        var evidenceId = ProjectIntelligencePhasePolicy.RecordId("pipiev_", scope, applicationRevision, $"{template.Phase}:evidence");
        var decisionId = ProjectIntelligencePhasePolicy.RecordId("pipidc_", scope, applicationRevision, $"{template.Phase}:decision");
        // The capture time is the application revision's creation time rather than now, so a retry
        // rebuilds an equal record and the exact-match checks succeed.
        var source = new ProjectIntelligenceSourceRevision(
            sourceId,
            1,
            null,
            scope,
            "file",
            contentDigest,
            ProjectIntelligencePhasePolicy.Locator(template.Phase),
            metadataEnvelope.CreatedAtUtc);
        // Evidence points at revision 1 of the source and copies its locator, digest and capture
        // time. The source id fills both the source and source-family positions, matching what the
        // exact check compares at write time.
        var evidence = new ProjectIntelligenceEvidenceRevision(
            evidenceId,
            1,
            null,
            scope,
            source.SourceId,
            source.Revision,
            source.SourceId,
            source.Locator,
            source.ContentDigest,
            "policy_template",
            source.CapturedAtUtc);
        // One link to evidence revision 1 backs both the decision and every rule.
        var evidenceLink = new ProjectIntelligenceEvidenceLink(evidence.EvidenceId, evidence.Revision, "supports");
        // The decision text is fixed, so RetirePreviousPhasePolicyAsync can rebuild the same
        // revision-1 decision for an earlier phase and compare it field by field.
        var decision = new ProjectIntelligenceDecisionRevision(
            decisionId,
            1,
            null,
            scope,
            $"Project phase policy: {template.Phase}",
            "Apply the bundled phase policy template v1.",
            [],
            "This versioned starter policy was applied during an explicitly authorized project metadata initialization or phase update. It guides workflow but does not grant repository permissions, override branch protection, or authorize publishing or deployment.",
            ["The project may replace or revise these rules through the normal project policy workflow."],
            "dramenex:project-intelligence-phase-policy-template/v1",
            "active",
            [evidenceLink]);
        // Each template rule becomes an active, adopted rule at revision 1 tied to the decision.
        // Its id adds the rule key, so two template rules with the same key would share one id.
        var ruleRecords = template.Rules.Select(rule =>
        {
            var ruleId = ProjectIntelligencePhasePolicy.RecordId(
                "pipirl_",
                scope,
                applicationRevision,
                $"{template.Phase}:rule:{rule.Key}");
            return (Template: rule, Value: new ProjectIntelligenceRuleRevision(
                ruleId,
                1,
                null,
                scope,
                rule.Statement,
                "active",
                "adopted",
                decision.DecisionId,
                [evidenceLink]));
        }).ToArray();

        // These lookups only decide whether any starter record already exists;
        // EnsurePhasePolicyRecordAsync reads each record again before writing. Rules are read one
        // after another.
        var sourceCurrent = await store.GetAsync(actor, projectId, "source", sourceId, cancellationToken);
        var evidenceCurrent = await store.GetAsync(actor, projectId, "evidence", evidenceId, cancellationToken);
        var decisionCurrent = await store.GetAsync(actor, projectId, "decision", decisionId, cancellationToken);
        var ruleCurrents = new List<ProjectIntelligenceRecordRevisionView?>(ruleRecords.Length);
        foreach (var record in ruleRecords)
            ruleCurrents.Add(await store.GetAsync(actor, projectId, "rule", record.Value.RuleId, cancellationToken));

        var anyFoundationalPolicyRecordExists = sourceCurrent is not null
            || evidenceCurrent is not null
            || decisionCurrent is not null
            || ruleCurrents.Any(row => row is not null);

        // A project may legitimately have zero rules. Before initializing empty defaults, prove that the
        // bounded inventory is empty; if the lookup is unavailable, never merge blind into an existing policy.
        if (applicationRevision == 1 && !anyFoundationalPolicyRecordExists)
        {
            // Runs only for the first metadata revision and only while none of its starter records
            // exist; later phase changes seed their records without it. Any rule at all in the
            // 500-row listing, whatever its origin, skips the starter rules and returns Ok true
            // with a warning.
            var ruleInventory = await store.ListAsync(
                actor,
                projectId,
                "rule",
                500,
                cancellationToken);
            if (ruleInventory is null)
                return PolicyFailure(
                    "phase_policy_inventory_unavailable",
                    "rules",
                    "Existing project rules could not be checked before initializing starter policy.");
            if (ruleInventory.Count > 0)
                return new PhasePolicyReconciliationResult(true,
                    [new ProjectIntelligenceValidationIssue(
                        "phase_policy_existing_rules_preserved",
                        "rules",
                        "Starter phase rules were not applied because this project already has rules. Existing policy was preserved.")]);
        }

        // Records are ensured in dependency order: source, evidence, decision, then rules. The
        // first hard failure stops the chain, so a rule is not written unless its decision was
        // accepted. Source, evidence and decision pass false for allowEditedCurrent, so any
        // differing content at their ids is a conflict.
        var sourceResult = await EnsurePhasePolicyRecordAsync(
            actor,
            projectId,
            "source",
            source.SourceId,
            source,
            ProjectIntelligencePhasePolicy.IdempotencyKey(applicationRevision, "source", template.Phase),
            value => value.SourceId == source.SourceId
                && value.Revision == 1
                && value.PredecessorRevision is null
                && value.Scope == source.Scope
                && value.Kind == source.Kind
                && value.ContentDigest == source.ContentDigest
                && value.Locator == source.Locator
                && value.CapturedAtUtc == source.CapturedAtUtc,
            false,
            cancellationToken);
        if (!sourceResult.Ok)
            return new PhasePolicyReconciliationResult(false, [sourceResult.Issue!]);

        var evidenceResult = await EnsurePhasePolicyRecordAsync(
            actor,
            projectId,
            "evidence",
            evidence.EvidenceId,
            evidence,
            ProjectIntelligencePhasePolicy.IdempotencyKey(applicationRevision, "evidence", template.Phase),
            value => value.EvidenceId == evidence.EvidenceId
                && value.Revision == 1
                && value.PredecessorRevision is null
                && value.Scope == evidence.Scope
                && value.SourceId == evidence.SourceId
                && value.SourceRevision == evidence.SourceRevision
                && value.SourceFamilyId == evidence.SourceFamilyId
                && value.Locator == evidence.Locator
                && value.ContentDigest == evidence.ContentDigest
                && value.EvidenceClass == evidence.EvidenceClass
                && value.CapturedAtUtc == evidence.CapturedAtUtc,
            false,
            cancellationToken);
        if (!evidenceResult.Ok)
            return new PhasePolicyReconciliationResult(false, [evidenceResult.Issue!]);

        // Decision exactness also requires status active at revision 1.
        var decisionResult = await EnsurePhasePolicyRecordAsync(
            actor,
            projectId,
            "decision",
            decision.DecisionId,
            decision,
            ProjectIntelligencePhasePolicy.IdempotencyKey(applicationRevision, "decision", template.Phase),
            value => IsExactPhasePolicyDecision(value, decision, 1, null),
            false,
            cancellationToken);
        if (!decisionResult.Ok)
            return new PhasePolicyReconciliationResult(false, [decisionResult.Issue!]);

        // Users may edit rules. A later revision at a rule's id is kept and reported as a warning,
        // while a differing revision 1 still fails.
        var warnings = new List<ProjectIntelligenceValidationIssue>();
        foreach (var record in ruleRecords)
        {
            var result = await EnsurePhasePolicyRecordAsync(
                actor,
                projectId,
                "rule",
                record.Value.RuleId,
                record.Value,
                ProjectIntelligencePhasePolicy.IdempotencyKey(
                    applicationRevision,
                    "rule",
                    $"{template.Phase}:{record.Template.Key}"),
                value => IsExactPhasePolicyRule(value, record.Value, 1, null, "active"),
                true,
                cancellationToken);
            // The issue is added before the Ok check, so a failing rule's own issue is the last
            // entry returned.
            if (result.Issue is not null)
                warnings.Add(result.Issue);
            if (!result.Ok)
                return new PhasePolicyReconciliationResult(false, warnings);
        }

        // Retire only the immediately prior phase policy, and only when it exactly matches the
        // revision-specific starter records. A later explicit metadata edit or corrective save may have
        // no application revision; leave that chain untouched.
        if (applicationMetadata.PhaseChangeReason is not null
            && applicationMetadata.PredecessorRevision is { } previousMetadataRevision)
        {
            // Reached only when the application revision was itself a phase change with a
            // predecessor. The predecessor must be readable and in this scope; otherwise
            // reconciliation fails after seeding and leaves the old policy as it was.
            var previousMetadataEnvelope = await store.GetRevisionAsync(
                actor,
                projectId,
                "project_metadata",
                "project",
                previousMetadataRevision,
                cancellationToken);
            var previousMetadata = previousMetadataEnvelope is null
                ? null
                : Deserialize<ProjectIntelligenceProjectMetadata>(previousMetadataEnvelope.Payload);
            if (previousMetadata is null || !IsRequestedScope(previousMetadata.Scope, actor.AccountId, projectId))
                return PolicyFailure(
                    "phase_policy_predecessor_missing",
                    "predecessorRevision",
                    "The prior phase metadata revision could not be resolved; the prior policy was left unchanged.");
            // A reason with an unchanged phase retires nothing. The prior policy's ids come from
            // the predecessor's own application pointer, which names the revision where that
            // phase's records were seeded.
            if (!string.Equals(previousMetadata.Phase, applicationMetadata.Phase, StringComparison.Ordinal))
            {
                var previousApplicationRevision = previousMetadata.PhasePolicyApplicationRevision
                    ?? previousMetadata.Revision;
                var retirement = await RetirePreviousPhasePolicyAsync(
                    actor,
                    projectId,
                    previousMetadata,
                    previousApplicationRevision,
                    applicationRevision,
                    cancellationToken);
                // A retirement failure returns the warnings gathered so far, followed by the
                // retirement issues.
                if (!retirement.Ok)
                    return new PhasePolicyReconciliationResult(false, [.. warnings, .. retirement.Issues]);
                warnings.AddRange(retirement.Issues);
            }
        }
        return new PhasePolicyReconciliationResult(true, warnings);
    }

    /// <summary>
    /// Creates a policy record at revision 1 unless an acceptable one is already present, and
    /// returns Ok with an optional issue. An existing record that passes isExact is accepted. When
    /// allowEditedCurrent is set, a record past revision 1 is kept with a warning. Any other
    /// existing content fails as a conflict and is left untouched.
    /// </summary>
    async Task<(bool Ok, ProjectIntelligenceValidationIssue? Issue)> EnsurePhasePolicyRecordAsync<T>(
        AuthorizedAccountContext actor,
        string projectId,
        string recordKind,
        string recordId,
        T expectedRecord,
        string idempotencyKey,
        Func<T, bool> isExact,
        bool allowEditedCurrent,
        CancellationToken cancellationToken)
    {
        var current = await store.GetAsync(actor, projectId, recordKind, recordId, cancellationToken);
        if (current is not null)
        {
            var currentValue = Deserialize<T>(current.Payload);
            if (currentValue is not null && isExact(currentValue))
                return (true, null);
            if (allowEditedCurrent && current.Revision > 1)
                return (true, new ProjectIntelligenceValidationIssue(
                    "phase_policy_user_revision_preserved",
                    $"rules/{recordId}",
                    "A later user-authored rule revision was preserved and was not overwritten by phase defaults."));
            return (false, new ProjectIntelligenceValidationIssue(
                "phase_policy_record_conflict",
                $"records/{recordKind}/{recordId}",
                "A phase policy record with the deterministic identity has different content; it was left unchanged."));
        }

        // The 0-to-1 transition asks the store to create the record; this path runs only when the
        // read just above found nothing.
        var transition = new ProjectIntelligenceRevisionTransition(
            recordKind,
            recordId,
            ProjectScope(actor, projectId),
            0,
            1);
        var write = await store.WriteAsync(
            actor,
            transition,
            JsonSerializer.SerializeToElement(expectedRecord, JsonOptions),
            idempotencyKey,
            cancellationToken);
        // A reported success is accepted only if the payload the store returns passes the same
        // exact check.
        if (write.Ok && write.Record is { } created)
        {
            var createdValue = Deserialize<T>(created.Payload);
            if (createdValue is not null && isExact(createdValue))
                return (true, null);
        }

        // Resolve a concurrent or replayed insert by content. Any different record at this
        // deterministic id is preserved and reported rather than overwritten. A later rule revision is
        // the explicit user-editable case for starter rules.
        var existing = await store.GetAsync(actor, projectId, recordKind, recordId, cancellationToken);
        if (existing is not null)
        {
            var existingValue = Deserialize<T>(existing.Payload);
            if (existingValue is not null && isExact(existingValue))
                return (true, null);
        }
        if (allowEditedCurrent && existing is not null && existing.Revision > 1)
            return (true, new ProjectIntelligenceValidationIssue(
                "phase_policy_user_revision_preserved",
                $"rules/{recordId}",
                "A later user-authored rule revision was preserved and was not overwritten by phase defaults."));

        // Reached when the write failed and nothing matching appeared, or when a revision-1 record
        // with other content is present. The store's result code is put in the message.
        return (false, new ProjectIntelligenceValidationIssue(
            "phase_policy_record_write_failed",
            $"records/{recordKind}/{recordId}",
            $"The source-linked phase policy record could not be persisted ({write.Code}); retry by saving project phase metadata again."));
    }

    /// <summary>
    /// Marks the previous phase's starter rules, then its decision, as superseded at revision 2,
    /// touching only records still equal to what seeding produced. A phase without a template has
    /// nothing to retire. Returns Ok false only when a retirement write fails and a re-read does
    /// not find the record already retired. Preserved or unreadable records produce warnings with
    /// Ok true.
    /// </summary>
    async Task<PhasePolicyReconciliationResult> RetirePreviousPhasePolicyAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceProjectMetadata previousMetadata,
        long previousApplicationRevision,
        long newApplicationRevision,
        CancellationToken cancellationToken)
    {
        var previousTemplate = ProjectIntelligencePhasePolicy.Find(previousMetadata.Phase);
        if (previousTemplate is null)
            return new PhasePolicyReconciliationResult(true, []);

        // Ids are recomputed from the previous metadata's scope and application revision, matching
        // those ReconcilePhasePolicyAsync produced when that phase was seeded.
        var scope = previousMetadata.Scope;
        var decisionId = ProjectIntelligencePhasePolicy.RecordId(
            "pipidc_",
            scope,
            previousApplicationRevision,
            $"{previousTemplate.Phase}:decision");
        var previousEvidenceId = ProjectIntelligencePhasePolicy.RecordId(
            "pipiev_",
            scope,
            previousApplicationRevision,
            $"{previousTemplate.Phase}:evidence");
        // The rebuilt link names evidence revision 1, as seeding wrote it.
        var originalEvidenceLink = new ProjectIntelligenceEvidenceLink(previousEvidenceId, 1, "supports");
        // Cleared when any rule cannot be retired; the decision is retired only while this stays
        // true.
        var allRulesSafelyRetired = true;
        var warnings = new List<ProjectIntelligenceValidationIssue>();

        foreach (var templateRule in previousTemplate.Rules)
        {
            var ruleId = ProjectIntelligencePhasePolicy.RecordId(
                "pipirl_",
                scope,
                previousApplicationRevision,
                $"{previousTemplate.Phase}:rule:{templateRule.Key}");
            var current = await store.GetAsync(actor, projectId, "rule", ruleId, cancellationToken);
            // A missing rule has nothing to retire and does not block retiring the decision.
            if (current is null)
                continue;
            var currentValue = Deserialize<ProjectIntelligenceRuleRevision>(current.Payload);
            if (currentValue is null)
            {
                allRulesSafelyRetired = false;
                warnings.Add(new ProjectIntelligenceValidationIssue(
                    "phase_policy_previous_rule_unreadable",
                    $"rules/{ruleId}",
                    "A prior phase rule could not be verified and was left unchanged."));
                continue;
            }
            // Rebuilds the rule as seeding wrote it, so both the untouched active form and the
            // already-retired form can be compared against it.
            var originalRule = new ProjectIntelligenceRuleRevision(
                ruleId,
                1,
                null,
                scope,
                templateRule.Statement,
                "active",
                "adopted",
                decisionId,
                [originalEvidenceLink]);
            // A rule already superseded at revision 2 from revision 1 counts as retired, so a
            // rerun after a partial failure skips it.
            if (!IsExactPhasePolicyRule(
                    currentValue,
                    originalRule,
                    2,
                    1,
                    "superseded"))
            {
                // Only an untouched revision-1 rule is moved to revision 2 with lifecycle
                // superseded; every other field keeps its stored value.
                if (current.Revision == 1
                    && IsExactPhasePolicyRule(
                        currentValue,
                        originalRule,
                        1,
                        null,
                        "active"))
                {
                    var retiredRule = currentValue with
                    {
                        Revision = 2,
                        PredecessorRevision = 1,
                        Lifecycle = "superseded"
                    };
                    var transition = new ProjectIntelligenceRevisionTransition(
                        "rule",
                        ruleId,
                        scope,
                        1,
                        2);
                    // The idempotency key ties this retirement to the new application revision and
                    // the rule id, so a retry of the same phase change reuses it.
                    var write = await store.WriteAsync(
                        actor,
                        transition,
                        JsonSerializer.SerializeToElement(retiredRule, JsonOptions),
                        ProjectIntelligencePhasePolicy.IdempotencyKey(
                            newApplicationRevision,
                            "retire-rule",
                            ruleId),
                        cancellationToken);
                    // A failed write is tolerated when a re-read shows the rule already in the
                    // exact superseded form.
                    if (!write.Ok)
                    {
                        var afterWrite = await store.GetAsync(actor, projectId, "rule", ruleId, cancellationToken);
                        var afterWriteValue = afterWrite is null
                            ? null
                            : Deserialize<ProjectIntelligenceRuleRevision>(afterWrite.Payload);
                        if (afterWrite is null
                            || afterWriteValue is null
                            || !IsExactPhasePolicyRule(
                                    afterWriteValue,
                                    retiredRule,
                                    2,
                                    1,
                                    "superseded"))
                        {
                            return new PhasePolicyReconciliationResult(false,
                            [.. warnings, new ProjectIntelligenceValidationIssue(
                                "phase_policy_retirement_failed",
                                $"rules/{ruleId}",
                                $"A prior phase rule could not be retired ({write.Code}); retry by saving project phase metadata again.")]);
                        }
                    }
                    continue;
                }
                // Any other content, such as a user edit, leaves the rule in place and keeps the
                // decision from being retired.
                allRulesSafelyRetired = false;
                warnings.Add(new ProjectIntelligenceValidationIssue(
                    "phase_policy_previous_rule_preserved",
                    $"rules/{ruleId}",
                    "A prior phase rule was changed after seeding and was preserved rather than silently rewritten."));
            }
        }

        if (!allRulesSafelyRetired)
            return new PhasePolicyReconciliationResult(true, warnings);

        var decisionCurrent = await store.GetAsync(
            actor,
            projectId,
            "decision",
            decisionId,
            cancellationToken);
        // The decision is retired only while it is still the untouched revision 1.
        if (decisionCurrent is null || decisionCurrent.Revision != 1)
            return new PhasePolicyReconciliationResult(true, warnings);
        var decision = Deserialize<ProjectIntelligenceDecisionRevision>(decisionCurrent.Payload);
        var originalDecision = new ProjectIntelligenceDecisionRevision(
            decisionId,
            1,
            null,
            scope,
            $"Project phase policy: {previousTemplate.Phase}",
            "Apply the bundled phase policy template v1.",
            [],
            "This versioned starter policy was applied during an explicitly authorized project metadata initialization or phase update. It guides workflow but does not grant repository permissions, override branch protection, or authorize publishing or deployment.",
            ["The project may replace or revise these rules through the normal project policy workflow."],
            "dramenex:project-intelligence-phase-policy-template/v1",
            "active",
            [originalEvidenceLink]);
        if (decision is null || !IsExactPhasePolicyDecision(decision, originalDecision, 1, null))
            return new PhasePolicyReconciliationResult(true, warnings);

        // The listing is capped at 500. A null result or a full 500 rows cannot prove that no
        // other rule uses the decision, so the decision is then left active.
        var currentRules = await store.ListAsync(
            actor,
            projectId,
            "rule",
            500,
            cancellationToken);
        if (currentRules is null || currentRules.Count >= 500)
            return new PhasePolicyReconciliationResult(true, warnings);
        var oldRuleIds = previousTemplate.Rules
            .Select(rule => ProjectIntelligencePhasePolicy.RecordId(
                "pipirl_",
                scope,
                previousApplicationRevision,
                $"{previousTemplate.Phase}:rule:{rule.Key}"))
            .ToHashSet(StringComparer.Ordinal);
        // An active rule outside this template's ids that still cites the decision keeps it
        // active, so no active rule is left pointing at a superseded decision.
        var hasCurrentRule = currentRules.Any(row =>
        {
            var rule = Deserialize<ProjectIntelligenceRuleRevision>(row.Payload);
            return rule is not null
                && rule.DecisionId == decisionId
                && !oldRuleIds.Contains(rule.RuleId)
                && rule.Lifecycle == "active";
        });
        if (hasCurrentRule)
            return new PhasePolicyReconciliationResult(true, warnings);

        // Only revision, predecessor and status change; the rest of the stored decision is kept.
        var supersededDecision = decision with
        {
            Revision = 2,
            PredecessorRevision = 1,
            Status = "superseded"
        };
        var decisionTransition = new ProjectIntelligenceRevisionTransition(
            "decision",
            decisionId,
            scope,
            1,
            2);
        var decisionWrite = await store.WriteAsync(
            actor,
            decisionTransition,
            JsonSerializer.SerializeToElement(supersededDecision, JsonOptions),
            ProjectIntelligencePhasePolicy.IdempotencyKey(newApplicationRevision, "retire-decision", decisionId),
            cancellationToken);
        // As with rules, a failed write is accepted only when a re-read finds the decision at
        // revision 2 in its exact superseded form.
        if (!decisionWrite.Ok)
        {
            var afterDecisionWrite = await store.GetAsync(
                actor,
                projectId,
                "decision",
                decisionId,
                cancellationToken);
            var decisionAfterWrite = afterDecisionWrite is null
                ? null
                : Deserialize<ProjectIntelligenceDecisionRevision>(afterDecisionWrite.Payload);
            if (afterDecisionWrite is null
                || decisionAfterWrite is null
                || afterDecisionWrite.Revision != 2
                || !IsExactPhasePolicyDecision(
                    decisionAfterWrite,
                    supersededDecision,
                    2,
                    1))
            {
                return new PhasePolicyReconciliationResult(false,
                [.. warnings, new ProjectIntelligenceValidationIssue(
                    "phase_policy_decision_retirement_failed",
                    $"decisions/{decisionId}",
                    $"A prior phase decision could not be retired ({decisionWrite.Code}); retry by saving project phase metadata again.")]);
            }
        }
        return new PhasePolicyReconciliationResult(true, warnings);
    }

    /// <summary>
    /// Compares every field of a stored decision with the expected one, with revision and
    /// predecessor supplied by the caller. Status is derived from the revision, active at 1 and
    /// superseded otherwise, so expected.Status is not consulted. Null lists compare as empty,
    /// strings compare ordinally, and evidence links compare element by element with their default
    /// equality.
    /// </summary>
    static bool IsExactPhasePolicyDecision(
        ProjectIntelligenceDecisionRevision value,
        ProjectIntelligenceDecisionRevision expected,
        long revision,
        long? predecessorRevision) =>
        value.DecisionId == expected.DecisionId
        && value.Revision == revision
        && value.PredecessorRevision == predecessorRevision
        && value.Scope == expected.Scope
        && value.Context == expected.Context
        && value.Choice == expected.Choice
        && (value.Alternatives ?? []).SequenceEqual(expected.Alternatives ?? [], StringComparer.Ordinal)
        && value.Rationale == expected.Rationale
        && (value.Consequences ?? []).SequenceEqual(expected.Consequences ?? [], StringComparer.Ordinal)
        && value.DecisionMakerId == expected.DecisionMakerId
        && value.Status == (revision == 1
            ? "active"
            : "superseded")
        && (value.Evidence ?? []).SequenceEqual(expected.Evidence ?? []);

    /// <summary>
    /// Works like the decision check, but lifecycle is a parameter and authority must be "adopted".
    /// The expected rule supplies id, scope, statement, decision id and evidence.
    /// </summary>
    static bool IsExactPhasePolicyRule(
        ProjectIntelligenceRuleRevision value,
        ProjectIntelligenceRuleRevision expected,
        long revision,
        long? predecessorRevision,
        string lifecycle) =>
        value.RuleId == expected.RuleId
        && value.Revision == revision
        && value.PredecessorRevision == predecessorRevision
        && value.Scope == expected.Scope
        && value.Statement == expected.Statement
        && value.Lifecycle == lifecycle
        && value.Authority == "adopted"
        && value.DecisionId == expected.DecisionId
        && (value.Evidence ?? []).SequenceEqual(expected.Evidence ?? []);

    /// <summary>
    /// Wraps one issue in a failed reconciliation result.
    /// </summary>
    static PhasePolicyReconciliationResult PolicyFailure(string code, string path, string message) =>
        new(false, [new ProjectIntelligenceValidationIssue(code, path, message)]);

    /// <summary>
    /// Creates a release at revision 1. Its id is a hash of account, project and idempotency key,
    /// so repeating a request with the same key targets the same release id with a write that
    /// expects revision 0.
    /// </summary>
    public async Task<ProjectIntelligenceWriteResult> CreateReleaseAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceReleaseWrite request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));

        var releaseId = StableRecordId("pilrel_", actor.AccountId, projectId, request.IdempotencyKey);
        // A "planned" release without a planned date gets now, and a "released" release without a
        // release date gets now. Other statuses keep the given dates as they are.
        var nowUtc = DateTimeOffset.UtcNow;
        var value = new ProjectIntelligenceRelease(
            releaseId,
            1,
            null,
            ProjectScope(actor, projectId),
            request.Version,
            request.Status,
            request.EvidenceState,
            NormalizeOptional(request.Stream),
            NormalizeOptional(request.Platform),
            NormalizeOptional(request.Channel),
            NormalizeOptional(request.IntendedScope),
            NormalizeOptional(request.RepositoryId),
            NormalizeOptional(request.ArtifactReference),
            request.PlannedAtUtc ?? (request.Status == "planned" ? nowUtc : null),
            request.Status == "released" ? request.ReleasedAtUtc ?? nowUtc : request.ReleasedAtUtc,
            request.Evidence ?? []);
        // Validation failures report revision 0 because nothing has been stored yet.
        var validation = ProjectIntelligenceProjectStateValidation.Validate(value);
        if (!validation.IsValid)
            return new ProjectIntelligenceWriteResult(false, "validation_failed", 0, Issues: validation.Issues);

        return await WriteAsync(
            actor,
            projectId,
            "release",
            releaseId,
            0,
            value,
            request.IdempotencyKey,
            cancellationToken);
    }

    /// <summary>
    /// Replaces every field of an existing release with the request's values at the next revision.
    /// Fields the request leaves empty become null rather than keeping stored values, except the
    /// release date when the status is released.
    /// </summary>
    public async Task<ProjectIntelligenceWriteResult> UpdateReleaseAsync(
        AuthorizedAccountContext actor,
        string projectId,
        string releaseId,
        ProjectIntelligenceReleaseUpdate request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));

        var current = await store.GetAsync(
            actor,
            projectId,
            "release",
            releaseId,
            cancellationToken);
        if (current is null)
            return new ProjectIntelligenceWriteResult(false, "release_not_found", 0);
        // Example: with stored revision 2, a request expecting 1 returns revision_conflict with 2.
        if (current.Revision != request.ExpectedRevision)
            return new ProjectIntelligenceWriteResult(false, "revision_conflict", current.Revision);

        var currentValue = Deserialize<ProjectIntelligenceRelease>(current.Payload);
        if (currentValue is null)
            return new ProjectIntelligenceWriteResult(false, "invalid_record_payload", current.Revision);

        // When the status is "released", the release date comes from the request, then the stored
        // value, then now, so re-saving a released release keeps its date. Other statuses take the
        // request's date, null included.
        var value = new ProjectIntelligenceRelease(
            releaseId,
            current.Revision + 1,
            current.Revision,
            ProjectScope(actor, projectId),
            request.Version,
            request.Status,
            request.EvidenceState,
            NormalizeOptional(request.Stream),
            NormalizeOptional(request.Platform),
            NormalizeOptional(request.Channel),
            NormalizeOptional(request.IntendedScope),
            NormalizeOptional(request.RepositoryId),
            NormalizeOptional(request.ArtifactReference),
            request.PlannedAtUtc,
            request.Status == "released"
                ? request.ReleasedAtUtc ?? currentValue.ReleasedAtUtc ?? DateTimeOffset.UtcNow
                : request.ReleasedAtUtc,
            request.Evidence ?? []);
        var validation = ProjectIntelligenceProjectStateValidation.Validate(value);
        if (!validation.IsValid)
            return new ProjectIntelligenceWriteResult(false, "validation_failed", current.Revision, Issues: validation.Issues);

        return await WriteAsync(
            actor,
            projectId,
            "release",
            releaseId,
            current.Revision,
            value,
            request.IdempotencyKey,
            cancellationToken);
    }

    /// <summary>
    /// Links a work item revision to a release revision. Both records must exist in this project at
    /// exactly the revisions named in the request, so the relation records the versions the caller
    /// saw.
    /// </summary>
    public async Task<ProjectIntelligenceWriteResult> CreateReleaseRelationAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceReleaseRelationWrite request,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(actor);
        ArgumentNullException.ThrowIfNull(request);
        actor.Demand("projects.manage");
        actor.DemandResource(AuthorizationResource.ForProject(actor.AccountId, projectId));

        var workItem = await store.GetAsync(
            actor,
            projectId,
            "work_item",
            request.WorkItemId,
            cancellationToken);
        var release = await store.GetAsync(
            actor,
            projectId,
            "release",
            request.ReleaseId,
            cancellationToken);
        if (workItem is null)
            return new ProjectIntelligenceWriteResult(false, "work_item_not_found", 0);
        if (release is null)
            return new ProjectIntelligenceWriteResult(false, "release_not_found", 0);
        // The conflict result reports the lower of the two current revisions. Example: a work item
        // at 3 and a release at 5 return 3.
        if (workItem.Revision != request.WorkItemRevision || release.Revision != request.ReleaseRevision)
            return new ProjectIntelligenceWriteResult(false, "revision_conflict", Math.Min(workItem.Revision, release.Revision));

        // As with releases, the id comes from the idempotency key, so a retried request reuses the
        // same id and the same revision-0 write.
        var relationId = StableRecordId("pilrelrel_", actor.AccountId, projectId, request.IdempotencyKey);
        var value = new ProjectIntelligenceReleaseRelation(
            relationId,
            1,
            null,
            ProjectScope(actor, projectId),
            request.WorkItemId,
            request.WorkItemRevision,
            request.ReleaseId,
            request.ReleaseRevision,
            request.Relation,
            request.Evidence ?? []);
        var validation = ProjectIntelligenceProjectStateValidation.Validate(value);
        if (!validation.IsValid)
            return new ProjectIntelligenceWriteResult(false, "validation_failed", 0, Issues: validation.Issues);

        return await WriteAsync(
            actor,
            projectId,
            "release_relation",
            relationId,
            0,
            value,
            request.IdempotencyKey,
            cancellationToken);
    }

    /// <summary>
    /// Serializes the record with the shared options and asks the store to move it from
    /// expectedRevision to expectedRevision + 1 in the actor's scope. The store's result is
    /// returned unchanged.
    /// </summary>
    async Task<ProjectIntelligenceWriteResult> WriteAsync<T>(
        AuthorizedAccountContext actor,
        string projectId,
        string recordKind,
        string recordId,
        long expectedRevision,
        T record,
        string idempotencyKey,
        CancellationToken cancellationToken)
    {
        var transition = new ProjectIntelligenceRevisionTransition(
            recordKind,
            recordId,
            ProjectScope(actor, projectId),
            expectedRevision,
            expectedRevision + 1);
        return await store.WriteAsync(
            actor,
            transition,
            JsonSerializer.SerializeToElement(record, JsonOptions),
            idempotencyKey,
            cancellationToken);
    }

    /// <summary>
    /// Builds phase history from metadata revisions read straight from the database. Loads up to
    /// MaxVisibleHistory newest revisions at or below latestRevision, returns them oldest first,
    /// and keeps only revision 1 and revisions with a phase change reason. Example: with 250
    /// revisions, 51 to 250 are loaded, so revision 1 is absent and only the phase changes in that
    /// window appear.
    /// </summary>
    async Task<IReadOnlyList<ProjectIntelligencePhaseHistoryEntry>> GetPhaseHistoryAsync(
        AuthorizedAccountContext actor,
        string projectId,
        long latestRevision,
        CancellationToken cancellationToken)
    {
        // No metadata revision yet means no history.
        if (latestRevision < 1)
            return [];
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await context.ProjectIntelligenceRevisions
            .AsNoTracking()
            .Where(row => row.AccountId == actor.AccountId
                && row.ProjectId == projectId
                && row.RecordKind == "project_metadata"
                && row.RecordId == "project"
                && row.Revision <= latestRevision)
            .OrderByDescending(row => row.Revision)
            .Take(MaxVisibleHistory)
            .ToListAsync(cancellationToken);
        return rows.OrderBy(row => row.Revision)
            .Select(row =>
            {
                var metadata = JsonSerializer.Deserialize<ProjectIntelligenceProjectMetadata>(
                    row.PayloadJson,
                    JsonOptions);
                // Besides id and scope, each phase must be one of the known phases. A single bad
                // row aborts the whole read.
                if (metadata is null
                    || metadata.ProjectMetadataId != row.RecordId
                    || !IsRequestedScope(metadata.Scope, actor.AccountId, projectId)
                    || !ProjectIntelligenceProjectPhase.All.Contains(metadata.Phase))
                    throw new InvalidDataException("A stored project phase revision does not match the requested scope.");
                // CreatedAt is stored as Unix milliseconds and is converted to a UTC offset.
                return row.Revision == 1 || metadata.PhaseChangeReason is not null
                    ? new ProjectIntelligencePhaseHistoryEntry(
                        row.Revision,
                        metadata.Phase,
                        metadata.PhaseChangeReason,
                        row.CreatedBy,
                        DateTimeOffset.FromUnixTimeMilliseconds(row.CreatedAt))
                    : null;
            })
            .Where(value => value is not null)
            .ToArray()!;
    }

    /// <summary>
    /// The scope always takes the account from the authorized actor, never from request data.
    /// </summary>
    static ProjectIntelligenceScope ProjectScope(AuthorizedAccountContext actor, string projectId) =>
        new(actor.AccountId, projectId);

    /// <summary>
    /// Both parts must match exactly, case-sensitive and ordinal.
    /// </summary>
    static bool IsRequestedScope(ProjectIntelligenceScope scope, string accountId, string projectId) =>
        string.Equals(scope.AccountId, accountId, StringComparison.Ordinal)
        && string.Equals(scope.ProjectId, projectId, StringComparison.Ordinal);

    /// <summary>
    /// Parses the element's raw JSON text. A JSON null gives null, and a payload of the wrong shape
    /// throws JsonException.
    /// </summary>
    static T? Deserialize<T>(JsonElement payload) =>
        JsonSerializer.Deserialize<T>(payload.GetRawText(), JsonOptions);

    /// <summary>
    /// Blank or whitespace-only text becomes null; anything else is trimmed.
    /// </summary>
    static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Derives an id as the prefix plus the lowercase hex SHA-256 of account, project and key
    /// joined by newlines, which is 64 hex characters. Example: prefix "pilrel_" gives a
    /// 71-character id. A blank key, or one longer than MaxVisibleHistory characters, yields the
    /// prefix followed by "invalid".
    /// </summary>
    static string StableRecordId(string prefix, string accountId, string projectId, string idempotencyKey)
    {
        if (string.IsNullOrWhiteSpace(idempotencyKey) || idempotencyKey.Length > MaxVisibleHistory)
            return prefix + "invalid";
        var hash = System.Security.Cryptography.SHA256.HashData(
            Encoding.UTF8.GetBytes($"{accountId}\n{projectId}\n{idempotencyKey}"));
        return prefix + Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Wraps one field-level issue in a validation_failed result at the given revision.
    /// </summary>
    static ProjectIntelligenceWriteResult Invalid(long revision, string code, string path, string message) =>
        new(false, "validation_failed", revision, Issues: [new ProjectIntelligenceValidationIssue(code, path, message)]);
}
