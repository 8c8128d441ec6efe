using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>The structured result an LLM node asks for: its responseSchema object, when it has one.</summary>
internal static class WorkflowVNextLlmStructuredOutput
{
    public static JsonElement? GetResponseSchema(JsonElement node) =>
        node.ValueKind == JsonValueKind.Object
        && node.TryGetProperty("responseSchema", out var schema)
        && schema.ValueKind == JsonValueKind.Object
            ? schema.Clone()
            : null;
}
