using System.Text.Json;
using Dramenex.Wire;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Reads the agent flags and flag controls a run request carries in its message meta
/// (<c>meta.agentFlags</c>, <c>meta.agentFlagControls</c>), in the wire's JSON shape.
/// </summary>
internal static class AgentFlagMetaParser
{
    /// <summary>The meta's agent flags; null when the body carries none.</summary>
    public static IReadOnlyList<AgentFlagMeta>? ParseFromMeta(JsonElement body)
        => TryGetMetaArray(body, "agentFlags", out var flags)
            ? flags.Deserialize<List<AgentFlagMeta>>(WireJson.Default)
            : null;

    /// <summary>The meta's flag controls; empty when the body carries none.</summary>
    public static IReadOnlyList<AgentFlagControl> ParseControlsFromMeta(JsonElement body)
        => TryGetMetaArray(body, "agentFlagControls", out var controls)
            ? controls.Deserialize<List<AgentFlagControl>>(WireJson.Default) ?? []
            : [];

    private static bool TryGetMetaArray(JsonElement body, string name, out JsonElement array)
    {
        array = default;
        return body.ValueKind == JsonValueKind.Object
            && body.TryGetProperty("meta", out var meta)
            && meta.ValueKind == JsonValueKind.Object
            && meta.TryGetProperty(name, out array)
            && array.ValueKind == JsonValueKind.Array;
    }
}
