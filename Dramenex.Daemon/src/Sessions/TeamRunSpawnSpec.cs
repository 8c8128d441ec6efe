/*
 * Deserializes a team-run spawn request: a preset id and label plus per-role entries naming label,
 * model, reasoning, and optional agent preset and integration account. An empty body yields the
 * "custom" preset with no roles.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

public sealed record TeamRunSpawnSpec
{
    [JsonPropertyName("teamPresetId")]
    public string TeamPresetId { get; init; } = "custom";

    [JsonPropertyName("teamLabel")]
    public string TeamLabel { get; init; } = "Custom team";

    [JsonPropertyName("teamRoles")]
    public IReadOnlyList<TeamRoleSpawnSpec> TeamRoles { get; init; } = [];
}

public sealed record TeamRoleSpawnSpec
{
    [JsonPropertyName("roleId")]
    public string RoleId { get; init; } = "";

    [JsonPropertyName("label")]
    public string Label { get; init; } = "";

    /// <summary>
    /// Omitted model and reasoning read as "auto"; the two optional ids below stay null.
    /// </summary>
    [JsonPropertyName("model")]
    public string Model { get; init; } = "auto";

    [JsonPropertyName("reasoning")]
    public string Reasoning { get; init; } = "auto";

    [JsonPropertyName("agentPresetId")]
    public string? AgentPresetId { get; init; }

    [JsonPropertyName("integrationAccountId")]
    public string? IntegrationAccountId { get; init; }
}
