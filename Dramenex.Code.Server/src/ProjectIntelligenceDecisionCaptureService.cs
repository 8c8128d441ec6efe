/*
 * Records a code agent's proposed decision against a message already persisted in a session, once
 * the request and the caller's session execution grant check out. RecordAsync validates input,
 * resolves the grant scope (falling back to triage validation), reads the stored message, then
 * writes in order a source for that message, an evidence record pinned to the source, and a
 * candidate decision citing the evidence. When the scope carries a work item, it finally appends a
 * link to the decision onto that item. Every record id is a SHA-256 hash of scope and locator, so
 * repeating the same message and tool call targets the same records. The source, evidence and
 * decision helpers read first, write revision 1 only when absent, and after a failed write re-read
 * and accept only an exact match.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class ProjectIntelligenceDecisionCaptureService
{
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    /// <summary>
    /// All project intelligence reads and writes go through this store; the context factory is used
    /// only to read session messages.
    /// </summary>
    private readonly ProjectIntelligenceStore store;
    private readonly ProjectIntelligenceSessionExecutionGrantService grants;
    /// <summary>
    /// Upper bound enforced by ValidId on the message and tool call ids taken from the request.
    /// </summary>
    private const int MaxIdLength = 200;

    public ProjectIntelligenceDecisionCaptureService(
        IDbContextFactory<CellDbContext> contextFactory,
        ProjectIntelligenceStore store,
        ProjectIntelligenceSessionExecutionGrantService grants)
    {
        this.contextFactory = contextFactory;
        this.store = store;
        this.grants = grants;
    }

    public async Task<ProjectIntelligenceDecisionCaptureResult> RecordAsync(
        DeviceAuthClaims machine,
        string grantToken,
        string sessionId,
        ProjectIntelligenceDecisionCaptureRequest request,
        CancellationToken cancellationToken)
    {
        // Title must be non-blank and at most 240 characters, summary non-blank and at most 4000;
        // lengths are counted before trimming, so surrounding whitespace still counts toward the
        // limit.
        if (request is null
            || !ValidId(request.SourceMessageId)
            || !ValidId(request.ToolCallId)
            || string.IsNullOrWhiteSpace(request.Title)
            || request.Title.Length > 240
            || string.IsNullOrWhiteSpace(request.Summary)
            || request.Summary.Length > 4000)
        {
            // No scope is known yet, so every field after the code is null.
            return new("invalid_decision_capture", null, null, null, null, null, null, null, null, null, null, null, null);
        }

        ProjectIntelligenceSessionExecutionGrantScope scope;
        bool isTriage = false;
        // The inner catch handles only the triage code; if ValidateTriageAsync then throws a grant
        // exception of its own, the outer catch returns that exception's code instead.
        try
        {
            try
            {
                scope = await grants.ValidateAsync(machine, grantToken, sessionId, cancellationToken);
            }
            catch (ProjectIntelligenceSessionExecutionGrantException ex) when (ex.Code == "triage_grant_requires_maintenance_surface")
            {
                // A triage grant records the decision into its pinned project
                // scope instead of refusing.
                scope = await grants.ValidateTriageAsync(machine, grantToken, sessionId, cancellationToken);
                isTriage = true;
            }
        }
        catch (ProjectIntelligenceSessionExecutionGrantException ex)
        {
            return new(ex.Code, null, null, null, null, null, null, null, null, null, null, null, null);
        }

        // A triage grant must not carry a work item; any other grant must.
        if (isTriage ? scope.WorkItemId is not null : string.IsNullOrWhiteSpace(scope.WorkItemId))
            return new("decision_grant_scope_mismatch", null, null, null, null, null, null, null, null, null, null, null, null);

        // The message must belong to the grant's account and session, and that session must sit in
        // the grant's project and workspace; a row with empty ciphertext is treated as not found.
        var persisted = await ReadPersistedMessageAsync(scope, request.SourceMessageId, cancellationToken);
        if (persisted is null || string.IsNullOrWhiteSpace(persisted.Value.Ciphertext))
            return new("source_message_not_found", null, null, null, null, null, null, null, null, null, null, null, null);
        // Null on the triage path, which skips both the ownership check below and the final
        // linking step.
        var selectedWorkItem = scope.WorkItemId;
        // Checked before anything is written, so a stale or foreign work item leaves no source,
        // evidence or decision behind; EnsureWorkItemLinkAsync checks again because the item can
        // change in between.
        if (selectedWorkItem is not null
            && !await IsCurrentOwnedWorkItemAsync(scope, selectedWorkItem, cancellationToken))
            return new("selected_work_item_not_current", null, null, null, null, selectedWorkItem, null, null, null, null, null, null, null);

        // Uses the message's creation time rather than the current time, so a repeated capture
        // builds byte-identical revisions that the exact-match checks accept.
        var capturedAtUtc = DateTimeOffset.FromUnixTimeMilliseconds(persisted.Value.CreatedAt);
        var scopeForRecords = new ProjectIntelligenceScope(scope.AccountId, scope.ProjectId) { WorkspaceId = scope.WorkspaceId };
        // Segments are URI-escaped; a session "s 1" and message "m1" give
        // "session/s%201/messages/m1", and a work item "w1" appends "/work-items/w1", so the same
        // message yields a different source per work item.
        var locator = $"session/{Segment(scope.SessionId)}/messages/{Segment(request.SourceMessageId)}";
        if (scope.WorkItemId is not null) locator += $"/work-items/{Segment(scope.WorkItemId)}";
        // Parts are joined with newlines before hashing, giving "src_" followed by 64 lowercase
        // hex characters.
        var sourceId = StableId("src_", [scope.AccountId, scope.ProjectId, scope.WorkspaceId, locator]);
        // The digest covers the stored ciphertext, not decrypted text; if that ciphertext later
        // differs, EnsureSourceAsync reports a conflict instead of overwriting.
        var digest = Sha256Hex(persisted.Value.Ciphertext);
        var source = await EnsureSourceAsync(scope.IssuingClient, scope.ProjectId, scopeForRecords, sourceId, locator, digest, capturedAtUtc, cancellationToken);
        if (source is null)
            return ScopedResult("source_write_conflict", scope, scope.WorkItemId, sourceId: sourceId);
        // Evidence and decision ids hash the same source and tool call pair and differ only in
        // prefix, so each tool call on a message maps to exactly one evidence record and one
        // decision.
        var evidenceId = "evi_decision_" + Sha256Hex(sourceId + "\n" + request.ToolCallId);
        var evidenceLocator = $"{locator}/tool-calls/{Segment(request.ToolCallId)}";
        var evidence = await EnsureEvidenceAsync(scope.IssuingClient, scope.ProjectId, scopeForRecords, source, evidenceId, evidenceLocator, capturedAtUtc, cancellationToken);
        if (evidence is null)
            return ScopedResult("evidence_write_conflict", scope, scope.WorkItemId, sourceId: source.SourceId, sourceRevision: source.Revision, evidenceId: evidenceId);
        var decisionId = "pid_" + Sha256Hex(sourceId + "\n" + request.ToolCallId);
        // A fresh revision 1 with no predecessor, status "candidate" and one "supports" link to
        // the evidence; title and summary are trimmed, so retries differing only in outer
        // whitespace still match.
        var decision = new ProjectIntelligenceDecisionRevision(decisionId, 1, null, scopeForRecords, request.Title.Trim(),
            request.Summary.Trim(), [], request.Summary.Trim(), [], "dramenex:code-agent-proposal", "candidate",
            [new ProjectIntelligenceEvidenceLink(evidence.EvidenceId, evidence.Revision, "supports")]);
        var acceptedDecision = await EnsureDecisionAsync(scope.IssuingClient, scope.ProjectId, decision, request.ToolCallId, cancellationToken);
        // Reached when a decision with this id already exists with different content, for example
        // the same tool call sent again with another title.
        if (acceptedDecision is null)
            return ScopedResult("decision_write_conflict", scope, scope.WorkItemId, decisionId, sourceId: source.SourceId, sourceRevision: source.Revision, evidenceId: evidence.EvidenceId, evidenceRevision: evidence.Revision);
        long? workRevision = null;
        if (selectedWorkItem is not null)
        {
            var linked = await EnsureWorkItemLinkAsync(scope, selectedWorkItem, acceptedDecision, cancellationToken);
            // The decision is already stored at this point, so the failure result still reports
            // its id and revision alongside the link error.
            if (!linked.Ok)
                return ScopedResult(linked.Code, scope, selectedWorkItem, acceptedDecision.DecisionId, acceptedDecision.Revision, source.SourceId, source.Revision, evidence.EvidenceId, evidence.Revision, linked.WorkRevision);
            workRevision = linked.WorkRevision;
        }
        return ScopedResult("accepted", scope, scope.WorkItemId, acceptedDecision.DecisionId, acceptedDecision.Revision, source.SourceId, source.Revision, evidence.EvidenceId, evidence.Revision, workRevision);
    }

    /// <summary>
    /// Returns the ciphertext and the creation time in Unix milliseconds, or null when no row
    /// matches; SingleOrDefaultAsync throws if more than one row matches.
    /// </summary>
    private async Task<(string Ciphertext, long CreatedAt)?> ReadPersistedMessageAsync(
        ProjectIntelligenceSessionExecutionGrantScope scope,
        string messageId,
        CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // The join on account and session id lets the filter require the session's project and
        // workspace to equal the grant's, not only the message's own session id.
        var row = await db.SessionMessages.AsNoTracking()
            .Join(db.Sessions.AsNoTracking(),
                message => new { message.AccountId, Id = message.SessionId },
                session => new { session.AccountId, session.Id },
                (message, session) => new { message, session })
            .Where(value => value.message.AccountId == scope.AccountId
                && value.message.SessionId == scope.SessionId
                && value.message.Id == messageId
                && value.session.Id == scope.SessionId
                && value.session.ProjectId == scope.ProjectId
                && value.session.WorkspaceId == scope.WorkspaceId)
            .Select(value => new { value.message.ContentCiphertext, value.message.CreatedAt })
            .SingleOrDefaultAsync(cancellationToken);
        return row is null ? null : (row.ContentCiphertext, row.CreatedAt);
    }

    /// <summary>
    /// Returns the stored source when it exactly matches the desired scope, locator, kind
    /// "user_message" and digest, and null for any mismatch, which the caller reports as a write
    /// conflict.
    /// </summary>
    private async Task<ProjectIntelligenceSourceRevision?> EnsureSourceAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceScope recordScope,
        string sourceId,
        string locator,
        string digest,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken)
    {
        var existing = await ReadAsync<ProjectIntelligenceSourceRevision>(actor, projectId, "source", sourceId, cancellationToken);
        if (existing is not null)
            return existing.Scope == recordScope && existing.Locator == locator && existing.Kind == "user_message" && existing.ContentDigest == digest ? existing : null;
        var next = new ProjectIntelligenceSourceRevision(sourceId, 1, null, recordScope, "user_message", digest, locator, capturedAtUtc);
        // Describes the write as moving the record from revision 0 to revision 1.
        var transition = new ProjectIntelligenceRevisionTransition("source", sourceId, recordScope, 0, 1);
        var result = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(next, JsonOptions),
            IdempotencyKey("source", sourceId, digest), cancellationToken);
        if (result.Ok) return next;
        // A failed write may mean another caller created the same source concurrently; re-reading
        // accepts that copy only if it matches exactly.
        var read = await ReadAsync<ProjectIntelligenceSourceRevision>(actor, projectId, "source", sourceId, cancellationToken);
        return read is { } && read.Scope == recordScope && read.Locator == locator && read.Kind == "user_message" && read.ContentDigest == digest ? read : null;
    }

    /// <summary>
    /// Same read, write, re-read sequence as EnsureSourceAsync; the evidence must point at the
    /// given source id and revision, carry the source's digest and have class "tool_observed".
    /// </summary>
    private async Task<ProjectIntelligenceEvidenceRevision?> EnsureEvidenceAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceScope recordScope,
        ProjectIntelligenceSourceRevision source,
        string evidenceId,
        string locator,
        DateTimeOffset capturedAtUtc,
        CancellationToken cancellationToken)
    {
        var existing = await ReadAsync<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", evidenceId, cancellationToken);
        if (existing is not null)
            return existing.Scope == recordScope && existing.SourceId == source.SourceId
                && existing.SourceRevision == source.Revision && existing.Locator == locator
                && existing.ContentDigest == source.ContentDigest && existing.EvidenceClass == "tool_observed" ? existing : null;
        var next = new ProjectIntelligenceEvidenceRevision(evidenceId, 1, null, recordScope, source.SourceId, source.Revision,
            source.SourceId, locator, source.ContentDigest, "tool_observed", capturedAtUtc);
        var transition = new ProjectIntelligenceRevisionTransition("evidence", evidenceId, recordScope, 0, 1);
        var result = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(next, JsonOptions),
            IdempotencyKey("evidence", evidenceId, source.ContentDigest), cancellationToken);
        if (result.Ok) return next;
        var read = await ReadAsync<ProjectIntelligenceEvidenceRevision>(actor, projectId, "evidence", evidenceId, cancellationToken);
        return read is { } && read.Scope == recordScope && read.SourceId == source.SourceId
            && read.SourceRevision == source.Revision && read.Locator == locator
            && read.ContentDigest == source.ContentDigest && read.EvidenceClass == "tool_observed" ? read : null;
    }

    /// <summary>
    /// Accepts an existing or concurrently written decision only when ExactDecision finds every
    /// field equal to the desired revision.
    /// </summary>
    private async Task<ProjectIntelligenceDecisionRevision?> EnsureDecisionAsync(
        AuthorizedAccountContext actor,
        string projectId,
        ProjectIntelligenceDecisionRevision desired,
        string toolCallId,
        CancellationToken cancellationToken)
    {
        var existing = await ReadAsync<ProjectIntelligenceDecisionRevision>(actor, projectId, "decision", desired.DecisionId, cancellationToken);
        if (existing is not null) return ExactDecision(existing, desired) ? existing : null;
        var transition = new ProjectIntelligenceRevisionTransition("decision", desired.DecisionId, desired.Scope, 0, 1);
        var result = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(desired, JsonOptions),
            IdempotencyKey("decision", desired.DecisionId, toolCallId + ":" + desired.Context + ":" + desired.Choice), cancellationToken);
        if (result.Ok) return desired;
        var read = await ReadAsync<ProjectIntelligenceDecisionRevision>(actor, projectId, "decision", desired.DecisionId, cancellationToken);
        return read is { } && ExactDecision(read, desired) ? read : null;
    }

    /// <summary>
    /// Adds the decision link to the work item with optimistic retries, making at most three write
    /// attempts and re-reading the item before each one.
    /// </summary>
    private async Task<(bool Ok, string Code, long? WorkRevision)> EnsureWorkItemLinkAsync(
        ProjectIntelligenceSessionExecutionGrantScope scope,
        string workItemId,
        ProjectIntelligenceDecisionRevision decision,
        CancellationToken cancellationToken)
    {
        // For a decision "pid_ab" at revision 1 this is "project-intelligence:decision/pid_ab@1".
        var link = $"project-intelligence:decision/{decision.DecisionId}@{decision.Revision}";
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var current = await store.GetAsync(scope.IssuingClient, scope.ProjectId, "work_item", workItemId, cancellationToken);
            ProjectIntelligenceWorkItemRevision? work;
            // A payload that cannot be deserialized ends the attempt as not current rather than
            // being retried.
            try { work = current is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(current.Payload, JsonOptions); }
            catch (JsonException) { return (false, "selected_work_item_not_current", null); }
            // The payload's own revision must equal the stored row's revision, and owner session,
            // account, project and any set workspace must match the grant.
            if (work is null || work.WorkItemId != workItemId || work.Revision != current!.Revision
                || work.OwnerSessionId != scope.SessionId || work.Scope.AccountId != scope.AccountId
                || work.Scope.ProjectId != scope.ProjectId || (work.Scope.WorkspaceId is not null && work.Scope.WorkspaceId != scope.WorkspaceId)
                || (work.WorkspaceId is not null && work.WorkspaceId != scope.WorkspaceId))
                return (false, "selected_work_item_not_current", current?.Revision);
            var links = work.ArtifactLinks ?? [];
            // An already linked item counts as success even if archived or no longer running, but
            // only once its workspace is set; an item with a null workspace is still rewritten so
            // the workspace gets filled in.
            if (links.Contains(link, StringComparer.Ordinal) && work.WorkspaceId == scope.WorkspaceId)
                return (true, "accepted", work.Revision);
            if (work.Archived || work.Status is not ("running" or "verifying")) return (false, "selected_work_item_not_current", current!.Revision);
            // Bumps the revision by one, records the old one as predecessor, fills a missing
            // workspace from the grant and appends the link only if absent.
            var updated = work with { Revision = work.Revision + 1, PredecessorRevision = work.Revision, WorkspaceId = work.WorkspaceId ?? scope.WorkspaceId,
                ArtifactLinks = links.Contains(link, StringComparer.Ordinal) ? links : [.. links, link] };
            var transition = new ProjectIntelligenceRevisionTransition("work_item", workItemId, work.Scope, work.Revision, updated.Revision);
            var write = await store.WriteAsync(scope.IssuingClient, transition, JsonSerializer.SerializeToElement(updated, JsonOptions),
                IdempotencyKey("work", workItemId, link + ":" + work.Revision), cancellationToken);
            if (write.Ok) return (true, "accepted", updated.Revision);
        }
        // All three attempts failed to write, so no work item revision is reported.
        return (false, "work_item_link_conflict", null);
    }

    /// <summary>
    /// Pre-write check with the same ownership rules as EnsureWorkItemLinkAsync, which also
    /// requires the item to be unarchived and in status "running" or "verifying".
    /// </summary>
    private async Task<bool> IsCurrentOwnedWorkItemAsync(
        ProjectIntelligenceSessionExecutionGrantScope scope,
        string workItemId,
        CancellationToken cancellationToken)
    {
        var row = await store.GetAsync(scope.IssuingClient, scope.ProjectId, "work_item", workItemId, cancellationToken);
        if (row is null) return false;
        ProjectIntelligenceWorkItemRevision? work;
        try { work = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(row.Payload, JsonOptions); }
        catch (JsonException) { return false; }
        return work is not null && work.WorkItemId == workItemId && work.Revision == row.Revision
            && !work.Archived
            && work.OwnerSessionId == scope.SessionId && work.Scope.AccountId == scope.AccountId
            && work.Scope.ProjectId == scope.ProjectId && (work.Scope.WorkspaceId is null || work.Scope.WorkspaceId == scope.WorkspaceId)
            && (work.WorkspaceId is null || work.WorkspaceId == scope.WorkspaceId)
            && work.Status is "running" or "verifying";
    }

    /// <summary>
    /// Returns null both for a missing row and for a payload that fails to deserialize, so callers
    /// treat an unreadable record like an absent one.
    /// </summary>
    private async Task<T?> ReadAsync<T>(AuthorizedAccountContext actor, string projectId, string kind, string id, CancellationToken cancellationToken)
        where T : class
    {
        var row = await store.GetAsync(actor, projectId, kind, id, cancellationToken);
        try { return row is null ? null : JsonSerializer.Deserialize<T>(row.Payload, JsonOptions); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Null lists compare as empty; string lists use ordinal comparison and evidence links use
    /// their default equality.
    /// </summary>
    private static bool ExactDecision(ProjectIntelligenceDecisionRevision current, ProjectIntelligenceDecisionRevision desired)
        => current.DecisionId == desired.DecisionId && current.Revision == desired.Revision && current.PredecessorRevision == desired.PredecessorRevision
        && current.Scope == desired.Scope && current.Context == desired.Context && current.Choice == desired.Choice
        && (current.Alternatives ?? []).SequenceEqual(desired.Alternatives ?? [], StringComparer.Ordinal)
        && current.Rationale == desired.Rationale && (current.Consequences ?? []).SequenceEqual(desired.Consequences ?? [], StringComparer.Ordinal)
        && current.DecisionMakerId == desired.DecisionMakerId && current.Status == desired.Status
        && (current.Evidence ?? []).SequenceEqual(desired.Evidence ?? [])
        && current.SupersedesDecisionId == desired.SupersedesDecisionId;

    /// <summary>
    /// Rejects blank values, values over MaxIdLength, any control character and either slash, so
    /// "msg/1" fails.
    /// </summary>
    private static bool ValidId(string? value)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= MaxIdLength
            && !value.Any(char.IsControl) && !value.Contains('/') && !value.Contains('\\');
    /// <summary>
    /// Builds a result carrying the grant's account, project, session and workspace plus whatever
    /// ids and revisions were settled before the step that stopped.
    /// </summary>
    private static ProjectIntelligenceDecisionCaptureResult ScopedResult(
        string code,
        ProjectIntelligenceSessionExecutionGrantScope scope,
        string? workItemId = null,
        string? decisionId = null,
        long? decisionRevision = null,
        string? sourceId = null,
        long? sourceRevision = null,
        string? evidenceId = null,
        long? evidenceRevision = null,
        long? workItemRevision = null)
        => new(
            code,
            scope.AccountId,
            scope.ProjectId,
            scope.SessionId,
            scope.WorkspaceId,
            workItemId,
            decisionId,
            decisionRevision,
            sourceId,
            sourceRevision,
            evidenceId,
            evidenceRevision,
            workItemRevision);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading, and the same options
    /// serialize writes and deserialize reads.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static string StableId(string prefix, params string[] parts) => prefix + Sha256Hex(string.Join("\n", parts));
    private static string Segment(string value) => Uri.EscapeDataString(value);
    /// <summary>
    /// For kind "source" this yields "pi_decision_source_" followed by the hex hash of id, newline
    /// and details.
    /// </summary>
    private static string IdempotencyKey(string kind, string id, string details) => "pi_decision_" + kind + "_" + Sha256Hex(id + "\n" + details);
    /// <summary>
    /// Hashes the UTF-8 bytes and returns 64 lowercase hex characters.
    /// </summary>
    private static string Sha256Hex(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
