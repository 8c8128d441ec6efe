using System.Text.Json;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Process-global, daemon-owned view of extension execution facts consumed while
/// composing new sessions. Snapshot values are immutable; client payloads never
/// populate them. Secret values are not stored here; adapter Env values may
/// contain reference URIs such as env:NAME or secret://collection/id.
/// </summary>
public sealed record EnabledExtension(
    string Id,
    string Version,
    string InstallDirectory,
    IReadOnlyList<JsonElement> ToolContributions,
    IReadOnlyList<ExtensionSkillContribution> SkillContributions,
    IReadOnlyList<ExtensionAdapterContribution> AdapterContributions)
{
    public string SkillsRoot => Path.Combine(InstallDirectory, "skills");
    public string? ResolveSkillDirectory(ExtensionSkillContribution skill)
    {
        ArgumentNullException.ThrowIfNull(skill);
        // Normalized like the candidate so both compare alike.
        var root = Path.GetFullPath(InstallDirectory);
        // A rooted skill.Path makes Path.Combine drop InstallDirectory, and GetFullPath collapses
        // "..", so the check sees the final location.
        var candidate = Path.GetFullPath(Path.Combine(InstallDirectory, skill.Path));
        // Skill paths are package-relative. Absolute, traversal, and rooted
        // fragments stay bounded by the framed package-local resolver.
        var rootPrefix = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
        // Comparing against the root plus a trailing separator keeps a sibling such as "/ext/pkg2"
        // from matching root "/ext/pkg". A path resolving to the root itself is accepted, case is
        // ignored, and anything else yields null.
        return candidate.Equals(root, StringComparison.OrdinalIgnoreCase)
            || candidate.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase)
                ? candidate : null;
    }
};

public sealed record ExtensionSkillContribution(
    string Id,
    string Title,
    string Description,
    string Path,
    JsonElement Raw);

public sealed record ExtensionAdapterContribution(
    string ContractId,
    string ImplementationId,
    string Transport,
    string Command,
    IReadOnlyList<string> Args,
    IReadOnlyDictionary<string, string> Env,
    JsonElement Raw);

public sealed record ExtensionResolution(
    IReadOnlyList<EnabledExtension> Extensions,
    IReadOnlyList<ExtensionContributionRefusal> Refusals);

public sealed record ExtensionContributionRefusal(
    string ExtensionId,
    string Version,
    string Code,
    string Message);
