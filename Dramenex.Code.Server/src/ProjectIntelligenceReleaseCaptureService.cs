/*
 * Records a release reported by an agent session as a chain of project-intelligence records: a
 * source tied to a persisted session message, an evidence record pointing at that source, a
 * release, and one release relation per included work item. RecordAsync validates the request
 * shape and checks the session grant. It confirms that the grant's bound work item is a current
 * release owned by the session and checks every included work item against its expected revision
 * before it writes anything. Record ids and idempotency keys are SHA-256 hashes of scope, message,
 * work item and tool call ids, so a repeated call finds the same records and accepts them only if
 * they match exactly. Each failure returns a code plus the ids already saved.
 */
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.CodeAgent.Security;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class ProjectIntelligenceReleaseCaptureService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; every serialize, deserialize
    /// and JSON equality comparison in this class uses this one instance, so the record-matching
    /// checks depend on it staying shared.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly ProjectIntelligenceStore store;
    private readonly ProjectIntelligenceSessionExecutionGrantService grants;
    /// <summary>
    /// Upper bound on IncludedWorkItems: a request must list from 1 to 50 items.
    /// </summary>
    private const int MaxItems = 50;
    public ProjectIntelligenceReleaseCaptureService(IDbContextFactory<CellDbContext> contextFactory, ProjectIntelligenceStore store, ProjectIntelligenceSessionExecutionGrantService grants)
    {
        this.contextFactory = contextFactory;
        this.store = store;
        this.grants = grants;
    }
    public async Task<ProjectIntelligenceReleaseCaptureResult> RecordAsync(DeviceAuthClaims machine, string grantToken, string sessionId, ProjectIntelligenceReleaseCaptureRequest request, CancellationToken cancellationToken)
    {
        // Rejects malformed input before any I/O. Ids must pass ValidId, and Version must be
        // non-blank and at most 100 characters. Optional text must be null or non-blank within its
        // limit. There must be 1 to 50 included items, each with a revision of at least 1, no
        // duplicate ids under ordinal comparison, and none equal to the source message id. For
        // example, two items both named "w1" give 1 distinct id against a count of 2 and are
        // refused.
        if (request is null || !ValidId(request.SourceMessageId) || !ValidId(request.ToolCallId) || string.IsNullOrWhiteSpace(request.Version) || request.Version.Length > 100 || !ValidOptional(request.Stream, 240) || !ValidOptional(request.Platform, 240) || !ValidOptional(request.Channel, 240) || !ValidOptional(request.IntendedScope, 1000) || !ValidOptional(request.ArtifactReference, 1000) || request.IncludedWorkItems is null || request.IncludedWorkItems.Count is < 1 or > MaxItems || request.IncludedWorkItems.Any(item => item is null || !ValidId(item.WorkItemId) || item.ExpectedRevision < 1) || request.IncludedWorkItems.Select(item => item.WorkItemId).Distinct(StringComparer.Ordinal).Count() != request.IncludedWorkItems.Count || request.IncludedWorkItems.Any(item => item.WorkItemId == request.SourceMessageId))
        {
            return new ProjectIntelligenceReleaseCaptureResult("invalid_release_capture", null, null, null, null, null, null, null, null, null, null, null, null, null);
        }

        // Normalize can return null or change the length of the raw text, so the 100-character
        // limit is applied again to the normalized form that is actually stored.
        var version = Normalize(request.Version);
        if (version is null || version.Length > 100)
        {
            return new ProjectIntelligenceReleaseCaptureResult("invalid_release_capture", null, null, null, null, null, null, null, null, null, null, null, null, null);
        }

        ProjectIntelligenceSessionExecutionGrantScope scope;
        try
        {
            // Grant failures surface with the exception's own code; no scope exists yet, so that
            // result carries no ids.
            scope = await grants.ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false);
        }
        catch (ProjectIntelligenceSessionExecutionGrantException exception)
        {
            return new ProjectIntelligenceReleaseCaptureResult(exception.Code, null, null, null, null, null, null, null, null, null, null, null, null, null);
        }

        // The grant must be bound to a work item; that item is the release this call reports on.
        if (string.IsNullOrWhiteSpace(scope.WorkItemId))
        {
            return new ProjectIntelligenceReleaseCaptureResult("bound_release_work_item_required", null, null, null, null, null, null, null, null, null, null, null, null, null);
        }

        // The source message must belong to the granted account, session, project and workspace
        // and must have ciphertext, because its digest and timestamp anchor the source record.
        var persisted = await ReadPersistedMessageAsync(scope, request.SourceMessageId, cancellationToken).ConfigureAwait(false);
        if (persisted is null || string.IsNullOrWhiteSpace(persisted.Value.Ciphertext))
        {
            return Scoped("source_message_not_found", scope);
        }

        var releaseWork = await ReadWorkItemAsync(scope, scope.WorkItemId, cancellationToken).ConfigureAwait(false);
        // A null snapshot makes the first comparison true, so a missing item also lands here.
        // Otherwise the item must be kind "release", not archived, owned by this session, and
        // running or verifying.
        if (releaseWork?.Work.Kind != "release" || releaseWork.Work.Archived || releaseWork.Work.OwnerSessionId != scope.SessionId || releaseWork.Work.Status is not ("running" or "verifying"))
        {
            return Scoped("selected_release_work_item_not_current", scope, scope.WorkItemId);
        }

        // This loop runs before any write, so a stale or archived item, or the release item itself
        // listed as included, stops the call with nothing stored. The revisions kept here feed
        // relation ids and receipts.
        var included = new List<(ProjectIntelligenceWorkItemRevision Work, long Revision)>();
        foreach (var item in request.IncludedWorkItems)
        {
            var work = await ReadWorkItemAsync(scope, item.WorkItemId, cancellationToken).ConfigureAwait(false);
            if (work is null || work.View.Revision != item.ExpectedRevision || work.Work.Archived || work.Work.WorkItemId == scope.WorkItemId)
            {
                return Scoped("included_work_item_revision_mismatch", scope, scope.WorkItemId);
            }

            included.Add((work.Work, work.View.Revision));
        }

        // CreatedAt is read as Unix milliseconds; the message time rather than the current time
        // becomes the capture and release time, so a replay builds identical records.
        var capturedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(persisted.Value.CreatedAt);
        // Records written here carry only account, project and workspace; the release's
        // RepositoryId is taken from this same scope.
        var exactScope = new ProjectIntelligenceScope(scope.AccountId, scope.ProjectId) { WorkspaceId = scope.WorkspaceId };
        var stream = Normalize(request.Stream);
        var platform = Normalize(request.Platform);
        var channel = Normalize(request.Channel);
        var intendedScope = Normalize(request.IntendedScope);
        var artifactReference = Normalize(request.ArtifactReference);
        // Items are sorted by ordinal id, so listing order does not change the hash. The
        // fingerprint ends the evidence locator, so a retry with the same tool call id but a
        // different payload produces a different locator, fails ExactEvidence and returns
        // evidence_write_conflict.
        var requestFingerprint = Sha256Hex(JsonSerializer.Serialize(new
        {
            version,
            stream,
            platform,
            channel,
            intendedScope,
            artifactReference,
            includedWorkItems = request.IncludedWorkItems.OrderBy(item => item.WorkItemId, StringComparer.Ordinal).Select(item => new { item.WorkItemId, item.ExpectedRevision }).ToArray()
        }, JsonOptions));
        // ValidId already bars slashes; escaping also keeps other reserved characters from
        // altering the path, e.g. "a b" becomes "a%20b".
        var sourceLocator = $"session/{Segment(scope.SessionId)}/messages/{Segment(request.SourceMessageId)}/release/{Segment(scope.WorkItemId)}";
        // The same account, project, workspace and locator always hash to the same source id, so
        // one message and release item map to one source.
        var sourceId = StableId("src_release_", scope.AccountId, scope.ProjectId, scope.WorkspaceId, sourceLocator);
        // The digest covers the stored ciphertext; if it differs from an existing source's digest,
        // ExactSource fails and the call stops with source_write_conflict.
        var digest = Sha256Hex(persisted.Value.Ciphertext);
        var source = await EnsureSourceAsync(scope.IssuingClient, scope.ProjectId, exactScope, sourceId, sourceLocator, digest, capturedAtUtc, cancellationToken).ConfigureAwait(false);
        if (source is null)
        {
            return Scoped("source_write_conflict", scope, sourceId: sourceId);
        }

        var evidenceLocator = $"{sourceLocator}/tool-calls/{Segment(request.ToolCallId)}/payload/{requestFingerprint}";
        // Evidence and release ids hash the same sourceId and tool call id, separated by "\n", and
        // differ only by prefix, giving one evidence record and one release per message, release
        // item and tool call.
        var evidenceId = "evi_release_" + Sha256Hex(sourceId + "\n" + request.ToolCallId);
        var evidence = await EnsureEvidenceAsync(scope.IssuingClient, scope.ProjectId, exactScope, source, evidenceId, evidenceLocator, capturedAtUtc, cancellationToken).ConfigureAwait(false);
        if (evidence is null)
        {
            return Scoped("evidence_write_conflict", scope, sourceId: sourceId, sourceRevision: source.Revision, evidenceId: evidenceId);
        }

        var evidenceLink = new ProjectIntelligenceEvidenceLink(evidence.EvidenceId, evidence.Revision, "supports");
        var releaseId = "pirel_agent_" + Sha256Hex(sourceId + "\n" + request.ToolCallId);
        // The desired release is always revision 1 with no predecessor; an existing record with
        // any other content is reported as a conflict, not updated.
        var desiredRelease = new ProjectIntelligenceRelease(releaseId, 1, PredecessorRevision: null, Scope: exactScope, Version: version, Status: "released", EvidenceState: "reported", Stream: stream, Platform: platform, Channel: channel, IntendedScope: intendedScope, RepositoryId: exactScope.RepositoryId, ArtifactReference: artifactReference, PlannedAtUtc: null, ReleasedAtUtc: capturedAtUtc, Evidence: [evidenceLink]);
        // A retry that changed version, stream or other fields gets existing_record_conflict
        // because the stored JSON no longer equals this one.
        var savedRelease = await EnsureReleaseAsync(scope.IssuingClient, desiredRelease, request.ToolCallId, cancellationToken).ConfigureAwait(false);
        if (savedRelease.Record is null)
        {
            return Scoped(savedRelease.Conflict ?? "release_write_conflict", scope, releaseId: releaseId, sourceId: source.SourceId, sourceRevision: source.Revision, evidenceId: evidence.EvidenceId, evidenceRevision: evidence.Revision);
        }

        // Receipts accumulate as relations are saved and are returned on later failures too, so
        // the caller can see which links were already written.
        var relationReceipts = new List<ProjectIntelligenceReleaseCaptureRelationReceipt>();
        foreach (var dto in included)
        {
            var work = dto.Work;
            var revision = dto.Revision;
            // Each item is read again right before linking, because earlier writes took time; its
            // revision must still equal the one checked before writing began.
            var ids = await ReadWorkItemAsync(scope, work.WorkItemId, cancellationToken).ConfigureAwait(false);
            if (ids is null || ids.View.Revision != revision || ids.Work.Archived)
            {
                return Scoped("included_work_item_revision_mismatch", scope, scope.WorkItemId, relations: relationReceipts, sourceId: source.SourceId, sourceRevision: source.Revision, evidenceId: evidence.EvidenceId, evidenceRevision: evidence.Revision, releaseId: savedRelease.Record.ReleaseId, releaseRevision: savedRelease.Record.Revision);
            }

            // The revision is part of the hash, so the same work item at revision 3 and at
            // revision 4 yields two different relation ids.
            var relationId = "pirelrel_agent_" + Sha256Hex(sourceId + "\n" + request.ToolCallId + "\n" + work.WorkItemId + "\n" + revision);
            // The relation keeps the work item's scope but always carries the granted workspace,
            // since the item's own WorkspaceId may be null.
            var relationScope = work.Scope with { WorkspaceId = scope.WorkspaceId };
            var desiredRelation = new ProjectIntelligenceReleaseRelation(relationId, 1, null, relationScope, work.WorkItemId, revision, desiredRelease.ReleaseId, desiredRelease.Revision, "included_reported", Evidence: [evidenceLink]);
            var savedRelation = await EnsureRelationAsync(scope.IssuingClient, desiredRelation, request.ToolCallId, cancellationToken).ConfigureAwait(false);
            if (savedRelation.Record is null)
            {
                return Scoped(savedRelation.Conflict ?? "release_relation_write_conflict", scope, releaseId: releaseId, releaseRevision: savedRelease.Record.Revision, relations: relationReceipts, sourceId: source.SourceId, sourceRevision: source.Revision, evidenceId: evidence.EvidenceId, evidenceRevision: evidence.Revision);
            }

            relationReceipts.Add(new ProjectIntelligenceReleaseCaptureRelationReceipt(work.WorkItemId, revision, savedRelation.Record.RelationId, savedRelation.Record.Revision));
        }

        // Final check that the release work item is still at the revision read at the start; if it
        // moved, records already written stay, but the result is not accepted.
        var current = await ReadWorkItemAsync(scope, scope.WorkItemId, cancellationToken).ConfigureAwait(false);
        if (current is null || current.View.Revision != releaseWork.View.Revision || current.Work.Kind != "release" || current.Work.Archived || current.Work.OwnerSessionId != scope.SessionId || current.Work.Status is not ("running" or "verifying"))
        {
            return Scoped("selected_release_work_item_not_current", scope, scope.WorkItemId, releaseId: savedRelease.Record.ReleaseId, releaseRevision: savedRelease.Record.Revision, relations: relationReceipts, sourceId: source.SourceId, sourceRevision: source.Revision, evidenceId: evidence.EvidenceId, evidenceRevision: evidence.Revision);
        }

        return Scoped("accepted", scope, scope.WorkItemId, releaseWork.View.Revision, savedRelease.Record.ReleaseId, savedRelease.Record.Revision, relationReceipts, source.SourceId, source.Revision, evidence.EvidenceId, evidence.Revision);
    }

    /// <summary>
    /// Joins messages to sessions on account and session id so that the project and workspace
    /// filters apply through the session row. Returns null when nothing matches;
    /// SingleOrDefaultAsync throws if more than one row matches.
    /// </summary>
    private async Task<(string Ciphertext, long CreatedAt)?> ReadPersistedMessageAsync(ProjectIntelligenceSessionExecutionGrantScope scope, string messageId, CancellationToken cancellationToken)
    {
        // Each read gets its own context from the factory and disposes it in finally.
        var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await context.SessionMessages.AsNoTracking().Join(context.Sessions.AsNoTracking(), message => new { message.AccountId, Id = message.SessionId }, session => new { session.AccountId, session.Id }, (message, session) => new { message, session }).Where(item => item.message.AccountId == scope.AccountId && item.message.SessionId == scope.SessionId && item.message.Id == messageId && item.session.ProjectId == scope.ProjectId && item.session.WorkspaceId == scope.WorkspaceId).Select(item => new { item.message.ContentCiphertext, item.message.CreatedAt }).SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false) is { } value ? (value.ContentCiphertext, value.CreatedAt) : null;
        }
        finally
        {
            if (context is not null)
            {
                await context.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns null for a missing view, unreadable JSON or any scope mismatch, so callers treat all
    /// of these as the item not being available.
    /// </summary>
    private async Task<WorkItemSnapshot?> ReadWorkItemAsync(ProjectIntelligenceSessionExecutionGrantScope scope, string workItemId, CancellationToken cancellationToken)
    {
        var view = await store.GetAsync(scope.IssuingClient, scope.ProjectId, "work_item", workItemId, cancellationToken).ConfigureAwait(false);
        if (view is null)
        {
            return null;
        }

        ProjectIntelligenceWorkItemRevision? work;
        try
        {
            work = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(view.Payload, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }

        // && binds tighter than ||, so each "X is not null && X != y" is one clause: an unset
        // OwnerId or WorkspaceId passes, a set one must equal the grant's value. The id and
        // revision must also match the stored view.
        if (work is null || work.WorkItemId != workItemId || work.Revision != view.Revision || work.Scope.AccountId != scope.AccountId || work.Scope.ProjectId != scope.ProjectId || work.OwnerId is not null && work.OwnerId != scope.AccountId || work.Scope.WorkspaceId is not null && work.Scope.WorkspaceId != scope.WorkspaceId || work.WorkspaceId is not null && work.WorkspaceId != scope.WorkspaceId)
        {
            return null;
        }

        // An item with no workspace of its own must name an owner session in the granted account,
        // project, workspace and execution environment.
        if (work.WorkspaceId is null)
        {
            if (string.IsNullOrWhiteSpace(work.OwnerSessionId))
            {
                return null;
            }

            var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var current = await context.Sessions.AsNoTracking().AnyAsync(session => session.AccountId == scope.AccountId && session.Id == work.OwnerSessionId && session.ProjectId == scope.ProjectId && session.WorkspaceId == scope.WorkspaceId && session.ExecutionEnvironmentId == scope.ExecutionEnvironmentId, cancellationToken).ConfigureAwait(false);
                if (!current)
                {
                    return null;
                }
            }
            finally
            {
                if (context is not null)
                {
                    await context.DisposeAsync();
                }
            }
        }

        return new WorkItemSnapshot(view, work);
    }

    /// <summary>
    /// Read-first: an existing source is returned only if ExactSource holds. Otherwise revision 1
    /// is written with a 0-to-1 transition and a key from the id and digest.
    /// </summary>
    private async Task<ProjectIntelligenceSourceRevision?> EnsureSourceAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceScope recordScope, string sourceId, string locator, string digest, DateTimeOffset capturedAtUtc, CancellationToken cancellationToken)
    {
        var current = await ReadAsync<ProjectIntelligenceSourceRevision>(actor, projectId, "source", sourceId, cancellationToken).ConfigureAwait(false);
        if (current is not null)
        {
            return ExactSource(current, recordScope, locator, digest) ? current : null;
        }

        var desired = new ProjectIntelligenceSourceRevision(sourceId, 1, PredecessorRevision: null, Scope: recordScope, Kind: "user_message", ContentDigest: digest, Locator: locator, CapturedAtUtc: capturedAtUtc);
        var transition = new ProjectIntelligenceRevisionTransition("source", sourceId, recordScope, 0, 1);
        var write = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(desired, JsonOptions), IdempotencyKey("source", sourceId, digest), cancellationToken).ConfigureAwait(false);
        if (write.Ok)
        {
            return desired;
        }

        // A failed write may mean another caller stored the same source first, so it is read again
        // and accepted if it matches exactly.
        current = await ReadAsync<ProjectIntelligenceSourceRevision>(actor, projectId, "source", sourceId, cancellationToken).ConfigureAwait(false);
        return current is not null && ExactSource(current, recordScope, locator, digest) ? current : null;
    }

    /// <summary>
    /// Same pattern as EnsureSourceAsync; the evidence copies the source's id, revision and digest
    /// and uses the source id as its family id.
    /// </summary>
    private async Task<ProjectIntelligenceEvidenceRevision?> EnsureEvidenceAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceScope recordScope, ProjectIntelligenceSourceRevision source, string evidenceId, string locator, DateTimeOffset capturedAtUtc, CancellationToken cancellationToken)
    {
        var current = await ReadAsync<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", evidenceId, cancellationToken).ConfigureAwait(false);
        if (current is not null)
        {
            return ExactEvidence(current, recordScope, source, locator) ? current : null;
        }

        var desired = new ProjectIntelligenceEvidenceRevision(evidenceId, 1, PredecessorRevision: null, Scope: recordScope, SourceId: source.SourceId, SourceRevision: source.Revision, SourceFamilyId: source.SourceId, Locator: locator, ContentDigest: source.ContentDigest, EvidenceClass: "user_reported", CapturedAtUtc: capturedAtUtc);
        var transition = new ProjectIntelligenceRevisionTransition("evidence", evidenceId, recordScope, 0, 1);
        var write = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(desired, JsonOptions), IdempotencyKey("evidence", evidenceId, source.ContentDigest), cancellationToken).ConfigureAwait(false);
        if (write.Ok)
        {
            return desired;
        }

        current = await ReadAsync<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", evidenceId, cancellationToken).ConfigureAwait(false);
        return current is not null && ExactEvidence(current, recordScope, source, locator) ? current : null;
    }

    private Task<(ProjectIntelligenceRelease? Record, string? Conflict)> EnsureReleaseAsync(AuthorizedAccountContext actor, ProjectIntelligenceRelease desired, string toolCallId, CancellationToken cancellationToken) => EnsureProjectStateRecordAsync(actor, desired.Scope.ProjectId, "release", desired.ReleaseId, desired.Scope, desired, toolCallId, cancellationToken);

    private Task<(ProjectIntelligenceReleaseRelation? Record, string? Conflict)> EnsureRelationAsync(AuthorizedAccountContext actor, ProjectIntelligenceReleaseRelation desired, string toolCallId, CancellationToken cancellationToken) => EnsureProjectStateRecordAsync(actor, desired.Scope.ProjectId, "release_relation", desired.RelationId, desired.Scope, desired, toolCallId, cancellationToken);

    /// <summary>
    /// Records match when their serialized JSON is equal, so any differing field, including
    /// revision or evidence links, counts as a conflict. The idempotency key is built from the
    /// kind, id and tool call id.
    /// </summary>
    private async Task<(T? Record, string? Conflict)> EnsureProjectStateRecordAsync<T>(AuthorizedAccountContext actor, string projectId, string kind, string id, ProjectIntelligenceScope scope, T desired, string toolCallId, CancellationToken cancellationToken) where T : class
    {
        var current = await ReadAsync<T>(actor, projectId, kind, id, cancellationToken).ConfigureAwait(false);
        if (current is not null)
        {
            return JsonSerializer.Serialize(current, JsonOptions) == JsonSerializer.Serialize(desired, JsonOptions) ? (current, null) : (null, "existing_record_conflict");
        }

        var transition = new ProjectIntelligenceRevisionTransition(kind, id, scope, 0, 1);
        var write = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(desired, JsonOptions), IdempotencyKey(kind, id, toolCallId), cancellationToken).ConfigureAwait(false);
        if (write.Ok)
        {
            return (desired, null);
        }

        current = await ReadAsync<T>(actor, projectId, kind, id, cancellationToken).ConfigureAwait(false);
        if (current is not null && JsonSerializer.Serialize(current, JsonOptions) == JsonSerializer.Serialize(desired, JsonOptions))
        {
            return (current, null);
        }

        // The store's first issue code is passed through if it is non-blank and at most 100
        // characters; otherwise a kind-specific fallback is used.
        var code = write.Issues?.FirstOrDefault()?.Code;
        var conflict = !string.IsNullOrWhiteSpace(code) && code.Length <= 100 ? code : kind == "release_relation" ? "release_relation_write_conflict" : "release_write_conflict";
        return (null, conflict);
    }

    /// <summary>
    /// Returns null both for a missing record and for a payload that does not deserialize; callers
    /// cannot tell these apart.
    /// </summary>
    private async Task<T?> ReadAsync<T>(AuthorizedAccountContext actor, string projectId, string kind, string id, CancellationToken cancellationToken) where T : class
    {
        var view = await store.GetAsync(actor, projectId, kind, id, cancellationToken).ConfigureAwait(false);
        try
        {
            return view is null ? null : JsonSerializer.Deserialize<T>(view.Payload, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scope is compared with ==, which is value equality for the ProjectIntelligenceScope record,
    /// so every scope field must match.
    /// </summary>
    private static bool ExactSource(ProjectIntelligenceSourceRevision current, ProjectIntelligenceScope scope, string locator, string digest) => current.Scope == scope && current.Locator == locator && current.Kind == "user_message" && current.ContentDigest == digest;
    private static bool ExactEvidence(ProjectIntelligenceEvidenceRevision current, ProjectIntelligenceScope scope, ProjectIntelligenceSourceRevision source, string locator) => current.Scope == scope && current.SourceId == source.SourceId && current.SourceRevision == source.Revision && current.Locator == locator && current.ContentDigest == source.ContentDigest && current.EvidenceClass == "user_reported";
    /// <summary>
    /// Ids are embedded as path segments in locators, so slashes, backslashes and control
    /// characters are refused, along with blanks and anything over 200 characters.
    /// </summary>
    private static bool ValidId(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 200 && !value.Any(char.IsControl) && !value.Contains('/') && !value.Contains('\\');
    /// <summary>
    /// Null means the field is absent, but a present value must have non-whitespace content, so ""
    /// is rejected.
    /// </summary>
    private static bool ValidOptional(string? value, int max) => value is null || !string.IsNullOrWhiteSpace(value) && value.Length <= max;
    private static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var redacted = SensitiveValueDetector.Redact(value);
        // Splitting with a null separator array splits on any whitespace, so "1.2\t  beta\n"
        // becomes "1.2 beta".
        var normalized = string.Join(' ', redacted.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Trim();
        return normalized is { Length: > 0 } ? normalized : null;
    }

    private static string Segment(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// Produces 64 lowercase hex characters from the UTF-8 bytes.
    /// </summary>
    private static string Sha256Hex(string value) => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    private static string StableId(string prefix, params string[] parts) => prefix + Sha256Hex(string.Join("\n", parts));
    private static string IdempotencyKey(string kind, string id, string details) => "pi_release_" + kind + "_" + Sha256Hex(id + "\n" + details);

    /// <summary>
    /// Fills account, project, session and workspace from the grant so every post-grant result
    /// identifies its scope.
    /// </summary>
    private static ProjectIntelligenceReleaseCaptureResult Scoped(string code, ProjectIntelligenceSessionExecutionGrantScope scope, string? workItemId = null, long? workItemRevision = null, string? releaseId = null, long? releaseRevision = null, IReadOnlyList<ProjectIntelligenceReleaseCaptureRelationReceipt>? relations = null, string? sourceId = null, long? sourceRevision = null, string? evidenceId = null, long? evidenceRevision = null) =>
        new(code, scope.AccountId, scope.ProjectId, scope.SessionId, scope.WorkspaceId, workItemId, workItemRevision, releaseId, releaseRevision, relations, sourceId, sourceRevision, evidenceId, evidenceRevision);

    /// <summary>
    /// Pairs the store view, whose Revision is compared against expected revisions, with its
    /// deserialized payload.
    /// </summary>
    private sealed record WorkItemSnapshot(ProjectIntelligenceRecordRevisionView View, ProjectIntelligenceWorkItemRevision Work);
}
