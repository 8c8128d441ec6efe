/*
 * Declares records for a team run as JSON: request bodies whose fields may all be null, private
 * counterparts with the same JSON property names but non-nullable strings, and a private machine
 * view record carrying timestamps, versions and a sequence number.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime {
    internal sealed partial record SelectedWorkStepRevisionBody;

    /// <summary>
    /// Every field is nullable, so a request that leaves out a property still deserializes, with
    /// that field set to null.
    /// </summary>
    internal sealed record StartCodeSessionTeamRunBody(
        [property: JsonPropertyName("teamPresetId")] string? TeamPresetId,
        [property: JsonPropertyName("teamLabel")] string? TeamLabel,
        [property: JsonPropertyName("teamRoles")] IReadOnlyList<StartCodeSessionTeamRoleBody>? TeamRoles);

    /// <summary>
    /// One entry of TeamRoles; any of its six properties may be absent in the request.
    /// </summary>
    internal sealed record StartCodeSessionTeamRoleBody(
        [property: JsonPropertyName("roleId")] string? RoleId,
        [property: JsonPropertyName("label")] string? Label,
        [property: JsonPropertyName("model")] string? Model,
        [property: JsonPropertyName("reasoning")] string? Reasoning,
        [property: JsonPropertyName("agentPresetId")] string? AgentPresetId,
        [property: JsonPropertyName("integrationAccountId")] string? IntegrationAccountId);

    /// <summary>
    /// It reuses the request's JSON names, so serializing it gives the request's shape with every
    /// value filled in.
    /// </summary>
    private sealed record ResolvedTeamRun(
        [property: JsonPropertyName("teamPresetId")] string TeamPresetId,
        [property: JsonPropertyName("teamLabel")] string TeamLabel,
        [property: JsonPropertyName("teamRoles")] IReadOnlyList<ResolvedTeamRole> TeamRoles);

    /// <summary>
    /// Same six properties as the role body, all non-nullable strings.
    /// </summary>
    private sealed record ResolvedTeamRole(
        [property: JsonPropertyName("roleId")] string RoleId,
        [property: JsonPropertyName("label")] string Label,
        [property: JsonPropertyName("model")] string Model,
        [property: JsonPropertyName("reasoning")] string Reasoning,
        [property: JsonPropertyName("agentPresetId")] string AgentPresetId,
        [property: JsonPropertyName("integrationAccountId")] string IntegrationAccountId);

    private sealed partial record LocalMachineView(
        string Id,
        bool Active,
        long ActiveAt,
        long CreatedAt,
        long UpdatedAt,
        int? Priority,
        object? Metadata,
        object? DaemonState,
        int MetadataVersion,
        int DaemonStateVersion,
        long Seq);
}
