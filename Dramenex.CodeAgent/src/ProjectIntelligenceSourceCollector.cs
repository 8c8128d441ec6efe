using System.Security.Cryptography;
using System.Text;
using Dramenex.Contracts.ProjectIntelligence;

namespace Dramenex.CodeAgent;

/// <summary>Bounds of one source capture.</summary>
public sealed class ProjectIntelligenceSourceCollectorOptions
{
    public int MaxFiles { get; init; } = 256;
    public int MaxFileBytes { get; init; } = 131_072;
    public int MaxTotalBytes { get; init; } = 1_048_576;
}

/// <summary>
/// Lists and captures repository source files of a workspace for project intelligence: paths are
/// repository-relative with "/" separators; VCS metadata, dependency and build output, secrets and
/// binary files are excluded; every capture is bounded per file and in total.
/// </summary>
public static class ProjectIntelligenceSourceCollector
{
    private static readonly HashSet<string> ExcludedDirectories = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", "bin", "obj", "dist", "build", "target", "out", ".venv", "venv", "__pycache__", ".gradle", ".idea", ".vs", "vendor",
    };
    private static readonly HashSet<string> SecretNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".env", ".npmrc", ".pypirc", ".netrc", "id_rsa", "id_ed25519", "id_ecdsa", "credentials",
    };
    private static readonly HashSet<string> SecretExtensions = new(StringComparer.OrdinalIgnoreCase) { ".pem", ".key", ".pfx", ".p12", ".keystore", ".jks" };
    private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".ico", ".pdf", ".zip", ".gz", ".tgz", ".7z", ".jar", ".dll", ".exe", ".so", ".dylib",
        ".bin", ".wasm", ".class", ".o", ".a", ".lib", ".woff", ".woff2", ".ttf", ".otf", ".mp3", ".mp4", ".mov", ".sqlite", ".db",
    };

    /// <summary>Why a repository-relative path is never captured, or null when it may be.</summary>
    public static string? GetExclusionReason(string path)
    {
        var segments = path.Split('/');
        if (segments.Any(segment => segment.Equals(".git", StringComparison.OrdinalIgnoreCase) || segment.Equals(".hg", StringComparison.OrdinalIgnoreCase)))
            return "vcs-metadata";
        if (segments[..^1].Any(ExcludedDirectories.Contains))
            return "dependency-or-build-output";
        var name = segments[^1];
        var extension = Path.GetExtension(name);
        if (SecretNames.Contains(name) || name.StartsWith(".env.", StringComparison.OrdinalIgnoreCase) || SecretExtensions.Contains(extension))
            return "secret";
        return BinaryExtensions.Contains(extension) ? "binary" : null;
    }

    /// <summary>
    /// SHA-256 (lowercase hex) over the scope and the entries in the order given, each field
    /// written as its length, a colon and the text (null as "-1:").
    /// </summary>
    public static string ComputeSnapshotDigest(ProjectIntelligenceScope scope, IEnumerable<ProjectIntelligenceSourceFile> files)
    {
        var text = new StringBuilder();
        void Field(string? value) => text.Append(value is null ? "-1:" : $"{value.Length}:{value}");
        foreach (var value in new[] { scope.AccountId, scope.ProjectId, scope.RepositoryId, scope.SubprojectId, scope.Branch, scope.Environment, scope.Platform, scope.WorkspaceId })
            Field(value);
        foreach (var file in files)
        {
            Field(file.Path);
            Field(file.Status);
            Field(file.ExclusionReason);
            Field(file.ContentDigest);
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text.ToString())));
    }

    /// <summary>
    /// The capturable file paths under the root, in ordinal order, up to maxFiles paths and
    /// maxEntries directory entries examined; a cut-short or partly unreadable walk is not complete
    /// and names its gaps.
    /// </summary>
    public static ProjectIntelligenceSourceInventory Inventory(string root, int maxFiles, int maxEntries, CancellationToken cancellationToken)
    {
        var rootPath = Path.GetFullPath(root);
        if (!Directory.Exists(rootPath)) throw new DirectoryNotFoundException("The workspace root does not exist.");
        var paths = new List<string>();
        var gaps = new List<string>();
        int examined = 0, excluded = 0;
        var pending = new Queue<string>([rootPath]);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Dequeue();
            IEnumerable<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(directory).Order(StringComparer.Ordinal).ToArray(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                gaps.Add("unreadable:" + Relative(rootPath, directory));
                continue;
            }
            foreach (var entry in entries)
            {
                if (examined >= maxEntries) { gaps.Add("entry_limit"); return Result(); }
                examined++;
                var relative = Relative(rootPath, entry);
                var info = new FileInfo(entry);
                if (info.LinkTarget is not null) { excluded++; continue; }
                if (Directory.Exists(entry))
                {
                    if (GetExclusionReason(relative + "/x") is not null) excluded++;
                    else pending.Enqueue(entry);
                    continue;
                }
                if (GetExclusionReason(relative) is not null) { excluded++; continue; }
                if (paths.Count >= maxFiles) { gaps.Add("file_limit"); return Result(); }
                paths.Add(relative);
            }
        }
        return Result();

        ProjectIntelligenceSourceInventory Result() =>
            new(paths.Order(StringComparer.Ordinal).ToArray(), examined, excluded, gaps.Count == 0, gaps);
    }

    /// <summary>
    /// Captures the selected paths (normalized, repeats dropped, at most MaxFiles of them). Each
    /// entry is captured whole, truncated at the per-file or remaining total budget, excluded by
    /// the rules above (or as binary when it is not UTF-8 text), or unavailable when it cannot be
    /// read inside the root. A path that is not repository-relative throws ArgumentException.
    /// </summary>
    public static async Task<ProjectIntelligenceSourceSnapshot> CaptureAsync(
        string root,
        ProjectIntelligenceScope scope,
        IEnumerable<string> paths,
        ProjectIntelligenceSourceCollectorOptions options,
        CancellationToken cancellationToken)
    {
        var rootPath = Path.GetFullPath(root);
        var selected = paths.Select(Normalize).Distinct(StringComparer.Ordinal).ToArray();
        var selectionTruncated = selected.Length > options.MaxFiles;
        var files = new List<ProjectIntelligenceSourceFile>();
        var remaining = options.MaxTotalBytes;
        foreach (var path in selected.Take(options.MaxFiles))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (GetExclusionReason(path) is { } reason)
            {
                files.Add(new(path, ProjectIntelligenceSourceFileStatus.Excluded, reason, 0, 0, "", ""));
                continue;
            }
            var full = Path.GetFullPath(Path.Combine(rootPath, path));
            var info = new FileInfo(full);
            if (!full.StartsWith(rootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !info.Exists || info.LinkTarget is not null)
            {
                files.Add(new(path, ProjectIntelligenceSourceFileStatus.Unavailable, "", 0, 0, "", ""));
                continue;
            }
            byte[] bytes;
            var budget = Math.Max(0, Math.Min(options.MaxFileBytes, remaining));
            try
            {
                await using var stream = info.OpenRead();
                bytes = new byte[(int)Math.Min(budget, info.Length)];
                await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                files.Add(new(path, ProjectIntelligenceSourceFileStatus.Unavailable, "", 0, 0, "", ""));
                continue;
            }
            var truncated = info.Length > bytes.Length;
            var content = Decode(bytes, truncated);
            if (content is null)
            {
                files.Add(new(path, ProjectIntelligenceSourceFileStatus.Excluded, "binary", bytes.Length, 0, "", ""));
                continue;
            }
            var utf8 = Encoding.UTF8.GetByteCount(content);
            remaining -= utf8;
            files.Add(new(path, truncated ? ProjectIntelligenceSourceFileStatus.Truncated : ProjectIntelligenceSourceFileStatus.Captured, "",
                bytes.Length, utf8, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(content))), content));
        }
        var captured = files.Count(file => file.Status is ProjectIntelligenceSourceFileStatus.Captured or ProjectIntelligenceSourceFileStatus.Truncated);
        var truncatedCount = files.Count(file => file.Status == ProjectIntelligenceSourceFileStatus.Truncated);
        var coverage = new ProjectIntelligenceSourceCoverage(
            files.Count, captured,
            files.Count(file => file.Status == ProjectIntelligenceSourceFileStatus.Excluded),
            files.Count(file => file.Status == ProjectIntelligenceSourceFileStatus.Unavailable),
            truncatedCount,
            !selectionTruncated && captured == files.Count && truncatedCount == 0,
            selectionTruncated);
        return new(scope, files, ComputeSnapshotDigest(scope, files.OrderBy(file => file.Path, StringComparer.Ordinal)), coverage);
    }

    private static string Normalize(string path)
    {
        var normalized = (path ?? "").Trim().Replace('\\', '/');
        if (normalized.Length == 0 || normalized.StartsWith('/') || Path.IsPathRooted(normalized) ||
            normalized.Split('/').Any(part => part is "" or "." or ".."))
            throw new ArgumentException($"Source path '{path}' is not a repository-relative path.", nameof(path));
        return normalized;
    }

    /// <summary>UTF-8 text without NUL characters, or null; a cut-short last character of a truncated read is dropped.</summary>
    private static string? Decode(byte[] bytes, bool truncated)
    {
        try
        {
            var decoder = new UTF8Encoding(false, true).GetDecoder();
            var chars = new char[bytes.Length];
            decoder.Convert(bytes, 0, bytes.Length, chars, 0, chars.Length, flush: !truncated, out _, out var used, out _);
            var text = new string(chars, 0, used);
            return text.Contains('\0') ? null : text;
        }
        catch (DecoderFallbackException)
        {
            return null;
        }
    }

    private static string Relative(string root, string path) => Path.GetRelativePath(root, path).Replace('\\', '/');
}
