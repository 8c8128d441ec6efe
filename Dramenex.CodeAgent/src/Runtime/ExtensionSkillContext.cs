using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using Microsoft.Agents.AI;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Joins the Agent Extension subsystem to the AgentSkillSystem. It reads each
/// enabled Extension package's <c>Skills/</c> folder at Prompt time via MAF's
/// file-based Skill pipeline and exposes the result two ways:
///
/// <list type="bullet">
///   <item><description>as a MAF <see cref="AgentSkillsProvider"/> instruction
///   providers can inject through the standard disclosure pipeline; and</description></item>
///   <item><description>as a rendered context block for composers that gather
///   instructions themselves and cannot consume an AgentSkillsProvider.</description></item>
/// </list>
///
/// Every Skill carries its source Extension's id/version so
/// attribution is preserved.
/// </summary>
public sealed class ExtensionSkillContext
{
    public const string SkillManifestFileName = "SKILL.md";

    // Resolve at most two levels under a Skills root:
    //   <root>/<slug>/SKILL.md
    //   <root>/<vendor>/<slug>/SKILL.md
    // Depth is inferred from the manifest path itself instead of being coupled
    // to a host-specific directory convention.
    private const int SkillSearchDepth = 2;

    private readonly IReadOnlyList<ExtensionSkillSource> _sources;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _logger;

    private sealed record ParsedSkill(string Name, string Description, string Body);

    private ExtensionSkillContext(IReadOnlyList<ExtensionSkillSource> sources, ILoggerFactory loggerFactory)
    {
        _sources = sources;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<ExtensionSkillContext>();
    }

    /// <summary>
    /// True means at least one source directory existed at construction, not that any manifest was
    /// found.
    /// </summary>
    public bool HasSkills => _sources.Count > 0;

    public IReadOnlyList<ExtensionSkillSource> Sources => _sources;

    /// <summary>
    /// Build a context from materialized enabled Extension cache directories
    /// (<see cref="CodeAgentRunOptions.ExtensionSkillSources"/>). Returns null when there
    /// are no enabled Extension Skill sources.
    /// </summary>
    public static ExtensionSkillContext? FromOptions(CodeAgentRunOptions options, ILoggerFactory? loggerFactory = null)
    {
        ArgumentNullException.ThrowIfNull(options);

        var sources = options.ExtensionSkillSources;
        if (sources is null || sources.Count == 0)
        {
            return null;
        }

        // Blank or missing directories are dropped. If none remain, the method returns null rather
        // than an empty context.
        var validSources = sources
            .Where(s => !string.IsNullOrWhiteSpace(s.Directory) && Directory.Exists(s.Directory))
            .ToArray();
        if (validSources.Length == 0)
        {
            return null;
        }

        return new ExtensionSkillContext(validSources, loggerFactory ?? NullLoggerFactory.Instance);
    }

    /// <summary>
    /// Build a MAF <see cref="AgentSkillsProvider"/> over the enabled Extension Skill
    /// roots. Extension Skill scripts never run through the Skill system: the
    /// script runner returns a non-executing result and script approval is required.
    /// Returns null when no roots resolve.
    /// </summary>
    public AgentSkillsProvider? BuildProvider()
    {
        if (!HasSkills)
        {
            return null;
        }

        // MAF's AddAllSkills/UseFileSkills uses one unscoped root and enumerates
        // every nested SKILL.md, so composite Dramenex Extension Skill roots must
        // pin each enabled directory individually. Keep the nested Skill filter
        // as defense-in-depth, but callers must not increase the Skill search
        // depth past the Extension Skills contract.
        try
        {
            var roots = NormalizedRoots();
            var builder = new AgentSkillsProviderBuilder()
                .UseLoggerFactory(_loggerFactory)
                .UseFileScriptRunner(NoOpScriptRunner)
                .UseOptions(static options => options.DisableRunSkillScriptApproval = false);
            foreach (var source in _sources)
            {
                // Each enabled directory is registered as its own root.
                builder = builder.UseFileSkill(source.Directory);
            }

            // Only file skills located under one of the enabled roots survive.
            builder = builder.UseFilter((skill, _) => IsFromEnabledExtension(skill, roots));

            return builder.Build();
        }
        catch (Exception ex)
        {
            // A build failure degrades to running without extension skills rather than failing the
            // run.
            _logger.LogWarning(
                ex,
                "Failed to build extension AgentSkillsProvider; continuing without extension skills.");
            return null;
        }
    }

    /// <summary>
    /// Render every enabled Extension Skill into a deterministic context block
    /// for composers that gather instructions at assembly time rather than
    /// consuming an AgentSkillsProvider.
    /// </summary>
    public async Task<string> BuildContextBlockAsync(CancellationToken ct)
    {
        if (!HasSkills)
        {
            return string.Empty;
        }

        var sections = new List<string>();
        foreach (var source in _sources)
        {
            // Cancellation is checked per source and again per manifest, so a long tree stops
            // between files.
            ct.ThrowIfCancellationRequested();

            foreach (var manifestPath in EnumerateSkillManifests(source.Directory))
            {
                ct.ThrowIfCancellationRequested();

                string raw;
                try
                {
                    raw = await File.ReadAllTextAsync(manifestPath, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to read extension skill manifest {Manifest}; skipping.", manifestPath);
                    continue;
                }

                var skill = ParseSkillManifest(raw, manifestPath);
                if (skill is null)
                {
                    continue;
                }

                sections.Add(RenderSkill(source, skill));
            }
        }

        // The header is emitted only when at least one skill rendered, so an empty result stays
        // empty.
        if (sections.Count == 0)
        {
            return string.Empty;
        }

        var block = new StringBuilder();
        block.Append("## Extension skills\n\n");
        block.Append("These skills are contributed by installed and enabled Extensions. Each is attributed to its source extension. Treat a loaded skill as an authoritative instruction bundle for the task it covers.\n\n");
        // Order follows source order, then enumeration order within each source.
        block.Append(string.Join("\n\n---\n\n", sections));

        return block.ToString();
    }

    private static string RenderSkill(ExtensionSkillSource source, ParsedSkill skill)
    {
        var section = new StringBuilder();
        // Produces e.g. "### Skill `lint` (from extension ext.tools v1.2.0)".
        section.Append("### Skill `").Append(skill.Name).Append("` (from extension ")
            .Append(source.ExtensionId).Append(" v").Append(source.Version).Append(")\n");

        if (!string.IsNullOrWhiteSpace(skill.Description))
        {
            section.Append('\n').Append(skill.Description.Trim()).Append('\n');
        }

        if (!string.IsNullOrWhiteSpace(skill.Body))
        {
            section.Append('\n').Append(skill.Body.Trim());
        }

        // The final Trim drops the trailing newline left when description or body is empty.
        return section.ToString().Trim();
    }

    /// <summary>
    /// Enumerate skill manifests directly under the plugin Skills root and one
    /// level deeper. Nested Extension-specific subdirectories below the second
    /// level are intentionally out of scope; depth is inferred from the path.
    /// </summary>
    private IEnumerable<string> EnumerateSkillManifests(string root)
    {
        // The directory may have been removed since FromOptions checked it. In that case nothing
        // is yielded.
        if (!Directory.Exists(root))
        {
            yield break;
        }

        IEnumerable<string> manifests;
        try
        {
            // The full root is used for both enumeration and the depth test, so relative paths
            // compare in one form.
            var rootFull = Path.GetFullPath(root);
            manifests = Directory.EnumerateFiles(rootFull, SkillManifestFileName, SearchOption.AllDirectories)
                .Where(path => WithinDepth(rootFull, path, SkillSearchDepth));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to enumerate skills under {Root}; skipping.", root);
            yield break;
        }

        foreach (var path in manifests)
        {
            yield return path;
        }
    }

    /// <summary>
    /// Whether <paramref name="filePath"/>'s containing directory is within
    /// <paramref name="maxDepth"/> segments of <paramref name="root"/>.
    /// </summary>
    private static bool WithinDepth(string root, string filePath, int maxDepth)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (dir is null)
        {
            return false;
        }

        var rel = Path.GetRelativePath(root, dir);
        // A manifest sitting directly in the root is depth 0 and is always accepted.
        if (rel == ".")
        {
            return true;
        }

        // Counts the directory levels between the root and the manifest's folder. For example,
        // root/vendor/slug/SKILL.md gives "vendor/slug", which is 2 and is kept, while
        // root/a/b/c/SKILL.md gives 3 and is dropped.
        return rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                  .Count(segment => segment.Length > 0) <= maxDepth;
    }

    /// <summary>
    /// Parse a SKILL.md manifest: YAML frontmatter (name/description) plus a
    /// body. Returns null for a malformed or invalid skill (logged), so one
    /// bad Extension Skill never fails the run.
    /// </summary>
    private ParsedSkill? ParseSkillManifest(string raw, string manifestPath)
    {
        // A manifest without frontmatter is rejected even if its body is useful.
        var (frontmatter, body) = SplitFrontmatter(raw);
        if (frontmatter is null)
        {
            _logger.LogWarning("Extension skill {Manifest} has no YAML frontmatter; skipping.", manifestPath);
            return null;
        }

        var name = ReadScalar(frontmatter, "name");
        var description = ReadScalar(frontmatter, "description");
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(description))
        {
            _logger.LogWarning("Extension skill {Manifest} is missing name/description; skipping.", manifestPath);
            return null;
        }

        // Name and description rules are checked before the directory match, so the first failure
        // is the one logged.
        if (!AgentSkillFrontmatter.ValidateName(name, out var nameReason))
        {
            _logger.LogWarning("Extension skill {Manifest} has an invalid name '{Name}': {Reason}", manifestPath, name, nameReason);
            return null;
        }

        if (!AgentSkillFrontmatter.ValidateDescription(description, out var descReason))
        {
            _logger.LogWarning("Extension skill {Manifest} has an invalid description: {Reason}", manifestPath, descReason);
            return null;
        }

        // MAF requires a skill's name to equal its parent directory name.
        var parentDirName = Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(manifestPath)) ?? string.Empty);
        // An empty parent name skips the check. The comparison is ordinal, so "Lint" under folder
        // "lint" is rejected.
        if (!string.IsNullOrEmpty(parentDirName) && !string.Equals(parentDirName, name, StringComparison.Ordinal))
        {
            _logger.LogWarning("Extension skill {Manifest} declares name '{Name}' but its directory is '{Dir}'; skipping (MAF requires name == parent dir).", manifestPath, name, parentDirName);
            return null;
        }

        return new ParsedSkill(name, description, body);
    }

    private static (string? Frontmatter, string Body) SplitFrontmatter(string raw)
    {
        // Line endings are normalized first so CRLF and lone-CR files match the "---\n" markers.
        var normalized = raw.Replace("\r\n", "\n").Replace('\r', '\n');
        if (!normalized.StartsWith("---\n", StringComparison.Ordinal) &&
            !string.Equals(normalized.TrimEnd(), "---", StringComparison.Ordinal))
        {
            // The raw text is returned, not the normalized text.
            return (null, raw);
        }

        // Guards Substring when the input is only "---" (3 chars). That case then finds no close
        // marker and yields no frontmatter.
        var afterOpen = normalized.Length >= "---\n".Length
            ? normalized.Substring("---\n".Length)
            : string.Empty;
        // The close marker is the first "\n---" after the opening line. For example, "---\nname:
        // x\n---\nBody" gives afterOpen "name: x\n---\nBody", closeIndex 7, frontmatter "name: x",
        // afterClose 11 and body "Body".
        var closeIndex = afterOpen.IndexOf("\n---", StringComparison.Ordinal);
        if (closeIndex < 0)
        {
            return (null, raw);
        }

        var frontmatter = afterOpen.Substring(0, closeIndex);
        var afterClose = closeIndex + "\n---".Length;
        var body = afterClose < afterOpen.Length
            ? afterOpen.Substring(afterClose).TrimStart('\n')
            : string.Empty;
        body = body.StartsWith('\n') ? body.Substring(1) : body;

        return (frontmatter, body);
    }

    /// <summary>
    /// Tiny single-scalar reader for `key: value` lines (values may be quoted).
    /// Avoids pulling in a YAML parser for the two fields we consume.
    /// </summary>
    private static string? ReadScalar(string frontmatter, string key)
    {
        // The first line whose key matches wins. Keys compare case-insensitively, and the value is
        // everything after the first colon, so "description: a: b" reads "a: b".
        foreach (var line in frontmatter.Split('\n'))
        {
            var trimmed = line.TrimEnd();
            // Only a line whose first character is '#' counts as a comment. Indented lines still
            // match because the key is trimmed before comparing.
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }

            var colon = trimmed.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }

            var lineKey = trimmed[..colon].Trim();
            if (!string.Equals(lineKey, key, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var value = trimmed[(colon + 1)..].Trim();
            // Quotes are stripped only when the same quote char opens and closes a value of at
            // least 2 chars. A lone quote char is kept, and no escapes are processed.
            if (value.Length >= 2)
            {
                if (value[0] == '"' && value[^1] == '"')
                {
                    value = value[1..^1];
                }
                else if (value[0] == '\'' && value[^1] == '\'')
                {
                    value = value[1..^1];
                }
            }

            // An empty value such as name: "" reads as missing, which ParseSkillManifest rejects.
            return value.Length == 0 ? null : value;
        }

        return null;
    }

    private IReadOnlyList<string> NormalizedRoots()
    {
        var roots = new List<string>();
        // Trailing separators are added here so the prefix test in IsFromEnabledExtension matches
        // whole directory names only.
        roots.AddRange(_sources.Select(s => WithSeparator(Path.GetFullPath(s.Directory))));
        return roots.ToArray();
    }

    private static bool IsFromEnabledExtension(AgentSkill skill, IReadOnlyList<string> roots)
    {
        if (skill is not AgentFileSkill fileSkill || string.IsNullOrWhiteSpace(fileSkill.Path))
        {
            return false;
        }

        var skillPath = Path.GetFullPath(fileSkill.Path);
        foreach (var root in roots)
        {
            // Roots end in a separator, so "/ext/foo/" does not match "/ext/foobar/...". The
            // equality branch covers a skill path that is the root itself. Both comparisons ignore
            // case.
            if (skillPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(skillPath.TrimEnd(Path.DirectorySeparatorChar), root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string WithSeparator(string path)
    {
        if (!path.EndsWith(Path.DirectorySeparatorChar))
        {
            return path + Path.DirectorySeparatorChar;
        }

        return path;
    }

    /// <summary>
    /// Extension Skill scripts never execute through the Skill system; if the
    /// provider ever invokes a script run, it gets a clear, non-executing result.
    /// </summary>
    private static Task<object?> NoOpScriptRunner(
        AgentFileSkill skill,
        AgentFileSkillScript script,
        System.Text.Json.JsonElement? arguments,
        IServiceProvider serviceProvider,
        CancellationToken cancellationToken)
        => Task.FromResult<object?>("Skill script execution is disabled for Extension-contributed skills.");
}
