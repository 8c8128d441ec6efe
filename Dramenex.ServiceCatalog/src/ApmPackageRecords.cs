namespace Dramenex.ServiceCatalog;

/// <summary>
/// An APM package as resolved: the reference asked for, the repository it was fetched from, the commit
/// read and the identity its apm.yml declares.
/// </summary>
public sealed record ApmPackageRef(
    string Reference,
    string RepositoryUrl,
    string Commit,
    string Name,
    string Version,
    string Description);

/// <summary>A skill the package ships: its folder (holding SKILL.md) relative to the package root.</summary>
public sealed record ApmSkillPreview(string Name, string Description, string Path);

/// <summary>An MCP server the package depends on, by its registry name; it is not installed with the package.</summary>
public sealed record ApmMcpPreview(string Name);
