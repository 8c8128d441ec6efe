/*
 * Describes where a status came from by kind and provider, with an optional interface version.
 */
namespace Dramenex.Extensions.Abstractions.Llm;

using System.Text.Json.Serialization;

public sealed record LlmAccountStatusSource(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("interfaceVersion")]
    string? InterfaceVersion = null);
