/*
 * Declares records that describe installed package contributions: a tool with its JSON input and
 * output schemas, permission and confirmation flag, and a background service with its component
 * path, timing limits and verified authority.
 */
using System.Text.Json;
using Dramenex.ServiceCatalog;

namespace Dramenex.Code.Server;

/// <summary>
/// InputSchema is required, while OutputSchema may be absent.
/// </summary>
public sealed record InstalledContributionTool(
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ToolId,
    string Name,
    string Title,
    string Description,
    JsonElement InputSchema,
    JsonElement? OutputSchema,
    string Permission,
    bool RequiresConfirmation);

/// <summary>
/// A background service contribution bound to a specific package and component.
/// </summary>
internal sealed record InstalledBackgroundService(
    string PackageId,
    string PackageDigest,
    string ContributionId,
    string ComponentId,
    string ComponentPath,
    int IntervalMs,
    int TimeoutMs,
    JsonElement Declaration,
    VerifiedPackageAuthority Authority);
