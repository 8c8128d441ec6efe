/*
 * Holds one JSON setup shared by all control-plane serialization.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.ControlPlane;

/// <summary>Shared JSON options for control-plane artifacts.</summary>
public static class ControlPlaneJson
{
    /// <summary>
    /// Built once and reused, so every caller gets the same settings.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = Create();

    /// <summary>
    /// Enums are written as camel-case strings, but numeric enum values still parse; null
    /// properties are left out when writing.
    /// </summary>
    private static JsonSerializerOptions Create() =>
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = false,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
        };
}
