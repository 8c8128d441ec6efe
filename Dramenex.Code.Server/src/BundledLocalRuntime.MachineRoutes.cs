using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Dramenex.Auth;
using Microsoft.AspNetCore.StaticFiles;

namespace Dramenex.Code.Server;

/// <summary>
/// The machine browse, file, Git, search and terminal routes whose handlers stand in
/// BundledLocalDataStoreHolder (BundledLocalRuntime.MachineBrowse) and MachineRouteHandlers (BundledLocalRuntime.MachineFileHandlers/.GitAndPtyHandlers);
/// MapAccountAndMachineRoutes (BundledLocalRuntime.AccountAndMachineRoutes) hands them the host's directory and stores.
/// </summary>
internal static partial class BundledLocalRuntime
{
    // Live file watches and terminals, keyed by account and the daemon's id, and the short-lived
    // terminal input tickets, keyed by ticket value. They live as long as the host.
    private static readonly ConcurrentDictionary<(string AccountId, string WatchId), ActiveFileSystemWatch> FileSystemWatches = new();
    private static readonly ConcurrentDictionary<(string AccountId, string PtyId), ActiveDaemonPtySession> PtySessions = new();
    private static readonly ConcurrentDictionary<string, PendingPtyInputTicket> PtyInputTickets = new(StringComparer.Ordinal);

    // Git diff answers keep a null diff as an explicit null.
    private static readonly JsonSerializerOptions GitDiffJsonOptions = JsonOptions;

    private static readonly FileExtensionContentTypeProvider MachineFileContentTypes = new();

    private sealed partial class MachineRouteHandlers
    {
        public string homeDir = null!;

        public BundledLocalDataStore store = null!;

        public CellCoordinationStore coordinationStore = null!;
    }

    private sealed partial class BundledLocalDataStoreHolder
    {
        public string homeDir = null!;

        public BundledLocalDataStore store = null!;

        public CellCoordinationStore coordinationStore = null!;

        public ExecutionEnvironmentStore environmentStore = null!;
    }

    /// <summary>
    /// Text is valid UTF-8 without NUL bytes and goes back as text; anything else goes back as
    /// base64. The hash is over the raw bytes.
    /// </summary>
    private static MachineFileReadResult BuildMachineFileReadResult(string path, byte[] bytes, long? modifiedAt)
    {
        string? text = null;
        if (Array.IndexOf(bytes, (byte)0) < 0)
        {
            try { text = new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { }
        }
        var mimeType = MachineFileContentTypes.TryGetContentType(path, out var known) ? known
            : text is not null ? "text/plain" : "application/octet-stream";
        var kind = mimeType.StartsWith("image/", StringComparison.Ordinal) ? "image" : text is not null ? "text" : "binary";
        return new MachineFileReadResult(
            text ?? Convert.ToBase64String(bytes),
            text is not null ? "utf-8" : "base64",
            text is null,
            bytes.Length,
            modifiedAt ?? 0,
            "sha256:" + Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            mimeType,
            kind);
    }

    /// <summary>
    /// The diff target, resolved against the authorized directory, must stay under it and under
    /// the grant's allowed root.
    /// </summary>
    private static bool TryResolveGitDiffTarget(string root, string allowedRoot, string requestedPath, out string resolved)
    {
        resolved = "";
        if (!ExecutionTargetPathPolicy.TryResolveWithin(root, requestedPath, out var candidate)
            || !ExecutionTargetPathPolicy.TryResolveWithin(allowedRoot, candidate, out var confined))
            return false;
        resolved = confined;
        return true;
    }
}
