namespace Dramenex.CodeAgent.Memory;

using System;
using System.IO;
using System.Text;

/// <summary>
/// Resolved-on-disk root for the workspace memory pack. Always points at a directory; never null.
/// </summary>
/// <remarks>
/// The pack lives at <c>&lt;root&gt;/memory/&lt;slug&gt;.md</c>; teams/workflows/agents live alongside
/// the same root. When no explicit value is provided, we fall back to a writable repo
/// <c>.dramenex/</c>, and otherwise to the user-scoped home root so pure chat sessions still have
/// durable memory.
/// </remarks>
public sealed class WorkspaceMemoryRoot
{
    /// <summary>
    /// Instances come only from Resolve through BuildResult, so Root is always a full path.
    /// </summary>
    private WorkspaceMemoryRoot(string root, WorkspaceMemoryRootKind kind, string raw, bool writable)
    {
        Root = root;
        Kind = kind;
        RawValue = raw;
        IsWritable = writable;
    }

    public string Root { get; }

    public WorkspaceMemoryRootKind Kind { get; }

    /// <summary>
    /// Holds the trimmed input that chose the root, or null when none was given.
    /// </summary>
    public string RawValue { get; }

    /// <summary>True when we were able to confirm the root is writable at resolution time.</summary>
    public bool IsWritable { get; }

    public string MemoryDir => Path.Combine(Root, "memory");

    /// <summary>Directory holding the environment catalog under <c>memory/</c>.</summary>
    public string EnvironmentDir => Path.Combine(MemoryDir, "environment");

    public string AgentsDir => Path.Combine(Root, "agents");

    public string WorkflowsDir => Path.Combine(Root, "workflows");

    public string TeamsDir => Path.Combine(Root, "teams");

    public string SkillsDir => Path.Combine(Root, "skills");

    public string MemoryFile(string slug) => Path.Combine(MemoryDir, slug + ".md");

    public string AgentFile(string slug) => Path.Combine(AgentsDir, slug + ".md");

    public string WorkflowFile(string slug) => Path.Combine(WorkflowsDir, slug + ".yaml");

    public string TeamFile(string slug) => Path.Combine(TeamsDir, slug + ".yaml");

    public string SkillFile(string slug) => Path.Combine(SkillsDir, slug + ".md");

    /// <summary>
    /// Resolve the effective memory root given user input, repo location, and the user-scoped Dramenex
    /// home from <see cref="UserSandboxBootstrap.DefaultUserSandboxHome"/>.
    /// </summary>
    /// <param name="workspaceId">Stable workspace identifier; used to namespace user-scoped fallback.</param>
    /// <param name="cwd">Repository (or current) working directory. <c>null</c> for user-only worktrees.</param>
    /// <param name="memoryRoot">Raw <c>--memory</c> CLI value (or repo override). <c>null</c> keeps default.</param>
    /// <param name="dramenexHomeDir">User-scoped Dramenex root from <see cref="UserSandboxBootstrap.DefaultUserSandboxHome"/>.</param>
    public static WorkspaceMemoryRoot Resolve(
        string workspaceId,
        string? cwd,
        string? memoryRoot,
        string dramenexHomeDir)
    {
        ArgumentException.ThrowIfNullOrEmpty(workspaceId);
        ArgumentException.ThrowIfNullOrEmpty(dramenexHomeDir);

        // Blank input counts as no input. Checks run in this order: "project:", "user", absolute
        // paths, "repo", then the writable-repo default. A relative value matching none of these
        // ends in the default branch.
        var trimmed = string.IsNullOrWhiteSpace(memoryRoot) ? null : memoryRoot.Trim();

        // "project:<slug>" → $DRAMENEX_HOME/projects/<slug>. Bypasses the per-workspace user
        // sandbox so two checkouts of the same project end up reading / writing the same
        // memory pack. The slug is sanitised the same way workspace ids are.
        if (trimmed is not null && trimmed.StartsWith("project:", StringComparison.OrdinalIgnoreCase))
        {
            var slug = trimmed.Substring("project:".Length);
            // "project:" with a blank slug falls through. It is neither absolute nor a keyword, so
            // it resolves like no input but keeps its raw value.
            if (!string.IsNullOrWhiteSpace(slug))
            {
                var projectRoot = Path.Combine(dramenexHomeDir, "projects", SanitizeWorkspaceId(slug));
                return BuildResult(projectRoot, WorkspaceMemoryRootKind.ProjectShared, trimmed);
            }
        }

        // "user" → $DRAMENEX_HOME/workspaces/<id> explicitly. The keyword stays useful for
        // tools / scripts that want to opt into the same workspace pack from any cwd.
        if (string.Equals(trimmed, "user", StringComparison.OrdinalIgnoreCase))
        {
            return BuildResult(UserScopedRoot(workspaceId, dramenexHomeDir), WorkspaceMemoryRootKind.UserOverride, trimmed);
        }

        // For example, "~/notes" expands under the user profile, and "C:\mem" counts as absolute
        // through the drive-letter check.
        if (trimmed is not null && IsAbsolute(trimmed))
        {
            var expanded = ExpandUserPath(trimmed);
            return BuildResult(expanded, WorkspaceMemoryRootKind.UserPath, trimmed);
        }

        // The repo target is <cwd>/.dramenex; without a cwd there is no repo to use.
        var implicitRepo = !string.IsNullOrWhiteSpace(cwd)
            ? Path.Combine(Path.GetFullPath(cwd), ".dramenex")
            : null;

        if (string.Equals(trimmed, "repo", StringComparison.OrdinalIgnoreCase))
        {
            // Without a cwd, "repo" has no repository to point at. It resolves to the user-scoped
            // root and is recorded as UserFallback.
            if (implicitRepo is null)
            {
                return BuildResult(UserScopedRoot(workspaceId, dramenexHomeDir), WorkspaceMemoryRootKind.UserFallback, trimmed);
            }
            return BuildResult(implicitRepo, WorkspaceMemoryRootKind.RepoOverride, trimmed);
        }

        // Probes the cwd rather than .dramenex itself, and creates nothing. A read-only checkout
        // falls through to the user root.
        if (implicitRepo is not null
            && IsDirectoryWritable(Path.GetDirectoryName(implicitRepo) ?? implicitRepo))
        {
            return BuildResult(implicitRepo, WorkspaceMemoryRootKind.RepoDefault, trimmed);
        }

        // No working directory, or the repo is read-only: fall back to a per-workspace user workspace
        // under the user-scoped Dramenex root.
        return BuildResult(UserScopedRoot(workspaceId, dramenexHomeDir), WorkspaceMemoryRootKind.UserFallback, trimmed);
    }

    /// <summary>
    /// Expand a leading <c>~</c> and turn the literal POSIX home path into the OS equivalent so
    /// users can pass the same shell convention on every platform. Kept defensive: only handles
    /// <c>~</c> at the start, avoids replacing inside the path.
    /// </summary>
    public static string ExpandUserPath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (path.StartsWith('~'))
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // "~" alone maps to the profile. For "~/x" the first two characters are dropped, so
            // "~/notes" becomes profile/notes. Environment variables are expanded afterwards on
            // every path.
            path = path.Length == 1
                ? home
                : Path.Combine(home, path[2..].TrimStart('/', '\\'));
        }
        return Environment.ExpandEnvironmentVariables(path);
    }

    /// <summary>Create every directory in the layout. Idempotent; returns <c>false</c> only on unrecoverable I/O failure.</summary>
    public bool EnsureDirectories()
    {
        // CreateDirectory succeeds on directories that already exist. The first failure skips the
        // remaining directories and returns false.
        try
        {
            Directory.CreateDirectory(Root);
            Directory.CreateDirectory(MemoryDir);
            Directory.CreateDirectory(EnvironmentDir);
            Directory.CreateDirectory(AgentsDir);
            Directory.CreateDirectory(WorkflowsDir);
            Directory.CreateDirectory(TeamsDir);
            Directory.CreateDirectory(SkillsDir);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>True when <paramref name="path"/> sits inside this memory root (case-insensitive).</summary>
    public bool ContainsPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        var full = Path.GetFullPath(path);
        var rootFull = NormalizeForCompare(Root);
        var candidateFull = NormalizeForCompare(full);
        // The appended separator stops a sibling such as "/a/root2" from matching the root
        // "/a/root".
        return candidateFull.Equals(rootFull, StringComparison.OrdinalIgnoreCase)
            || candidateFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    private static string UserScopedRoot(string workspaceId, string dramenexHomeDir)
        => Path.Combine(dramenexHomeDir, "workspaces", SanitizeWorkspaceId(workspaceId));

    private static WorkspaceMemoryRoot BuildResult(string root, WorkspaceMemoryRootKind kind, string raw)
    {
        var normalized = Path.GetFullPath(root);
        // Because allowCreate is true, resolving a root creates its directory when missing.
        // IsWritable stays false if that creation fails.
        return new WorkspaceMemoryRoot(normalized, kind, raw, IsDirectoryWritable(normalized, allowCreate: true));
    }

    /// <summary>
    /// Workspace ids may contain path separators ("repo:...") that aren't safe to embed in a
    /// directory name. Replace any character illegal in a file name with <c>_</c> and fall
    /// back to <c>"unknown"</c> when the result is empty (defensive: callers shouldn't pass empty
    /// ids, but the resolver tolerates the case).
    /// </summary>
    private static string SanitizeWorkspaceId(string id)
    {
        // The replaced set depends on the platform. On Windows "repo:a/b" becomes "repo_a_b". On
        // Unix only '/' and '\0' are invalid, giving "repo:a_b".
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(id.Length);
        foreach (var c in id)
        {
            sb.Append(Array.IndexOf(invalid, c) >= 0 ? '_' : c);
        }
        var sanitized = sb.ToString();
        return string.IsNullOrEmpty(sanitized) ? "unknown" : sanitized;
    }

    /// <summary>
    /// A leading '~', '/' or '\', or ':' as the second character, counts as absolute. Everything
    /// else is treated as relative.
    /// </summary>
    private static bool IsAbsolute(string path)
        => path.StartsWith('~') || path.StartsWith('/') || path.StartsWith('\\') || (path.Length >= 2 && path[1] == ':');

    /// <summary>
    /// Best-effort writability check: tries to create a sentinel file under <paramref name="path"/>
    /// (creating the directory if asked) and reports whether the write succeeded. Avoids the
    /// classic "exists but read-only" trap on locked-down CI containers.
    /// </summary>
    public static bool IsDirectoryWritable(string path, bool allowCreate = false)
    {
        try
        {
            var probeDir = path;
            if (!Directory.Exists(probeDir))
            {
                if (!allowCreate)
                {
                    var parent = Path.GetDirectoryName(path);
                    // Without allowCreate, a missing directory is judged by its immediate parent,
                    // and that parent must already exist.
                    return parent is not null && Directory.Exists(parent) && IsDirectoryWritable(parent, allowCreate: false);
                }
                Directory.CreateDirectory(probeDir);
            }

            // The probe has a fixed name and is deleted right away. If the delete fails, the
            // directory is also reported as not writable.
            var probe = Path.Combine(probeDir, ".dramenex.writable-probe");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static string NormalizeForCompare(string path)
        => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
}
