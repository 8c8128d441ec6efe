/*
 * Installs a registered example seed into the workspace memory pack. It looks up the seed by slug,
 * creates the pack root and skeleton, then writes memory sections, agent files and workflow files
 * in that order, recording each file's pack-relative path as written or skipped. Env defaults are
 * merged last and only add keys that are missing. Cancellation is checked before each file, so a
 * cancelled install can leave earlier files already written.
 */
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Memory.Examples;

/// <summary>
/// Writes the agent / workflow / memory / env files for a named example into
/// the workspace's memory pack. Existing files with content are never
/// overwritten unless <c>overwrite</c> is explicitly set.
/// </summary>
public sealed class ExampleWorkflowInstaller
{
    private readonly WorkspaceMemoryPack _pack;
    private readonly ILogger _logger;

    public ExampleWorkflowInstaller(WorkspaceMemoryPack pack, ILogger logger)
    {
        _pack = pack ?? throw new ArgumentNullException(nameof(pack));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public ExampleInstallReport Install(string slug, bool overwrite, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(slug);
        var seed = ExampleRegistry.TryGet(slug)
            ?? throw new ArgumentException($"Unknown example '{slug}'.", nameof(slug));

        // The root must exist before EnsureSkeleton and any writes, so a failure to create it
        // throws instead of producing a partial report.
        if (!_pack.Root.EnsureDirectories())
            throw new IOException($"Cannot create memory pack root at '{_pack.Root.Root}'.");
        _pack.EnsureSkeleton();

        var written = new List<string>();
        var skipped = new List<string>();

        foreach (var section in MemoryPackLayout.RequiredSections)
        {
            ct.ThrowIfCancellationRequested();
            var path = _pack.Root.MemoryFile(section.Slug);
            var existing = SafeRead(path);
            // A section counts as empty when it is missing, whitespace-only or unreadable, because
            // SafeRead turns any read exception into null; such files are replaced with the
            // section skeleton.
            if (overwrite || string.IsNullOrWhiteSpace(existing))
            {
                File.WriteAllText(path, EnsureTrailingNewline(section.Skeleton));
                written.Add(RelativeTo(path));
            }
            else
            {
                skipped.Add(RelativeTo(path));
            }
        }

        foreach (var (name, body) in seed.Agents)
        {
            ct.ThrowIfCancellationRequested();
            var path = _pack.Root.AgentFile(name);
            // Unlike memory sections, an agent or workflow file that already exists is kept even
            // if it is blank.
            if (TryWrite(path, body, overwrite))
                written.Add(RelativeTo(path));
            else
                skipped.Add(RelativeTo(path));
        }

        foreach (var (name, body) in seed.Workflows)
        {
            ct.ThrowIfCancellationRequested();
            var path = _pack.Root.WorkflowFile(name);
            if (TryWrite(path, body, overwrite))
                written.Add(RelativeTo(path));
            else
                skipped.Add(RelativeTo(path));
        }

        MergeEnvDefaults(seed.EnvDefaults);

        _logger.LogInformation(
            "example installed slug={Slug} root={Root} written={Written} skipped={Skipped}",
            slug, _pack.Root.Root, written.Count, skipped.Count);

        return new ExampleInstallReport(seed.Slug, _pack.Root.Root, written, skipped);
    }

    private bool TryWrite(string path, string body, bool overwrite)
    {
        // Only existence is checked here, so a zero-length file still blocks the write unless
        // overwrite is true.
        if (File.Exists(path) && !overwrite) return false;
        File.WriteAllText(path, EnsureTrailingNewline(body));
        return true;
    }

    private static string? SafeRead(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch { return null; }
    }

    private void MergeEnvDefaults(IReadOnlyDictionary<string, string> defaults)
    {
        if (defaults.Count == 0) return;
        // Keys compare case-insensitively, so a stored "dev_branch" prevents the "DEV_BRANCH"
        // default from being added; existing values are never replaced.
        var existing = new Dictionary<string, string>(
            _pack.Environment.LoadValues(out _), StringComparer.OrdinalIgnoreCase);

        bool changed = false;
        foreach (var (k, v) in defaults)
        {
            if (!existing.ContainsKey(k))
            {
                existing[k] = v;
                changed = true;
            }
        }
        // Saving only when a key was added leaves the env store untouched on repeat installs.
        if (changed) _pack.Environment.SaveValues(existing);
    }

    /// <summary>
    /// With root C:\p and file C:\p\a\b.md this yields "a/b.md", so report paths use forward
    /// slashes on every platform.
    /// </summary>
    private string RelativeTo(string path)
        => Path.GetRelativePath(_pack.Root.Root, path).Replace(Path.DirectorySeparatorChar, '/');

    private static string EnsureTrailingNewline(string body)
        => body.EndsWith('\n') ? body : body + "\n";
}

public sealed record ExampleInstallReport(
    string Slug,
    string Root,
    IReadOnlyList<string> WrittenFiles,
    IReadOnlyList<string> SkippedFiles);
