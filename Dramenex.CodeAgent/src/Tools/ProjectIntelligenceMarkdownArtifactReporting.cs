/*
 * After a file write, decides whether the written file should be recorded as project knowledge; if
 * so, it records it through the context's callback and checks the returned receipt. A file
 * qualifies only with a callback, an execution grant naming a work item, a session purpose other
 * than "project-triage", and a ".md" extension. The path is turned into a forward-slash path
 * relative to the working directory, and paths at or above the root are dropped. Null means
 * nothing to report; otherwise a one-line status message describes the recording outcome.
 */
namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Records a written Markdown file as project knowledge linked to the bound work item.
/// </summary>
internal static class ProjectIntelligenceMarkdownArtifactReporting
{
    /// <summary>
    /// Returns null for a silent skip; any non-null string is a status line for the caller to show
    /// after the write.
    /// </summary>
    public static async Task<string?> RecordAfterWriteAsync(
        ToolCallContext context,
        string absolutePath,
        string contentDigest,
        long byteLength,
        DateTimeOffset capturedAtUtc)
    {
        var record = context.RecordProjectIntelligenceMarkdownArtifactAsync;
        var grant = context.ProjectIntelligenceExecutionGrant;
        // The extension test ignores case, so "notes.MD" qualifies, while "notes.markdown" does
        // not.
        if (record is null || grant is null || string.IsNullOrWhiteSpace(grant.WorkItemId) ||
            string.Equals(context.SessionPurpose, "project-triage", StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(absolutePath), ".md", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        string relativePath;
        try
        {
            // Both the root and the file path are made absolute so that the relative path below is
            // computed on matching forms.
            var root = Path.GetFullPath(context.WorkingDirectory);
            // Re-check the live accepted path rather than trusting the write tool result.
            WorkingDirectoryGuard.Resolve(root, absolutePath);
            var fullPath = Path.GetFullPath(absolutePath);
            // With root "/w", "/w/docs/a.md" gives "docs/a.md", while "/x/a.md" gives "../x/a.md",
            // which the next check rejects.
            relativePath = Path.GetRelativePath(root, fullPath);
            // A rooted result (such as a different drive on Windows), the root itself, or any path
            // leading upward is skipped.
            if (Path.IsPathRooted(relativePath) ||
                relativePath == "." ||
                relativePath == ".." ||
                relativePath.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) ||
                relativePath.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal))
            {
                return null;
            }

            // Separators are normalized to '/', so "docs\a.md" on Windows becomes "docs/a.md"
            // before it is sent.
            relativePath = relativePath.Replace(Path.DirectorySeparatorChar, '/');
            if (Path.AltDirectorySeparatorChar != Path.DirectorySeparatorChar)
            {
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, '/');
            }
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Path errors of these four kinds are treated as "not recordable" and produce no
            // message.
            return null;
        }

        try
        {
            var accountId = context.AccountId;
            // Without an account id the callback is not invoked, and the caller gets a pending
            // message instead.
            if (string.IsNullOrWhiteSpace(accountId))
            {
                return "Project knowledge source/link capture is pending: the account scope was unavailable.";
            }

            var receipt = await record(
                    grant,
                    accountId,
                    relativePath,
                    contentDigest,
                    byteLength,
                    capturedAtUtc,
                    context.CancellationToken)
                .ConfigureAwait(false);
            // The receipt must echo the account and every scope id of the grant, name non-blank
            // source and evidence ids, and carry revisions of at least 1; any mismatch is handled
            // as a failure.
            if (receipt is null ||
                receipt.AccountId != accountId ||
                receipt.ProjectId != grant.ProjectId ||
                receipt.SessionId != grant.SessionId ||
                receipt.WorkspaceId != grant.WorkspaceId ||
                receipt.WorkItemId != grant.WorkItemId ||
                receipt.WorkItemRevision < 1 ||
                string.IsNullOrWhiteSpace(receipt.SourceId) ||
                receipt.SourceRevision < 1 ||
                string.IsNullOrWhiteSpace(receipt.EvidenceId) ||
                receipt.EvidenceRevision < 1)
            {
                // This exception is caught just below, so a mismatched receipt yields the same
                // failure message as a thrown callback.
                throw new InvalidDataException("The artifact capture response did not match the bound execution scope.");
            }

            // For example, source "s1" at revision 2, evidence "e1" at 1 and task "w1" at 3 render
            // as "source s1@2; evidence e1@1; linked to task w1@3".
            return $"Project knowledge recorded: source {receipt.SourceId}@{receipt.SourceRevision}; " +
                   $"evidence {receipt.EvidenceId}@{receipt.EvidenceRevision}; linked to task {receipt.WorkItemId}@{receipt.WorkItemRevision}.";
        }
        catch (Exception)
        {
            // The file itself was saved. Do not expose server details.
            return "Project knowledge source/link capture failed; the Markdown file was saved and needs reconciliation.";
        }
    }
}
