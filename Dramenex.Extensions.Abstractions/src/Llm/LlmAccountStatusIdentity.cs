/*
 * Names whose account a status describes: only the provider id is required, while the integration,
 * upstream, workspace, project and machine ids default to null.
 */
namespace Dramenex.Extensions.Abstractions.Llm;

using System.Text.Json.Serialization;

public sealed record LlmAccountStatusIdentity(
    [property: JsonPropertyName("providerId")] string ProviderId,
    [property: JsonPropertyName("integrationAccountId")]
    string? IntegrationAccountId = null,
    [property: JsonPropertyName("upstreamAccountId")]
    string? UpstreamAccountId = null,
    [property: JsonPropertyName("workspaceId")]
    string? WorkspaceId = null,
    [property: JsonPropertyName("projectId")]
    string? ProjectId = null,
    [property: JsonPropertyName("machineId")]
    string? MachineId = null);
