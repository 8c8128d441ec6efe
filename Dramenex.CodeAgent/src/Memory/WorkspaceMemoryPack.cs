using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Reads and writes the typed memory pack rooted at a <see cref="WorkspaceMemoryRoot"/>.
/// </summary>
/// <remarks>
/// Three responsibilities live here: (1) auto-load the methodology sections into the agent's
/// system context (<see cref="BuildSystemContext"/>); (2) drive the <c>/memory</c> doctor command
/// (<see cref="ReadStatus"/>); and (3) append to <c>decisions.md</c> for <c>/v save</c>.
/// This class only owns the markdown surface.
/// </remarks>
public sealed class WorkspaceMemoryPack
{
    /// <summary>
    /// Both budgets are compared against string and StringBuilder lengths, so they count UTF-16
    /// characters: 16 * 1024 = 16384 for the whole brief and 6 * 1024 = 6144 per section.
    /// </summary>
    public const int DefaultMaxContextBytes = 16 * 1024;
    public const int DefaultMaxSectionBytes = 6 * 1024;

    public static readonly Regex SlugPattern = new(
        // Start with alphanumeric, 1..63 chars total, allowed internal symbols are <c>_ - .</c>.
        // Path separators and directory traversal are rejected so the slug stays safely under
        // the typed subdirectories.
        @"^[A-Za-z0-9][A-Za-z0-9_\-\.]{0,62}$",
        RegexOptions.Compiled);

    private readonly WorkspaceMemoryRoot _root;
    private readonly WorkspaceEnvironmentStore _env;

    public WorkspaceMemoryPack(WorkspaceMemoryRoot root)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        // The environment store shares this root, so variable resolution and reference checks read
        // the same pack the markdown comes from.
        _env = new WorkspaceEnvironmentStore(root);
    }

    public WorkspaceMemoryRoot Root => _root;

    /// <summary>Environment catalog owned by this pack (values, files, scripts).</summary>
    public WorkspaceEnvironmentStore Environment => _env;

    /// <summary>
    /// Take a read-only snapshot of every recognised memory item. Used by the <c>/memory</c>
    /// doctor. Counts <see cref="MemoryItemState.Missing"/>, <see cref="MemoryItemState.Empty"/>,
    /// <see cref="MemoryItemState.Present"/> separately because the agent's effectiveness depends
    /// on the difference between "never written" and "wrote then deliberately cleared".
    /// </summary>
    /// <param name="declaredSections">
    /// Manifest-declared section list. When empty, the required sections plus every non-empty
    /// markdown file under <c>memory/</c> are reported. When non-empty, only the declared slugs
    /// are reported.
    /// </param>
    public MemoryPackStatus ReadStatus(IReadOnlyList<DeclaredMemorySection>? declaredSections = null)
    {
        var sections = new List<(string slug, string title, bool required)>();
        // A declared list replaces discovery entirely. An empty list behaves like null and falls
        // through to the on-disk scan.
        if (declaredSections is { Count: > 0 })
        {
            sections.AddRange(declaredSections
                .Select(d =>
                {
                    // A known slug keeps its layout title. An unknown one gets a prettified slug.
                    var known = MemoryPackLayout.TryGetSection(d.Slug);
                    var title = known?.Title ?? PrettifySlug(d.Slug);
                    return (slug: d.Slug, title, required: d.Required);
                }));
        }
        else
        {
            // No manifest declaration: fall back to every non-empty on-disk markdown file as a section.
            // Required sections (project/repo/commands) are always reported even when the file
            // is missing — that's the visible "this memory is incomplete" signal.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var section in MemoryPackLayout.Sections)
            {
                var (state, _, _, _) = ReadFile(_root.MemoryFile(section.Slug));
                // Optional canonical sections that are Missing or whitespace-only are dropped
                // here. Required ones stay, so the doctor can still show them as Missing or Empty.
                if (section.Required || state == MemoryItemState.Present)
                {
                    sections.Add((section.Slug, section.Title, section.Required));
                    seen.Add(section.Slug);
                }
            }
            foreach (var path in EnumerateMemoryMarkdownPaths())
            {
                var slug = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrWhiteSpace(slug)) continue;
                // A canonical file is also found by the directory scan, and seen stops it from
                // being listed twice. The comparison ignores case, matching the directory
                // ordering.
                if (seen.Contains(slug)) continue;
                // Files whose name fails SlugPattern, such as names with spaces, are never
                // reported.
                if (!SlugPattern.IsMatch(slug)) continue;
                var (state, _, _, _) = ReadFile(path);
                if (state != MemoryItemState.Present) continue;
                sections.Add((slug, PrettifySlug(slug), required: false));
                seen.Add(slug);
            }
        }

        var sectionStatuses = sections
            .Select(section =>
            {
                // A Missing file gives null content and no references. An Empty file is still
                // scanned.
                var (state, length, modified, content) = ReadFile(_root.MemoryFile(section.slug));
                var refs = content is null
                    ? Array.Empty<string>()
                    : _env.FindMissingReferences(content).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
                return new MemorySectionStatus(
                    section.slug, section.title, section.required, state, length, modified, refs);
            })
            .ToArray();

        var agents = EnumerateMarkdown(_root.AgentsDir);
        var workflows = EnumerateFiles(_root.WorkflowsDir, "*.yaml");
        var teams = EnumerateFiles(_root.TeamsDir, "*.yaml");
        var skills = EnumerateMarkdown(_root.SkillsDir);
        // values.json is reported by state only. Its content is never scanned for references.
        var (valuesState, valuesLen, valuesMod, _) = ReadFile(_env.ValuesFilePath);
        var values = new MemoryItemStatus(
            "values", "values.json", valuesState, valuesLen, valuesMod,
            Array.Empty<string>());

        // One sorted, case-insensitive set merges tokens from every item, so a token missing in
        // several files is listed once.
        var unresolved = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in sectionStatuses)
            foreach (var token in section.UnresolvedReferences) unresolved.Add(token);
        foreach (var a in agents)
            foreach (var token in a.UnresolvedReferences) unresolved.Add(token);
        foreach (var w in workflows)
            foreach (var token in w.UnresolvedReferences) unresolved.Add(token);
        foreach (var t in teams)
            foreach (var token in t.UnresolvedReferences) unresolved.Add(token);
        foreach (var s in skills)
            foreach (var token in s.UnresolvedReferences) unresolved.Add(token);

        return new MemoryPackStatus(
            Root: _root.Root,
            RootKind: _root.Kind,
            RootRawValue: _root.RawValue,
            RootWritable: _root.IsWritable,
            Sections: sectionStatuses,
            Agents: agents,
            Workflows: workflows,
            Teams: teams,
            Skills: skills,
            EnvironmentFile: values,
            UnresolvedReferences: unresolved.ToArray());
    }

    /// <summary>
    /// Render the auto-load context block. Concatenates the required sections (plus any
    /// non-empty optional sections) with H2 headers preserved so the model can reference a
    /// section by title. Truncates at <paramref name="maxBytes"/> total or
    /// <see cref="DefaultMaxSectionBytes"/> per section, whichever trips first.
    /// </summary>
    public string BuildSystemContext(int maxBytes = DefaultMaxContextBytes)
    {
        // Emit the canonical sections (project/repo/commands) first so the model sees a
        // familiar shape, then every other markdown the user has written under memory/.
        var sb = new StringBuilder();
        sb.AppendLine("# Project brief");
        sb.AppendLine();
        // The header lines count toward maxBytes, so a small budget leaves less room for sections.
        sb.AppendLine($"Loaded from `{_root.Root}` ({DescribeKind(_root.Kind)}).");
        sb.AppendLine("Treat these sections as authoritative context for the project.");
        sb.AppendLine("Sections marked truncated have more content on disk; use `mcp__lanvedor-mcp-memory__searchRepo` if you need it.");
        sb.AppendLine();

        var anyContent = false;
        var emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var section in MemoryPackLayout.Sections)
        {
            // emitted records each canonical slug even when its file was missing or blank. That
            // keeps the directory scan below from picking it up again under a prettified title.
            if (!TryAppendSection(sb, section.Slug, section.Title, maxBytes, ref anyContent)) break;
            emitted.Add(section.Slug);
        }

        // TryAppendSection returns false only once the builder is at or past maxBytes, so this
        // skips the scan exactly when the canonical loop stopped early.
        if (sb.Length < maxBytes)
        {
            foreach (var path in EnumerateMemoryMarkdownPaths())
            {
                var slug = Path.GetFileNameWithoutExtension(path);
                if (string.IsNullOrWhiteSpace(slug)) continue;
                if (emitted.Contains(slug)) continue;
                if (!SlugPattern.IsMatch(slug)) continue;
                if (!TryAppendSection(sb, slug, PrettifySlug(slug), maxBytes, ref anyContent)) break;
            }
        }

        // The header is never returned on its own: without at least one non-blank section the
        // brief is empty.
        if (!anyContent) return string.Empty;
        return sb.ToString().TrimEnd();
    }

    /// <summary>Create the memory pack skeleton if it does not exist yet.</summary>
    public bool EnsureSkeleton()
    {
        // Existing files are never overwritten. A failure partway through can leave some seeded
        // files in place and still return false.
        if (!_root.EnsureDirectories()) return false;
        // Body should be empty for required sections — the model is supposed to fill them after
        // its first <c>writeMemory</c>. We seed empty files so the path arguments the model
        // learns from system-context point at real, writable locations.
        foreach (var section in MemoryPackLayout.RequiredSections)
        {
            var path = _root.MemoryFile(section.Slug);
            try
            {
                if (!File.Exists(path)) File.WriteAllText(path, string.Empty);
            }
            catch
            {
                return false;
            }
        }
        if (!File.Exists(_env.ValuesFilePath))
        {
            // Seeds an empty JSON object so the values file parses from the first read.
            try { File.WriteAllText(_env.ValuesFilePath, "{}" + System.Environment.NewLine); }
            catch { return false; }
        }
        return true;
    }

    private bool TryAppendSection(StringBuilder sb, string slug, string title, int maxBytes, ref bool anyContent)
    {
        var path = _root.MemoryFile(slug);
        // Returning true means "keep going": missing, unreadable and blank files are skipped
        // without ending the brief.
        if (!File.Exists(path)) return true;

        string raw;
        try { raw = File.ReadAllText(path); }
        catch { return true; }
        if (string.IsNullOrWhiteSpace(raw)) return true;

        // Resolve {{variables}} before the agent ever sees them so the brief stays valid even
        // when the project can't write memory (no path, no shell). Unknown tokens stay put —
        // showing the raw `{{name}}` is more useful than silently swallowing it.
        var resolved = _env.Resolve(raw).Trim();
        // A file whose variables resolve to only whitespace also counts as no content and leaves
        // anyContent unchanged.
        if (resolved.Length == 0) return true;

        anyContent = true;
        var truncatedSection = false;
        if (resolved.Length > DefaultMaxSectionBytes)
        {
            // The cut falls at a fixed character index, not at a line boundary.
            resolved = resolved[..DefaultMaxSectionBytes];
            truncatedSection = true;
        }

        sb.AppendLine($"## {title}");
        sb.AppendLine();
        sb.AppendLine(resolved);
        if (truncatedSection)
        {
            sb.AppendLine();
            sb.AppendLine("_... (truncated, fetch via mcp__lanvedor-mcp-memory__searchRepo)_");
        }
        sb.AppendLine();

        // The budget is checked only after appending, so the brief can overshoot maxBytes by up to
        // one section. Example: at 15000 characters, a full 6144-character section lifts it past
        // 21000 before the stop note is written.
        if (sb.Length >= maxBytes)
        {
            sb.AppendLine("_... (project brief truncated to fit context budget)_");
            return false;
        }
        return true;
    }

    /// <summary>
    /// Yield every <c>*.md</c> file directly under <c>memory/</c> in case-insensitive alpha
    /// order. The slug is <c>Path.GetFileNameWithoutExtension</c>. When the directory cannot be
    /// listed nothing is yielded — auto-load is best-effort.
    /// </summary>
    private IEnumerable<string> EnumerateMemoryMarkdownPaths()
    {
        // This is a lazy iterator: the existence check and the listing run on first enumeration,
        // not when the method is called.
        if (!Directory.Exists(_root.MemoryDir)) yield break;
        string[] paths;
        try { paths = Directory.GetFiles(_root.MemoryDir, "*.md", SearchOption.TopDirectoryOnly); }
        catch { yield break; }

        // Sorting by name keeps brief order and doctor order stable across file systems that list
        // files in different orders.
        foreach (var path in paths.OrderBy(p => Path.GetFileNameWithoutExtension(p), StringComparer.OrdinalIgnoreCase))
        {
            yield return path;
        }
    }

    /// <summary>
    /// Append a timestamped entry to <c>memory/decisions.md</c>. Creates the file (with a tiny
    /// header) if it does not yet exist. Used by <c>/v save</c> to record judgement calls.
    /// </summary>
    public async Task<long> AppendDecisionAsync(string entry, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(entry);

        if (!_root.EnsureDirectories())
        {
            throw new IOException($"Cannot create memory pack root at '{_root.Root}'.");
        }

        var path = _root.MemoryFile("decisions");
        // UtcNow carries a zero offset, so K always renders "+00:00".
        var stamp = DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ssK");
        var body = entry.Trim();
        var block = $"## {stamp}{System.Environment.NewLine}{System.Environment.NewLine}{body}{System.Environment.NewLine}{System.Environment.NewLine}";
        // The "# Decisions" header is written only when the file is created. Later entries are
        // appended after whatever the file already holds.
        if (!File.Exists(path))
        {
            await File.WriteAllTextAsync(path, "# Decisions" + System.Environment.NewLine + System.Environment.NewLine + block, ct)
                .ConfigureAwait(false);
        }
        else
        {
            await File.AppendAllTextAsync(path, block, ct).ConfigureAwait(false);
        }

        // Returns the file size in bytes after the write, not the size of the entry.
        return new FileInfo(path).Length;
    }

    /// <summary>List every <c>*.md</c> file directly under <paramref name="directory"/>. Empty when missing.</summary>
    private IReadOnlyList<MemoryItemStatus> EnumerateMarkdown(string directory)
        => EnumerateFiles(directory, "*.md");

    private IReadOnlyList<MemoryItemStatus> EnumerateFiles(string directory, string pattern)
    {
        if (!Directory.Exists(directory)) return Array.Empty<MemoryItemStatus>();
        try
        {
            // ToArray runs inside the try, so listing errors raised during lazy enumeration are
            // caught and produce an empty list.
            return Directory.EnumerateFiles(directory, pattern, SearchOption.TopDirectoryOnly)
                .Select(path =>
                {
                    var slug = Path.GetFileNameWithoutExtension(path);
                    var fileName = Path.GetFileName(path);
                    var (state, length, modified, content) = ReadFile(path);
                    var references = content is null
                        ? Array.Empty<string>()
                        : _env.FindMissingReferences(content).OrderBy(s => s, StringComparer.OrdinalIgnoreCase).ToArray();
                    return new MemoryItemStatus(slug, fileName, state, length, modified, references);
                })
                .OrderBy(item => item.Slug, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
        catch (Exception)
        {
            return Array.Empty<MemoryItemStatus>();
        }
    }

    private static (MemoryItemState state, long length, DateTimeOffset? modified, string? content) ReadFile(string path)
    {
        if (!File.Exists(path)) return (MemoryItemState.Missing, 0, null, null);
        try
        {
            var info = new FileInfo(path);
            // Length is bytes on disk, while state depends on content. A file holding only spaces
            // has nonzero length yet reports Empty.
            var content = File.ReadAllText(path);
            var state = string.IsNullOrWhiteSpace(content) ? MemoryItemState.Empty : MemoryItemState.Present;
            return (state, info.Length, info.LastWriteTimeUtc, content);
        }
        catch (Exception)
        {
            // Read failures are reported as Missing, so the doctor cannot tell an unreadable file
            // from an absent one.
            return (MemoryItemState.Missing, 0, null, null);
        }
    }

    /// <summary>
    /// Any other kind prints its enum name.
    /// </summary>
    private static string DescribeKind(WorkspaceMemoryRootKind kind) => kind switch
    {
        WorkspaceMemoryRootKind.RepoDefault => "default: repo .dramenex",
        WorkspaceMemoryRootKind.UserFallback => "fallback: user dramenex home",
        WorkspaceMemoryRootKind.RepoOverride => "override: repo .dramenex",
        WorkspaceMemoryRootKind.UserOverride => "override: user dramenex home",
        WorkspaceMemoryRootKind.UserPath => "override: explicit path",
        WorkspaceMemoryRootKind.ProjectShared => "shared: project memory root",
        _ => kind.ToString(),
    };

    /// <summary>
    /// Convert <c>"release-workflow"</c> to <c>"Release workflow"</c> for fallback section titles.
    /// </summary>
    private static string PrettifySlug(string slug)
    {
        if (string.IsNullOrWhiteSpace(slug)) return slug;
        var withSpaces = slug.Replace('-', ' ').Replace('_', ' ');
        // Only the first character changes case: "api_keys" becomes "Api keys" and "API-notes"
        // becomes "API notes".
        return char.ToUpperInvariant(withSpaces[0]) + withSpaces[1..];
    }
}
