/*
 * Shared JSON options for persisted state: camelCase property names, indented output, and null
 * properties omitted when writing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Persistence;

internal static class PersistenceJson
{
    public static readonly JsonSerializerOptions Default = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };
}
