namespace Dramenex.Roaming;

/// <summary>
/// Application-level session roaming: exports a native
/// session into a self-contained resume bundle directory and imports one back
/// into the native store.
/// </summary>
public sealed class SessionRoamingService
{
    /// <summary>
    /// Collects a native session via <paramref name="reader"/> and writes a
    /// resume bundle (manifest with session, project, account and source
    /// machine metadata, session.json, messages.jsonl, plus a workspace
    /// snapshot) into <paramref name="bundleDirectory"/>.
    /// </summary>
    /// <param name="reader">The native session reader (injectable for tests).</param>
    /// <param name="sessionId">The native session to export.</param>
    /// <param name="bundleDirectory">The target bundle directory.</param>
    /// <param name="createdAtUnixMs">The bundle's creation time (unix ms).</param>
    /// <param name="ct">A token to observe while cancelling.</param>
    /// <returns>The captured workspace snapshot descriptor.</returns>
    /// <exception cref="InvalidOperationException">The session is unknown to the reader.</exception>
    public async Task<WorkspaceSnapshot> ExportAsync(
        IRoamingSessionReader reader,
        string sessionId,
        string bundleDirectory,
        long createdAtUnixMs,
        CancellationToken ct)
    {
        // The reader returns null for an unknown session, which becomes the documented
        // InvalidOperationException.
        var data = await reader.ReadAsync(sessionId, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"session '{sessionId}' not found for export");

        // Head is left unset here so that WriteAsync stamps the HEAD captured from the workspace.
        var manifest = new ResumeBundleManifest
        {
            SessionId = sessionId,
            ProjectId = data.ProjectId,
            ProjectTitle = data.ProjectTitle,
            AccountId = data.AccountId,
            SourceMachineId = data.SourceMachineId,
            CreatedAt = createdAtUnixMs,
        };

        return await ResumeBundleStore.WriteAsync(
            bundleDirectory, manifest, data.Session, data.Messages, data.WorkspaceCwd, ct)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Materializes a bundle's workspace snapshot into the workspace provided
    /// by <paramref name="writer"/> and then restores its session into the
    /// destination store via <paramref name="writer"/>.
    /// </summary>
    /// <param name="writer">The destination session writer (injectable for tests).</param>
    /// <param name="bundleDirectory">The bundle root.</param>
    /// <param name="ct">A token to observe while cancelling.</param>
    /// <returns>The newly adopted session id in the destination machine.</returns>
    public async Task<string> ImportAsync(
        IRoamingSessionWriter writer, string bundleDirectory, CancellationToken ct)
    {
        // ReadAsync throws on a missing manifest or session before the writer prepares any
        // workspace.
        var bundle = await ResumeBundleStore.ReadAsync(bundleDirectory, ct).ConfigureAwait(false);

        // The target workspace comes from the writer, keyed by the manifest's project id and
        // title, not from the source path.
        var workspaceCwd = await writer.EnsureWorkspaceAsync(
            bundle.Manifest.ProjectId, bundle.Manifest.ProjectTitle, ct).ConfigureAwait(false);

        // The snapshot is restored before the session is imported. If restoring fails, no session
        // is added to the destination store.
        await ResumeBundleStore.RestoreWorkspaceAsync(bundleDirectory, workspaceCwd, ct)
            .ConfigureAwait(false);

        // The returned id is whatever the writer assigns, not the manifest's SessionId.
        return await writer.ImportSessionAsync(
            bundle.Session, bundle.Messages, bundle.Manifest.ProjectId, ct).ConfigureAwait(false);
    }
}
