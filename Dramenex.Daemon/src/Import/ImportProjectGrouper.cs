/*
 * Groups scanned import sessions into project candidates in two passes. The first pass groups
 * entries by normalized working directory into observations, checking the disk for the folder, its
 * git root and its remote URL, and summing counts and time ranges. The second pass regroups those
 * observations by git remote, by lower-cased folder name, or into a single no-folder bucket, and
 * turns each bucket into a candidate. Each candidate gets hashed identifiers, a name, a confidence
 * level and a match reason, and may be linked to an existing project from the catalog. Candidates
 * are sorted newest first, then by name.
 */
using System.Security.Cryptography;
using System.Text;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Daemon.Import;

internal static class ImportProjectGrouper
{
    public static IReadOnlyList<ImportProjectCandidate> Build(
        IReadOnlyList<ImportScanEntry> entries,
        ImportProjectCatalog? catalog)
    {
        if (entries.Count == 0) return Array.Empty<ImportProjectCandidate>();
        // The ToArray between the two groupings builds every observation, including its disk and
        // git lookups, exactly once before the observations are regrouped.
        return entries.GroupBy(entry => NormalizePathKey(entry.Cwd), StringComparer.OrdinalIgnoreCase)
            .Select(group => BuildObservation(group.Key, group.ToArray()))
            .ToArray()
            .GroupBy(GroupKeyForObservation, StringComparer.OrdinalIgnoreCase)
            .Select(group => BuildCandidate(group.Key, group.ToArray(), catalog))
            .OrderByDescending(candidate => candidate.LastAtMs)
            .ThenBy(candidate => candidate.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static string SessionKey(ImportSourceTool tool, string sourceId)
        => SessionApiClient.ImportFlavor(tool) + "::" + sourceId;

    private static ImportProjectObservation BuildObservation(
        string normalizedCwd,
        IReadOnlyList<ImportScanEntry> sessions)
    {
        // NormalizePathKey returns an empty key for a blank cwd, and this turns that key back into
        // null meaning no folder.
        var cwd = string.IsNullOrWhiteSpace(normalizedCwd) ? null : normalizedCwd;
        // Relative paths are never probed on disk, so they count as missing and get no git root or
        // remote.
        var exists = cwd is not null && IsFullyQualifiedPath(cwd) && Directory.Exists(cwd);
        var root = exists ? TryFindGitRoot(cwd!) : null;
        var repo = root is null ? null : TryReadRemoteUrl(root);
        var label = ProjectLabel(cwd);
        // Non-positive timestamps are ignored. When none remain, both FirstAtMs and LastAtMs are
        // 0.
        var times = sessions.SelectMany(entry => new[] { entry.CreatedAtMs, entry.UpdatedAtMs })
            .Where(t => t > 0)
            .ToArray();
        return new ImportProjectObservation(
            Id: "obs_" + ShortHash(cwd ?? "no-folder"),
            Cwd: cwd,
            Label: label,
            FolderExists: exists,
            GitRoot: root,
            RepositoryUrl: repo,
            SessionCount: sessions.Count,
            MessageCount: sessions.Sum(entry => Math.Max(0, entry.MessageCount)),
            ApproxBytes: sessions.Sum(entry => Math.Max(0L, entry.ApproxBytes)),
            FirstAtMs: times.Length == 0 ? 0 : times.Min(),
            LastAtMs: times.Length == 0 ? 0 : times.Max(),
            Tools: sessions.Select(entry => entry.Tool).Distinct().OrderBy(tool => tool.ToString()).ToArray(),
            SessionKeys: sessions.Select(entry => SessionKey(entry.Tool, entry.SourceId)).Distinct(StringComparer.Ordinal).ToArray());
    }

    private static ImportProjectCandidate BuildCandidate(
        string groupKey,
        IReadOnlyList<ImportProjectObservation> observations,
        ImportProjectCatalog? catalog)
    {
        // GroupBy never yields an empty group, so ordered[0] always exists. It is the most
        // recently active observation.
        var ordered = observations.OrderByDescending(obs => obs.LastAtMs)
            .ThenBy(obs => obs.Label, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        var representative = ordered[0];
        var repo = ordered.Select(obs => obs.RepositoryUrl).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
        var name = BestProjectName(ordered, repo);
        // The observation ids are sorted before hashing, so the same set of folders yields the
        // same source key on every scan. MatchExistingProject relies on this to recognize a
        // project created by an earlier import.
        var sourceKey = "import-project:" + ShortHash(string.Join("|", ordered.Select(obs => obs.Id).OrderBy(id => id, StringComparer.Ordinal)));
        var (existingProjectId, existingProjectTitle) = MatchExistingProject(sourceKey, ordered, catalog);
        // If every time is zero the fallback reads the representative, whose times are then also
        // 0.
        var times = ordered.SelectMany(obs => new[] { obs.FirstAtMs, obs.LastAtMs })
            .Where(t => t > 0)
            .ToArray();
        return new ImportProjectCandidate(
            Id: "grp_" + ShortHash(sourceKey),
            SourceKey: sourceKey,
            Name: name,
            RepositoryUrl: repo,
            Confidence: ConfidenceFor(groupKey, ordered),
            MatchReason: MatchReasonFor(groupKey, ordered),
            MatchedProjectId: existingProjectId,
            MatchedProjectTitle: existingProjectTitle,
            SessionCount: ordered.Sum(obs => obs.SessionCount),
            MessageCount: ordered.Sum(obs => obs.MessageCount),
            ApproxBytes: ordered.Sum(obs => Math.Max(0L, obs.ApproxBytes)),
            FirstAtMs: times.Length == 0 ? representative.FirstAtMs : times.Min(),
            LastAtMs: times.Length == 0 ? representative.LastAtMs : times.Max(),
            Tools: ordered.SelectMany(obs => obs.Tools).Distinct().OrderBy(tool => tool.ToString()).ToArray(),
            Observations: ordered);
    }

    /// <summary>
    /// Looks for an earlier import project with an identical source key first. Failing that, it
    /// takes the first workspace that has a project id and whose normalized cwd equals one of the
    /// observation folders. The title comes from that project, or from the workspace when the
    /// project is not in the catalog.
    /// </summary>
    private static (string? ProjectId, string? ProjectTitle) MatchExistingProject(
        string sourceKey,
        IReadOnlyList<ImportProjectObservation> observations,
        ImportProjectCatalog? catalog)
    {
        if (catalog is null) return (null, null);

        var previous = catalog.Projects.FirstOrDefault(project =>
            string.Equals(project.Origin, "import", StringComparison.OrdinalIgnoreCase)
            && string.Equals(project.ImportSourceKey, sourceKey, StringComparison.Ordinal));
        if (previous is not null) return (previous.Id, previous.Title);

        var paths = observations.Select(obs => NormalizePathKey(obs.Cwd))
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (paths.Count == 0) return (null, null);
        var workspace = catalog.Workspaces.FirstOrDefault(ws => !string.IsNullOrWhiteSpace(ws.ProjectId)
            && paths.Contains(NormalizePathKey(ws.Cwd)));
        if (workspace is null) return (null, null);
        var project = catalog.Projects.FirstOrDefault(p => string.Equals(p.Id, workspace.ProjectId, StringComparison.Ordinal));
        return (workspace.ProjectId, project?.Title ?? workspace.Title);
    }

    /// <summary>
    /// The checks run in the same order as MatchReasonFor, so both stay consistent. For example, a
    /// shared remote gives High; a single existing folder gives High and a missing one Medium. Two
    /// unrelated folders both named "api" give Low, while two named "billing" give Medium.
    /// </summary>
    private static ImportProjectConfidence ConfidenceFor(string groupKey, IReadOnlyList<ImportProjectObservation> observations)
    {
        if (groupKey.StartsWith("remote:", StringComparison.Ordinal)) return ImportProjectConfidence.High;
        if (observations.All(obs => string.IsNullOrWhiteSpace(obs.Cwd))) return ImportProjectConfidence.Low;
        if (observations.Count == 1) return observations[0].FolderExists ? ImportProjectConfidence.High : ImportProjectConfidence.Medium;
        return GenericFolderNames.Contains(observations[0].Label) ? ImportProjectConfidence.Low : ImportProjectConfidence.Medium;
    }

    private static string MatchReasonFor(string groupKey, IReadOnlyList<ImportProjectObservation> observations)
    {
        if (groupKey.StartsWith("remote:", StringComparison.Ordinal)) return "Same git remote";
        if (observations.All(obs => string.IsNullOrWhiteSpace(obs.Cwd))) return "No folder metadata";
        if (observations.Count > 1)
        {
            return GenericFolderNames.Contains(observations[0].Label) ? "Same generic folder name" : "Same folder name";
        }
        return observations[0].FolderExists ? "Observed folder" : "Historical folder";
    }

    /// <summary>
    /// Folder labels are trimmed and lower-cased, so "/a/Tools" and "/b/tools" land in the same
    /// group unless either has a remote.
    /// </summary>
    private static string GroupKeyForObservation(ImportProjectObservation observation)
    {
        if (!string.IsNullOrWhiteSpace(observation.RepositoryUrl))
            return "remote:" + NormalizeRemoteKey(observation.RepositoryUrl);
        if (string.IsNullOrWhiteSpace(observation.Cwd))
            return "nofolder";
        return "folder:" + observation.Label.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Prefers the last segment of the remote. For example, "git@host:org/widget.git" splits on
    /// '/', ':' and '\' into host, org and widget.git, giving "widget". Otherwise it uses the label
    /// shared by the most observations, breaking ties by total session count.
    /// </summary>
    private static string BestProjectName(IReadOnlyList<ImportProjectObservation> observations, string? repoUrl)
    {
        if (!string.IsNullOrWhiteSpace(repoUrl))
        {
            var repoName = repoUrl
                .TrimEnd('/', '\\')
                .Split(['/', ':', '\\'], StringSplitOptions.RemoveEmptyEntries)
                .LastOrDefault(part => !string.IsNullOrWhiteSpace(part));
            if (repoName is not null && repoName.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
                repoName = repoName[..^4];
            if (!string.IsNullOrWhiteSpace(repoName)) return repoName!;
        }
        var label = observations.GroupBy(obs => obs.Label, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(group => group.Count())
            .ThenByDescending(group => group.Sum(obs => obs.SessionCount))
            .Select(group => group.Key)
            .FirstOrDefault();
        return string.IsNullOrWhiteSpace(label) ? "Imported project" : label!;
    }

    /// <summary>
    /// Takes the last path segment, so "/home/u/proj/" gives "proj". "C:\" trims to "C:" and stays
    /// "C:".
    /// </summary>
    private static string ProjectLabel(string? cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd)) return "No folder";
        var trimmed = cwd.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '/', '\\');
        var parts = trimmed.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? trimmed : parts[^1];
    }

    /// <summary>
    /// Trims whitespace and trailing separators, then resolves only fully qualified paths with
    /// GetFullPath and keeps the trimmed text if that throws. A bare "/" trims to empty and so is
    /// treated as having no folder.
    /// </summary>
    private static string NormalizePathKey(string? cwd)
    {
        if (string.IsNullOrWhiteSpace(cwd)) return string.Empty;
        var trimmed = cwd.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '/', '\\');
        if (!IsFullyQualifiedPath(trimmed)) return trimmed;
        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch
        {
            return trimmed;
        }
    }

    /// <summary>
    /// Walks from cwd up to the filesystem root. A .git file also counts, because git may store a
    /// "gitdir:" pointer there instead of a directory.
    /// </summary>
    private static string? TryFindGitRoot(string cwd)
    {
        try
        {
            for (var dir = new DirectoryInfo(cwd); dir is not null; dir = dir.Parent)
            {
                var dotGit = Path.Combine(dir.FullName, ".git");
                if (Directory.Exists(dotGit) || File.Exists(dotGit)) return dir.FullName;
            }
        }
        catch
        {
            return null;
        }
        return null;
    }

    private static bool IsFullyQualifiedPath(string path)
    {
        try
        {
            return Path.IsPathFullyQualified(path);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Scans the git config line by line. The first url under a remote section named origin wins.
    /// Otherwise it returns the first url key seen anywhere in the file, and any I/O failure yields
    /// null.
    /// </summary>
    private static string? TryReadRemoteUrl(string gitRoot)
    {
        try
        {
            var dotGit = Path.Combine(gitRoot, ".git");
            var gitDir = Directory.Exists(dotGit) ? dotGit : ResolveGitDirFile(gitRoot, dotGit);
            var configPath = gitDir is null ? null : Path.Combine(gitDir, "config");
            if (configPath is null || !File.Exists(configPath)) return null;

            string? currentRemote = null;
            string? firstUrl = null;
            foreach (var raw in File.ReadLines(configPath))
            {
                var line = raw.Trim();
                if (line.StartsWith("[remote ", StringComparison.OrdinalIgnoreCase))
                {
                    currentRemote = line.Contains("\"origin\"", StringComparison.OrdinalIgnoreCase) ? "origin" : "other";
                    continue;
                }
                if (!line.StartsWith("url", StringComparison.OrdinalIgnoreCase)) continue;
                // Splitting at the first '=' only keeps URLs that themselves contain '=' intact.
                var parts = line.Split('=', 2);
                if (parts.Length != 2 || string.IsNullOrWhiteSpace(parts[1])) continue;
                var url = parts[1].Trim();
                firstUrl ??= url;
                if (currentRemote == "origin") return url;
            }
            return firstUrl;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Follows a .git file whose first line is "gitdir: &lt;path&gt;", resolving a relative path
    /// against the working-tree root.
    /// </summary>
    private static string? ResolveGitDirFile(string gitRoot, string gitPath)
    {
        if (!File.Exists(gitPath)) return null;
        var first = File.ReadLines(gitPath).FirstOrDefault()?.Trim();
        if (first is null || !first.StartsWith("gitdir:", StringComparison.OrdinalIgnoreCase)) return null;
        var raw = first["gitdir:".Length..].Trim();
        return Path.IsPathRooted(raw) ? raw : Path.GetFullPath(Path.Combine(gitRoot, raw));
    }

    private static string NormalizeRemoteKey(string remote)
    {
        var value = remote.Trim();
        if (value.StartsWith("git@", StringComparison.OrdinalIgnoreCase))
            value = value[4..].Replace(':', '/');
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
            value = uri.Host + uri.AbsolutePath;
        value = value.TrimEnd('/', '\\');
        if (value.EndsWith(".git", StringComparison.OrdinalIgnoreCase))
            value = value[..^4];
        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the first 16 hex characters, or 64 bits, of the SHA-256 of the UTF-8 text, in lower
    /// case.
    /// </summary>
    private static string ShortHash(string value)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        return Convert.ToHexString(bytes)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// When several folders share one of these names, the group is rated Low and labelled as a
    /// generic folder-name match.
    /// </summary>
    private static readonly HashSet<string> GenericFolderNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "app", "apps", "api", "client", "server", "web", "src", "demo", "test", "tests",
    };
}
