using System.Text.Json.Serialization;

namespace Dramenex.Extensions.Abstractions.Llm;

// Open for evolution: new variants can be added without breaking consumers (pattern-match
// with a fallback). Polymorphic JSON requires a matching [JsonDerivedType] entry.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Text), "text")]
[JsonDerivedType(typeof(ToolCall), "tool_call")]
[JsonDerivedType(typeof(ToolCallDetails), "tool_call_details")]
[JsonDerivedType(typeof(ToolResult), "tool_result")]
[JsonDerivedType(typeof(Reasoning), "reasoning")]
[JsonDerivedType(typeof(StructuredOutput), "structured_output")]
[JsonDerivedType(typeof(MediaRef), "media_ref")]
[JsonDerivedType(typeof(Citation), "citation")]
[JsonDerivedType(typeof(Annotation), "annotation")]
[JsonDerivedType(typeof(Unknown), "unknown")]
public abstract record ContentPart
{
    /// <summary>A plain text segment.</summary>
    public sealed record Text(string Value) : ContentPart;

    /// <summary>A tool/function invocation request emitted by the model.</summary>
    public sealed record ToolCall(string Value) : ContentPart;

    /// <summary>
    /// Details of a tool call: its id, name and arguments fragment. <paramref name="Complete"/>
    /// tells whether the call is complete.
    /// </summary>
    public sealed record ToolCallDetails(string Id, string Name, string ArgumentsFragment, bool Complete) : ContentPart;

    /// <summary>The result of a tool/function invocation.</summary>
    public sealed record ToolResult(string Value) : ContentPart;

    /// <summary>Provider reasoning trace.</summary>
    public sealed record Reasoning(string Value) : ContentPart;

    /// <summary>A structured (non-text) result, identified by its schema id, as JSON.</summary>
    public sealed record StructuredOutput(string SchemaId, string Json) : ContentPart;

    /// <summary>Reference to binary/multimodal content.</summary>
    public sealed record MediaRef(string Value) : ContentPart;

    /// <summary>A citation.</summary>
    public sealed record Citation(string Value) : ContentPart;

    /// <summary>An annotation.</summary>
    public sealed record Annotation(string Value) : ContentPart;

    /// <summary>An unrecognized segment kind — preserved, not dropped, so adding new part types is safe.</summary>
    public sealed record Unknown(string Name, string PayloadJson) : ContentPart;
}

/// <summary>Application-neutral function/tool definition carried by a request.</summary>
/// <param name="Name">Function name.</param>
/// <param name="Description">Human description of what the function does.</param>
/// <param name="SchemaJson">JSON-schema describing the arguments.</param>
public sealed record ToolDefinition(string Name, string Description, string SchemaJson);
