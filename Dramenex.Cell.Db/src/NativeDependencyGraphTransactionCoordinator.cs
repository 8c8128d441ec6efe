/*
 * Installs, rolls back and re-admits the native dependency graph of one (account, app) pair.
 * Manifests are first deep-copied, then the graph is built and checked against consent. A new
 * candidate generation is created and marked pending against the pointer's revision. Each node's
 * artifact is then staged and its manifest evidence stored, consent is recorded, and the candidate
 * is promoted with a compare-and-set on the revision returned by the pending mark. A staging or
 * evidence failure runs repository recovery before returning. Admission only reads, and checks the
 * pointer twice so the result refers to one stable revision.
 */
using System.Text.Json;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
using Dramenex.ControlPlane;
using Dramenex.ServiceCatalog;

namespace Dramenex.Cell.Db;

/// <summary>
/// The install/activate unit for a per-(account, app) native dependency graph. It composes
/// <see cref="NativeDependencyGraphBuilder.Build"/> (graph), <see cref="NativeDependencyConsentValidator.Validate"/>
/// (consent), per-node artifact staging through
/// <see cref="Dramenex.ServiceCatalog.NativeDependencyArtifactStager.StageNativeServiceAsync"/> (verified extraction),
/// and the compare-and-set promotion of <see cref="NativeDependencyGraphRepository"/>.
/// </summary>
/// <remarks>
/// <para>
/// <b>This class never extracts an archive itself and never wraps its own
/// <see cref="CellDbContext"/> transaction around staging or consent.</b> Extraction goes through
/// <see cref="Dramenex.ServiceCatalog.NativeDependencyArtifactStager"/>. The coordination boundary is a
/// candidate generation plus a CAS-guarded pointer, not one long-lived transaction. The single CAS write
/// at the end (<see cref="NativeDependencyGraphRepository.TryPromoteGenerationAsync"/>) is one atomic
/// step; the state before it (a staged generation plus a pointer marked pending) can be cleaned up
/// through <see cref="RecoverAsync"/> if the process stops there.
/// </para>
/// <para>
/// <see cref="InstallOrActivateAsync"/> and <see cref="RollbackAsync"/> both go through
/// <see cref="PromoteBuiltGraphAsync"/>, so the staging-to-promotion sequence -- consent check,
/// candidate generation marked <c>pending</c>, per-node artifact staging, consent grant, CAS
/// promotion -- lives in one place.
/// </para>
/// <para>
/// This class never deletes an extracted native directory or a durable generation's rows.
/// </para>
/// </remarks>
public sealed class NativeDependencyGraphTransactionCoordinator
{
    /// <summary>
    /// Only read directly by the artifact-reference query; the repository below is constructed over
    /// this same context instance, so both see the same unit of work.
    /// </summary>
    private readonly CellDbContext _context;
    private readonly NativeDependencyGraphRepository _repository;
    private readonly NativeDependencyArtifactStager _stager;
    /// <summary>
    /// Receives one verified manifest record per staged node, after that node's artifact extraction
    /// succeeds and before the next node is staged.
    /// </summary>
    private readonly NativeDependencyManifestEvidenceStore _manifestEvidence;
    /// <summary>
    /// Passed unchanged to the stager for every node, and used to derive the default evidence-store
    /// root when none is supplied.
    /// </summary>
    private readonly string _stagingRoot;

    /// <summary>
    /// Constructs the coordinator; a missing context, stager, or staging root throws.
    /// Without an explicit evidence store, one is created under the staging root's default location.
    /// </summary>
    public NativeDependencyGraphTransactionCoordinator(
        CellDbContext context,
        NativeDependencyArtifactStager stager,
        string stagingRoot,
        NativeDependencyManifestEvidenceStore? manifestEvidence = null)
    {
        _context = context ?? throw new ArgumentNullException(nameof(context));
        // Built here from the context rather than injected, so the coordinator cannot be paired
        // with a repository over a different context.
        _repository = new NativeDependencyGraphRepository(context);
        _stager = stager ?? throw new ArgumentNullException(nameof(stager));
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingRoot);
        _stagingRoot = stagingRoot;
        _manifestEvidence = manifestEvidence
            ?? new NativeDependencyManifestEvidenceStore(
                NativeDependencyManifestEvidenceStore.GetDefaultRootForStagingRoot(stagingRoot));
    }

    /// <summary>
    /// Fault injection point invoked at each coordination step, so a test can raise an exception
    /// between two awaited repository calls and then check <see cref="RecoverAsync"/>.
    /// </summary>
    internal Func<NativeDependencyCoordinatorFaultPoint, ValueTask>? FaultInjector { get; set; }

    /// <summary>
    /// Builds the native dependency graph for one (<paramref name="accountId"/>,
    /// <paramref name="applicationId"/>) pair from snapshots of the supplied manifests, then stages and
    /// CAS-promotes it. A failed graph build is returned without touching the database.
    /// </summary>
    public async Task<NativeDependencyInstallResult> InstallOrActivateAsync(
        string accountId,
        string applicationId,
        ModuleManifest consumerManifest,
        IReadOnlyDictionary<string, ModuleManifest> nativeDependencyManifestsByPackageId,
        string rid,
        INativeDependencyApprovalRegistry registry,
        NativeDependencyConsentRecord consent,
        int graphRevision,
        long now,
        CancellationToken ct = default)
    {
        // All argument checks run before any snapshot, graph build or database call, so invalid
        // input fails without side effects.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentNullException.ThrowIfNull(consumerManifest);
        ArgumentNullException.ThrowIfNull(nativeDependencyManifestsByPackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(consent);
        ct.ThrowIfCancellationRequested();

        // The JSON round-trip gives a deep copy, so a caller mutating its manifests while this
        // call awaits cannot change what is built, staged or stored as evidence. Only what
        // ControlPlaneJson.Options serializes survives the copy.
        consumerManifest = SnapshotManifest(consumerManifest);
        nativeDependencyManifestsByPackageId = SnapshotManifests(nativeDependencyManifestsByPackageId);

        // Building uses only the snapshots, so the nodes, the artifact URLs resolved later and the
        // evidence all come from the same manifest data.
        var build = NativeDependencyGraphBuilder.Build(
            consumerManifest, nativeDependencyManifestsByPackageId, rid, registry);
        if (!build.Ok)
        {
            // When the builder leaves Code or Message null, fixed defaults are used, so callers
            // always get a non-null code and message.
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.GraphBuildFailed,
                GenerationId: null,
                GraphDigest: null,
                build.Code ?? "graph_build_failed",
                build.Message ?? "Native dependency graph failed to build.");
        }

        // A null binding kind distinguishes a forward install from a rollback, which passes
        // "rollback" into the same promotion path.
        return await PromoteBuiltGraphAsync(
                accountId,
                applicationId,
                nativeDependencyManifestsByPackageId,
                registry,
                rid,
                consent,
                graphRevision,
                now,
                build.Nodes,
                ct,
                bindingKind: null)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Roll an (account, app) pair back to a previously activated generation. The graph is rebuilt
    /// from the supplied manifests and must reproduce the target generation's stored digest; consent is
    /// validated against that digest and must have been granted after the latest binding. The
    /// promotion then runs through the same staging and CAS path as a forward install, recorded with
    /// the <c>rollback</c> binding kind.
    /// </summary>
    public async Task<NativeDependencyInstallResult> RollbackAsync(
        string accountId,
        string applicationId,
        string targetGenerationId,
        ModuleManifest consumerManifest,
        IReadOnlyDictionary<string, ModuleManifest> nativeDependencyManifestsByPackageId,
        string rid,
        INativeDependencyApprovalRegistry registry,
        NativeDependencyConsentRecord consent,
        int graphRevision,
        long now,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetGenerationId);
        ArgumentNullException.ThrowIfNull(consumerManifest);
        ArgumentNullException.ThrowIfNull(nativeDependencyManifestsByPackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(consent);
        ct.ThrowIfCancellationRequested();

        consumerManifest = SnapshotManifest(consumerManifest);
        nativeDependencyManifestsByPackageId = SnapshotManifests(nativeDependencyManifestsByPackageId);

        var build = NativeDependencyGraphBuilder.Build(
            consumerManifest, nativeDependencyManifestsByPackageId, rid, registry);
        if (!build.Ok)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.GraphBuildFailed,
                GenerationId: null,
                GraphDigest: null,
                build.Code ?? "graph_build_failed",
                build.Message ?? "Native dependency graph failed to build.");
        }

        // The rebuilt graph digest is compared against the target generation's stored digest below.
        var digest = NativeDependencyGraphLock.ComputeDigest(build.Nodes, graphRevision).Value;
        // Consent is checked against the rebuilt digest before any repository read, so consent
        // issued for a different graph is rejected without touching the database.
        var consentVerdict = NativeDependencyConsentValidator.Validate(
            consent,
            digest,
            NativeDependencyGraphLock.CapabilitySet(build.Nodes));
        if (!consentVerdict.Valid)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.ConsentInvalid,
                GenerationId: null,
                GraphDigest: digest,
                consentVerdict.Code,
                consentVerdict.Message);
        }

        // The lookup is scoped by account and application, so a generation id from another pair
        // comes back null and is reported the same way as a missing one.
        var target = await _repository.GetGenerationAsync(accountId, applicationId, targetGenerationId, ct)
            .ConfigureAwait(false);
        if (target is null)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.RollbackTargetRejected,
                GenerationId: null,
                GraphDigest: digest,
                "rollback_target_not_found",
                "The requested rollback generation does not belong to this account and application.");
        }
        // Ordinal comparison of digests: if any manifest now resolves to a different version or
        // artifact digest, the rebuilt digest differs and the target is rejected, with its id in
        // the result.
        if (!string.Equals(target.GraphDigest, digest, StringComparison.Ordinal))
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.RollbackTargetRejected,
                target.Id,
                digest,
                "rollback_target_mismatch",
                "The freshly admitted graph does not match the requested rollback generation.");
        }

        // Only an active pointer already on the target is a no-op; a pointer in any other phase,
        // even one naming the target, falls through to a full promotion.
        var pointer = await _repository.GetPointerAsync(accountId, applicationId, ct).ConfigureAwait(false);
        if (pointer is not null
            && pointer.Phase == "active"
            && string.Equals(pointer.ActiveGenerationId, target.Id, StringComparison.Ordinal))
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.NoOpAlreadyActive,
                target.Id,
                digest,
                "already_active",
                "The requested rollback generation is already active.");
        }

        // Two different bindings are read: the newest binding for the pair, used for the consent
        // freshness test, and the newest binding of the target, used to prove it was once active.
        var latestBinding = await _repository.GetLatestBindingAsync(accountId, applicationId, ct)
            .ConfigureAwait(false);
        var targetBinding = await _repository.GetLatestBindingForGenerationAsync(
                accountId, applicationId, target.Id, ct)
            .ConfigureAwait(false);
        // A generation that exists with a matching digest but was never bound is still rejected,
        // so rollback can only return to graphs that were activated before.
        if (targetBinding is null)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.RollbackTargetRejected,
                target.Id,
                digest,
                "rollback_target_never_active",
                "Rollback targets must be generations that were previously activated.");
        }
        // GrantedAt is converted to Unix milliseconds and compared with BoundAt; with BoundAt
        // 1000, consent granted at 1000 is rejected and at 1001 passes. With no binding at all the
        // test is skipped.
        if (latestBinding is not null
            && consent.GrantedAt.ToUnixTimeMilliseconds() <= latestBinding.BoundAt)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.ConsentInvalid,
                target.Id,
                digest,
                "rollback_consent_not_fresh",
                "Rollback requires consent granted after the currently active graph was bound.");
        }

        // The promotion path validates consent again and creates a new candidate generation with
        // the same digest; it does not re-point to the target's existing generation row.
        return await PromoteBuiltGraphAsync(
                accountId,
                applicationId,
                nativeDependencyManifestsByPackageId,
                registry,
                rid,
                consent,
                graphRevision,
                now,
                build.Nodes,
                ct,
                bindingKind: "rollback")
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Validates consent for an already-built graph, creates a candidate generation, marks it pending
    /// against the current pointer revision, stages and records every node's artifact, grants consent,
    /// and CAS-promotes the candidate.
    /// </summary>
    private async Task<NativeDependencyInstallResult> PromoteBuiltGraphAsync(
        string accountId,
        string applicationId,
        IReadOnlyDictionary<string, ModuleManifest> nativeDependencyManifestsByPackageId,
        INativeDependencyApprovalRegistry approvals,
        string rid,
        NativeDependencyConsentRecord consent,
        int graphRevision,
        long now,
        IReadOnlyList<NativeDependencyGraphNode> nodes,
        CancellationToken ct,
        string? bindingKind)
    {
        // The first fault point fires before any database write, so a fault here leaves nothing
        // for recovery to handle.
        await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.AfterGraphBuilt).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // The digest covers both the nodes and graphRevision, so the same nodes with another
        // revision need separate consent; consent must also cover the graph's capability set.
        var digest = NativeDependencyGraphLock.ComputeDigest(nodes, graphRevision).Value;
        var capabilities = NativeDependencyGraphLock.CapabilitySet(nodes);
        var consentVerdict = NativeDependencyConsentValidator.Validate(consent, digest, capabilities);
        if (!consentVerdict.Valid)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.ConsentInvalid,
                GenerationId: null,
                GraphDigest: digest,
                consentVerdict.Code,
                consentVerdict.Message);
        }

        ct.ThrowIfCancellationRequested();

        // The candidate row is written before the pointer is read or marked, so a lost race or a
        // failure after this point still leaves the candidate's id to report in the result.
        var generation = await _repository.CreateCandidateGenerationAsync(
                accountId,
                applicationId,
                nodes,
                graphRevision,
                now,
                ct)
            .ConfigureAwait(false);

        await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.AfterCandidateGenerationCreated)
            .ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Get-or-create gives a first install a pointer with a revision to compare against,
        // instead of a null pointer.
        var observedPointer = await _repository.GetOrCreatePointerAsync(accountId, applicationId, now, ct)
            .ConfigureAwait(false);

        // The pending mark is conditional on the revision just read; if another operation changed
        // the pointer between the read and this call, the outcome is Stale.
        var mark = await _repository.MarkCandidatePendingAsync(
                accountId,
                applicationId,
                generation.Id,
                observedPointer.Revision,
                now,
                ct)
            .ConfigureAwait(false);
        // Returned before any artifact is staged, so losing this race costs no extraction work;
        // the candidate's id is still reported.
        if (mark.Outcome == NativeDependencyCasOutcome.Stale)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.LostPointerRaceBeforeStaging,
                generation.Id,
                digest,
                "pointer_stale_before_staging",
                "A concurrent operation moved the active pointer before this candidate could be marked pending.");
        }

        await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.AfterCandidateMarkedPending)
            .ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        // Nodes are handled one at a time, in the order the builder returned them. If node k
        // fails, nodes before it stay staged, because nothing here removes extracted directories.
        foreach (var node in nodes)
        {
            ct.ThrowIfCancellationRequested();

            // Throws InvalidOperationException when the manifest or an artifact URL for the node's
            // RID is missing. It is not caught here, so it leaves the pointer pending for
            // RecoverAsync.
            var url = ResolveArtifactUrl(nativeDependencyManifestsByPackageId, node);
            // The request carries the node's expected artifact digest, which the stager uses for
            // verified extraction into the shared staging root.
            var staged = await _stager.StageNativeServiceAsync(
                    new NativeDependencyStagingRequest(node.Rid, url, node.ArtifactDigest),
                    node.ServiceAbi,
                    _stagingRoot,
                    ct)
                .ConfigureAwait(false);
            // Repository recovery runs for the pair before returning, so the pending mark does not
            // outlive this call; the recovery result itself is not inspected.
            if (!staged.Succeeded)
            {
                await _repository.RecoverAsync(accountId, applicationId, now, ct).ConfigureAwait(false);
                return new NativeDependencyInstallResult(
                    NativeDependencyInstallOutcome.StagingFailed,
                    generation.Id,
                    digest,
                    staged.Code,
                    staged.Message);
            }

            // Only I/O, data, access and JSON exceptions become StagingFailed after recovery; any
            // other exception from the evidence store propagates with the pointer still pending.
            try
            {
                // The indexer cannot miss here, because ResolveArtifactUrl above already threw if
                // the package id was absent from the same dictionary.
                await _manifestEvidence.StoreVerifiedAsync(
                        nativeDependencyManifestsByPackageId[node.PackageId],
                        node.PackageId,
                        node.Version,
                        node.Rid,
                        node.ArtifactDigest,
                        approvals,
                        ct)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (
                exception is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
                await _repository.RecoverAsync(accountId, applicationId, now, ct).ConfigureAwait(false);
                return new NativeDependencyInstallResult(
                    NativeDependencyInstallOutcome.StagingFailed,
                    generation.Id,
                    digest,
                    "manifest_evidence_unavailable",
                    exception.Message);
            }

            await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.AfterArtifactStaged)
                .ConfigureAwait(false);
        }

        ct.ThrowIfCancellationRequested();
        // Consent is recorded only after every node is staged and its evidence stored, so a
        // staging failure never leaves a new consent behind.
        await _repository.GrantConsentAsync(accountId, applicationId, consent, ct).ConfigureAwait(false);
        await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.AfterConsentGranted).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();

        await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.BeforePromotion).ConfigureAwait(false);
        // The compare uses mark.Revision, the revision returned by the pending mark, not
        // observedPointer.Revision; any pointer change since this call's own mark makes the
        // promotion Stale.
        var promote = await _repository.TryPromoteGenerationAsync(
                accountId,
                applicationId,
                generation.Id,
                mark.Revision,
                now,
                ct,
                bindingKind)
            .ConfigureAwait(false);
        // This fault point fires after the compare-and-set write and before its outcome is read,
        // so a test can crash after a successful promotion.
        await InjectFaultAsync(NativeDependencyCoordinatorFaultPoint.AfterPromotion).ConfigureAwait(false);

        // By this point artifacts are staged and consent is recorded even though another installer
        // holds the pointer; only the result reports the loss.
        if (promote.Outcome == NativeDependencyCasOutcome.Stale)
        {
            return new NativeDependencyInstallResult(
                NativeDependencyInstallOutcome.LostPromotionRace,
                generation.Id,
                digest,
                "promotion_race_lost",
                "A concurrent installer won the promotion race for this (account, app) pair.");
        }

        return new NativeDependencyInstallResult(
            NativeDependencyInstallOutcome.Promoted,
            generation.Id,
            digest,
            "promoted",
            "Native dependency graph promoted and now active.");
    }

    /// <summary>
    /// A JSON null deserializes to a null manifest, which is turned into InvalidDataException so
    /// the snapshot is never null.
    /// </summary>
    private static ModuleManifest SnapshotManifest(ModuleManifest manifest)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(manifest, ControlPlaneJson.Options);
        return JsonSerializer.Deserialize<ModuleManifest>(bytes, ControlPlaneJson.Options)
            ?? throw new InvalidDataException("Native dependency manifest could not be snapshotted.");
    }

    /// <summary>
    /// The copy always uses ordinal keys, whatever comparer the caller's dictionary had, so later
    /// lookups by node.PackageId are case-sensitive.
    /// </summary>
    private static IReadOnlyDictionary<string, ModuleManifest> SnapshotManifests(
        IReadOnlyDictionary<string, ModuleManifest> manifests)
        => manifests.ToDictionary(pair => pair.Key, pair => SnapshotManifest(pair.Value), StringComparer.Ordinal);

    /// <summary>
    /// Crash recovery for this coordination layer, delegated to
    /// <see cref="NativeDependencyGraphRepository.RecoverAsync"/>.
    /// </summary>
    public Task<NativeDependencyRecoveryResult> RecoverAsync(
        string accountId,
        string applicationId,
        long now,
        CancellationToken ct = default)
        => _repository.RecoverAsync(accountId, applicationId, now, ct);

    /// <summary>
    /// Admission check for an already-promoted (account, app) pair: rebuild the graph from the
    /// <i>current</i> manifests and approval registry, re-digest it with the active generation's graph
    /// revision, compare it with the active generation's stored digest, verify the stored nodes still
    /// reproduce that digest, and revalidate the stored consent. Finally the pointer is re-read to make
    /// sure the active generation did not change meanwhile. Read-only: never changes any generation or
    /// pointer.
    /// </summary>
    public async Task<NativeDependencyActiveAdmissionResult> AdmitActiveAsync(
        string accountId,
        string applicationId,
        ModuleManifest consumerManifest,
        IReadOnlyDictionary<string, ModuleManifest> nativeDependencyManifestsByPackageId,
        string rid,
        INativeDependencyApprovalRegistry registry,
        CancellationToken ct = default)
    {
        // Consent is not a parameter, because admission validates the consent already stored for
        // the pair.
        ArgumentException.ThrowIfNullOrWhiteSpace(accountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationId);
        ArgumentNullException.ThrowIfNull(consumerManifest);
        ArgumentNullException.ThrowIfNull(nativeDependencyManifestsByPackageId);
        ArgumentException.ThrowIfNullOrWhiteSpace(rid);
        ArgumentNullException.ThrowIfNull(registry);
        ct.ThrowIfCancellationRequested();

        consumerManifest = SnapshotManifest(consumerManifest);
        nativeDependencyManifestsByPackageId = SnapshotManifests(nativeDependencyManifestsByPackageId);

        // This first read fixes the revision that the whole check refers to; the final re-read
        // below must see the same revision.
        var pointer = await _repository.GetPointerAsync(accountId, applicationId, ct).ConfigureAwait(false);
        // A pointer that is missing, in a non-active phase such as pending, or active without a
        // generation id all count as having no committed graph.
        if (pointer is null
            || pointer.Phase != "active"
            || pointer.ActiveGenerationId is null)
        {
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.NoActiveGraph,
                "no_active_graph",
                "The application has no committed active native dependency graph.",
                GenerationId: null,
                GraphDigest: null,
                ActivationRevision: null,
                Nodes: null);
        }

        // The generation is fetched by the id the pointer names, scoped by account and
        // application, so a null result means the stored state is inconsistent.
        var generation = await _repository.GetGenerationAsync(
                accountId,
                applicationId,
                pointer.ActiveGenerationId,
                ct)
            .ConfigureAwait(false);
        if (generation is null)
        {
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.StoredGraphCorrupt,
                "active_generation_missing",
                "The active pointer names a generation that is missing or outside this account/application.",
                GenerationId: null,
                GraphDigest: null,
                ActivationRevision: null,
                Nodes: null);
        }

        // The rebuild uses the current approval registry, so an approval withdrawn since
        // activation can make admission fail at this step even though nothing stored changed.
        var build = NativeDependencyGraphBuilder.Build(
            consumerManifest, nativeDependencyManifestsByPackageId, rid, registry);
        if (!build.Ok)
        {
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.GraphBuildFailed,
                build.Code ?? "graph_build_failed",
                build.Message ?? "Current native dependency admission failed.",
                generation.Id,
                GraphDigest: generation.GraphDigest,
                ActivationRevision: pointer.Revision,
                Nodes: null);
        }

        // The generation's stored GraphRevision is used rather than a caller value, so the digest
        // reproduces only if the current manifests yield the same nodes.
        var currentDigest = NativeDependencyGraphLock
            .ComputeDigest(build.Nodes, generation.GraphRevision).Value;
        if (!string.Equals(currentDigest, generation.GraphDigest, StringComparison.Ordinal))
        {
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.GraphDigestMismatch,
                "active_graph_digest_mismatch",
                "The currently admitted manifests do not match the committed active generation.",
                generation.Id,
                GraphDigest: currentDigest,
                ActivationRevision: pointer.Revision,
                Nodes: null);
        }

        // The stored nodes are digested again, so rows that no longer reproduce the committed
        // digest are reported as corrupt rather than admitted.
        var storedNodes = await _repository.GetGenerationNodesAsync(accountId, generation.Id, ct)
            .ConfigureAwait(false);
        var storedDigest = NativeDependencyGraphLock
            .ComputeDigest(storedNodes, generation.GraphRevision).Value;
        if (!string.Equals(storedDigest, generation.GraphDigest, StringComparison.Ordinal))
        {
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.StoredGraphCorrupt,
                "stored_graph_digest_mismatch",
                "The durable generation nodes do not reproduce their committed graph digest.",
                generation.Id,
                GraphDigest: storedDigest,
                ActivationRevision: pointer.Revision,
                Nodes: null);
        }

        // At this point currentDigest equals the stored digest, so stored consent is checked
        // against the committed graph and the currently built capability set.
        var consentVerdict = await _repository.ValidateStoredConsentAsync(
                accountId,
                applicationId,
                currentDigest,
                NativeDependencyGraphLock.CapabilitySet(build.Nodes),
                ct)
            .ConfigureAwait(false);
        if (!consentVerdict.Valid)
        {
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.ConsentInvalid,
                consentVerdict.Code,
                consentVerdict.Message,
                generation.Id,
                GraphDigest: currentDigest,
                ActivationRevision: pointer.Revision,
                Nodes: null);
        }

        // A second pointer read catches a promotion or rollback that completed during the checks
        // above; any change in phase, revision or generation id voids the result.
        var observedPointer = await _repository.GetPointerAsync(accountId, applicationId, ct)
            .ConfigureAwait(false);
        if (observedPointer is null
            || observedPointer.Phase != "active"
            || observedPointer.Revision != pointer.Revision
            || !string.Equals(
                observedPointer.ActiveGenerationId,
                generation.Id,
                StringComparison.Ordinal))
        {
            // The result carries the newly observed generation id and revision, which are null if
            // the pointer disappeared, so a caller can retry against them.
            return new NativeDependencyActiveAdmissionResult(
                NativeDependencyActiveAdmissionOutcome.NoActiveGraph,
                "active_graph_changed_during_admission",
                "The active graph changed while this admission check was running; retry against the new active revision.",
                GenerationId: observedPointer?.ActiveGenerationId,
                GraphDigest: null,
                ActivationRevision: observedPointer?.Revision,
                Nodes: null);
        }

        // The freshly built nodes are returned, not the stored ones; both reproduce the same
        // digest at this point.
        return new NativeDependencyActiveAdmissionResult(
            NativeDependencyActiveAdmissionOutcome.Admitted,
            "admitted",
            "The active native dependency graph passed current trust, integrity, and consent checks.",
            generation.Id,
            GraphDigest: currentDigest,
            ActivationRevision: pointer.Revision,
            Nodes: build.Nodes);
    }

    /// <summary>
    /// Whether any durable generation node in this cell still references the given exact artifact
    /// digest; a caller consults this before attempting any cleanup of that artifact.
    /// </summary>
    public async Task<bool> IsArtifactDigestStillReferencedAsync(
        string artifactDigest,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactDigest);
        // The query is not filtered by account or application, so a node from any pair in this
        // context keeps the digest referenced; the match is exact equality.
        return await _context.NativeDependencyGraphNodes.AsNoTracking()
            .AnyAsync(node => node.ArtifactDigest == artifactDigest, ct).ConfigureAwait(false);
    }

    private static string ResolveArtifactUrl(
        IReadOnlyDictionary<string, ModuleManifest> nativeDependencyManifestsByPackageId,
        NativeDependencyGraphNode node)
    {
        // The builder produced this node from the same snapshot, so a missing manifest is treated
        // as an invariant breach and throws rather than returning a result.
        if (!nativeDependencyManifestsByPackageId.TryGetValue(node.PackageId, out var manifest))
        {
            throw new InvalidOperationException(
                $"No dependency manifest supplied for native dependency '{node.PackageId}'; " +
                "NativeDependencyGraphBuilder.Build should never have produced this node without one.");
        }

        // RIDs are matched case-insensitively, and if several artifacts share a RID the first one
        // in manifest order wins.
        var artifact = manifest.Artifacts.FirstOrDefault(
            a => string.Equals(a.Rid, node.Rid, StringComparison.OrdinalIgnoreCase));
        // A missing artifact and a blank URL throw the same exception, so staging never starts
        // with an empty URL.
        if (artifact is null || string.IsNullOrWhiteSpace(artifact.Url))
        {
            throw new InvalidOperationException(
                $"No source URL declared for native dependency '{node.PackageId}' RID '{node.Rid}' in its own manifest; " +
                "NativeDependencyGraphBuilder.Build should never have produced this node without one.");
        }

        return artifact.Url;
    }

    private async ValueTask InjectFaultAsync(NativeDependencyCoordinatorFaultPoint point)
    {
        // With no injector set this does nothing. An injector's exception propagates out of the
        // calling method and leaves the database in whatever state that step reached.
        if (FaultInjector is not null)
        {
            await FaultInjector(point).ConfigureAwait(false);
        }
    }
}
