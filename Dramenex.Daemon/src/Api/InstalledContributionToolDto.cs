using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Api;

/// <summary>Renderer/agent-facing projection of one executable installed-package tool contribution.</summary>
public sealed record InstalledContributionToolDto(
    [property: JsonPropertyName("packageId")] string PackageId,
    [property: JsonPropertyName("packageDigest")] string PackageDigest,
    [property: JsonPropertyName("contributionId")] string ContributionId,
    [property: JsonPropertyName("toolId")] string ToolId,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("title")] string Title,
    [property: JsonPropertyName("description")] string Description,
    [property: JsonPropertyName("inputSchema")] JsonElement InputSchema,
    [property: JsonPropertyName("outputSchema")] JsonElement? OutputSchema,
    [property: JsonPropertyName("permission")] string Permission,
    [property: JsonPropertyName("requiresConfirmation")] bool RequiresConfirmation);
