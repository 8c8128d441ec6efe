/*
 * Carries a tool call's AdditionalProperties through a content annotation and back. Write makes a
 * JSON annotation holding a fixed kind, the call id and the properties, or null when there are
 * none. Read collects such annotations by call id, Apply moves each onto the call with that id,
 * and EnsureConsumed runs last to reject entries left unmatched.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using LlmContentPart = Dramenex.Extensions.Abstractions.Llm.ContentPart;

namespace Dramenex.CodeAgent.Runtime;

internal sealed class ToolCallMetadata
{
    private const string Kind = "dramenex.tool-call-metadata";

    internal static LlmContentPart.Annotation? Write(FunctionCallContent call)
        => call.AdditionalProperties is { Count: > 0 } properties
            ? new LlmContentPart.Annotation(JsonSerializer.Serialize(new
            {
                kind = Kind,
                id = call.CallId,
                properties,
            }))
            : null;

    private readonly Dictionary<string, AdditionalPropertiesDictionary> _pending = new(StringComparer.Ordinal);

    internal bool Read(LlmContentPart.Annotation annotation)
    {
        // Annotations not starting with '{' are skipped before parsing; any that do are parsed, so
        // malformed JSON throws here.
        if (!annotation.Value.TrimStart().StartsWith('{')) return false;
        using var document = JsonDocument.Parse(annotation.Value);
        var root = document.RootElement;
        if (!root.TryGetProperty("kind", out var kind) || kind.GetString() != Kind) return false;
        var id = root.GetProperty("id").GetString();
        if (string.IsNullOrWhiteSpace(id))
        {
            throw new JsonException("Tool metadata requires a call identity.");
        }

        var properties = new AdditionalPropertiesDictionary();
        foreach (var property in root.GetProperty("properties").EnumerateObject())
        {
            // Clone is needed because the JsonDocument is disposed when Read returns.
            properties[property.Name] = property.Value.Clone();
        }
        if (!_pending.TryAdd(id, properties))
        {
            throw new JsonException("Duplicate tool metadata.");
        }
        return true;
    }

    internal void Apply(FunctionCallContent call)
    {
        // Removing the entry means each is applied at most once; a call with no entry keeps its
        // current properties.
        if (_pending.Remove(call.CallId, out var properties)) call.AdditionalProperties = properties;
    }

    internal void EnsureConsumed()
    {
        if (_pending.Count > 0) throw new JsonException("Tool metadata has no matching call.");
    }
}
