/*
 * Declares the record shapes for the runtime's directory creation, directory tree, file read, file
 * write and file watch requests, plus the result of a file read. The records hold only data; all
 * behaviour lives in other parts of the partial class.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed record ExecutionEnvironmentControlContextBody(string Root);

    private sealed record CreateDirectoryBody(
        string ParentPath,
        string Name,
        string? SessionId
    );

    /// <summary>
    /// MaxDepth and MaxEntries are nullable, so a caller may leave either limit unset.
    /// </summary>
    private sealed record GetDirectoryTreeBody(
        string Path,
        int? MaxDepth,
        int? MaxEntries,
        string? SessionId
    );

    private sealed record ReadFileBody(string Path, string? SessionId);

    /// <summary>
    /// Encoding, ExpectedHash and SessionId are nullable and may be omitted.
    /// </summary>
    private sealed record WriteFileBody(
        string Path,
        string Content,
        string? Encoding,
        string? ExpectedHash,
        string? SessionId
    );

    /// <summary>
    /// Unlike the private request records, this result is internal, so it is visible outside this
    /// class.
    /// </summary>
    internal sealed record MachineFileReadResult(
        string Content,
        string Encoding,
        bool IsBinary,
        int Size,
        long ModifiedAt,
        string Hash,
        string MimeType,
        string Kind
    );

    private sealed record FileWatchBody(
        string Path,
        bool? Recursive,
        int? MaxDepth,
        string? SessionId
    );

    private sealed partial record FileUnwatchBody(string WatchId);
}
