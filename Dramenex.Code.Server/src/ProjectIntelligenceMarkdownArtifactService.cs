/*
 * Records that a client observed a Markdown file in a work tree, by checking the request, the
 * caller's session grant and the bound work item, then writing three linked records to the store.
 * It builds a source record keyed by scope and path, then an evidence record derived from that
 * source, then a link on the work item. The steps must run in that order because each record's
 * identity and revision come from the one before it. Each write uses a content-derived ID and an
 * idempotency key, so repeating a request reuses existing records instead of adding new ones.
 * Write conflicts are resolved by re-reading the record, or for the work item by retrying.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.Code.Server;

/// <summary>
/// Records an owner-read bounded Markdown artifact result as governed source/evidence and appends a bound work-item
/// artifact link when it is not already present. The caller authenticates its account and supplies the digest observed by its local capability. Server-held
/// session grants provide account/project/session/work-item fencing. Content is never accepted or minted by the server.
/// </summary>
internal sealed class ProjectIntelligenceMarkdownArtifactService {
    /// <summary>
    /// Web defaults give camelCase JSON for every payload written to and read from the store, so
    /// reads and writes must share this instance.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Caps the byte length the client reports; the server never sees the bytes and only checks the
    /// claimed size.
    /// </summary>
    private const long MaxMarkdownBytes = 1_000_000;
    private const int MaxPathLength = 512;
    private readonly ProjectIntelligenceStore store;
    private readonly ProjectIntelligenceSessionExecutionGrantService grants;

    public ProjectIntelligenceMarkdownArtifactService(ProjectIntelligenceStore store, ProjectIntelligenceSessionExecutionGrantService grants) {
        this.store = store;
        this.grants = grants;
    }

    /// <summary>
    /// Each failure returns a code with the IDs known so far, so the caller can tell how far
    /// recording got; only the "accepted" result carries account, project, session and workspace.
    /// </summary>
    public async Task<ProjectIntelligenceMarkdownArtifactResult> RecordAsync(DeviceAuthClaims machine, string grantToken, string sessionId, ProjectIntelligenceMarkdownArtifactRequest request, CancellationToken cancellationToken) {
        // The digest must be exactly 64 hex characters, the length of a SHA-256 hex string. The
        // capture time must have a zero UTC offset and fall between 24 hours ago and 5 minutes
        // ahead, so a +02:00 timestamp is rejected even when it names the same instant.
        if (request is null || !TryNormalizePath(request.RelativePath, out var relativePath) || request.ContentDigest?.Length != 64 || !request.ContentDigest.All(Uri.IsHexDigit) ||
            request.ByteLength is < 0 or > MaxMarkdownBytes || request.CapturedAtUtc.Offset != TimeSpan.Zero || request.CapturedAtUtc < DateTimeOffset.UtcNow.AddHours(-24) || request.CapturedAtUtc > DateTimeOffset.UtcNow.AddMinutes(5)) return new("invalid_markdown_artifact", null, null, null, null, null, null);
        ProjectIntelligenceSessionExecutionGrantScope scope;
        // Grant failures are returned with the grant service's own code rather than rethrown.
        try { scope = await grants.ValidateAsync(machine, grantToken, sessionId, cancellationToken).ConfigureAwait(false); } catch (ProjectIntelligenceSessionExecutionGrantException ex) { return new(ex.Code, null, null, null, null, null, null); }
        if (string.IsNullOrWhiteSpace(scope.WorkItemId)) return new("bound_work_item_required", null, null, null, null, null, null);
        var actor = scope.IssuingClient;
        var current = await ReadCurrentWorkItemAsync(actor, scope.ProjectId, scope.WorkItemId, cancellationToken).ConfigureAwait(false);
        var work = current.Item2;
        // The stored envelope revision must equal the revision inside the payload, and the item
        // must be unarchived, owned by this session, running or verifying, and in the grant's
        // account, project and any workspace it already has.
        if (current.Item1 == null || work == null || work.Archived || work.WorkItemId != scope.WorkItemId || work.Revision != current.Item1.Revision || work.OwnerSessionId != scope.SessionId || work.Status is not ("running" or "verifying") ||
            work.Scope.AccountId != scope.AccountId || work.Scope.ProjectId != scope.ProjectId || (work.Scope.WorkspaceId != null && work.Scope.WorkspaceId != scope.WorkspaceId) || (work.WorkspaceId != null && work.WorkspaceId != scope.WorkspaceId)) return new("selected_work_item_not_current", scope.WorkItemId, null, null, null, null, null);
        // The digest is lowercased so that upper and lower case forms from the client give the
        // same idempotency keys and stored value.
        var capturedAtUtc = request.CapturedAtUtc; var digest = request.ContentDigest.ToLowerInvariant();
        // The source takes the grant's workspace even when the work item's scope has none, so the
        // workspace also feeds into the source ID.
        var sourceScope = work.Scope with { WorkspaceId = scope.WorkspaceId };
        var locator = "working-tree/" + relativePath;
        var sourceId = StableSourceId(sourceScope, locator);
        var source = await EnsureSourceAsync(actor, scope.ProjectId, sourceScope, sourceId, locator, digest, capturedAtUtc, cancellationToken).ConfigureAwait(false);
        if (source is null) return new("source_write_conflict", scope.WorkItemId, sourceId, null, null, null, null);
        // The evidence ID is derived only from the source ID, so each source has at most one
        // evidence record, which gains revisions over time.
        var evidenceId = "evi_capture_" + Sha256Hex(sourceId);
        var evidence = await EnsureEvidenceAsync(actor, scope.ProjectId, sourceScope, source, evidenceId, capturedAtUtc, cancellationToken).ConfigureAwait(false);
        if (evidence is null) return new("evidence_write_conflict", scope.WorkItemId, source.SourceId, source.Revision, evidenceId, null, null);
        var link = await EnsureWorkItemLinkAsync(actor, scope.ProjectId, scope.SessionId, scope.WorkItemId, relativePath, scope.WorkspaceId, cancellationToken).ConfigureAwait(false);
        // A failed link does not undo the source or evidence writes, so their IDs and revisions
        // are still returned with the failure code.
        return !link.Ok ? new(link.Code, scope.WorkItemId, source.SourceId, source.Revision, evidence.EvidenceId, evidence.Revision, link.ArtifactRevision)
            : new("accepted", scope.WorkItemId, source.SourceId, source.Revision, evidence.EvidenceId, evidence.Revision, link.ArtifactRevision) { AccountId = scope.AccountId, ProjectId = scope.ProjectId, SessionId = scope.SessionId, WorkspaceId = scope.WorkspaceId };
    }

    /// <summary>
    /// Returns null when an existing record with this ID has a different scope, locator or kind. It
    /// returns the existing record unchanged when the digest matches, and otherwise writes the next
    /// revision.
    /// </summary>
    private async Task<ProjectIntelligenceSourceRevision?> EnsureSourceAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceScope scope, string sourceId, string locator, string contentDigest, DateTimeOffset capturedAtUtc, CancellationToken cancellationToken) {
        var existing = await ReadSourceAsync(actor, projectId, sourceId, cancellationToken).ConfigureAwait(false);
        if (existing != null && (existing.Scope != scope || existing.Locator != locator || existing.Kind != "file")) return null;
        if (existing != null && string.Equals(existing.ContentDigest, contentDigest, StringComparison.OrdinalIgnoreCase)) return existing;
        // Revisions count up from 1: with no record the new one is revision 1 with no predecessor,
        // and after revision 3 it is revision 4 with predecessor 3.
        var next = new ProjectIntelligenceSourceRevision(sourceId, (existing?.Revision ?? 0) + 1, existing?.Revision, scope, "file", contentDigest, locator, capturedAtUtc);
        var transition = new ProjectIntelligenceRevisionTransition("source", sourceId, scope, existing?.Revision ?? 0, next.Revision);
        // The key combines the base revision and the digest, so a retried identical transition
        // reuses its key, while new content over the same base gets a new one.
        var write = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(next, JsonOptions), IdempotencyKey("source", sourceId, $"{existing?.Revision ?? 0}:{contentDigest}"), cancellationToken).ConfigureAwait(false);
        if (write.Ok) return next;
        // A failed write may mean another request already stored the same content, so that record
        // is accepted if it matches in full.
        var after = await ReadSourceAsync(actor, projectId, sourceId, cancellationToken).ConfigureAwait(false);
        return after != null && after.Scope == scope && after.Locator == locator && after.Kind == "file" && string.Equals(after.ContentDigest, contentDigest, StringComparison.OrdinalIgnoreCase) ? after : null;
    }

    private async Task<ProjectIntelligenceEvidenceRevision?> EnsureEvidenceAsync(AuthorizedAccountContext actor, string projectId, ProjectIntelligenceScope scope, ProjectIntelligenceSourceRevision source, string evidenceId, DateTimeOffset capturedAtUtc, CancellationToken cancellationToken) {
        var existing = await ReadEvidenceAsync(actor, projectId, evidenceId, cancellationToken).ConfigureAwait(false);
        // Reuse needs an exact match with the current source revision; once the source moves to a
        // new revision, the evidence gets a new revision as well.
        if (existing != null && existing.Scope == scope && existing.SourceId == source.SourceId && existing.SourceRevision == source.Revision && existing.SourceFamilyId == source.SourceId && existing.Locator == source.Locator && string.Equals(existing.ContentDigest, source.ContentDigest, StringComparison.OrdinalIgnoreCase)) return existing;
        // Only a scope or source mismatch is a conflict; a changed locator, digest or source
        // revision leads to a new revision instead.
        if (existing != null && (existing.Scope != scope || existing.SourceId != source.SourceId)) return null;
        var next = new ProjectIntelligenceEvidenceRevision(evidenceId, (existing?.Revision ?? 0) + 1, existing?.Revision, scope, source.SourceId, source.Revision, source.SourceId, source.Locator, source.ContentDigest, "tool_observed", capturedAtUtc);
        var transition = new ProjectIntelligenceRevisionTransition("evidence", evidenceId, scope, existing?.Revision ?? 0, next.Revision);
        var write = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(next, JsonOptions), IdempotencyKey("evidence", evidenceId, $"{source.ContentDigest}:{source.Revision}"), cancellationToken).ConfigureAwait(false);
        if (write.Ok) return next;
        var after = await ReadEvidenceAsync(actor, projectId, evidenceId, cancellationToken).ConfigureAwait(false);
        return after != null && after.Scope == scope && after.SourceId == source.SourceId && after.SourceRevision == source.Revision && after.SourceFamilyId == source.SourceId && string.Equals(after.ContentDigest, source.ContentDigest, StringComparison.OrdinalIgnoreCase) ? after : null;
    }

    /// <summary>
    /// Uses optimistic concurrency: each attempt re-reads the work item, and a failed write starts
    /// the next attempt on the fresh revision. After three failed writes it gives up.
    /// </summary>
    private async Task<(bool Ok, string Code, long? ArtifactRevision)> EnsureWorkItemLinkAsync(AuthorizedAccountContext actor, string projectId, string sessionId, string workItemId, string relativePath, string? workspaceId, CancellationToken cancellationToken) {
        for (var attempt = 0; attempt < 3; attempt++) {
            var current = await ReadCurrentWorkItemAsync(actor, projectId, workItemId, cancellationToken).ConfigureAwait(false);
            if (current.Item1 is null) return (false, "selected_work_item_not_current", null);
            ProjectIntelligenceWorkItemRevision? revision;
            try { revision = JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(current.Item1.Payload, JsonOptions); }
            catch (JsonException) { return (false, "selected_work_item_invalid", null); }
            // Repeats the currency checks from RecordAsync on the fresh read, this time comparing
            // the account with the actor's.
            if (revision == null || revision.Revision != current.Item1.Revision || revision.WorkItemId != workItemId || revision.Archived || revision.Scope.AccountId != actor.AccountId || revision.Scope.ProjectId != projectId ||
                (revision.Scope.WorkspaceId != null && revision.Scope.WorkspaceId != workspaceId) || (revision.WorkspaceId != null && revision.WorkspaceId != workspaceId) || revision.OwnerSessionId != sessionId || revision.Status is not ("running" or "verifying")) return (false, "selected_work_item_not_current", current.Item1.Revision);
            var links = revision.ArtifactLinks ?? Array.Empty<string>();
            // Paths match exactly, including case, after the stored link's separators are
            // normalized.
            var alreadyLinked = links.Any(link => string.Equals(NormalizeExistingLink(link), relativePath, StringComparison.Ordinal));
            // The durable work item has one singular workspace scope. Preserve its exact current binding; a different or new
            // workspace observation cannot shadow or alter it through this artifact endpoint.
            if (alreadyLinked && revision.WorkspaceId == workspaceId) return (true, "accepted", revision.Revision);
            // The path is appended only when it is not already linked, and the work item's
            // workspace is filled in only when it has none yet.
            var next = revision with { Revision = revision.Revision + 1, PredecessorRevision = revision.Revision, WorkspaceId = revision.WorkspaceId ?? workspaceId, ArtifactLinks = alreadyLinked ? links : links.Append(relativePath).ToArray() };
            var transition = new ProjectIntelligenceRevisionTransition("work_item", workItemId, revision.Scope, revision.Revision, next.Revision);
            // The base revision is part of the key, so each retry against a newer revision writes
            // under a different key.
            var write = await store.WriteAsync(actor, transition, JsonSerializer.SerializeToElement(next, JsonOptions), IdempotencyKey("work", workItemId, relativePath + ":" + revision.Revision), cancellationToken).ConfigureAwait(false);
            if (write.Ok) return (true, "accepted", next.Revision);
        }
        return (false, "work_item_link_conflict", null);
    }

    /// <summary>
    /// Returns both nulls when the record is missing, and the envelope with a null payload when its
    /// JSON cannot be parsed, so callers can tell the two cases apart.
    /// </summary>
    private async Task<(ProjectIntelligenceRecordRevisionView?, ProjectIntelligenceWorkItemRevision?)> ReadCurrentWorkItemAsync(AuthorizedAccountContext actor, string projectId, string workItemId, CancellationToken cancellationToken) {
        var stored = await store.GetAsync(actor, projectId, "work_item", workItemId, cancellationToken).ConfigureAwait(false); if (stored == null) return (null, null);
        try { return (stored, JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(stored.Payload, JsonOptions)); }
        catch (JsonException) { return (stored, null); }
    }

    /// <summary>
    /// Treats a missing record and an unparseable one alike, returning null for both.
    /// </summary>
    private async Task<ProjectIntelligenceSourceRevision?> ReadSourceAsync(AuthorizedAccountContext actor, string projectId, string sourceId, CancellationToken cancellationToken) {
        var stored = await store.GetAsync(actor, projectId, "source", sourceId, cancellationToken).ConfigureAwait(false); try { return stored is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceSourceRevision>(stored.Payload, JsonOptions); } catch (JsonException) { return null; }
    }

    private async Task<ProjectIntelligenceEvidenceRevision?> ReadEvidenceAsync(AuthorizedAccountContext actor, string projectId, string evidenceId, CancellationToken cancellationToken) {
        var stored = await store.GetAsync(actor, projectId, "evidence", evidenceId, cancellationToken).ConfigureAwait(false); try { return stored is null ? null : JsonSerializer.Deserialize<ProjectIntelligenceEvidenceRevision>(stored.Payload, JsonOptions); } catch (JsonException) { return null; }
    }

    /// <summary>
    /// Rejects rooted paths, more than 9 segments, empty, "." or ".." segments, colons, NUL
    /// characters, a generated directory such as bin or node_modules in any folder segment, and any
    /// extension other than .md. For example, "docs\notes.md" becomes "docs/notes.md", while
    /// "obj/x.md" is rejected.
    /// </summary>
    internal static bool TryNormalizePath(string? value, out string normalized) {
        normalized = string.Empty; if (string.IsNullOrWhiteSpace(value) || value.Length > MaxPathLength || Path.IsPathRooted(value)) return false;
        var portable = value.Replace('\\', '/'); var parts = portable.Split('/'); var generated = new HashSet<string>(new[] { ".git", "node_modules", "bin", "obj", "target", "dist", ".expo", ".next", ".cache" }, StringComparer.OrdinalIgnoreCase);
        if (parts.Length is < 1 or > 9 || parts.Any(part => part is "" or "." or ".." || part.Contains(':') || part.Contains('\0')) || parts.Take(parts.Length - 1).Any(generated.Contains) || !string.Equals(Path.GetExtension(parts[^1]), ".md", StringComparison.OrdinalIgnoreCase)) return false;
        // No segment is dropped, so the only change from the input is backslashes becoming
        // slashes.
        normalized = string.Join('/', parts); return true;
    }

    // Only separators and leading slashes are normalized before comparing with the validated portable path; a traversal or other alias
    // does not match it.
    private static string NormalizeExistingLink(string link) => link.Replace('\\', '/').TrimStart('/');

    /// <summary>
    /// Each field is written with a length prefix, so "abc" becomes "3:abc" and a null field
    /// becomes "-1:", which keeps field boundaries unambiguous. A null workspace adds nothing at
    /// all rather than "-1:".
    /// </summary>
    internal static string StableSourceId(ProjectIntelligenceScope scope, string locator) {
        var builder = new StringBuilder(); Append(builder, scope.AccountId); Append(builder, scope.ProjectId); Append(builder, scope.RepositoryId); Append(builder, scope.SubprojectId); Append(builder, scope.Branch); Append(builder, scope.Environment); Append(builder, scope.Platform);
        if (scope.WorkspaceId != null) Append(builder, scope.WorkspaceId); Append(builder, locator); return "src_" + Sha256Hex(builder.ToString());
    }
    private static void Append(StringBuilder builder, string? value) { if (value == null) { builder.Append("-1:"); return; } builder.Append(value.Length).Append(':').Append(value); }
    private static string IdempotencyKey(string kind, string recordId, string revisionInput) => $"pi_markdown_{kind}_{Sha256Hex(recordId + "\n" + revisionInput)}";
    /// <summary>
    /// Produces 64 lowercase hex characters, the same form as the validated client digest.
    /// </summary>
    private static string Sha256Hex(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}
