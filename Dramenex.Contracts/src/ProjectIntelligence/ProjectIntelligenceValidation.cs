/*
 * Validates project-intelligence records: areas, features, mapping runs and coverage,
 * clarifications and answers, publication manifests, memory receipts, provider mappings, claims,
 * decisions, rules, work items and steps. Each public validator creates its own issue list and
 * appends a code, a slash-separated path and a message for every broken rule it finds. It does not
 * stop at the first problem. It then returns Result, which gives the shared Success value when
 * nothing was added. Composite validators build dictionaries keyed by (identity, revision) from
 * caller-supplied inventories, resolve references against them, and rerun the single-record
 * validators with their issue paths prefixed. Boolean helpers such as IsAvailable and
 * CanUseMemoryForContext pair quick status checks with a full validation run. No state outlives a
 * call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Dramenex.Contracts.ProjectIntelligence;

/// <summary>
/// Every rule here appends to the issue list and keeps going. One call therefore reports every
/// violation it can reach, and callers should read IsValid or the full Issues list rather than
/// expect a single error.
/// </summary>
public static class ProjectIntelligenceValidation
{
    /// <summary>
    /// Upper bound on scope product IDs, enforced by ValidateProductAreaScope. A scope with 51 IDs
    /// gets one too_many_scope_products issue, and each ID is still checked for length and
    /// duplication.
    /// </summary>
    public const int MaxScopedProductIds = 50;
    /// <summary>
    /// A null area yields only area_required, because every later check dereferences the area.
    /// Otherwise fields are checked in order, and aliases and path patterns must each be non-blank
    /// and unique under ordinal comparison.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceAreaRevision area)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (area is null) { Add(issues, "area_required", "area", "An area revision is required."); return Result(issues); }

        // ValidateRevisionChain requires revision 1 with a null predecessor, or revision n > 1
        // with predecessor n - 1. For example, revision 4 must declare predecessor 3.
        Required(area.AreaId, "areaId", issues); ValidateRevisionChain(area.Revision, area.PredecessorRevision, "revision", issues);
        ValidateScope(area.Scope, "scope", issues);
        Required(area.Name, "name", issues); Required(area.Description, "description", issues);
        Required(area.Lifecycle, "lifecycle", issues);
        ValidateUniqueStrings(area.Aliases, "aliases", issues);
        ValidateUniqueStrings(area.PathPatterns, "pathPatterns", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates a feature revision against pinned inventories of areas, work items, evidence and
    /// sources. The order is: core fields, then area resolution, then availability tuples,
    /// implementation references, test references, initiatives and work references. The extra
    /// "available" lifecycle rules come last, because they reuse the availability list and the
    /// inventories built earlier. Issues from nested validators are copied in with a path prefix so
    /// a caller can tell which reference failed.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceFeatureRevision feature,
        IEnumerable<ProjectIntelligenceAreaRevision> areas,
        IEnumerable<ProjectIntelligenceWorkItemRevision> workItems,
        IEnumerable<ProjectIntelligenceEvidenceRevision> evidenceRevisions,
        IEnumerable<ProjectIntelligenceSourceRevision> sourceRevisions)
    {
        // ValidateFeatureCore reports feature_required for a null feature. The early return that
        // follows is needed because everything below dereferences feature.
        var issues = ValidateFeatureCore(feature).Issues.ToList();
        if (feature is null) return Result(issues);

        // The area inventory is keyed by the exact (AreaId, Revision) pair. A repeated pair keeps
        // the first record and reports duplicate_revision_identity under the path "areas". Null
        // entries are reported and left out.
        var areaInventory = BuildUniqueInventory(
            areas,
            static area => (area.AreaId, area.Revision),
            nameof(areas),
            issues);
        // The feature must name an exact area revision that is present. When it resolves, the
        // area's own issues are re-pathed under "area/", so a blank area name shows up as
        // "area/name".
        if (!areaInventory.TryGetValue((feature.AreaId, feature.AreaRevision), out var resolvedArea))
            Add(issues, "area_revision_missing", "areaRevision", "A feature must reference an available area revision.");
        else
        {
            foreach (var issue in Validate(resolvedArea).Issues)
                Add(issues, issue.Code, $"area/{issue.Path}", issue.Message);
            // The feature may not be broader than its area: each scope dimension the area sets
            // must match on the feature, and the feature's products must be a subset of the
            // area's.
            ValidateScopeRelation(resolvedArea.Scope, feature.Scope, "area/scope", issues);
        }

        // The work, evidence and source inventories are built before the per-reference loops
        // because evidence links and work references resolve against them by exact (id, revision).
        var workInventory = BuildUniqueInventory(
            workItems,
            static work => (work.WorkItemId, work.Revision),
            nameof(workItems),
            issues);
        var evidenceInventory = BuildUniqueInventory(
            evidenceRevisions,
            static evidence => (evidence.EvidenceId, evidence.Revision),
            nameof(evidenceRevisions),
            issues);
        var sourceInventory = BuildUniqueInventory(
            sourceRevisions,
            static source => (source.SourceId, source.Revision),
            nameof(sourceRevisions),
            issues);

        // A null availability list counts as empty. The same variable feeds the lifecycle section
        // below, where an empty list makes an "available" feature fail.
        var availability = feature.Availability ?? Array.Empty<ProjectIntelligenceFeatureAvailability>();
        // Tuples of strings compare their parts ordinally, so ("1.0", "linux") and ("1.0",
        // "Linux") are distinct entries. The duplicate check runs even when version or platform is
        // blank.
        var availableTuples = new HashSet<(string Version, string Platform)>();
        for (var index = 0; index < availability.Count; index++)
        {
            var item = availability[index];
            var availabilityPath = $"availability/{index}";
            if (item is null)
            {
                Add(issues, "availability_entry_required", availabilityPath, "An availability tuple is required.");
                continue;
            }
            Required(item.Version, $"{availabilityPath}/version", issues);
            Required(item.Platform, $"{availabilityPath}/platform", issues);
            Required(item.Status, $"{availabilityPath}/status", issues);
            if (!availableTuples.Add((item.Version, item.Platform)))
                Add(issues, "duplicate_availability_tuple", availabilityPath, "A version/platform tuple may appear only once per feature revision.");

            var localEvidence = item.Evidence ?? Array.Empty<ProjectIntelligenceEvidenceLink>();
            // The shipped-without-evidence check depends only on the status text. Evidence links
            // are validated below for every status, so a "planned" tuple with a broken link still
            // reports it.
            if (item.Status == "shipped" && localEvidence.Count == 0)
                Add(issues, "shipped_evidence_required", $"{availabilityPath}/evidence", "A shipped version/platform tuple needs supporting evidence.");
            // Each link is resolved against the inventories and checked against the feature scope.
            // Its issues carry paths such as "availability/0/evidence/1".
            for (var evidenceIndex = 0; evidenceIndex < localEvidence.Count; evidenceIndex++)
                ValidateEvidenceLink(localEvidence[evidenceIndex], feature.Scope, evidenceInventory, sourceInventory, $"{availabilityPath}/evidence/{evidenceIndex}", issues);
        }

        var implementations = feature.Implementations ?? Array.Empty<ProjectIntelligenceFeatureImplementationReference>();
        // Reference IDs must be unique across the feature's implementations, compared ordinally.
        var implementationReferenceIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < implementations.Count; index++)
        {
            var item = implementations[index];
            var implementationPath = $"implementations/{index}";
            if (item is null)
            {
                Add(issues, "implementation_reference_required", implementationPath, "An implementation reference is required.");
                continue;
            }
            Required(item.ReferenceId, $"{implementationPath}/referenceId", issues);
            Required(item.Version, $"{implementationPath}/version", issues);
            Required(item.Platform, $"{implementationPath}/platform", issues);
            Required(item.Locator, $"{implementationPath}/locator", issues);
            // The commit is optional, but if present it must not be blank.
            Optional(item.Commit, $"{implementationPath}/commit", issues);
            if (!implementationReferenceIds.Add(item.ReferenceId))
                Add(issues, "duplicate_implementation_reference", $"{implementationPath}/referenceId", "Implementation reference IDs must be unique in a feature revision.");
            // An implementation carries exactly one evidence link. A null link produces
            // evidence_link_required under that implementation's evidence path.
            ValidateEvidenceLink(item.Evidence, feature.Scope, evidenceInventory, sourceInventory, $"{implementationPath}/evidence", issues);
        }

        var tests = feature.Tests ?? Array.Empty<ProjectIntelligenceFeatureTestReference>();
        var testVerificationIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < tests.Count; index++)
        {
            var item = tests[index];
            var testPath = $"tests/{index}";
            if (item is null)
            {
                Add(issues, "test_reference_required", testPath, "A test verification reference is required.");
                continue;
            }
            Required(item.VerificationId, $"{testPath}/verificationId", issues);
            Required(item.Version, $"{testPath}/version", issues);
            Required(item.Platform, $"{testPath}/platform", issues);
            Required(item.Locator, $"{testPath}/locator", issues);
            Required(item.Outcome, $"{testPath}/outcome", issues);
            if (!testVerificationIds.Add(item.VerificationId))
                Add(issues, "duplicate_test_reference", $"{testPath}/verificationId", "Test verification IDs must be unique in a feature revision.");
            // The resolved evidence is needed to check the source kind. If the evidence resolves
            // but its source is absent, this check stays silent, because the nested evidence
            // validation already reports source_revision_missing.
            var evidence = ValidateEvidenceLink(item.Evidence, feature.Scope, evidenceInventory, sourceInventory, $"{testPath}/evidence", issues);
            if (evidence is not null && sourceInventory.TryGetValue((evidence.SourceId, evidence.SourceRevision), out var source) && source.Kind != "tool_verification")
                Add(issues, "test_verification_source_required", $"{testPath}/evidence", "Test outcome evidence must resolve to a pinned tool-verification source revision.");
        }

        var initiatives = feature.Initiatives ?? Array.Empty<ProjectIntelligenceFeatureInitiativeReference>();
        // Initiative references are unique by (id, revision), so the same initiative at two
        // revisions is allowed. They are not resolved against any inventory; only their fields and
        // project scope are checked.
        var initiativeReferences = new HashSet<(string InitiativeId, long Revision)>();
        for (var index = 0; index < initiatives.Count; index++)
        {
            var item = initiatives[index];
            var initiativePath = $"initiatives/{index}";
            if (item is null)
            {
                Add(issues, "initiative_reference_required", initiativePath, "An initiative reference is required.");
                continue;
            }
            Required(item.InitiativeId, $"{initiativePath}/initiativeId", issues);
            Positive(item.InitiativeRevision, $"{initiativePath}/initiativeRevision", issues);
            Required(item.Relation, $"{initiativePath}/relation", issues);
            ValidateScope(item.Scope, $"{initiativePath}/scope", issues);
            // ValidateSameProject compares only account and project, so an initiative may set a
            // different repository, branch or product scope than the feature.
            ValidateSameProject(feature.Scope, item.Scope, $"{initiativePath}/scope", issues);
            if (!initiativeReferences.Add((item.InitiativeId, item.InitiativeRevision)))
                Add(issues, "duplicate_initiative_reference", initiativePath, "Initiative references must be unique by identity and revision.");
        }

        var workReferences = new HashSet<(string WorkItemId, long Revision)>();
        var featureWorkReferences = feature.WorkItems ?? Array.Empty<ProjectIntelligenceFeatureWorkReference>();
        for (var index = 0; index < featureWorkReferences.Count; index++)
        {
            var item = featureWorkReferences[index];
            var itemPath = $"workItems/{index}";
            if (item is null)
            {
                Add(issues, "work_reference_required", itemPath, "A work-item reference is required.");
                continue;
            }
            Required(item.WorkItemId, $"{itemPath}/workItemId", issues);
            Positive(item.WorkItemRevision, $"{itemPath}/workItemRevision", issues);
            Required(item.Relation, $"{itemPath}/relation", issues);
            ValidateScope(item.Scope, $"{itemPath}/scope", issues);
            ValidateSameProject(feature.Scope, item.Scope, $"{itemPath}/scope", issues);
            if (!workReferences.Add((item.WorkItemId, item.WorkItemRevision)))
                Add(issues, "duplicate_work_reference", itemPath, "Work references must be unique by identity and revision.");
            // A resolved work item is validated in full, and its issues are nested under
            // "workItems/{index}/resolved/". The resolved scope must then share the account and
            // project of both the feature and the reference that points to it.
            if (!workInventory.TryGetValue((item.WorkItemId, item.WorkItemRevision), out var resolvedWork))
                Add(issues, "work_revision_missing", itemPath, "A feature work reference must resolve to a pinned work-item revision.");
            else
            {
                foreach (var issue in Validate(resolvedWork).Issues)
                    Add(issues, issue.Code, $"{itemPath}/resolved/{issue.Path}", issue.Message);
                ValidateSameProject(feature.Scope, resolvedWork.Scope, $"{itemPath}/resolvedScope", issues);
                ValidateSameProject(item.Scope, resolvedWork.Scope, $"{itemPath}/resolvedScope", issues);
            }
        }

        // Extra rules for an "available" feature. Every declared tuple needs a shipped status,
        // resolvable in-project supporting evidence, an implementation for the exact version and
        // platform backed by supporting evidence, and a passing test backed by tool-verification
        // evidence. Null tuples are skipped because the loop above already reported them.
        if (feature.Lifecycle == "available")
        {
            if (availability.Count == 0)
                Add(issues, "available_tuple_required", "availability", "An available feature must declare at least one version/platform tuple.");

            for (var index = 0; index < availability.Count; index++)
            {
                var tuple = availability[index];
                var tuplePath = $"availability/{index}";
                if (tuple is null) continue;
                if (tuple.Status != "shipped")
                    Add(issues, "available_tuple_not_shipped", $"{tuplePath}/status", "An available feature requires a recognized shipped status for each declared tuple.");

                var localEvidence = tuple.Evidence ?? Array.Empty<ProjectIntelligenceEvidenceLink>();
                // IsSupportingEvidence only answers yes or no and adds no issues. It needs a
                // "supports" relation, a resolved evidence revision in the same account and
                // project, and that evidence's source present in the source inventory.
                if (!localEvidence.Any(link => link is not null
                    && IsSupportingEvidence(link, feature.Scope, evidenceInventory, sourceInventory)))
                    Add(issues, "available_shipped_evidence_required", $"{tuplePath}/evidence", "An available tuple requires at least one resolved, in-scope supporting evidence link.");

                // Matching is ordinal. A tuple ("2.0", "linux") is satisfied only by an
                // implementation with Version "2.0" and Platform "linux"; "Linux" or "2.0.0" would
                // not count.
                var hasImplementation = implementations.Any(reference => reference is not null
                    && TupleMatches(reference.Version, reference.Platform, tuple.Version, tuple.Platform)
                    && IsSupportingEvidence(reference.Evidence, feature.Scope, evidenceInventory, sourceInventory));
                if (!hasImplementation)
                    Add(issues, "available_implementation_required", tuplePath, "An available tuple requires a resolved implementation reference for that exact version and platform.");

                // The outcome must be exactly "passed", and the evidence source must have kind
                // "tool_verification". Unlike implementations, scope is not compared here.
                var hasPassingTest = tests.Any(reference => reference is not null
                    && TupleMatches(reference.Version, reference.Platform, tuple.Version, tuple.Platform)
                    && reference.Outcome == "passed"
                    && IsToolVerified(reference.Evidence, evidenceInventory, sourceInventory));
                if (!hasPassingTest)
                    Add(issues, "available_test_verification_required", tuplePath, "An available tuple requires a passing test reference for that exact version and platform backed by tool-verification evidence.");
            }
        }

        return Result(issues);
    }

    /// <summary>
    /// Checks only the feature's own fields, with no inventories. Area revision must be positive,
    /// and an estimate is checked only if present. The full feature validator runs this first, so
    /// its issues always appear first.
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateFeatureCore(ProjectIntelligenceFeatureRevision feature)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (feature is null) { Add(issues, "feature_required", "feature", "A feature revision is required."); return Result(issues); }
        Required(feature.FeatureId, "featureId", issues); ValidateRevisionChain(feature.Revision, feature.PredecessorRevision, "revision", issues);
        ValidateScope(feature.Scope, "scope", issues);
        Required(feature.AreaId, "areaId", issues); Positive(feature.AreaRevision, "areaRevision", issues);
        Required(feature.Name, "name", issues); Required(feature.Description, "description", issues);
        Required(feature.Lifecycle, "lifecycle", issues);
        ValidateEstimate(feature.Estimate, "estimate", issues);
        return Result(issues);
    }

    /// <summary>
    /// True only for a non-null area whose lifecycle is exactly "active" and which passes full area
    /// validation.
    /// </summary>
    public static bool IsActiveArea(ProjectIntelligenceAreaRevision area) =>
        area is not null && area.Lifecycle == "active" && Validate(area).IsValid;

    /// <summary>
    /// The cheap checks run first: lifecycle "available" and a non-null tuple whose version and
    /// platform equal the arguments ordinally with status "shipped". Because &amp;&amp;
    /// short-circuits, the full feature validation runs only when such a tuple exists. The feature
    /// is then reported unavailable if any issue anywhere is found.
    /// </summary>
    public static bool IsAvailable(
        ProjectIntelligenceFeatureRevision feature,
        string version,
        string platform,
        IEnumerable<ProjectIntelligenceAreaRevision> areas,
        IEnumerable<ProjectIntelligenceWorkItemRevision> workItems,
        IEnumerable<ProjectIntelligenceEvidenceRevision> evidenceRevisions,
        IEnumerable<ProjectIntelligenceSourceRevision> sourceRevisions) =>
        feature is not null
        && feature.Lifecycle == "available"
        && (feature.Availability ?? Array.Empty<ProjectIntelligenceFeatureAvailability>()).Any(item => item is not null
            && item.Version == version
            && item.Platform == platform
            && item.Status == "shipped")
        && Validate(feature, areas, workItems, evidenceRevisions, sourceRevisions).IsValid;

    /// <summary>
    /// Validates one evidence link and returns the resolved evidence revision. It returns null when
    /// the link is null or does not resolve, which lets callers such as the test loop skip checks
    /// on the source. A relation other than "supports" is reported but does not stop resolution.
    /// </summary>
    private static ProjectIntelligenceEvidenceRevision? ValidateEvidenceLink(
        ProjectIntelligenceEvidenceLink? link,
        ProjectIntelligenceScope? targetScope,
        IReadOnlyDictionary<(string EvidenceId, long Revision), ProjectIntelligenceEvidenceRevision> evidenceInventory,
        IReadOnlyDictionary<(string SourceId, long Revision), ProjectIntelligenceSourceRevision> sourceInventory,
        string path,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        if (link is null)
        {
            Add(issues, "evidence_link_required", path, "An evidence link is required.");
            return null;
        }

        Required(link.EvidenceId, $"{path}/evidenceId", issues);
        Positive(link.EvidenceRevision, $"{path}/evidenceRevision", issues);
        Required(link.Relation, $"{path}/relation", issues);
        // A blank relation gets both value_required and evidence_must_support, since blank is not
        // "supports".
        if (link.Relation != "supports") Add(issues, "evidence_must_support", $"{path}/relation", "Implementation, test, and shipped-status references require supporting evidence.");

        if (!evidenceInventory.TryGetValue((link.EvidenceId, link.EvidenceRevision), out var evidence))
        {
            Add(issues, "evidence_revision_missing", path, "The evidence link must resolve to an available pinned evidence revision.");
            return null;
        }

        // The evidence scope is the source side, so the target record may not be broader than the
        // evidence that backs it. The evidence is then validated against all inventory sources,
        // with its issue paths nested under this link's path.
        ValidateScopeRelation(evidence.Scope, targetScope, $"{path}/scope", issues);
        foreach (var issue in Validate(evidence, sourceInventory.Values).Issues)
            Add(issues, issue.Code, $"{path}/{issue.Path}", issue.Message);
        return evidence;
    }

    private static bool IsSupportingEvidence(
        ProjectIntelligenceEvidenceLink? link,
        ProjectIntelligenceScope? targetScope,
        IReadOnlyDictionary<(string EvidenceId, long Revision), ProjectIntelligenceEvidenceRevision> evidenceInventory,
        IReadOnlyDictionary<(string SourceId, long Revision), ProjectIntelligenceSourceRevision> sourceInventory) =>
        link is not null
        && targetScope is not null
        && link.Relation == "supports"
        && evidenceInventory.TryGetValue((link.EvidenceId, link.EvidenceRevision), out var evidence)
        && evidence.Scope is not null
        && evidence.Scope.AccountId == targetScope.AccountId
        && evidence.Scope.ProjectId == targetScope.ProjectId
        && sourceInventory.ContainsKey((evidence.SourceId, evidence.SourceRevision));

    /// <summary>
    /// Checks the link's relation and that it resolves through evidence to a source of kind
    /// "tool_verification". No scope or issue reporting takes place here.
    /// </summary>
    private static bool IsToolVerified(
        ProjectIntelligenceEvidenceLink? link,
        IReadOnlyDictionary<(string EvidenceId, long Revision), ProjectIntelligenceEvidenceRevision> evidenceInventory,
        IReadOnlyDictionary<(string SourceId, long Revision), ProjectIntelligenceSourceRevision> sourceInventory) =>
        link is not null
        && link.Relation == "supports"
        && evidenceInventory.TryGetValue((link.EvidenceId, link.EvidenceRevision), out var evidence)
        && sourceInventory.TryGetValue((evidence.SourceId, evidence.SourceRevision), out var source)
        && source.Kind == "tool_verification";

    /// <summary>
    /// StringComparer.Ordinal.Equals treats two nulls as equal, so a null candidate matches only a
    /// null tuple value.
    /// </summary>
    private static bool TupleMatches(string? candidateVersion, string? candidatePlatform, string version, string platform) =>
        StringComparer.Ordinal.Equals(candidateVersion, version) && StringComparer.Ordinal.Equals(candidatePlatform, platform);

    /// <summary>
    /// A null list counts as empty. Blank entries get value_required and are never added to the
    /// seen set, so several blanks do not also produce duplicate_value.
    /// </summary>
    private static void ValidateUniqueStrings(
        IReadOnlyList<string> values,
        string path,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        values ??= Array.Empty<string>();
        for (var index = 0; index < values.Count; index++)
        {
            Required(values[index], $"{path}/{index}", issues);
            if (!string.IsNullOrWhiteSpace(values[index]) && !seen.Add(values[index]))
                Add(issues, "duplicate_value", $"{path}/{index}", "Values must be unique within the collection.");
        }
    }

    /// <summary>
    /// Builds a dictionary from a possibly null sequence. The first record for a key wins. Later
    /// duplicates and null entries are reported under the collection path without an index and left
    /// out, so lookups see one record per key.
    /// </summary>
    private static Dictionary<TKey, T> BuildUniqueInventory<T, TKey>(
        IEnumerable<T>? records,
        Func<T, TKey> keySelector,
        string path,
        List<ProjectIntelligenceValidationIssue> issues)
        where TKey : notnull
    {
        var inventory = new Dictionary<TKey, T>();
        foreach (var record in records ?? Array.Empty<T>())
        {
            if (record is null) Add(issues, "inventory_entry_required", path, "Revision inventories cannot contain null entries.");
            else if (!inventory.TryAdd(keySelector(record), record))
                Add(issues, "duplicate_revision_identity", path, "A revision inventory must contain unique IDs and revisions.");
        }
        return inventory;
    }

    /// <summary>
    /// Validates a mapping run together with its stages, coverage records and a source inventory.
    /// The steps are: run fields and timestamps, pinned sources (at least one, unique, each
    /// resolvable and in-project), each stage's run, scope, sequence and timing, and each coverage
    /// record. When the run is "completed", every stage must be completed and every pinned source
    /// fully covered.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceMappingRunRevision run,
        IEnumerable<ProjectIntelligenceMappingStageRevision> stages,
        IEnumerable<ProjectIntelligenceMappingCoverageRevision> coverage,
        IEnumerable<ProjectIntelligenceSourceRevision> sourceInventory)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(run.RunId, "runId", issues);
        ValidateRevisionChain(run.Revision, run.PredecessorRevision, "revision", issues);
        ValidateScope(run.Scope, "scope", issues);
        Required(run.MappingProfileVersion, "mappingProfileVersion", issues);
        Required(run.Status, "status", issues);
        ValidateTimestamp(run.StartedAtUtc, "startedAtUtc", issues);
        ValidateTimestamp(run.UpdatedAtUtc, "updatedAtUtc", issues);
        // DateTimeOffset comparison is by instant, so an update before the start is caught even if
        // the offsets differ. Non-UTC offsets are reported separately by ValidateTimestamp.
        if (run.UpdatedAtUtc < run.StartedAtUtc)
            Add(issues, "run_timestamp_order", "updatedAtUtc", "A run update cannot precede its start.");
        var sources = run.Sources ?? Array.Empty<ProjectIntelligenceSourceRevisionReference>();
        if (sources.Count == 0)
            Add(issues, "mapping_run_without_sources", "sources", "A mapping run must pin at least one source revision; an empty inventory is not evidence of absence.");
        // Pinned sources are keyed by (id, revision). Two pins of the same source at different
        // revisions are allowed.
        var pinnedSources = new HashSet<(string, long)>();
        foreach (var source in sources)
        {
            Required(source.SourceId, "sources/sourceId", issues);
            Positive(source.Revision, "sources/revision", issues);
            if (!pinnedSources.Add((source.SourceId, source.Revision)))
                Add(issues, "duplicate_mapping_source", "sources", "A mapping run may pin each source revision only once.");
        }
        // The inventory is indexed by (SourceId, Revision), keeping the first of any duplicate
        // pair, so each pin and coverage record resolves to one source.
        var sourceRevisions = new Dictionary<(string, long), ProjectIntelligenceSourceRevision>(); foreach (var source in sourceInventory) if (!sourceRevisions.TryAdd((source.SourceId, source.Revision), source)) Add(issues, "duplicate_source_revision", "sourceInventory", "The source revision inventory must contain unique IDs and revisions.");
        foreach (var source in sources)
            if (!sourceRevisions.TryGetValue((source.SourceId, source.Revision), out var resolvedSource)) Add(issues, "mapping_source_missing", "sources", "A run must pin an available source revision.");
            else ValidateSameProject(run.Scope, resolvedSource.Scope, "sources/scope", issues);
        // Both sequences are materialized once because they are enumerated again in the completion
        // checks.
        var stageArray = stages.ToArray();
        var stageIds = new HashSet<string>(StringComparer.Ordinal); var sequences = new HashSet<int>();
        foreach (var stage in stageArray)
        {
            Required(stage.StageId, "stages/stageId", issues); ValidateRevisionChain(stage.Revision, stage.PredecessorRevision, $"{nameof(stages)}/predecessorRevision", issues); ValidateScope(stage.Scope, $"{nameof(stages)}/scope", issues);
            if (stage.RunId != run.RunId) Add(issues, "stage_run_mismatch", $"{nameof(stages)}/runId", "A stage must belong to the validated mapping run.");
            ValidateSameProject(run.Scope, stage.Scope, $"{nameof(stages)}/scope", issues);
            if (!stageIds.Add(stage.StageId)) Add(issues, "duplicate_stage_id", $"{nameof(stages)}/stageId", "Stage IDs must be unique within a mapping run.");
            // Sequences must be 1 or more and unique, but gaps are allowed. Stages numbered 1 and
            // 3 pass, while two stages numbered 2 fail.
            if (stage.Sequence < 1) Add(issues, "invalid_stage_sequence", $"{nameof(stages)}/sequence", "Stage sequence numbers start at one.");
            if (!sequences.Add(stage.Sequence)) Add(issues, "duplicate_stage_sequence", $"{nameof(stages)}/sequence", "Stage sequence numbers must be unique within a run.");
            Required(stage.Kind, "stages/kind", issues); Required(stage.Status, "stages/status", issues); ValidateTimestamp(stage.StartedAtUtc, "stages/startedAtUtc", issues);
            // The completion time is checked only when present, and must not be earlier than the
            // start. The rule after it makes that time mandatory once the status is "completed".
            if (stage.CompletedAtUtc is not null) { ValidateTimestamp(stage.CompletedAtUtc.Value, "stages/completedAtUtc", issues); if (stage.CompletedAtUtc < stage.StartedAtUtc) Add(issues, "stage_timestamp_order", "stages/completedAtUtc", "A stage cannot complete before it starts."); }
            if (stage.Status == "completed" && stage.CompletedAtUtc is null) Add(issues, "completed_stage_without_time", "stages/completedAtUtc", "A completed stage needs a completion timestamp.");
        }
        var coverageArray = coverage.ToArray();
        var coverageIds = new HashSet<string>(StringComparer.Ordinal); var coveredSources = new HashSet<(string, long)>();
        foreach (var item in coverageArray)
        {
            // The coverage record's own issues are added with their original paths, unprefixed.
            issues.AddRange(Validate(item).Issues);
            if (item.RunId != run.RunId) Add(issues, "coverage_run_mismatch", $"{nameof(coverage)}/runId", "Coverage must belong to the validated mapping run.");
            ValidateSameProject(run.Scope, item.Scope, $"{nameof(coverage)}/scope", issues);
            if (!coverageIds.Add(item.CoverageId)) Add(issues, "duplicate_coverage_id", "coverage/coverageId", "Coverage IDs must be unique within a mapping run.");
            // A source revision may have only one coverage record per run. Coverage must also
            // target a pin of this run.
            if (!coveredSources.Add((item.SourceId, item.SourceRevision))) Add(issues, "duplicate_source_coverage", nameof(coverage), "A source revision may have only one current coverage record per run.");
            if (!pinnedSources.Contains((item.SourceId, item.SourceRevision))) Add(issues, "coverage_source_not_pinned", "coverage/sourceRevision", "Coverage must refer to a source revision pinned by its run.");
            // When the covered source resolves, the coverage may not be broader than the source
            // scope.
            if (sourceRevisions.TryGetValue((item.SourceId, item.SourceRevision), out var resolvedSource)) ValidateScopeRelation(resolvedSource.Scope, item.Scope, $"{nameof(coverage)}/scope", issues);
            ValidateCoverageGap(item, issues);
        }
        // Completion needs at least one stage and no stage in another status. Each pinned source
        // then needs a coverage record that CanClaimCoverageComplete accepts. For pins A@1 and B@2
        // with complete coverage only for A, one completed_run_with_coverage_gap is added, for B.
        if (run.Status == "completed")
        {
            if (stageArray.Length == 0 || stageArray.Any(item => item.Status != "completed")) Add(issues, "completed_run_with_open_stage", nameof(stages), "A completed run must have only completed stages.");
            foreach (var sourceRef in sources)
            {
                // FirstOrDefault judges only the first matching coverage record. A duplicate is
                // reported by the loop above.
                var sourceCoverage = coverageArray.FirstOrDefault(item => item.SourceId == sourceRef.SourceId && item.SourceRevision == sourceRef.Revision);
                if (sourceCoverage is null || !CanClaimCoverageComplete(sourceCoverage)) Add(issues, "completed_run_with_coverage_gap", nameof(coverage), "A completed run must have complete coverage for every pinned source revision.");
            }
        }
        return Result(issues);
    }

    /// <summary>
    /// Standalone coverage validation: identity, revision chain, run and source references, scope,
    /// status, optional locator, UTC timestamp, and the gap-reason rules.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceMappingCoverageRevision coverage)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(coverage.CoverageId, "coverageId", issues); ValidateRevisionChain(coverage.Revision, coverage.PredecessorRevision, "revision", issues); Required(coverage.RunId, "runId", issues); Required(coverage.SourceId, "sourceId", issues); Positive(coverage.SourceRevision, "sourceRevision", issues);
        ValidateScope(coverage.Scope, "scope", issues); Required(coverage.Status, "status", issues); Optional(coverage.CoveredThroughLocator, "coveredThroughLocator", issues); ValidateTimestamp(coverage.UpdatedAtUtc, "updatedAtUtc", issues);
        ValidateCoverageGap(coverage, issues);
        return Result(issues);
    }
    /// <summary>
    /// Complete coverage requires status "complete", a blank gap reason and a record that passes
    /// full validation.
    /// </summary>
    public static bool CanClaimCoverageComplete(ProjectIntelligenceMappingCoverageRevision coverage) => coverage.Status == "complete" && string.IsNullOrWhiteSpace(coverage.GapReason) && Validate(coverage).IsValid;
    /// <summary>
    /// The status test comes first, so the full run validation runs only for runs that claim
    /// completion.
    /// </summary>
    public static bool CanReportMappingRunComplete(ProjectIntelligenceMappingRunRevision run, IEnumerable<ProjectIntelligenceMappingStageRevision> stages, IEnumerable<ProjectIntelligenceMappingCoverageRevision> coverage, IEnumerable<ProjectIntelligenceSourceRevision> sourceInventory) => run.Status == "completed" && Validate(run, stages, coverage, sourceInventory).IsValid;

    /// <summary>
    /// Validates a clarification alone. A "choice" kind needs at least two choices with unique
    /// ordinal IDs, "free_text" must have none, and other kinds get no choice rule. An "answered"
    /// status needs both an answer ID and an answer time.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceClarificationRevision clarification)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(clarification.ClarificationId, "clarificationId", issues);
        ValidateRevisionChain(clarification.Revision, clarification.PredecessorRevision, "revision", issues);
        Required(clarification.RunId, "runId", issues); Required(clarification.StageId, "stageId", issues);
        ValidateScope(clarification.Scope, "scope", issues);
        Required(clarification.Kind, "kind", issues); Required(clarification.Question, "question", issues); Required(clarification.Status, "status", issues);
        ValidateTimestamp(clarification.AskedAtUtc, "askedAtUtc", issues);
        Optional(clarification.AnswerId, "answerId", issues);
        // The property pattern unwraps the nullable time, so only a present answer time is checked
        // for UTC.
        if (clarification.AnsweredAtUtc is { } answeredAt) ValidateTimestamp(answeredAt, "answeredAtUtc", issues);

        var choices = clarification.Choices ?? Array.Empty<ProjectIntelligenceClarificationChoice>();
        var choiceIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var choice in choices)
        {
            Required(choice.ChoiceId, "choices/choiceId", issues);
            Required(choice.Label, "choices/label", issues);
            if (!choiceIds.Add(choice.ChoiceId)) Add(issues, "duplicate_clarification_choice", "choices/choiceId", "Choice IDs must be unique within a clarification revision.");
        }
        if (clarification.Kind == "choice" && choices.Count < 2) Add(issues, "choice_question_without_choices", "choices", "A choice clarification must provide at least two choices.");
        if (clarification.Kind == "free_text" && choices.Count != 0) Add(issues, "free_text_question_has_choices", "choices", "A free-text clarification cannot include choice options.");

        if (clarification.Status == "answered" && (string.IsNullOrWhiteSpace(clarification.AnswerId) || clarification.AnsweredAtUtc is null))
            Add(issues, "answered_clarification_missing_answer", "answerId", "An answered clarification must name its answer and answer time.");
        return Result(issues);
    }

    /// <summary>
    /// Checks that the clarification, run and stage line up. The clarification's run and stage IDs
    /// must match the given records, and the stage must also belong to that run. Scopes are
    /// compared only by account and project against both.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceClarificationRevision clarification,
        ProjectIntelligenceMappingRunRevision run,
        ProjectIntelligenceMappingStageRevision stage)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        issues.AddRange(Validate(clarification).Issues);
        if (clarification.RunId != run.RunId || clarification.StageId != stage.StageId || stage.RunId != run.RunId)
            Add(issues, "clarification_stage_mismatch", "stageId", "A clarification must belong to the referenced run and stage.");
        ValidateSameProject(clarification.Scope, run.Scope, "scope", issues);
        ValidateSameProject(clarification.Scope, stage.Scope, "scope", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates an answer against the clarification and the revision actually stored. The answer's
    /// own fields and the clarification's validity are checked first, then identity and exact
    /// scope. Acceptance follows one of two paths: a fresh answer to an open clarification at its
    /// current revision, or an exact replay of the answer already recorded.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceClarificationAnswerRevision answer,
        ProjectIntelligenceClarificationRevision clarification,
        long actualClarificationRevision)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(answer.AnswerId, "answerId", issues);
        ValidateRevisionChain(answer.Revision, answer.PredecessorRevision, "revision", issues);
        Required(answer.ClarificationId, "clarificationId", issues);
        Positive(answer.ExpectedClarificationRevision, "expectedClarificationRevision", issues);
        ValidateScope(answer.Scope, "scope", issues);
        Required(answer.Kind, "kind", issues); Required(answer.Value, "value", issues); Required(answer.SubmittedBy, "submittedBy", issues);
        ValidateTimestamp(answer.SubmittedAtUtc, "submittedAtUtc", issues);
        issues.AddRange(Validate(clarification).Issues);

        if (answer.ClarificationId != clarification.ClarificationId)
            Add(issues, "answer_clarification_mismatch", "clarificationId", "An answer must target the clarification identified by its record.");
        // Exact scope uses the scope type's != operator rather than the account-and-project
        // comparison used elsewhere.
        ValidateExactScope(clarification.Scope, answer.Scope, "scope", issues);

        // Fresh path: the clarification is "open" and the expected revision equals both the
        // clarification's revision and the stored revision. For example, expected 3, clarification
        // revision 3 and stored 3 is accepted.
        var expectedMatchesCurrent = clarification.Status == "open"
            && answer.ExpectedClarificationRevision == clarification.Revision
            && answer.ExpectedClarificationRevision == actualClarificationRevision;
        // Replay path: the clarification is already "answered" by this same AnswerId, and its
        // revision is exactly one past the answer's expected revision, matching the store.
        // Continuing the example, clarification revision 4, stored 4 and expected 3 is accepted as
        // a replay. The long.MaxValue guard keeps the + 1L from wrapping to a negative value.
        var isExactReplay = clarification.Status == "answered"
            && clarification.AnswerId == answer.AnswerId
            && answer.ExpectedClarificationRevision < long.MaxValue
            && clarification.Revision == answer.ExpectedClarificationRevision + 1L
            && actualClarificationRevision == clarification.Revision;
        // When neither path holds, two issues can be added independently. clarification_not_open
        // is added for a non-open status. stale_clarification_answer is added when the expected
        // revision differs from the clarification or the store. Expected 2 against an open
        // clarification at 3 yields only the stale issue.
        if (!expectedMatchesCurrent && !isExactReplay)
        {
            if (clarification.Status != "open" && !isExactReplay)
                Add(issues, "clarification_not_open", "clarificationId", "Only an open clarification can accept an answer.");
            if ((answer.ExpectedClarificationRevision != clarification.Revision && !isExactReplay)
                || (answer.ExpectedClarificationRevision != actualClarificationRevision && !isExactReplay))
                Add(issues, "stale_clarification_answer", "expectedClarificationRevision", "The clarification changed after this answer was prepared.");
        }

        // Only "choice" and "free_text" can be answered, and the answer kind must match. Any other
        // clarification kind always produces unsupported_clarification_kind.
        switch (clarification.Kind)
        {
            case "choice":
            case "free_text":
                if (answer.Kind != clarification.Kind) Add(issues, "answer_kind_mismatch", "kind", "The answer kind must match the clarification kind.");
                break;
            default:
                Add(issues, "unsupported_clarification_kind", "kind", "Unknown clarification kinds are preserved but cannot accept an answer through this contract version.");
                break;
        }
        var choices = clarification.Choices ?? Array.Empty<ProjectIntelligenceClarificationChoice>();
        // All returns true on an empty sequence, so a choice clarification with no choices rejects
        // every answer value with unknown_clarification_choice.
        if (clarification.Kind == "choice" && choices.All(item => item.ChoiceId != answer.Value))
            Add(issues, "unknown_clarification_choice", "value", "A choice answer must select one of the offered choice IDs.");
        return Result(issues);
    }

    /// <summary>
    /// Answerable means open, a supported kind and a valid clarification. This does not check any
    /// particular answer.
    /// </summary>
    public static bool IsAnswerable(ProjectIntelligenceClarificationRevision clarification) =>
        clarification.Status == "open"
        && clarification.Kind is "choice" or "free_text"
        && Validate(clarification).IsValid;

    /// <summary>
    /// Validates a manifest on its own. It needs at least one record reference and at least one
    /// artifact. Each artifact path must be normalized and unique, and each artifact must carry the
    /// manifest's revision and knowledge revision.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligencePublicationManifest manifest)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(manifest.ManifestId, "manifestId", issues); ValidateRevisionChain(manifest.Revision, manifest.PredecessorRevision, "revision", issues);
        ValidateScope(manifest.Scope, "scope", issues); Positive(manifest.KnowledgeRevision, "knowledgeRevision", issues);
        ValidateTimestamp(manifest.PublishedAtUtc, "publishedAtUtc", issues);
        var records = manifest.Records ?? Array.Empty<ProjectIntelligencePublicationRecordReference>();
        var recordIdentities = new HashSet<(string Kind, string Id)>();
        foreach (var record in records)
        {
            Required(record.RecordKind, "records/recordKind", issues); Required(record.RecordId, "records/recordId", issues); Positive(record.RecordRevision, "records/recordRevision", issues); ValidateScope(record.Scope, "records/scope", issues);
            ValidateSameProject(manifest.Scope, record.Scope, "records/scope", issues);
            // Identity is (kind, id) with no revision, so pinning two revisions of one record
            // counts as a duplicate.
            if (!recordIdentities.Add((record.RecordKind, record.RecordId))) Add(issues, "duplicate_publication_record", "records", "A manifest may include only one revision of a canonical record.");
        }
        if (records.Count == 0) Add(issues, "empty_publication_manifest", "records", "A publication manifest must pin at least one accepted record revision.");
        var artifacts = manifest.Artifacts ?? Array.Empty<ProjectIntelligencePublicationArtifact>();
        var paths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var artifact in artifacts)
        {
            ValidateArtifactPath(artifact.RelativePath, "artifacts/relativePath", issues);
            Required(artifact.ContentDigest, "artifacts/contentDigest", issues);
            if (artifact.ManifestRevision != manifest.Revision) Add(issues, "artifact_manifest_revision_mismatch", "artifacts/manifestRevision", "Each artifact must identify the manifest revision that produced it.");
            if (artifact.KnowledgeRevision != manifest.KnowledgeRevision) Add(issues, "artifact_knowledge_revision_mismatch", "artifacts/knowledgeRevision", "All artifacts in a manifest must use the same canonical knowledge revision.");
            // Paths are compared ordinally, so "Docs/a.md" and "docs/a.md" are different
            // artifacts.
            if (!paths.Add(artifact.RelativePath)) Add(issues, "duplicate_publication_path", "artifacts/relativePath", "Artifact paths must be unique within a manifest.");
        }
        if (artifacts.Count == 0) Add(issues, "publication_without_artifact", "artifacts", "A published manifest must identify at least one generated artifact.");
        return Result(issues);
    }

    /// <summary>
    /// Returns "invalid" if the manifest fails validation or either revision is out of range.
    /// Otherwise it returns "accepted" on equality and "conflict" on mismatch. For a manifest
    /// pinned at 7, actual 7 is accepted, 8 is a conflict, and -1 is invalid.
    /// </summary>
    public static ProjectIntelligencePublicationRevisionCheck CheckPublicationKnowledgeRevision(ProjectIntelligencePublicationManifest manifest, long actualKnowledgeRevision)
    {
        if (!Validate(manifest).IsValid || manifest.KnowledgeRevision < 1L || actualKnowledgeRevision < 0L) return new("invalid", manifest.KnowledgeRevision, actualKnowledgeRevision);
        return manifest.KnowledgeRevision == actualKnowledgeRevision ? new("accepted", manifest.KnowledgeRevision, actualKnowledgeRevision) : new("conflict", manifest.KnowledgeRevision, actualKnowledgeRevision);
    }

    /// <summary>
    /// Validates a memory write receipt. An "accepted" write needs a canonical record ID and a
    /// positive revision. A "rejected" write may carry neither and must have index status
    /// "not_requested". Any index status other than "not_requested" requires a provider ID,
    /// whatever the write status. Other write statuses get only the field and timestamp checks.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceMemoryWriteReceiptRevision receipt)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(receipt.OperationId, "operationId", issues); ValidateRevisionChain(receipt.Revision, receipt.PredecessorRevision, "revision", issues);
        ValidateScope(receipt.Scope, "scope", issues); Required(receipt.WriteStatus, "writeStatus", issues); Required(receipt.IndexStatus, "indexStatus", issues);
        Optional(receipt.CanonicalRecordId, "canonicalRecordId", issues); Optional(receipt.ProviderId, "providerId", issues); Optional(receipt.ProviderOperationId, "providerOperationId", issues);
        ValidateTimestamp(receipt.CreatedAtUtc, "createdAtUtc", issues); ValidateTimestamp(receipt.UpdatedAtUtc, "updatedAtUtc", issues);
        if (receipt.UpdatedAtUtc < receipt.CreatedAtUtc) Add(issues, "memory_receipt_timestamp_order", "updatedAtUtc", "A receipt update cannot precede operation creation.");
        if (receipt.WriteStatus == "accepted")
        {
            Required(receipt.CanonicalRecordId, "canonicalRecordId", issues);
            if (receipt.CanonicalRecordRevision is null) Add(issues, "canonical_revision_required", "canonicalRecordRevision", "An accepted write must identify its canonical record revision.");
            else Positive(receipt.CanonicalRecordRevision.Value, "canonicalRecordRevision", issues);
        }
        else if (receipt.WriteStatus == "rejected")
        {
            if (receipt.CanonicalRecordId is not null || receipt.CanonicalRecordRevision is not null) Add(issues, "rejected_write_has_canonical_record", "canonicalRecordId", "A rejected write cannot claim an accepted canonical record.");
            if (receipt.IndexStatus != "not_requested") Add(issues, "rejected_write_has_index_state", "indexStatus", "A rejected write cannot be queued or indexed.");
        }
        if (receipt.IndexStatus != "not_requested") Required(receipt.ProviderId, "providerId", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates the step from one receipt revision to the next. Both receipts must be valid, with
    /// the same operation ID and exact scope. The revision must advance by one with a matching
    /// predecessor. An accepted write cannot revert. Canonical ID and revision cannot change once
    /// set, creation time is fixed, and update time must not go backwards.
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateMemoryReceiptTransition(
        ProjectIntelligenceMemoryWriteReceiptRevision previous,
        ProjectIntelligenceMemoryWriteReceiptRevision current)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        issues.AddRange(Validate(previous).Issues);
        issues.AddRange(Validate(current).Issues);
        if (previous.OperationId != current.OperationId)
            Add(issues, "operation_identity_changed", "operationId", "Retries and indexing updates must retain the original Dramenex operation identity.");
        ValidateExactScope(previous.Scope, current.Scope, "scope", issues);
        ValidateNextRecordRevision(previous.Revision, current.Revision, current.PredecessorRevision, "revision", issues);
        if (previous.WriteStatus == "accepted" && current.WriteStatus != "accepted")
            Add(issues, "accepted_write_reversed", "writeStatus", "Provider indexing failure cannot reverse an accepted canonical write.");
        // A null previous ID imposes nothing, so a receipt may gain a canonical record in a later
        // revision but may not change or drop one.
        if (previous.CanonicalRecordId is not null && previous.CanonicalRecordId != current.CanonicalRecordId)
            Add(issues, "canonical_record_identity_changed", "canonicalRecordId", "An operation cannot switch its canonical record after acceptance.");
        if (previous.CanonicalRecordRevision is not null && previous.CanonicalRecordRevision != current.CanonicalRecordRevision)
            Add(issues, "canonical_record_revision_changed", "canonicalRecordRevision", "An operation cannot switch its canonical record revision after acceptance.");
        if (previous.CreatedAtUtc != current.CreatedAtUtc) Add(issues, "operation_created_at_changed", "createdAtUtc", "Operation creation time is immutable across receipt revisions.");
        if (current.UpdatedAtUtc < previous.UpdatedAtUtc) Add(issues, "operation_update_time_reversed", "updatedAtUtc", "Receipt updates must move forward in time.");
        return Result(issues);
    }

    /// <summary>
    /// Standalone provider mapping checks. An "indexed" status must name the provider's record ID.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceProviderRecordMappingRevision mapping)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(mapping.MappingId, "mappingId", issues); ValidateRevisionChain(mapping.Revision, mapping.PredecessorRevision, "revision", issues);
        ValidateScope(mapping.Scope, "scope", issues); Required(mapping.CanonicalRecordId, "canonicalRecordId", issues);
        Positive(mapping.CanonicalRecordRevision, "canonicalRecordRevision", issues); Required(mapping.ProviderId, "providerId", issues);
        Optional(mapping.ProviderRecordId, "providerRecordId", issues); Required(mapping.IndexStatus, "indexStatus", issues);
        Optional(mapping.LastOperationId, "lastOperationId", issues); ValidateTimestamp(mapping.UpdatedAtUtc, "updatedAtUtc", issues);
        if (mapping.IndexStatus == "indexed") Required(mapping.ProviderRecordId, "providerRecordId", issues);
        return Result(issues);
    }

    /// <summary>
    /// Pairs a mapping with its latest receipt. Both must be valid and agree on canonical record,
    /// revision, provider, index status and operation ID, with exact scope. A receipt with a null
    /// canonical revision never matches the mapping's revision.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceProviderRecordMappingRevision mapping,
        ProjectIntelligenceMemoryWriteReceiptRevision receipt)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        issues.AddRange(Validate(mapping).Issues);
        issues.AddRange(Validate(receipt).Issues);
        if (mapping.CanonicalRecordId != receipt.CanonicalRecordId || mapping.CanonicalRecordRevision != receipt.CanonicalRecordRevision)
            Add(issues, "provider_mapping_record_mismatch", "canonicalRecordId", "A provider mapping must target the canonical record revision accepted by its write receipt.");
        if (mapping.ProviderId != receipt.ProviderId) Add(issues, "provider_mapping_provider_mismatch", "providerId", "A provider mapping and its operation receipt must identify the same provider.");
        if (mapping.IndexStatus != receipt.IndexStatus) Add(issues, "provider_mapping_index_status_mismatch", "indexStatus", "The provider mapping and latest operation receipt must report the same indexing state.");
        if (mapping.LastOperationId != receipt.OperationId) Add(issues, "provider_mapping_operation_mismatch", "lastOperationId", "The mapping must identify the write operation that produced its current state.");
        ValidateExactScope(mapping.Scope, receipt.Scope, "scope", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates successive mapping revisions. Identity, provider and canonical target stay fixed,
    /// scope is exact, the revision advances by one from its predecessor, and update time moves
    /// forward.
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateProviderMappingTransition(
        ProjectIntelligenceProviderRecordMappingRevision previous,
        ProjectIntelligenceProviderRecordMappingRevision current)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        issues.AddRange(Validate(previous).Issues);
        issues.AddRange(Validate(current).Issues);
        if (previous.MappingId != current.MappingId) Add(issues, "mapping_identity_changed", "mappingId", "A provider mapping keeps one stable identity across revisions.");
        if (previous.ProviderId != current.ProviderId || previous.CanonicalRecordId != current.CanonicalRecordId || previous.CanonicalRecordRevision != current.CanonicalRecordRevision)
            Add(issues, "mapping_target_changed", "providerId", "A provider mapping revision cannot silently change its canonical or provider target.");
        ValidateExactScope(previous.Scope, current.Scope, "scope", issues);
        ValidateNextRecordRevision(previous.Revision, current.Revision, current.PredecessorRevision, "revision", issues);
        if (current.UpdatedAtUtc < previous.UpdatedAtUtc) Add(issues, "mapping_update_time_reversed", "updatedAtUtc", "Provider mapping updates must move forward in time.");
        return Result(issues);
    }

    /// <summary>
    /// Memory is usable only when the receipt and the receipt-mapping pair are valid, the write is
    /// accepted, both sides report "indexed", the provider is supported, and the provider record ID
    /// is non-blank. The pair validation revalidates the receipt as well.
    /// </summary>
    public static bool CanUseMemoryForContext(
        ProjectIntelligenceMemoryWriteReceiptRevision receipt,
        ProjectIntelligenceProviderRecordMappingRevision mapping) =>
        Validate(receipt).IsValid
        && Validate(mapping, receipt).IsValid
        && receipt.WriteStatus == "accepted"
        && receipt.IndexStatus == "indexed"
        && mapping.IndexStatus == "indexed"
        && IsSupportedMemoryProvider(mapping.ProviderId)
        && !string.IsNullOrWhiteSpace(mapping.ProviderRecordId);

    /// <summary>
    /// Accepts only the two listed provider IDs, matched exactly and case-sensitively. A null ID
    /// fails.
    /// </summary>
    public static bool IsSupportedMemoryProvider(string providerId) =>
        providerId is "local" or "mem0_platform";

    /// <summary>
    /// A gap reason may be absent but not blank. A "complete" status forbids one, while "partial",
    /// "failed" and "not_attempted" require one. Other statuses are not constrained. Issue paths
    /// are fixed under "coverage/".
    /// </summary>
    private static void ValidateCoverageGap(ProjectIntelligenceMappingCoverageRevision coverage, List<ProjectIntelligenceValidationIssue> issues)
    {
        Optional(coverage.GapReason, "coverage/gapReason", issues);
        if (coverage.Status == "complete" && !string.IsNullOrWhiteSpace(coverage.GapReason))
            Add(issues, "complete_coverage_has_gap", "coverage/gapReason", "Complete coverage cannot retain an unresolved gap reason.");
        else if (coverage.Status is "partial" or "failed" or "not_attempted")
            Required(coverage.GapReason, "coverage/gapReason", issues);
    }

    private static void ValidateExactScope(ProjectIntelligenceScope? expected, ProjectIntelligenceScope? actual, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (expected != actual)
            Add(issues, "scope_mismatch", path, "Related records must use the same complete account, project, and narrowed scope.");
    }

    /// <summary>
    /// Previous 4 to next 5 with declared predecessor 4 passes, while next 6 or a null predecessor
    /// fails. The long.MaxValue check stops previousRevision + 1L from wrapping, which would
    /// otherwise compare against long.MinValue.
    /// </summary>
    private static void ValidateNextRecordRevision(
        long previousRevision,
        long nextRevision,
        long? declaredPredecessor,
        string path,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        if (previousRevision == long.MaxValue || nextRevision != previousRevision + 1L || declaredPredecessor != previousRevision)
            Add(issues, "revision_transition_mismatch", path, "A record update must advance one revision from the supplied predecessor.");
    }

    /// <summary>
    /// A blank path gets only the Required issue. Otherwise it fails for a leading slash, a
    /// backslash, a colon, or any empty, "." or ".." segment. "docs/a.md" passes, while
    /// "docs//a.md", "docs/" and "../a.md" fail.
    /// </summary>
    private static void ValidateArtifactPath(string? path, string field, List<ProjectIntelligenceValidationIssue> issues)
    {
        Required(path, field, issues);
        if (string.IsNullOrWhiteSpace(path)) return;
        var segments = path.Split('/');
        if (path.StartsWith('/') || path.Contains('\\') || path.Contains(':') || segments.Any(segment => segment is "" or "." or ".."))
            Add(issues, "unsafe_artifact_path", field, "Artifact paths must be normalized relative paths using forward slashes.");
    }

    /// <summary>
    /// Validates a baseline draft. Summary must be at most 8000 characters, claim IDs at most 64,
    /// rule IDs at most 24 (both lists non-null), and areas a JSON array of at most 16 elements.
    /// Status must be "candidate" or "accepted", and an accepted draft needs a manifest ID and
    /// pinned records.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceBaselineDraftRevision draft)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(draft.DraftId, "draftId", issues);
        ValidateRevisionChain(draft.Revision, draft.PredecessorRevision, "revision", issues);
        ValidateScope(draft.Scope, "scope", issues);
        Required(draft.RunId, "runId", issues);
        Required(draft.Summary, "summary", issues);
        // The ValueKind test comes before GetArrayLength so a non-array JSON value stops the ||
        // chain before a call that needs an array. A null summary compares as not over the limit.
        if (draft.Summary?.Length > 8000 || draft.ClaimIds is null || draft.ClaimIds.Count > 64 ||
            draft.RuleIds is null || draft.RuleIds.Count > 24 || draft.Areas.ValueKind != JsonValueKind.Array || draft.Areas.GetArrayLength() > 16)
            Add(issues, "invalid_baseline_draft", nameof(draft), "Baseline proposals must use bounded summary, claim, rule and area collections.");
        if (draft.Status is not "candidate" and not "accepted") Add(issues, "invalid_baseline_status", "status", "Keep a candidate until the reviewed baseline is accepted.");
        if (draft.Status == "accepted" && string.IsNullOrWhiteSpace(draft.ManifestId)) Add(issues, "baseline_manifest_required", "manifestId", "An accepted baseline must identify its publication.");
        if (draft.Status == "accepted" && draft.Records is null) Add(issues, "baseline_pins_required", "records", "An accepted baseline must retain its reviewed record revisions.");
        // Pins must correspond one-to-one with the proposed IDs. There are at most 88 (64 claims
        // plus 24 rules), each kind "claim" or "rule" with a non-blank ID and revision 1 or more.
        // (kind, id) must be unique, per-kind counts must equal the ID lists, and every ID must be
        // pinned. With ClaimIds ["c1"] and no rules, exactly one claim pin "c1" passes. The
        // null-pin test inside Any runs before the Select so later clauses only see non-null pins.
        if (draft.Records is { } records && (records.Count > 88 || records.Any(pin => pin is null || pin.Kind is not ("claim" or "rule") || string.IsNullOrWhiteSpace(pin.Id) || pin.Revision < 1) ||
            records.Select(pin => (pin.Kind, pin.Id)).Distinct().Count() != records.Count ||
            records.Count(pin => pin.Kind == "claim") != (draft.ClaimIds?.Count ?? 0) || records.Count(pin => pin.Kind == "rule") != (draft.RuleIds?.Count ?? 0) ||
            (draft.ClaimIds ?? Array.Empty<string>()).Any(id => !records.Any(pin => pin.Kind == "claim" && pin.Id == id)) ||
            (draft.RuleIds ?? Array.Empty<string>()).Any(id => !records.Any(pin => pin.Kind == "rule" && pin.Id == id))))
            Add(issues, "invalid_baseline_pins", "records", "Pin every proposed claim and rule revision exactly once.");
        return Result(issues);
    }

    /// <summary>
    /// Validates a review finding. All descriptive fields are required and the text lengths are
    /// bounded. At most 32 evidence links are allowed. "supported" and "linked" statuses need
    /// evidence, "linked" also needs a work item ID, and "dismissed" needs a resolution.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceReviewFindingRevision finding)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(finding.FindingId, "findingId", issues); ValidateRevisionChain(finding.Revision, finding.PredecessorRevision, "revision", issues);
        ValidateScope(finding.Scope, "scope", issues); Required(finding.RunId, "runId", issues); Required(finding.Fingerprint, "fingerprint", issues);
        Required(finding.Category, "category", issues); Required(finding.Title, "title", issues); Required(finding.Component, "component", issues);
        Required(finding.Trigger, "trigger", issues); Required(finding.ExpectedBehavior, "expectedBehavior", issues); Required(finding.ActualBehavior, "actualBehavior", issues);
        Required(finding.Impact, "impact", issues); Required(finding.EvidenceStrength, "evidenceStrength", issues); Required(finding.Status, "status", issues);
        Required(finding.Verification, "verification", issues);
        if (finding.Title?.Length > 240 || finding.Trigger?.Length > 4000 || finding.ExpectedBehavior?.Length > 4000 || finding.ActualBehavior?.Length > 4000)
            Add(issues, "finding_text_too_large", nameof(finding), "Finding text exceeds the bounded review contract.");
        if ((finding.Evidence?.Count ?? 0) > 32) Add(issues, "finding_evidence_limit", "evidence", "A finding can link at most 32 evidence revisions.");
        if (finding.Status is "supported" or "linked" && (finding.Evidence?.Count ?? 0) == 0)
            Add(issues, "supported_finding_without_evidence", "evidence", "Supported findings require source evidence.");
        if (finding.Status == "linked" && string.IsNullOrWhiteSpace(finding.WorkItemId))
            Add(issues, "finding_work_required", "workItemId", "A linked finding must identify canonical work.");
        if (finding.Status == "dismissed" && string.IsNullOrWhiteSpace(finding.Resolution))
            Add(issues, "finding_resolution_required", "resolution", "A dismissal needs a reason for later reviews.");
        return Result(issues);
    }

    /// <summary>
    /// Limits must fall in fixed ranges. Files and bytes must be at least 1, while model calls and
    /// tokens may be 0, which allows none. Recorded usage must be between 0 and its limit. With
    /// MaxFiles 100, reading 101 files yields discovery_budget_exceeded.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceDiscoveryBudget budget)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (budget.MaxFiles is < 1 or > 4096 || budget.MaxBytes is < 1 or > 67_108_864 || budget.MaxModelCalls is < 0 or > 256 || budget.MaxTokens is < 0 or > 2_000_000)
            Add(issues, "invalid_discovery_budget", nameof(budget), "Choose bounded file, byte and model limits.");
        if (budget.FilesRead < 0 || budget.FilesRead > budget.MaxFiles || budget.BytesRead < 0 || budget.BytesRead > budget.MaxBytes || budget.ModelCalls < 0 || budget.ModelCalls > budget.MaxModelCalls || budget.TokensUsed < 0 || budget.TokensUsed > budget.MaxTokens)
            Add(issues, "discovery_budget_exceeded", nameof(budget), "Recorded usage must remain within the selected run limits.");
        return Result(issues);
    }

    /// <summary>
    /// Checks a manifest's references against a caller-supplied snapshot of accepted records. A
    /// null manifest or inventory returns a single issue. Null entries are removed and reported by
    /// index before the manifest rules run. The inventory is then checked for internal consistency,
    /// and each reference must be a supported kind, be the current accepted revision, and keep its
    /// exact scope.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligencePublicationManifest manifest,
        ProjectIntelligenceAcceptedRecordInventory inventory)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (manifest is null)
        {
            Add(issues, "publication_manifest_required", "manifest", "A publication manifest is required.");
            return Result(issues);
        }
        if (inventory is null)
        {
            Add(issues, "accepted_record_inventory_required", "inventory", "A caller-supplied accepted-record inventory is required for reference validation.");
            return Result(issues);
        }

        var manifestReferences = new List<ProjectIntelligencePublicationRecordReference>();
        var artifacts = new List<ProjectIntelligencePublicationArtifact>();
        var rawReferences = manifest.Records ?? Array.Empty<ProjectIntelligencePublicationRecordReference>();
        var rawArtifacts = manifest.Artifacts ?? Array.Empty<ProjectIntelligencePublicationArtifact>();
        for (var index = 0; index < rawReferences.Count; index++)
            if (rawReferences[index] is null)
                Add(issues, "publication_record_reference_required", $"records/{index}", "A publication record reference is required.");
            else manifestReferences.Add(rawReferences[index]!);
        for (var index = 0; index < rawArtifacts.Count; index++)
            if (rawArtifacts[index] is null)
                Add(issues, "publication_artifact_required", $"artifacts/{index}", "A publication artifact is required.");
            else artifacts.Add(rawArtifacts[index]!);
        // The with-copy carries only the non-null references and artifacts, so the manifest
        // validator never dereferences a null entry. If all entries were null, it also reports the
        // empty-manifest issues.
        var normalizedManifest = manifest with { Records = manifestReferences, Artifacts = artifacts };

        foreach (var issue in Validate(normalizedManifest).Issues)
            Add(issues, issue.Code, issue.Path, issue.Message);
        Positive(inventory.KnowledgeRevision, "inventory/knowledgeRevision", issues);
        // The snapshot must describe the same knowledge revision the manifest pins, otherwise
        // "current" below would refer to a different state.
        if (inventory.KnowledgeRevision != manifest.KnowledgeRevision)
            Add(issues, "publication_inventory_snapshot_mismatch", "inventory/knowledgeRevision", "The supplied inventory must describe the manifest's pinned knowledge revision.");

        var inventoryEntries = new Dictionary<(string Kind, string Id, long Revision), ProjectIntelligenceAcceptedRecordRevision>();
        var currentRevisions = new Dictionary<(string Kind, string Id), long>();
        var rawRevisions = inventory.Revisions ?? Array.Empty<ProjectIntelligenceAcceptedRecordRevision>();
        for (var index = 0; index < rawRevisions.Count; index++)
        {
            var revision = rawRevisions[index];
            var path = $"inventory/revisions/{index}";
            if (revision is null) { Add(issues, "inventory_record_required", path, "The accepted-record inventory cannot contain null entries."); continue; }
            Required(revision.RecordKind, $"{path}/recordKind", issues); Required(revision.RecordId, $"{path}/recordId", issues);
            Positive(revision.Revision, $"{path}/revision", issues); Positive(revision.CurrentRevision, $"{path}/currentRevision", issues);
            ValidateScope(revision.Scope, $"{path}/scope", issues); Required(revision.AcceptanceStatus, $"{path}/acceptanceStatus", issues);
            if (revision.AcceptanceStatus is not ("accepted" or "rejected"))
                Add(issues, "unsupported_record_acceptance_status", $"{path}/acceptanceStatus", "Only recognized accepted or rejected inventory statuses may participate in publication validation.");
            var identity = (revision.RecordKind, revision.RecordId);
            // The first CurrentRevision seen for an identity is kept. Each later entry that
            // disagrees is reported, and the else branch only rewrites the same value.
            if (currentRevisions.TryGetValue(identity, out var existingCurrent) && existingCurrent != revision.CurrentRevision)
                Add(issues, "inconsistent_inventory_current_revision", $"{path}/currentRevision", "All inventory revisions for one record identity must agree on its current revision.");
            else currentRevisions[identity] = revision.CurrentRevision;
            if (!inventoryEntries.TryAdd((revision.RecordKind, revision.RecordId, revision.Revision), revision))
                Add(issues, "duplicate_inventory_revision", path, "The inventory may contain only one entry per record kind, ID, and revision.");
        }
        // Every identity's current revision must itself be present. Entries for claim c1 at
        // revision 2 with current 3 and no revision-3 entry yield
        // inventory_current_revision_missing.
        foreach (var (identity, currentRevision) in currentRevisions)
            if (!inventoryEntries.ContainsKey((identity.Kind, identity.Id, currentRevision)))
                Add(issues, "inventory_current_revision_missing", "inventory/revisions", "Each record identity must include its current revision in the supplied inventory.");

        foreach (var reference in manifestReferences)
        {
            if (!IsSupportedPublicationRecordKind(reference.RecordKind))
                Add(issues, "unsupported_publication_record_kind", "records/recordKind", "Unknown record kinds are preserved but cannot be granted publication authority by this contract version.");
            var identity = (reference.RecordKind, reference.RecordId);
            if (!currentRevisions.TryGetValue(identity, out var currentRevision))
            {
                Add(issues, "publication_record_missing", "records", "The referenced record identity is absent from the supplied inventory.");
                continue;
            }
            var key = (reference.RecordKind, reference.RecordId, reference.RecordRevision);
            // Without the exact revision, the issue depends on the current revision. A reference
            // to c1@2 when only c1@3 (current 3) exists is stale. A reference that names the
            // current revision but has no entry is missing.
            if (!inventoryEntries.TryGetValue(key, out var inventoryEntry))
            {
                Add(issues, reference.RecordRevision != currentRevision ? "publication_record_stale" : "publication_record_missing", "records",
                    reference.RecordRevision != currentRevision ? "The publication references a revision older than the current revision in the supplied inventory." : "The referenced record revision is absent from the supplied inventory.");
                continue;
            }
            // A revision that is present but not current is stale. The acceptance and scope checks
            // still run for it.
            if (reference.RecordRevision != currentRevision)
                Add(issues, "publication_record_stale", "records", "The publication references a revision older than the current revision in the supplied inventory.");
            if (inventoryEntry.AcceptanceStatus == "rejected")
                Add(issues, "publication_record_rejected", "records", "A publication cannot include a rejected record revision.");
            else if (inventoryEntry.AcceptanceStatus != "accepted")
                Add(issues, "publication_record_not_accepted", "records", "A publication may include only a recognized accepted revision.");
            ValidateSameProject(manifest.Scope, inventoryEntry.Scope, "records/inventoryScope", issues);
            ValidateSameProject(reference.Scope, inventoryEntry.Scope, "records/inventoryScope", issues);
            // The != operator on the scope type demands the exact scope, beyond the
            // account-and-project checks above.
            if (reference.Scope != inventoryEntry.Scope)
                Add(issues, "publication_record_scope_mismatch", "records/inventoryScope", "A publication reference must retain the exact scope of its canonical record revision.");
        }
        return Result(issues);
    }

    /// <summary>
    /// Twelve record kinds may be published, matched exactly.
    /// </summary>
    public static bool IsSupportedPublicationRecordKind(string recordKind) => recordKind is
        "source" or "evidence" or "decision" or "claim" or "rule" or "area" or "work_item" or "work_step"
        or "feature" or "release" or "project_metadata" or "release_relation";

    /// <summary>
    /// Validates claim revisions and the graph of cross-claim supersession. It first indexes claims
    /// by (ClaimId, Revision) with per-claim field checks. For each claim that supersedes another,
    /// it resolves the exact target revision and checks lifecycles and project scope. It then
    /// records an edge from claim ID to target claim ID, so edges ignore revision. Finally it looks
    /// for cycles among those edges.
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateClaimSupersessionGraph(
        IEnumerable<ProjectIntelligenceClaimRevision> claimRevisions)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        if (claimRevisions is null)
        {
            Add(issues, "claim_revision_inventory_required", "claims", "A claim revision inventory is required to resolve supersession edges.");
            return Result(issues);
        }

        var revisions = new Dictionary<(string ClaimId, long Revision), ProjectIntelligenceClaimRevision>();
        foreach (var claim in claimRevisions)
        {
            if (claim is null) Add(issues, "claim_revision_required", "claims", "The claim revision inventory cannot contain null entries.");
            else
            {
                Required(claim.ClaimId, "claims/claimId", issues);
                ValidateRevisionChain(claim.Revision, claim.PredecessorRevision, "claims/revision", issues);
                ValidateScope(claim.Scope, "claims/scope", issues);
                Required(claim.Lifecycle, "claims/lifecycle", issues);
                if (!revisions.TryAdd((claim.ClaimId, claim.Revision), claim))
                    Add(issues, "duplicate_claim_revision", "claims", "The claim revision inventory must contain unique claim IDs and revisions.");
            }
        }

        var supersessionEdges = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var claim in revisions.Values)
        {
            var supersedes = claim.Supersedes;
            if (supersedes is null) continue;
            Required(supersedes.ClaimId, $"claims/{claim.ClaimId}/{claim.Revision}/supersedes/claimId", issues);
            Positive(supersedes.Revision, $"claims/{claim.ClaimId}/{claim.Revision}/supersedes/revision", issues);
            // Blank IDs were already reported as value_required. They are skipped because no edge
            // can be formed from them.
            if (string.IsNullOrWhiteSpace(claim.ClaimId) || string.IsNullOrWhiteSpace(supersedes.ClaimId)) continue;
            if (claim.Lifecycle is not ("candidate" or "active" or "superseded" or "rejected" or "retired"))
            {
                Add(issues, "unsupported_supersession_source_lifecycle", $"claims/{claim.ClaimId}/{claim.Revision}/lifecycle", "An unknown claim lifecycle cannot authorize a supersession edge.");
                continue;
            }
            if (claim.Lifecycle == "rejected")
            {
                Add(issues, "rejected_supersession_source", $"claims/{claim.ClaimId}/{claim.Revision}/supersedes", "A rejected claim revision cannot author a supersession edge.");
                continue;
            }
            // The target must be the exact (id, revision) pair. A target lifecycle outside the
            // known set, or "rejected", is reported but still reaches the scope check.
            if (!revisions.TryGetValue((supersedes.ClaimId, supersedes.Revision), out var target))
            {
                Add(issues, "supersession_target_missing", $"claims/{claim.ClaimId}/{claim.Revision}/supersedes", "A supersession link must resolve to an exact claim revision in the supplied inventory.");
                continue;
            }
            if (target.Lifecycle == "rejected")
                Add(issues, "supersession_target_rejected", $"claims/{claim.ClaimId}/{claim.Revision}/supersedes", "A rejected claim revision cannot be accepted as a supersession target.");
            else if (target.Lifecycle is not ("candidate" or "active" or "superseded" or "retired"))
                Add(issues, "unsupported_supersession_target_lifecycle", $"claims/{claim.ClaimId}/{claim.Revision}/supersedes", "An unknown claim lifecycle cannot be used as a supersession target.");
            ValidateSameProject(claim.Scope, target.Scope, $"claims/{claim.ClaimId}/{claim.Revision}/supersedes/scope", issues);
            // An edge is recorded only for a same-account, same-project pair with a non-blank
            // target ID and a known, non-rejected lifecycle on both sides. Pairs that fail were
            // reported above and do not take part in cycle detection.
            if (!StringComparer.Ordinal.Equals(claim.Scope?.AccountId, target.Scope?.AccountId)
                || !StringComparer.Ordinal.Equals(claim.Scope?.ProjectId, target.Scope?.ProjectId)
                || string.IsNullOrWhiteSpace(target.ClaimId)
                || !IsSupportedSupersessionLifecycle(claim.Lifecycle)
                || !IsSupportedSupersessionLifecycle(target.Lifecycle)
                || claim.Lifecycle == "rejected"
                || target.Lifecycle == "rejected")
                continue;
            // The self-link is reported and the edge is still added. The node then points to
            // itself, its in-degree never reaches zero, and claim_supersession_cycle is reported
            // too.
            if (supersedes.ClaimId == claim.ClaimId)
                Add(issues, "claim_supersession_self_link", $"claims/{claim.ClaimId}/{claim.Revision}/supersedes", "A claim cannot supersede a revision of itself; corrections must use a distinct claim identity.");
            if (!supersessionEdges.TryGetValue(claim.ClaimId, out var targets))
                supersessionEdges.Add(claim.ClaimId, targets = new HashSet<string>(StringComparer.Ordinal));
            targets.Add(target.ClaimId);
        }

        ValidateAcyclicSupersessionEdges(supersessionEdges, issues);
        return Result(issues);
    }

    /// <summary>
    /// Lists the five known lifecycles, including "rejected". The edge filter above excludes
    /// rejected separately.
    /// </summary>
    private static bool IsSupportedSupersessionLifecycle(string lifecycle) =>
        lifecycle is "candidate" or "active" or "superseded" or "rejected" or "retired";

    /// <summary>
    /// Cycle detection by repeatedly removing nodes with no incoming edges. If some node is never
    /// removed, a cycle exists. For A→B and B→C, in-degrees are A 0, B 1, C 1; processing A frees
    /// B, then C, and all 3 are processed. For A→B and B→A, nothing starts at zero, 0 of 2 are
    /// processed, and one issue is added however many cycles exist.
    /// </summary>
    private static void ValidateAcyclicSupersessionEdges(
        IReadOnlyDictionary<string, HashSet<string>> edges,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        // Targets with no outgoing edges must also count as nodes, or processed would never reach
        // the node count.
        var nodes = new HashSet<string>(edges.Keys, StringComparer.Ordinal);
        foreach (var targets in edges.Values)
            nodes.UnionWith(targets);

        // Every node gets an entry first, so incrementing a target's in-degree never meets a
        // missing key.
        var inDegree = nodes.ToDictionary(node => node, _ => 0, StringComparer.Ordinal);
        foreach (var targets in edges.Values)
            foreach (var target in targets)
                inDegree[target]++;

        var queue = new Queue<string>(inDegree.Where(pair => pair.Value == 0).Select(pair => pair.Key));
        var processed = 0;
        while (queue.TryDequeue(out var node))
        {
            processed++;
            // Pure targets have no outgoing set, so they are counted and skipped.
            if (!edges.TryGetValue(node, out var targets)) continue;
            foreach (var target in targets)
            {
                inDegree[target]--;
                if (inDegree[target] == 0)
                    queue.Enqueue(target);
            }
        }

        if (processed != nodes.Count)
            Add(issues, "claim_supersession_cycle", "claims/supersedes", "Cross-claim supersession links must form an acyclic graph.");
    }

    /// <summary>
    /// Public wrapper that reports scope issues under the root path "scope".
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateScope(ProjectIntelligenceScope scope)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        ValidateScope(scope, "scope", issues);
        return Result(issues);
    }

    /// <summary>
    /// A step must match its work item on every scope dimension except products and area, which it
    /// inherits. Strings compare ordinally, and the commit range uses the static Equals, which
    /// handles nulls on either side.
    /// </summary>
    public static bool StepScopeMatchesWorkItem(ProjectIntelligenceScope? workScope, ProjectIntelligenceScope? stepScope) =>
        workScope is not null && stepScope is not null
        && StringComparer.Ordinal.Equals(workScope.AccountId, stepScope.AccountId)
        && StringComparer.Ordinal.Equals(workScope.ProjectId, stepScope.ProjectId)
        && StringComparer.Ordinal.Equals(workScope.RepositoryId, stepScope.RepositoryId)
        && StringComparer.Ordinal.Equals(workScope.SubprojectId, stepScope.SubprojectId)
        && StringComparer.Ordinal.Equals(workScope.Branch, stepScope.Branch)
        && Equals(workScope.CommitRange, stepScope.CommitRange)
        && StringComparer.Ordinal.Equals(workScope.Environment, stepScope.Environment)
        && StringComparer.Ordinal.Equals(workScope.Platform, stepScope.Platform)
        && StringComparer.Ordinal.Equals(workScope.WorkspaceId, stepScope.WorkspaceId);

    /// <summary>
    /// Public wrapper over the product and area checks, so callers can validate that placement
    /// without a full scope.
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateProductAreaScope(
        IReadOnlyList<string> productIds,
        string? areaId,
        string path = "scope")
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        ValidateProductAreaScope(productIds, areaId, path, issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates a source revision alone: identity, revision chain, scope, kind, content digest,
    /// locator and UTC capture time.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceSourceRevision source)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(source.SourceId, "sourceId", issues); ValidateRevisionChain(source.Revision, source.PredecessorRevision, "revision", issues);
        ValidateScope(source.Scope, "scope", issues);
        Required(source.Kind, "kind", issues); Required(source.ContentDigest, "contentDigest", issues); Required(source.Locator, "locator", issues);
        ValidateTimestamp(source.CapturedAtUtc, "capturedAtUtc", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates an evidence revision and finds its source by a linear search on exact id and
    /// revision. When found, the evidence may not be broader in scope than that source.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceEvidenceRevision evidence,
        IEnumerable<ProjectIntelligenceSourceRevision> sources)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(evidence.EvidenceId, "evidenceId", issues);
        ValidateRevisionChain(evidence.Revision, evidence.PredecessorRevision, "revision", issues);
        ValidateScope(evidence.Scope, "scope", issues);
        Required(evidence.SourceId, "sourceId", issues);
        Positive(evidence.SourceRevision, "sourceRevision", issues);
        Required(evidence.SourceFamilyId, "sourceFamilyId", issues);
        Required(evidence.Locator, "locator", issues);
        Required(evidence.ContentDigest, "contentDigest", issues);
        Required(evidence.EvidenceClass, "evidenceClass", issues);
        ValidateTimestamp(evidence.CapturedAtUtc, "capturedAtUtc", issues);

        var source = sources.FirstOrDefault(item => item.SourceId == evidence.SourceId && item.Revision == evidence.SourceRevision);
        if (source is null)
            Add(issues, "source_revision_missing", "sourceRevision", "Evidence must reference an available source revision.");
        else
            ValidateScopeRelation(source.Scope, evidence.Scope, "scope", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates a claim against an evidence inventory. Each link must be unique, well-formed and
    /// resolvable, and the claim may not be broader than each resolved evidence revision. Facts and
    /// user assertions need a value, and when active they need at least one "supports" link.
    /// "unknown" assertions must have no value, and other assertion kinds get no extra rule.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(
        ProjectIntelligenceClaimRevision claim,
        IEnumerable<ProjectIntelligenceEvidenceRevision> evidenceRevisions)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(claim.ClaimId, "claimId", issues);
        ValidateRevisionChain(claim.Revision, claim.PredecessorRevision, "revision", issues);
        ValidateScope(claim.Scope, "scope", issues);
        Required(claim.Predicate, "predicate", issues);
        Required(claim.AssertionKind, "assertionKind", issues);
        Required(claim.Lifecycle, "lifecycle", issues);
        Required(claim.EvidenceClass, "evidenceClass", issues);

        var supportedEvidence = claim.Evidence ?? Array.Empty<ProjectIntelligenceEvidenceLink>();
        var inventory = new Dictionary<(string, long), ProjectIntelligenceEvidenceRevision>();
        // A duplicate (id, revision) keeps the first evidence record and reports the duplicate
        // once per extra entry.
        foreach (var item in evidenceRevisions) if (!inventory.TryAdd((item.EvidenceId, item.Revision), item)) Add(issues, "duplicate_evidence_revision", nameof(evidenceRevisions), "The evidence revision inventory must contain unique IDs and revisions.");
        var supportingLinks = 0;
        var seenLinks = new HashSet<(string, long)>();
        for (var index = 0; index < supportedEvidence.Count; index++)
        {
            var link = supportedEvidence[index];
            Required(link.EvidenceId, $"evidence/{index}/evidenceId", issues);
            Positive(link.EvidenceRevision, $"evidence/{index}/evidenceRevision", issues);
            Required(link.Relation, $"evidence/{index}/relation", issues);
            if (!seenLinks.Add((link.EvidenceId, link.EvidenceRevision)))
                Add(issues, "duplicate_evidence_link", $"evidence/{index}", "The same evidence revision may appear only once on a claim revision.");
            // Supporting links are counted before resolution. An unresolved "supports" link still
            // counts toward the active-claim rule, while its missing revision is reported
            // separately.
            if (link.Relation == "supports") supportingLinks++;
            if (!inventory.TryGetValue((link.EvidenceId, link.EvidenceRevision), out var evidence))
            {
                Add(issues, "evidence_revision_missing", $"evidence/{index}", "Claim links must resolve to an available evidence revision.");
                continue;
            }
            ValidateScopeRelation(evidence.Scope, claim.Scope, $"evidence/{index}/scope", issues);
        }

        switch (claim.AssertionKind)
        {
            case "fact":
            case "user_assertion":
                Required(claim.Value, "value", issues);
                if (claim.Lifecycle == "active" && supportingLinks == 0)
                    Add(issues, "published_claim_without_support", "evidence", "An active fact or user assertion needs at least one supporting evidence link.");
                break;
            case "unknown":
                if (claim.Value is not null) Add(issues, "unknown_has_value", "value", "An explicitly unknown assertion cannot carry a factual value.");
                break;
        }
        return Result(issues);
    }

    /// <summary>
    /// Validates a decision. Evidence links are only checked for shape, with no inventory. An
    /// "active" status needs at least one link of any relation, and a superseded decision ID, if
    /// given, must not be blank.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceDecisionRevision decision)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(decision.DecisionId, "decisionId", issues);
        ValidateRevisionChain(decision.Revision, decision.PredecessorRevision, "revision", issues);
        ValidateScope(decision.Scope, "scope", issues);
        Required(decision.Context, "context", issues);
        Required(decision.Choice, "choice", issues);
        Required(decision.Rationale, "rationale", issues);
        Required(decision.DecisionMakerId, "decisionMakerId", issues);
        Required(decision.Status, "status", issues);
        ValidateEvidenceLinks(decision.Evidence, "evidence", issues);
        if (decision.Status == "active" && (decision.Evidence?.Count ?? 0) == 0)
            Add(issues, "active_decision_without_source", "evidence", "An active decision must retain at least one source reference.");
        Optional(decision.SupersedesDecisionId, "supersedesDecisionId", issues);
        return Result(issues);
    }

    /// <summary>
    /// A rule is adopted when its lifecycle is "active" and its authority is "adopted". An adopted
    /// rule must name a decision and carry at least one evidence link.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceRuleRevision rule)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(rule.RuleId, "ruleId", issues);
        ValidateRevisionChain(rule.Revision, rule.PredecessorRevision, "revision", issues);
        ValidateScope(rule.Scope, "scope", issues);
        Required(rule.Statement, "statement", issues);
        Required(rule.Lifecycle, "lifecycle", issues);
        Required(rule.Authority, "authority", issues);
        Optional(rule.DecisionId, "decisionId", issues);
        ValidateEvidenceLinks(rule.Evidence, "evidence", issues);
        if (IsAdoptedRule(rule) && (string.IsNullOrWhiteSpace(rule.DecisionId) || (rule.Evidence?.Count ?? 0) == 0))
            Add(issues, "adopted_rule_without_authority", "authority", "An active adopted rule must name its decision and retain source evidence.");
        return Result(issues);
    }

    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceGoalIdentity goal)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(goal.GoalId, "goalId", issues);
        ValidateScope(goal.Scope, "scope", issues);
        return Result(issues);
    }

    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceMilestoneIdentity milestone)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(milestone.MilestoneId, "milestoneId", issues);
        Required(milestone.GoalId, "goalId", issues);
        ValidateScope(milestone.Scope, "scope", issues);
        return Result(issues);
    }

    /// <summary>
    /// A milestone and its goal must each be valid, the milestone's GoalId must equal the goal's
    /// ID, and both must share account and project.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceMilestoneIdentity milestone, ProjectIntelligenceGoalIdentity goal)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        issues.AddRange(Validate(milestone).Issues);
        issues.AddRange(Validate(goal).Issues);
        if (milestone.GoalId != goal.GoalId)
            Add(issues, "milestone_goal_mismatch", "goalId", "A milestone must reference its owning goal identity.");
        ValidateSameProject(milestone.Scope, goal.Scope, "scope", issues);
        return Result(issues);
    }

    /// <summary>
    /// Validates a work item revision. It checks required text, bounded optional text, priority,
    /// display code and tags. It also checks nested source and launch preferences, artifact links,
    /// statuses, parent, dependencies, steps, and acceptance criteria with the verification rules
    /// that depend on them. Issues are collected for every section even when earlier ones fail.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceWorkItemRevision work)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(work.WorkItemId, "workItemId", issues);
        ValidateRevisionChain(work.Revision, work.PredecessorRevision, "revision", issues);
        ValidateScope(work.Scope, "scope", issues);
        Required(work.Title, "title", issues);
        Required(work.Kind, "kind", issues);
        Required(work.Status, "status", issues);
        Required(work.DeliveryStyle, "deliveryStyle", issues);
        OptionalBounded(work.Description, "description", 4_000, issues);
        // A null priority matches neither pattern arm, so it is allowed. Only a present value
        // outside 0 to 5 is reported.
        if (work.Priority is < 0 or > 5)
            Add(issues, "invalid_work_priority", "priority", "Priority must be an integer from 0 (highest) to 5.");
        OptionalBounded(work.DisplayCode, "displayCode", 40, issues);
        // The length limit is checked above. The form itself requires "LANVEDOR-" followed by digits
        // with no leading zero.
        if (work.DisplayCode is not null && !IsMaintenanceDisplayCode(work.DisplayCode))
            Add(issues, "invalid_work_display_code", "displayCode", "A maintenance display code must use the LANVEDOR-{positive sequence} form.");
        var tags = work.Tags;
        if (tags is not null)
        {
            // More than 32 tags is reported once, and every tag is still checked individually.
            if (tags.Count > 32)
                Add(issues, "too_many_work_tags", "tags", "A work item may contain at most 32 tags.");
            // Uniqueness ignores case. ["UI", "ui"] reports duplicate_work_tag at tags/1. Invalid
            // tags are never added, so they cannot also count as duplicates.
            var normalizedTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < tags.Count; index++)
            {
                var tag = tags[index];
                if (string.IsNullOrWhiteSpace(tag) || tag.Length > 64 || !string.Equals(tag, tag.Trim(), StringComparison.Ordinal))
                    Add(issues, "invalid_work_tag", $"tags/{index}", "A tag must be 1 to 64 non-blank characters without leading or trailing whitespace.");
                else if (!normalizedTags.Add(tag))
                    Add(issues, "duplicate_work_tag", $"tags/{index}", "Tags must be unique without regard to case.");
            }
        }
        // Source issues come from the maintenance-request validator and keep that validator's own
        // paths.
        if (work.Source is { } source)
            issues.AddRange(ProjectIntelligenceMaintenanceRequestValidation.ValidateSource(source).Issues);
        OptionalBounded(work.MaintenanceActionType, "maintenanceActionType", 80, issues);
        OptionalBounded(work.UndoOfOperationId, "undoOfOperationId", 200, issues);
        OptionalBounded(work.OwnerId, "ownerId", 200, issues);
        OptionalBounded(work.Blocker, "blocker", 500, issues);
        OptionalBounded(work.DecisionNeeded, "decisionNeeded", 500, issues);
        OptionalBounded(work.Objective, "objective", 2_000, issues);
        OptionalBounded(work.WorkspaceId, "workspaceId", 200, issues);
        OptionalBounded(work.Target, "target", 2_000, issues);
        OptionalBounded(work.OwnerSessionId, "ownerSessionId", 200, issues);
        OptionalBounded(work.RequiredVerification, "requiredVerification", 2_000, issues);
        OptionalBounded(work.OperationId, "operationId", 200, issues);
        if (work.DisplayOrder is < 0)
            Add(issues, "negative_work_display_order", "displayOrder", "A work item's sibling display order must be zero or greater.");
        ValidateEstimate(work.Estimate, "estimate", issues);
        // Nested launch-preference issues keep their codes and messages, but each path is replaced
        // with the single field name, so they all point at "maintenanceLaunchPreferences".
        if (work.MaintenanceLaunchPreferences is { } launchPreferences)
            issues.AddRange(
                ProjectIntelligenceMaintenanceRequestValidation.ValidateLaunchPreferences(launchPreferences).Issues
                    .Select(issue => issue with { Path = "maintenanceLaunchPreferences" }));
        var artifactLinks = work.ArtifactLinks ?? Array.Empty<string>();
        if (artifactLinks.Count > 32)
            Add(issues, "too_many_artifact_links", "artifactLinks", "A work item may contain at most 32 artifact links.");
        for (var index = 0; index < artifactLinks.Count; index++)
            Bounded(artifactLinks[index], $"artifactLinks/{index}", 2_000, issues);
        // The effective execution status falls back to Status, and verification defaults to
        // "unverified". Only an explicitly set ExecutionStatus is checked against the recognized
        // list; the Status fallback is not.
        var executionStatus = work.ExecutionStatus ?? work.Status;
        var verificationStatus = work.VerificationStatus ?? "unverified";
        if (work.ExecutionStatus is not null && !IsExecutionStatus(work.ExecutionStatus))
            Add(issues, "invalid_execution_status", "executionStatus", "Execution status must be a recognized work status.");
        if (!IsVerificationStatus(verificationStatus))
            Add(issues, "invalid_verification_status", "verificationStatus", "Verification status must be unverified, verified, or rejected.");
        if (work.PrimaryParent is not null)
        {
            Required(work.PrimaryParent.Id, "primaryParent/id", issues);
            Required(work.PrimaryParent.Kind, "primaryParent/kind", issues);
        }
        // Dependencies are capped at 128. Each one needs a work item ID and a valid scope in the
        // same project, must not point at this work item, and is unique by ordinal work item ID
        // regardless of scope.
        var dependencies = work.DependsOn ?? Array.Empty<ProjectIntelligenceWorkDependencyReference>();
        if (dependencies.Count > 128)
            Add(issues, "too_many_work_dependencies", "dependsOn", "A work item may declare at most 128 prerequisites.");
        var dependencyTargets = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < dependencies.Count; index++)
        {
            var dependency = dependencies[index];
            var dependencyPath = $"dependsOn/{index}";
            if (dependency is null)
            {
                Add(issues, "work_dependency_required", dependencyPath, "A prerequisite reference is required.");
                continue;
            }

            Required(dependency.WorkItemId, $"{dependencyPath}/workItemId", issues);
            ValidateScope(dependency.Scope, $"{dependencyPath}/scope", issues);
            ValidateSameProject(work.Scope, dependency.Scope, $"{dependencyPath}/scope", issues);

            if (dependency.WorkItemId == work.WorkItemId)
                Add(issues, "work_dependency_self_link", $"{dependencyPath}/workItemId", "A work item cannot depend on itself.");

            if (!string.IsNullOrWhiteSpace(dependency.WorkItemId) && !dependencyTargets.Add(dependency.WorkItemId))
                Add(issues, "duplicate_work_dependency", $"{dependencyPath}/workItemId", "A prerequisite may appear only once.");
        }

        // Each embedded step identity must name this work item and a unique step ID, and must
        // match the work item's scope on every dimension except products and area.
        var steps = work.Steps ?? Array.Empty<ProjectIntelligenceStepIdentity>();
        var stepIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < steps.Count; index++)
        {
            var step = steps[index];
            Required(step.StepId, $"steps/{index}/stepId", issues);
            Required(step.WorkItemId, $"steps/{index}/workItemId", issues);
            ValidateScope(step.Scope, $"steps/{index}/scope", issues);
            if (step.WorkItemId != work.WorkItemId)
                Add(issues, "step_work_mismatch", $"steps/{index}/workItemId", "A stable step identity must belong to this work item.");
            if (!stepIds.Add(step.StepId))
                Add(issues, "duplicate_step_id", $"steps/{index}/stepId", "Step IDs must be unique within a work item revision.");
            if (!StepScopeMatchesWorkItem(work.Scope, step.Scope))
                Add(
                    issues,
                    "step_scope_mismatch",
                    $"steps/{index}/scope",
                    "A step inherits product and area placement from its parent and must match all other scope dimensions.");
        }

        var criteria = work.AcceptanceCriteria ?? Array.Empty<ProjectIntelligenceAcceptanceCriterion>();
        if (criteria.Count > 64)
            Add(issues, "too_many_acceptance_criteria", "acceptanceCriteria", "A work item may contain at most 64 acceptance criteria.");
        // Only milestones, tasks and bugs may carry criteria. Any other kind with one or more
        // criteria gets a single issue.
        if (criteria.Count > 0 && work.Kind is not "milestone" and not "task" and not "bug")
            Add(issues, "criteria_work_kind", "acceptanceCriteria", "Acceptance criteria belong to Tasks, Bugs or advanced milestones.");

        var criterionIds = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < criteria.Count; index++)
        {
            var criterion = criteria[index];
            Bounded(criterion.CriterionId, $"acceptanceCriteria/{index}/criterionId", 200, issues);
            Bounded(criterion.Statement, $"acceptanceCriteria/{index}/statement", 500, issues);
            if (!criterionIds.Add(criterion.CriterionId))
                Add(issues, "duplicate_criterion_id", $"acceptanceCriteria/{index}/criterionId", "Criterion IDs must be unique within a work item revision.");
            if (!IsVerificationStatus(criterion.VerificationStatus))
                Add(issues, "invalid_criterion_verification_status", $"acceptanceCriteria/{index}/verificationStatus", "Criterion verification status must be unverified, verified, or rejected.");
            ValidateEvidenceLinks(criterion.Evidence, $"acceptanceCriteria/{index}/evidence", issues);
            // A verified criterion needs at least one link with relation "supports". A null
            // evidence list counts as having none.
            if (criterion.VerificationStatus == "verified" && !(criterion.Evidence?.Any(link => link.Relation == "supports") ?? false))
                Add(issues, "verified_criterion_without_evidence", $"acceptanceCriteria/{index}/evidence", "A verified criterion needs at least one supporting evidence reference.");
        }
        // Milestones cannot be achieved or verified without at least one criterion, and all
        // criteria must be verified. For tasks and bugs, criteria are optional, but if present
        // every one must be verified before the work is. A verified task with no criteria passes,
        // while a verified milestone with no criteria fails.
        if (work.Kind == "milestone" && executionStatus == "achieved" && (criteria.Count == 0 || criteria.Any(criterion => criterion.VerificationStatus != "verified")))
            Add(issues, "milestone_achieved_without_verified_criteria", "executionStatus", "A milestone can be achieved only when it has acceptance criteria and every criterion is verified.");
        if (work.Kind == "milestone" && verificationStatus == "verified" && (criteria.Count == 0 || criteria.Any(criterion => criterion.VerificationStatus != "verified")))
            Add(issues, "milestone_verified_without_verified_criteria", "verificationStatus", "A milestone is verified only when it has acceptance criteria and every criterion is verified.");
        if ((work.Kind == "task" || work.Kind == "bug") && criteria.Count > 0 && verificationStatus == "verified" && criteria.Any(criterion => criterion.VerificationStatus != "verified"))
            Add(issues, "work_verified_without_verified_criteria", "verificationStatus", "Work with acceptance criteria is verified only after all its checks are verified.");
        return Result(issues);
    }

    /// <summary>
    /// Validates a step revision. Statuses must be recognized. A verified step needs a "supports"
    /// link and an execution status of "achieved", so verification cannot come before completion.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceWorkStepRevision step)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(step.StepId, "stepId", issues);
        ValidateRevisionChain(step.Revision, step.PredecessorRevision, "revision", issues);
        Required(step.WorkItemId, "workItemId", issues);
        ValidateScope(step.Scope, "scope", issues);
        Required(step.Title, "title", issues);
        if (!IsExecutionStatus(step.ExecutionStatus))
            Add(issues, "invalid_execution_status", "executionStatus", "Execution status must be a recognized work status.");
        if (!IsVerificationStatus(step.VerificationStatus))
            Add(issues, "invalid_verification_status", "verificationStatus", "Verification status must be unverified, verified, or rejected.");
        ValidateEvidenceLinks(step.Evidence, "evidence", issues);
        if (step.VerificationStatus == "verified" && !(step.Evidence?.Any(link => link.Relation == "supports") ?? false))
            Add(issues, "verified_step_without_evidence", "evidence", "A verified step needs at least one supporting evidence reference.");
        if (step.VerificationStatus == "verified" && step.ExecutionStatus != "achieved")
            Add(issues, "step_verified_before_execution", "verificationStatus", "A step must be achieved before it can be verified.");
        return Result(issues);
    }

    /// <summary>
    /// A work activity must carry a revision transition. The transition must be valid, target the
    /// activity's work item and share its project scope.
    /// </summary>
    public static ProjectIntelligenceValidationResult Validate(ProjectIntelligenceWorkActivity activity)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(activity.ActivityId, "activityId", issues);
        Required(activity.WorkItemId, "workItemId", issues);
        ValidateScope(activity.Scope, "scope", issues);
        Required(activity.ActivityKind, "activityKind", issues);
        Required(activity.ActorId, "actorId", issues);
        ValidateTimestamp(activity.OccurredAtUtc, "occurredAtUtc", issues);
        if (activity.Transition is null)
            Add(issues, "revision_transition_missing", "transition", "A state-changing work activity must carry its expected revision.");
        else
        {
            issues.AddRange(ValidateRevisionTransition(activity.Transition).Issues);
            if (activity.Transition.RecordId != activity.WorkItemId)
                Add(issues, "transition_work_mismatch", "transition/recordId", "The revision transition must target the activity's work item.");
            ValidateSameProject(activity.Scope, activity.Transition.Scope, "transition/scope", issues);
        }
        Optional(activity.TargetId, "targetId", issues);
        return Result(issues);
    }

    /// <summary>
    /// An expected revision of 0 is allowed, presumably for a first write, with next revision 1.
    /// Expected 3 requires next 4. long.MaxValue is rejected so that ExpectedRevision + 1 cannot
    /// wrap around.
    /// </summary>
    public static ProjectIntelligenceValidationResult ValidateRevisionTransition(ProjectIntelligenceRevisionTransition transition)
    {
        var issues = new List<ProjectIntelligenceValidationIssue>();
        Required(transition.RecordKind, "recordKind", issues);
        Required(transition.RecordId, "recordId", issues);
        ValidateScope(transition.Scope, "scope", issues);
        if (transition.ExpectedRevision < 0 || transition.ExpectedRevision == long.MaxValue)
            Add(issues, "invalid_expected_revision", "expectedRevision", "Expected revision must be zero or greater.");
        else if (transition.NextRevision != transition.ExpectedRevision + 1)
            Add(issues, "invalid_revision_step", "nextRevision", "A write must advance exactly one revision from its expected predecessor.");
        return Result(issues);
    }

    /// <summary>
    /// Returns "invalid" for a malformed transition or a negative stored revision. Otherwise it
    /// returns "accepted" when the stored revision equals the expected one, and "conflict" when it
    /// does not. Expected 3 with stored 3 is accepted; stored 4 is a conflict.
    /// </summary>
    public static ProjectIntelligenceRevisionCheck CheckRevision(
        ProjectIntelligenceRevisionTransition transition,
        long actualRevision)
    {
        if (!ValidateRevisionTransition(transition).IsValid || actualRevision < 0)
            return new("invalid", transition.ExpectedRevision, actualRevision, transition.NextRevision);
        return actualRevision == transition.ExpectedRevision
            ? new("accepted", transition.ExpectedRevision, actualRevision, transition.NextRevision)
            : new("conflict", transition.ExpectedRevision, actualRevision, transition.NextRevision);
    }

    /// <summary>
    /// A rule is effective policy only when adopted, tied to a decision, backed by evidence and
    /// valid in full.
    /// </summary>
    public static bool IsEffectivePolicy(ProjectIntelligenceRuleRevision rule) =>
        IsAdoptedRule(rule) && !string.IsNullOrWhiteSpace(rule.DecisionId) && (rule.Evidence?.Count ?? 0) > 0 && Validate(rule).IsValid;

    public static bool IsSupportedDeliveryStyle(string deliveryStyle) =>
        deliveryStyle is "quick" or "managed" or "manual" or "guided" or "delegated";

    public static bool IsSupportedExecutionStatus(string executionStatus) =>
        IsExecutionStatus(executionStatus);

    /// <summary>
    /// A parent can take roll-ups only when it exists, has a non-blank ID and is a goal, milestone,
    /// task or feature.
    /// </summary>
    public static bool CanRollUpToPrimaryParent(ProjectIntelligencePlanningParent parent) =>
        parent is not null
        && !string.IsNullOrWhiteSpace(parent.Id)
        && parent.Kind is "goal" or "milestone" or "task" or "feature";

    /// <summary>
    /// Allowed parents by child kind. A task under a feature is allowed, a milestone under a
    /// milestone is not, and goals and unknown kinds have no allowed parent.
    /// </summary>
    public static bool IsAllowedWorkParent(string kind, string? parentKind) =>
        kind switch
        {
            "milestone" => parentKind == "goal",
            "feature" => parentKind is "goal" or "milestone",
            "task" or "bug" or "maintenance" or "release" => parentKind is "goal" or "milestone" or "feature" or "task",
            _ => false,
        };

    /// <summary>
    /// Checks only the shape of links, with no inventory resolution: non-blank ID, positive
    /// revision, non-blank relation, and no repeated (id, revision) pair. A null list is accepted.
    /// </summary>
    private static void ValidateEvidenceLinks(IReadOnlyList<ProjectIntelligenceEvidenceLink>? evidence, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (evidence is null) return;
        var seenLinks = new HashSet<(string, long)>();
        for (var index = 0; index < evidence.Count; index++)
        {
            var link = evidence[index];
            Required(link.EvidenceId, $"{path}/{index}/evidenceId", issues);
            Positive(link.EvidenceRevision, $"{path}/{index}/evidenceRevision", issues);
            Required(link.Relation, $"{path}/{index}/relation", issues);
            if (!seenLinks.Add((link.EvidenceId, link.EvidenceRevision)))
                Add(issues, "duplicate_evidence_link", $"{path}/{index}", "The same evidence revision may appear only once.");
        }
    }

    /// <summary>
    /// A null scope yields only scope_required. Account and project are mandatory, and the other
    /// dimensions may be absent but not blank. A commit range, when present, needs both ends.
    /// Product and area placement is checked last.
    /// </summary>
    private static void ValidateScope(ProjectIntelligenceScope? scope, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (scope is null)
        {
            Add(issues, "scope_required", path, "Account and project scope are required.");
            return;
        }
        Required(scope.AccountId, path + "/accountId", issues);
        Required(scope.ProjectId, path + "/projectId", issues);
        Optional(scope.RepositoryId, path + "/repositoryId", issues);
        Optional(scope.SubprojectId, path + "/subprojectId", issues);
        Optional(scope.Branch, path + "/branch", issues);
        if (scope.CommitRange is { } commitRange)
        {
            Required(commitRange.FromCommit, path + "/commitRange/fromCommit", issues);
            Required(commitRange.ThroughCommit, path + "/commitRange/throughCommit", issues);
        }
        Optional(scope.Environment, path + "/environment", issues);
        Optional(scope.Platform, path + "/platform", issues);
        Optional(scope.WorkspaceId, path + "/workspaceId", issues);
        ValidateProductAreaScope(scope.ProductIds, scope.AreaId, path, issues);
    }

    private static void ValidateProductAreaScope(
        IReadOnlyList<string> productIds,
        string? areaId,
        string path,
        List<ProjectIntelligenceValidationIssue> issues)
    {
        // A null product list counts as empty. Each ID is required and at most 100 characters, and
        // IDs must be unique ordinally. Blanks are not added to the seen set, so they never count
        // as duplicates.
        productIds ??= Array.Empty<string>();
        if (productIds.Count > MaxScopedProductIds)
            Add(issues, "too_many_scope_products", path + "/productIds", $"A scope may reference at most {MaxScopedProductIds} products.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < productIds.Count; index++)
        {
            Bounded(productIds[index], $"{path}/productIds/{index}", 100, issues);
            if (!string.IsNullOrWhiteSpace(productIds[index]) && !seen.Add(productIds[index]))
                Add(issues, "duplicate_scope_product_id", $"{path}/productIds/{index}", "Product IDs must be unique within a scope.");
        }
        OptionalBounded(areaId, path + "/areaId", 200, issues);
    }

    /// <summary>
    /// Ensures the target is no broader than the source. Each dimension set on the source must be
    /// equal on the target, while dimensions the source leaves null are unconstrained. If the
    /// source lists products, the target must list a non-empty subset of them. Source [a, b] with
    /// target [a] passes; target [] or [c] is widening.
    /// </summary>
    private static void ValidateScopeRelation(ProjectIntelligenceScope? source, ProjectIntelligenceScope? target, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (source is null || target is null)
        {
            Add(issues, "scope_required", path, "Related records require explicit scope.");
            return;
        }
        ValidateSameProject(source, target, path, issues);
        MatchIfSpecified(source.RepositoryId, target.RepositoryId, path + "/repositoryId", issues);
        MatchIfSpecified(source.SubprojectId, target.SubprojectId, path + "/subprojectId", issues);
        MatchIfSpecified(source.Branch, target.Branch, path + "/branch", issues);
        // The commit range is compared with the type's != operator whenever the source sets one.
        if (source.CommitRange is not null && source.CommitRange != target.CommitRange)
            Add(issues, "scope_widening", path + "/commitRange", "A record cannot be broader than its supporting source commit range.");
        MatchIfSpecified(source.Environment, target.Environment, path + "/environment", issues);
        MatchIfSpecified(source.Platform, target.Platform, path + "/platform", issues);
        MatchIfSpecified(source.WorkspaceId, target.WorkspaceId, path + "/workspaceId", issues);
        var sourceProducts = source.ProductIds ?? Array.Empty<string>();
        var targetProducts = target.ProductIds ?? Array.Empty<string>();
        if (sourceProducts.Count > 0 && (
            targetProducts.Count == 0
            || targetProducts.Any(productId => !sourceProducts.Contains(productId, StringComparer.Ordinal))))
            Add(issues, "scope_widening", path + "/productIds", "A record cannot be broader than its supporting product scope.");
        MatchIfSpecified(source.AreaId, target.AreaId, path + "/areaId", issues);
    }
    /// <summary>
    /// A null source value imposes no constraint, but a set source value with a null target counts
    /// as widening.
    /// </summary>
    private static void MatchIfSpecified(string? sourceValue, string? targetValue, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (sourceValue is not null && !StringComparer.Ordinal.Equals(sourceValue, targetValue))
            Add(issues, "scope_widening", path, "A record cannot be broader than its supporting source scope.");
    }
    /// <summary>
    /// Compares only account and project, ordinally. Either scope null yields scope_required
    /// instead.
    /// </summary>
    private static void ValidateSameProject(ProjectIntelligenceScope? left, ProjectIntelligenceScope? right, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (left is null || right is null)
        {
            Add(issues, "scope_required", path, "Related records require explicit scope.");
            return;
        }
        if (!StringComparer.Ordinal.Equals(left.AccountId, right.AccountId) || !StringComparer.Ordinal.Equals(left.ProjectId, right.ProjectId))
            Add(issues, "scope_mismatch", path, "Related records must have the same account and project scope.");
    }
    /// <summary>
    /// A revision below 1 is reported alone, since its predecessor cannot be judged. Otherwise
    /// revision 1 expects a null predecessor and revision 3 expects 2.
    /// </summary>
    private static void ValidateRevisionChain(long revision, long? predecessor, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (revision < 1L)
        {
            Add(issues, "invalid_revision", path, "Stored record revisions start at one.");
            return;
        }
        var expected = revision == 1L ? (long?)null : revision - 1L;
        if (predecessor != expected)
            Add(issues, "invalid_predecessor", "predecessorRevision", "Revision history must be a single sequential chain with no cycles or forks.");
    }
    /// <summary>
    /// default(DateTimeOffset) counts as missing. A present value must have a zero offset, so the
    /// same instant written with +02:00 is rejected.
    /// </summary>
    private static void ValidateTimestamp(DateTimeOffset timestamp, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (timestamp == default) Add(issues, "timestamp_required", path, "A captured or occurred timestamp is required.");
        else if (timestamp.Offset != TimeSpan.Zero) Add(issues, "timestamp_not_utc", path, "Captured and occurred timestamps must use UTC.");
    }
    /// <summary>
    /// A null estimate is accepted. "unknown" may carry no values, provenance or as-of time, and
    /// must use "unknown" confidence. "recorded" and "stale" need a duration or a cost, provenance
    /// of at most 500 characters, and a UTC as-of time. Any other status is invalid. The
    /// negative-value and confidence checks apply whatever the status.
    /// </summary>
    private static void ValidateEstimate(ProjectIntelligenceEstimate? estimate, string path, List<ProjectIntelligenceValidationIssue> issues)
    {
        if (estimate is null) return;
        if (estimate.Status == "unknown")
        {
            if (estimate.RemainingDurationMilliseconds is not null || estimate.RemainingCostUsd is not null || estimate.Provenance is not null || estimate.AsOfUtc is not null)
                Add(issues, "unknown_estimate_has_values", path, "An unknown estimate cannot carry numeric values, provenance, or an as-of time.");
        }
        else if (estimate.Status is "recorded" or "stale")
        {
            if (estimate.RemainingDurationMilliseconds is null && estimate.RemainingCostUsd is null)
                Add(issues, "recorded_estimate_value_required", path, "A recorded estimate must include remaining duration, cost, or both.");
            Bounded(estimate.Provenance, path + "/provenance", 500, issues);
            if (estimate.AsOfUtc is null) Add(issues, "estimate_as_of_required", path + "/asOfUtc", "A recorded estimate must include its as-of time.");
            else ValidateTimestamp(estimate.AsOfUtc.Value, path + "/asOfUtc", issues);
        }
        else Add(issues, "invalid_estimate_status", path + "/status", "Estimate status must be recorded, stale, or unknown.");
        if (estimate.RemainingDurationMilliseconds is < 0) Add(issues, "negative_estimate_duration", path + "/remainingDurationMilliseconds", "Remaining duration must be zero or greater.");
        if (estimate.RemainingCostUsd is < 0) Add(issues, "negative_estimate_cost", path + "/remainingCostUsd", "Remaining cost must be zero or greater.");
        if (estimate.Confidence is not "low" and not "medium" and not "high" and not "unknown") Add(issues, "invalid_estimate_confidence", path + "/confidence", "Confidence must be low, medium, high, or unknown.");
        if (estimate.Status == "unknown" && estimate.Confidence != "unknown") Add(issues, "unknown_estimate_confidence_mismatch", path + "/confidence", "An unknown estimate must use unknown confidence.");
        OptionalBounded(estimate.Uncertainty, path + "/uncertainty", 1_000, issues);
    }

    /// <summary>
    /// Both conditions must hold, so an adopted rule that is not active imposes no decision or
    /// evidence requirement.
    /// </summary>
    private static bool IsAdoptedRule(ProjectIntelligenceRuleRevision rule) => rule.Lifecycle == "active" && rule.Authority == "adopted";
    private static bool IsExecutionStatus(string? value) => value is "proposed" or "achieved" or "ready" or "running" or "blocked" or "paused" or "verifying" or "cancelled" or "superseded";
    private static bool IsVerificationStatus(string value) => value is "unverified" or "verified" or "rejected";
    /// <summary>
    /// For example, "LANVEDOR-12" passes, while "LANVEDOR-012", "LANVEDOR-" and "LANVEDOR-1a" fail. The prefix is
    /// compared ordinally, so "lanvedor-12" fails.
    /// </summary>
    private static bool IsMaintenanceDisplayCode(string value)
    {
        if (!value.StartsWith("LANVEDOR-", StringComparison.Ordinal)) return false;
        // Slicing the span past the prefix leaves only the sequence digits to check.
        var sequence = value.AsSpan("LANVEDOR-".Length);
        // An empty remainder or a leading zero fails before the digit scan.
        if (sequence.IsEmpty || sequence[0] == '0') return false;
        foreach (var character in sequence)
            if (character is < '0' or > '9') return false;
        return true;
    }
    /// <summary>
    /// Null, empty and whitespace-only strings all count as missing.
    /// </summary>
    private static void Required(string? value, string path, List<ProjectIntelligenceValidationIssue> issues) { if (string.IsNullOrWhiteSpace(value)) Add(issues, "value_required", path, "A non-empty value is required."); }
    /// <summary>
    /// Null means omitted and is fine. A present but blank string is reported.
    /// </summary>
    private static void Optional(string? value, string path, List<ProjectIntelligenceValidationIssue> issues) { if (value is not null && string.IsNullOrWhiteSpace(value)) Add(issues, "invalid_optional_value", path, "An optional value must be omitted rather than blank."); }
    private static void OptionalBounded(string? value, string path, int maxLength, List<ProjectIntelligenceValidationIssue> issues) { Optional(value, path, issues); if (value is not null && value.Length > maxLength) Add(issues, "value_too_long", path, $"The value must be {maxLength} characters or fewer."); }
    /// <summary>
    /// Required and over-long are separate issues, so a 3000-character string of spaces gets both.
    /// </summary>
    private static void Bounded(string? value, string path, int maxLength, List<ProjectIntelligenceValidationIssue> issues) { Required(value, path, issues); if (value is not null && value.Length > maxLength) Add(issues, "value_too_long", path, $"The value must be {maxLength} characters or fewer."); }
    private static void Positive(long value, string path, List<ProjectIntelligenceValidationIssue> issues) { if (value < 1) Add(issues, "positive_value_required", path, "A referenced revision must be positive."); }
    private static void Add(List<ProjectIntelligenceValidationIssue> issues, string code, string path, string message) => issues.Add(new(code, path, message));
    /// <summary>
    /// Returns Success when no issue was collected, otherwise a result wrapping the collected list.
    /// </summary>
    private static ProjectIntelligenceValidationResult Result(List<ProjectIntelligenceValidationIssue> issues) => issues.Count == 0 ? ProjectIntelligenceValidationResult.Success : new(issues);
}
