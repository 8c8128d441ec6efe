using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Roaming;

/// <summary>
/// Reads and writes a resume bundle on disk:
/// <c>manifest.json</c>, <c>session.json</c>, <c>messages.jsonl</c> and the
/// <c>snapshot/</c> workspace directory, all inside one self-contained,
/// transferable folder.
/// </summary>
public static class ResumeBundleStore
{
    private const string ManifestName = "manifest.json";

    private const string SessionName = "session.json";

    private const string MessagesName = "messages.jsonl";

    private const string SnapshotDirName = "snapshot";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>Compact JSON for message lines (one message per JSONL row).</summary>
    private static readonly JsonSerializerOptions CompactJson = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Creates the bundle directory and writes the manifest, session, messages
    /// and the captured workspace snapshot. When the manifest carries no
    /// <see cref="ResumeBundleManifest.Head"/>, the captured HEAD is stamped
    /// into it.
    /// </summary>
    /// <param name="bundleDirectory">The bundle root to create.</param>
    /// <param name="manifest">The bundle manifest (its Head is filled from the snapshot when unset).</param>
    /// <param name="session">The full native session snapshot.</param>
    /// <param name="messages">The session's messages, in order.</param>
    /// <param name="workspaceCwd">The source workspace to capture.</param>
    /// <param name="ct">A token to observe while cancelling.</param>
    /// <returns>The captured workspace snapshot descriptor.</returns>
    public static async Task<WorkspaceSnapshot> WriteAsync(
        string bundleDirectory,
        ResumeBundleManifest manifest,
        ResumeBundleSession session,
        IReadOnlyList<ResumeBundleMessage> messages,
        string workspaceCwd,
        CancellationToken ct)
    {
        // The bundle root has to exist before the snapshot is captured into its subfolder and
        // before the three JSON files are written beside it.
        Directory.CreateDirectory(bundleDirectory);

        // The snapshot is captured before the manifest is written, so its HEAD is known when the
        // manifest is stamped.
        var snapshot = await WorkspaceSnapshotter
            .CaptureAsync(workspaceCwd, Path.Combine(bundleDirectory, SnapshotDirName), ct)
            .ConfigureAwait(false);

        // Stamp HEAD into the stored manifest metadata at write time.
        var capturedManifest = manifest with { Head = manifest.Head ?? snapshot.Head };
        // A Head already set by the caller wins; the captured HEAD only fills a null Head.
        await File.WriteAllTextAsync(
            Path.Combine(bundleDirectory, ManifestName),
            JsonSerializer.Serialize(capturedManifest, Json),
            ct).ConfigureAwait(false);

        await File.WriteAllTextAsync(
            Path.Combine(bundleDirectory, SessionName),
            JsonSerializer.Serialize(session, Json),
            ct).ConfigureAwait(false);

        await WriteMessagesAsync(
            Path.Combine(bundleDirectory, MessagesName),
            messages,
            ct).ConfigureAwait(false);

        return snapshot;
    }

    /// <summary>
    /// Reads a bundle's manifest, session and messages — but not its snapshot
    /// directory.
    /// </summary>
    /// <param name="bundleDirectory">The bundle root to read.</param>
    /// <param name="ct">A token to observe while cancelling.</param>
    /// <returns>The loaded bundle.</returns>
    public static async Task<ResumeBundle> ReadAsync(string bundleDirectory, CancellationToken ct)
    {
        // The manifest and session are required. A missing file, or one holding the JSON literal
        // null, both end here as the same "missing" error.
        var manifest = await ReadJsonAsync<ResumeBundleManifest>(
            Path.Combine(bundleDirectory, ManifestName), ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"resume bundle is missing {ManifestName}");

        var session = await ReadJsonAsync<ResumeBundleSession>(
            Path.Combine(bundleDirectory, SessionName), ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                $"resume bundle is missing {SessionName}");

        // Messages are optional: a bundle without messages.jsonl loads with an empty message list,
        // not an error.
        var messages = await ReadMessagesAsync(
            Path.Combine(bundleDirectory, MessagesName), ct).ConfigureAwait(false);

        return new ResumeBundle
        {
            Manifest = manifest,
            Session = session,
            Messages = messages,
            BundleDirectory = bundleDirectory,
        };
    }

    /// <summary>
    /// Restores the workspace snapshot of a bundle into
    /// <paramref name="targetCwd"/>.
    /// </summary>
    /// <param name="bundleDirectory">The bundle root.</param>
    /// <param name="targetCwd">The target workspace.</param>
    /// <param name="ct">A token to observe while cancelling.</param>
    /// <returns>A task that completes when the snapshot has been applied.</returns>
    public static async Task RestoreWorkspaceAsync(
        string bundleDirectory, string targetCwd, CancellationToken ct)
    {
        var snapshotDir = Path.Combine(bundleDirectory, SnapshotDirName);
        // Metadata is checked before anything is restored, so a bundle without a readable snapshot
        // fails before the target workspace is touched.
        var snapshot = await WorkspaceSnapshotter.ReadMetadataAsync(snapshotDir, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException(
                "resume bundle is missing its snapshot");

        await WorkspaceSnapshotter.RestoreAsync(targetCwd, snapshotDir, snapshot, ct).ConfigureAwait(false);
    }

    private static async Task WriteMessagesAsync(
        string path,
        IReadOnlyList<ResumeBundleMessage> messages,
        CancellationToken ct)
    {
        // Each message is serialized without indentation so that it stays on one line. Every row
        // ends in '\n', including the last. An empty list writes an empty file.
        var builder = new StringBuilder();
        foreach (var message in messages)
        {
            builder.Append(JsonSerializer.Serialize(message, CompactJson));
            builder.Append('\n');
        }

        await File.WriteAllTextAsync(path, builder.ToString(), ct).ConfigureAwait(false);
    }

    private static async Task<IReadOnlyList<ResumeBundleMessage>> ReadMessagesAsync(
        string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return Array.Empty<ResumeBundleMessage>();
        }

        var messages = new List<ResumeBundleMessage>();
        foreach (var line in await File.ReadAllLinesAsync(path, ct).ConfigureAwait(false))
        {
            // Blank lines are skipped, so the trailing newline written after the last row yields
            // no entry.
            if (string.IsNullOrWhiteSpace(line))
            {
                continue;
            }

            // Indentation only affects writing, so the indented options parse these compact lines
            // just as well. A row holding null is dropped.
            var message = JsonSerializer.Deserialize<ResumeBundleMessage>(line, Json);
            if (message is not null)
            {
                messages.Add(message);
            }
        }

        return messages;
    }

    /// <summary>
    /// A missing file yields default (null) instead of throwing, leaving each caller to decide
    /// whether the file is required.
    /// </summary>
    private static async Task<T?> ReadJsonAsync<T>(string path, CancellationToken ct)
    {
        if (!File.Exists(path))
        {
            return default;
        }

        // The stream is disposed only after the async deserialization finishes.
        await using var stream = File.OpenRead(path);
        return await JsonSerializer.DeserializeAsync<T>(stream, Json, ct).ConfigureAwait(false);
    }
}
