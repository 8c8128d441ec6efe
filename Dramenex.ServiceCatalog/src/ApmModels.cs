/*
 * Immutable records pairing a package preview (cache directory, skills, MCP servers, warnings)
 * with an install outcome that carries that preview and its errors.
 */
namespace Dramenex.ServiceCatalog;

public sealed record ApmPackagePreview(
    ApmPackageRef Package,
    string CacheDirectory,
    IReadOnlyList<ApmSkillPreview> Skills,
    IReadOnlyList<ApmMcpPreview> McpServers,
    IReadOnlyList<string> Warnings);

public sealed record ApmInstallResult(
    bool Succeeded,
    SyntheticModuleInstallResult Install,
    ApmPackagePreview Preview,
    IReadOnlyList<string> Errors);
