using System.Text.Json;
using System.Text.Json.Nodes;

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

    /// <summary>
    /// A node with a response schema outputs the JSON value the provider answered, which must
    /// match the schema (the shape its bindings read from $.nodes.&lt;id&gt;.output).
    /// </summary>
    public static JsonNode ParseResult(JsonElement schema, string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (WorkflowVNextTypeScriptSchemas.Matches(schema, document.RootElement)) return JsonNode.Parse(text)!;
        }
        catch (JsonException)
        {
        }
        throw new WorkflowVNextLlmNodeException("provider_response_schema_mismatch", "provider");
    }
}
