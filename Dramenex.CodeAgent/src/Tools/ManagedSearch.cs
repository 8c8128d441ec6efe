using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Managed-code (no <c>rg</c>/<c>grep</c> on PATH) fallbacks for
/// <see cref="GlobTool"/> and <see cref="GrepTool"/>, so the agent's search
/// still works where ripgrep isn't installed. Both fallbacks honor the obvious
/// workspace skip list (build output, VCS metadata, vendored dependencies)
/// instead of `.gitignore`.
/// </summary>
internal static class ManagedSearch
{
    /// <summary>
    /// Process-wide "rg isn't here" latch, set the first time the process
    /// fails with <see cref="System.ComponentModel.Win32Exception"/>. Once
    /// set, the tools don't bother spawning rg at all anymore — see
    /// <see cref="GlobTool"/>/<see cref="GrepTool"/>. <see cref="NoteRgAvailable"/>
    /// clears the latch if a later real spawn does succeed.
    /// </summary>
    private static int _rgState; // 0 = unknown, 1 = available, 2 = known missing

    /// <summary>
    /// States: 0 = unknown, 1 = available, 2 = missing. Only 2 makes callers skip rg.
    /// </summary>
    public static bool RgKnownMissing => Volatile.Read(ref _rgState) == 2;

    public static void NoteRgMissing() => Volatile.Write(ref _rgState, 2);

    /// <summary>
    /// Overwrites a "missing" latch, so a later successful spawn re-enables rg.
    /// </summary>
    public static void NoteRgAvailable() => Volatile.Write(ref _rgState, 1);

    /// <summary>
    /// Wider than ListDirTool's list: it adds .expo, out and .gradle.
    /// </summary>
    private static readonly HashSet<string> SkipDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "bin", "obj", "dist", ".next", ".venv", "__pycache__", ".turbo",
        ".expo", "out", ".gradle",
    };

    /// <summary>
    /// Used only by Grep. Files not listed here still face the size cap and the NUL-byte check.
    /// </summary>
    private static readonly HashSet<string> BinaryExt = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".webp", ".ico", ".pdf", ".zip", ".gz", ".tar",
        ".7z", ".dll", ".exe", ".so", ".dylib", ".class", ".jar", ".woff", ".woff2",
        ".ttf", ".eot", ".mp4", ".mov", ".mp3", ".wav", ".bin", ".node", ".wasm",
        ".lock", ".map", ".pdb",
    };

    /// <summary>
    /// 2 MB skips large/generated files (bundles, huge snapshots).
    /// </summary>
    private const long MaxContentFileBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Wall-clock cap on a single managed-fallback regex match.
    /// <see cref="CancellationToken"/> only interrupts between files, not in the
    /// middle of a still-running <see cref="Regex.IsMatch(string)"/> call. So a
    /// catastrophically-backtracking pattern (nested quantifiers, wildcard-equivalent
    /// groups) has to be cut off explicitly: a per-call match timeout throws
    /// <see cref="RegexMatchTimeoutException"/> and the loop bails cleanly.
    /// </summary>
    private static readonly TimeSpan RegexMatchTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Lazily walks files under <paramref name="root"/>, skipping
    /// <see cref="SkipDirs"/>.</summary>
    public static IEnumerable<string> EnumerateFiles(string root)
    {
        // An explicit stack instead of recursion. Files come out in walk order, unsorted, and are
        // yielded as found.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var dir = stack.Pop();
            string[] entries;
            try { entries = Directory.GetFileSystemEntries(dir); }
            catch { continue; /* unreadable — skip, don't fail the whole walk */ }

            foreach (var entry in entries)
            {
                if (Directory.Exists(entry))
                {
                    if (!SkipDirs.Contains(Path.GetFileName(entry))) stack.Push(entry);
                }
                else
                {
                    yield return entry;
                }
            }
        }
    }

    /// <summary>
    /// Converts a glob (<c>*</c>, <c>**</c>, <c>?</c>) to an anchored,
    /// case-insensitive regex. <c>**/</c> matches zero-or-more directories
    /// (so <c>**/*.cs</c> matches both <c>Foo.cs</c> and <c>a/b/Foo.cs</c>).
    /// <see cref="GlobFiles"/> prepends <c>**/</c> when the caller didn't
    /// write a <c>/</c>.
    /// </summary>
    public static Regex GlobToRegex(string glob)
    {
        var sb = new StringBuilder("^");
        for (var i = 0; i < glob.Length; i++)
        {
            var c = glob[i];
            switch (c)
            {
                case '*':
                    if (i + 1 < glob.Length && glob[i + 1] == '*')
                    {
                        sb.Append(".*");
                        i++; // consume second '*'
                        if (i + 1 < glob.Length && glob[i + 1] == '/') i++; // consume a following '/', too
                    }
                    else
                    {
                        sb.Append("[^/]*");
                    }
                    break;
                case '?': sb.Append("[^/]"); break;
                case '/': sb.Append('/'); break;
                // Everything else is literal, so '.', '[' and '{' have no glob meaning here.
                default: sb.Append(Regex.Escape(c.ToString())); break;
            }
        }
        sb.Append('$');
        return new Regex(sb.ToString(), RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Fallback for <see cref="GlobTool"/>. If <paramref name="pattern"/>
    /// contains a <c>/</c>, it's matched against the full path relative to the
    /// root (so <c>src/**/*.cs</c> works); otherwise against the filename
    /// alone (so <c>*.ts</c> works the way ripgrep -g behaves).
    /// </summary>
    public static string GlobFiles(string root, string pattern, int maxResults, CancellationToken ct)
    {
        var matchFullPath = pattern.Contains('/');
        var regex = GlobToRegex(matchFullPath ? pattern : "**/" + pattern);

        var matches = new List<(string rel, DateTime mtime)>();
        foreach (var file in EnumerateFiles(root))
        {
            ct.ThrowIfCancellationRequested();
            // Backslashes become '/' so patterns containing '/' also match Windows paths.
            var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
            var subject = matchFullPath ? rel : Path.GetFileName(file);
            if (!regex.IsMatch(subject)) continue;

            DateTime mtime;
            try { mtime = File.GetLastWriteTimeUtc(file); }
            catch { mtime = DateTime.MinValue; }
            matches.Add((rel, mtime));
        }

        if (matches.Count == 0) return $"(no files match '{pattern}')";

        var ranked = matches.OrderByDescending(m => m.mtime).Select(m => m.rel).ToList();
        var shown = string.Join('\n', ranked.Take(maxResults));
        if (ranked.Count > maxResults)
            shown += $"\n[{ranked.Count - maxResults} more match — narrow the pattern]";
        // The note is appended to every non-empty result so the model knows .gitignore was not
        // applied.
        return shown + "\n[note: rg not installed — used managed glob fallback (.gitignore not fully honoured)]";
    }

    /// <summary>
    /// Fallback for <see cref="GrepTool"/>. Mirrors ripgrep's output shape so
    /// the model sees the same markers either way: <c>path:line:content</c>
    /// for matches and <c>path-line-content</c> for context lines, grouped by
    /// <c>--</c> separators like <c>rg -C</c>. Skips binary files (extension
    /// heuristic + NUL-byte sniff + <see cref="MaxContentFileBytes"/> cap).
    /// </summary>
    public static string Grep(
        string root,
        string pattern,
        string? glob,
        bool ignoreCase,
        int context,
        bool filesWithMatches,
        int? maxCount,
        int maxOutputLines,
        CancellationToken ct)
    {
        Regex regex;
        // A bad pattern returns a message instead of throwing. The timeout applies to every
        // IsMatch call on this regex.
        try { regex = new Regex(pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None, RegexMatchTimeout); }
        catch (Exception ex) { return $"invalid regex '{pattern}': {ex.Message}"; }

        var globRegex = glob is null
            ? null
            : GlobToRegex(glob.Contains('/') ? glob : "**/" + glob);

        var matchedFiles = new List<string>();
        var lines = new List<string>();
        var truncated = false;

        foreach (var file in EnumerateFiles(root))
        {
            ct.ThrowIfCancellationRequested();
            var ext = Path.GetExtension(file);
            if (BinaryExt.Contains(ext)) continue;

            var rel = Path.GetRelativePath(root, file).Replace('\\', '/');
            // A glob passes if it matches either the relative path or the bare file name.
            if (globRegex is not null && !globRegex.IsMatch(rel) && !globRegex.IsMatch(Path.GetFileName(file)))
                continue;

            string content;
            try
            {
                var info = new FileInfo(file);
                // Size is checked before reading, so files over 2 MB are never loaded.
                if (info.Length > MaxContentFileBytes) continue;
                var bytes = File.ReadAllBytes(file);
                if (LooksBinary(bytes)) continue;
                // Invalid UTF-8 sequences are replaced rather than failing the file.
                content = Encoding.UTF8.GetString(bytes);
            }
            catch { continue; }

            // Split on '\n' only. A trailing '\r' is trimmed when each line is emitted.
            var srcLines = content.Split('\n');
            var fileHit = false;
            var matchesInFile = 0;

            for (var i = 0; i < srcLines.Length; i++)
            {
                bool isMatch;
                try { isMatch = regex.IsMatch(srcLines[i]); }
                catch (RegexMatchTimeoutException)
                {
                    // A timeout ends the whole search, not just this file, and returns no partial
                    // output.
                    return $"pattern '{pattern}' timed out on {rel}:{i + 1} (possible catastrophic backtracking) — narrow the pattern or simplify it.";
                }
                if (!isMatch) continue;
                fileHit = true;
                // For a files-only listing, the first hit in a file is enough.
                if (filesWithMatches) break;

                if (context > 0)
                {
                    for (var c = Math.Max(0, i - context); c < i; c++)
                        lines.Add($"{rel}-{c + 1}-{srcLines[c].TrimEnd('\r')}");
                    lines.Add($"{rel}:{i + 1}:{srcLines[i].TrimEnd('\r')}");
                    for (var c = i + 1; c <= Math.Min(srcLines.Length - 1, i + context); c++)
                        lines.Add($"{rel}-{c + 1}-{srcLines[c].TrimEnd('\r')}");
                    lines.Add("--");
                }
                else
                {
                    lines.Add($"{rel}:{i + 1}:{srcLines[i].TrimEnd('\r')}");
                }

                matchesInFile++;
                // Checked after a whole block was added, so the list can overshoot. The Take below
                // trims it.
                if (lines.Count >= maxOutputLines) { truncated = true; break; }
                // maxCount is per file. Null means no limit.
                if (matchesInFile >= (maxCount ?? int.MaxValue)) break;
            }

            if (fileHit) matchedFiles.Add(rel);
            if (truncated) break;
        }

        var marker = "\n[note: rg not installed — used managed search fallback]";

        if (filesWithMatches)
            return (matchedFiles.Count == 0 ? "(no matches)" : string.Join('\n', matchedFiles)) + marker;

        if (lines.Count == 0) return "(no matches)" + marker;

        var output = string.Join('\n', lines.Take(maxOutputLines));
        if (truncated)
            output += $"\n[… output capped at {maxOutputLines} lines — narrow with `glob`, `path`, or a more specific pattern]";
        return output + marker;
    }

    private static bool LooksBinary(byte[] bytes)
    {
        // Only the first 8000 bytes are scanned for a NUL.
        var limit = Math.Min(bytes.Length, 8000);
        for (var i = 0; i < limit; i++)
            if (bytes[i] == 0) return true;
        return false;
    }
}
