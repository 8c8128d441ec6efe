/*
 * Validates a sanitized source snapshot and turns each captured or truncated file into a dated
 * revision candidate, keyed by a hashed identity built from the scope and the file path. Create
 * checks the snapshot header, every file entry, and the coverage counts and whole-snapshot digest
 * through ValidateSnapshotEnvelope. It then validates the supplied current revisions and indexes
 * them by source ID. Files are walked in ordinal path order: a file whose derived ID matches a
 * known revision either reuses that revision or advances it by one, and any other file starts at
 * revision 1. CreateStableSourceId serves both identity derivation and the known-revision checks,
 * so any change to it alters every ID at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Dramenex.CodeAgent;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.CodeAgent;

/// <summary>Converts a sanitized source snapshot into Project Intelligence revision candidates.</summary>
public static class ProjectIntelligenceSourceRevisionCandidateFactory
{
    /// <summary>
    /// Creates stable logical source identities while preserving the exact content digest for each capture.
    /// <paramref name="currentRevisions"/> must be supplied by the Project Intelligence persistence layer;
    /// already-persisted source IDs always advance in place rather than receiving new store-specific IDs.
    /// </summary>
    /// <param name="snapshot">Sanitized bounded capture produced by <see cref="ProjectIntelligenceSourceCollector"/>.</param>
    /// <param name="capturedAt">Timestamp to record on the new immutable revision slice.</param>
    /// <param name="currentRevisions">Current logical source revisions keyed by the scoped, stable source ID.</param>
    public static ProjectIntelligenceSourceRevisionBatch Create(
        ProjectIntelligenceSourceSnapshot snapshot,
        DateTimeOffset capturedAt,
        IEnumerable<ProjectIntelligenceSourceRevision>? currentRevisions = null)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(snapshot.Scope);
        ArgumentNullException.ThrowIfNull(snapshot.Files);
        ArgumentNullException.ThrowIfNull(snapshot.Coverage);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.ContentDigest);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.Scope.AccountId);
        ArgumentException.ThrowIfNullOrWhiteSpace(snapshot.Scope.ProjectId);
        // The snapshot digest must be exactly 64 hex characters. Letter case is not checked here,
        // and later digest comparisons ignore case.
        if (snapshot.ContentDigest.Length != 64 || !snapshot.ContentDigest.All(Uri.IsHexDigit)) {
            throw new ArgumentException("Snapshot digests must be SHA-256 hex values.", nameof(snapshot));
        }

        // This first pass validates every entry before the envelope check, so coverage counting
        // and digest hashing only see entries whose path, status and content digest are already
        // well formed.
        foreach (ProjectIntelligenceSourceFile file in snapshot.Files) {
            ArgumentNullException.ThrowIfNull(file);
            ValidateCapturedFile(file);
        }

        ValidateSnapshotEnvelope(snapshot);

        // Ordinal keys mean source IDs that differ only in case stay distinct. Supplying the same
        // ID twice is rejected rather than letting one revision silently replace the other.
        Dictionary<string, ProjectIntelligenceSourceRevision> knownById = new(StringComparer.Ordinal);
        foreach (ProjectIntelligenceSourceRevision known in currentRevisions ?? Enumerable.Empty<ProjectIntelligenceSourceRevision>()) {
            ArgumentNullException.ThrowIfNull(known);
            ValidateKnownRevision(known);
            if (!knownById.TryAdd(known.SourceId, known)) {
                throw new ArgumentException($"More than one current source revision was supplied for source ID '{known.SourceId}'.", nameof(currentRevisions));
            }
        }

        // Converting to UTC gives every revision created or advanced in this batch the same
        // instant with a zero offset.
        DateTimeOffset datedAt = capturedAt.ToUniversalTime();
        List<ProjectIntelligenceSourceRevisionCandidate> candidates = new();
        HashSet<string> paths = new(StringComparer.Ordinal);
        // Sorting by ordinal path makes candidate order independent of input order. Duplicate
        // paths are caught in this loop, because the first pass does not look for them.
        foreach (ProjectIntelligenceSourceFile file in snapshot.Files.OrderBy(static file => file.Path, StringComparer.Ordinal)) {
            ArgumentNullException.ThrowIfNull(file);
            ValidateCapturedFile(file);
            if (!paths.Add(file.Path)) {
                throw new ArgumentException($"The source snapshot contains duplicate path '{file.Path}'.", nameof(snapshot));
            }
            // Excluded and unavailable entries produce no candidate, but they still count toward
            // the coverage totals checked earlier.
            if (file.Status is not ("captured" or "truncated")) {
                continue;
            }

            // The "working-tree/" prefix is the same one ValidateKnownRevision requires, so a
            // revision created here passes validation when it is later supplied back as a current
            // revision.
            string locator = $"working-tree/{file.Path}";
            string sourceId = CreateStableSourceId(snapshot.Scope, locator);
            if (knownById.TryGetValue(sourceId, out ProjectIntelligenceSourceRevision? existing)) {
                // A matching ID alone is not enough. The known revision must also be a file, share
                // all eight scope fields, carry the identical locator, and rederive its own ID
                // from its scope and locator.
                if (existing.Kind != "file" ||
                    !IsSameLogicalScope(existing.Scope, snapshot.Scope) ||
                    !string.Equals(existing.Locator, locator, StringComparison.Ordinal) ||
                    !string.Equals(CreateStableSourceId(existing.Scope, existing.Locator), existing.SourceId, StringComparison.Ordinal)) {
                    throw new ArgumentException($"Current source revision '{sourceId}' has an incompatible kind or scope.", nameof(currentRevisions));
                }
                // The digest comparison ignores case, so two digests that differ only in hex
                // letter case count as unchanged. The scope must also pass the == comparison its
                // type defines; a difference there yields a new revision even when the digest is
                // the same.
                bool unchanged = string.Equals(existing.ContentDigest, file.ContentDigest, StringComparison.OrdinalIgnoreCase) && existing.Scope == snapshot.Scope;
                // SourceId and Kind are carried over from the existing revision. For example, an
                // existing revision 3 with a new digest becomes revision 4 with predecessor 3.
                // Checked arithmetic makes an overflow throw instead of wrapping.
                ProjectIntelligenceSourceRevision revision = unchanged ? existing : existing with {
                    Revision = checked(existing.Revision + 1),
                    PredecessorRevision = existing.Revision,
                    Scope = snapshot.Scope,
                    ContentDigest = file.ContentDigest,
                    Locator = locator,
                    CapturedAtUtc = datedAt
                };
                // IsNewRevision is false only when the existing revision is reused as it is.
                candidates.Add(new ProjectIntelligenceSourceRevisionCandidate(revision, file.Status, !unchanged));
            }
            else {
                // A source ID with no current revision starts at revision 1 with no predecessor.
                ProjectIntelligenceSourceRevision revision = new(sourceId, 1, null, snapshot.Scope, "file", file.ContentDigest, locator, datedAt);
                candidates.Add(new ProjectIntelligenceSourceRevisionCandidate(revision, file.Status, true));
            }
        }

        // The batch reuses the snapshot's own digest and coverage, which ValidateSnapshotEnvelope
        // has already matched against the file entries.
        return new ProjectIntelligenceSourceRevisionBatch(snapshot.Scope, snapshot.ContentDigest, candidates, snapshot.Coverage);
    }

    /// <summary>
    /// Recomputes the coverage figures from the file statuses and rejects any mismatch. Example: 10
    /// files, 7 captured, 1 truncated and 2 excluded give CapturedFiles 8, because truncated files
    /// count as captured, TruncatedFiles 1 and IsComplete false.
    /// </summary>
    private static void ValidateSnapshotEnvelope(ProjectIntelligenceSourceSnapshot snapshot)
    {
        IReadOnlyList<ProjectIntelligenceSourceFile> files = snapshot.Files;
        int captured = files.Count(static file => file.Status is "captured" or "truncated");
        int excluded = files.Count(static file => file.Status == "excluded");
        int unavailable = files.Count(static file => file.Status == "unavailable");
        int truncated = files.Count(static file => file.Status == "truncated");
        // A snapshot is complete only when the selection was not truncated, every requested file
        // was captured, and none was truncated.
        bool isComplete = !snapshot.Coverage.SelectionTruncated && captured == files.Count && truncated == 0;
        if (snapshot.Coverage.RequestedFiles != files.Count ||
            snapshot.Coverage.CapturedFiles != captured ||
            snapshot.Coverage.ExcludedFiles != excluded ||
            snapshot.Coverage.UnavailableFiles != unavailable ||
            snapshot.Coverage.TruncatedFiles != truncated ||
            snapshot.Coverage.IsComplete != isComplete) {
            throw new ArgumentException("Source snapshot coverage does not match its file entries.", nameof(snapshot));
        }

        // The expected digest is computed by the collector over files in ordinal path order, so
        // the order of Files does not affect the comparison.
        string expected = ProjectIntelligenceSourceCollector.ComputeSnapshotDigest(snapshot.Scope, files.OrderBy(static file => file.Path, StringComparer.Ordinal));
        if (!snapshot.ContentDigest.Equals(expected, StringComparison.OrdinalIgnoreCase)) {
            throw new ArgumentException("Source snapshot digest does not match its scope and file entries.", nameof(snapshot));
        }
    }

    /// <summary>
    /// Prefixing each field with its length keeps field boundaries unambiguous: "ab","c" encodes as
    /// "2:ab1:c" and "a","bc" as "1:a2:bc". A null WorkspaceId adds nothing at all, while other
    /// null fields add "-1:". The result is "src_" followed by 64 lowercase hex characters.
    /// </summary>
    private static string CreateStableSourceId(ProjectIntelligenceScope scope, string locator)
    {
        StringBuilder builder = new();
        Append(builder, scope.AccountId);
        Append(builder, scope.ProjectId);
        Append(builder, scope.RepositoryId);
        Append(builder, scope.SubprojectId);
        Append(builder, scope.Branch);
        Append(builder, scope.Environment);
        Append(builder, scope.Platform);
        if (scope.WorkspaceId != null) {
            Append(builder, scope.WorkspaceId);
        }
        Append(builder, locator);
        return "src_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString())));
    }

    private static void Append(StringBuilder builder, string? value)
    {
        if (value is null) {
            // Null is encoded as "-1:", which keeps it distinct from an empty string, encoded as
            // "0:".
            builder.Append("-1:");
            return;
        }
        builder.Append(value.Length).Append(':').Append(value);
    }

    private static void ValidateCapturedFile(ProjectIntelligenceSourceFile file)
    {
        // A path must be relative and use forward slashes, with no empty, "." or ".." segment, so
        // "/a", "a\\b", "a//b", "a/" and "./a" are all rejected.
        ArgumentException.ThrowIfNullOrWhiteSpace(file.Path);
        if (file.Path.StartsWith("/", StringComparison.Ordinal) || file.Path.Contains('\\') ||
            file.Path.Split('/').Any(static part => part is "" or "." or "..")) {
            throw new ArgumentException("Source snapshot paths must be normalized repository-relative paths.", nameof(file));
        }
        if (file.Status is not ("captured" or "truncated" or "excluded" or "unavailable")) {
            throw new ArgumentException($"Unknown source capture status '{file.Status}'.", nameof(file));
        }
        if (file.Status is "captured" or "truncated") {
            // A captured entry cannot sit at a path the collector itself would exclude.
            if (ProjectIntelligenceSourceCollector.GetExclusionReason(file.Path) is not null) {
                throw new ArgumentException("Captured source entries cannot use a path excluded by the repository collector.", nameof(file));
            }
            if (string.IsNullOrWhiteSpace(file.ContentDigest) || file.Content is null) {
                throw new ArgumentException("Captured source entries must include sanitized content and a digest.", nameof(file));
            }
            if (file.ContentDigest.Length != 64 || !file.ContentDigest.All(Uri.IsHexDigit)) {
                throw new ArgumentException("Captured source content digests must be SHA-256 hex values.", nameof(file));
            }
            // The digest is recomputed as SHA-256 over the UTF-8 bytes of the content and compared
            // without regard to case.
            string contentDigest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(file.Content)));
            if (!contentDigest.Equals(file.ContentDigest, StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("Captured source content does not match its sanitized content digest.", nameof(file));
            }
        }
    }

    private static void ValidateKnownRevision(ProjectIntelligenceSourceRevision revision)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(revision.SourceId);
        ArgumentNullException.ThrowIfNull(revision.Scope);
        ArgumentException.ThrowIfNullOrWhiteSpace(revision.Locator);
        // A null PredecessorRevision makes the lifted >= comparison false, so a first revision
        // with no predecessor passes this check.
        if (revision.Revision < 1 || revision.PredecessorRevision >= revision.Revision ||
            string.IsNullOrWhiteSpace(revision.ContentDigest) || revision.ContentDigest.Length != 64 || !revision.ContentDigest.All(Uri.IsHexDigit)) {
            throw new ArgumentException("Known source revisions must have positive, well-formed revision and digest metadata.", nameof(revision));
        }
        // The locator must have a non-empty path after "working-tree/", and the source ID must
        // rederive from the revision's own scope and locator.
        if (revision.Kind != "file" || !revision.Locator.StartsWith("working-tree/", StringComparison.Ordinal) ||
            revision.Locator.Length == "working-tree/".Length ||
            !string.Equals(CreateStableSourceId(revision.Scope, revision.Locator), revision.SourceId, StringComparison.Ordinal)) {
            throw new ArgumentException("Known source revision identity does not match a repository file source.", nameof(revision));
        }
    }

    /// <summary>
    /// Compares the eight identity fields one by one with ==. Two scopes are the same only when
    /// every field matches.
    /// </summary>
    private static bool IsSameLogicalScope(ProjectIntelligenceScope left, ProjectIntelligenceScope right)
        => left.AccountId == right.AccountId && left.ProjectId == right.ProjectId && left.RepositoryId == right.RepositoryId && left.SubprojectId == right.SubprojectId &&
           left.Branch == right.Branch && left.Environment == right.Environment && left.Platform == right.Platform && left.WorkspaceId == right.WorkspaceId;
}

/// <summary>One fully dated source revision plus the sanitization outcome observed during collection.</summary>
public sealed record ProjectIntelligenceSourceRevisionCandidate(
    ProjectIntelligenceSourceRevision Revision,
    string CaptureStatus,
    bool IsNewRevision);

/// <summary>Scope-aware, immutable source revision candidates for a future Project Intelligence store.</summary>
public sealed record ProjectIntelligenceSourceRevisionBatch(
    ProjectIntelligenceScope Scope,
    string SnapshotDigest,
    IReadOnlyList<ProjectIntelligenceSourceRevisionCandidate> Candidates,
    ProjectIntelligenceSourceCoverage Coverage);
