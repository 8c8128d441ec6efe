/*
 * Holds an optional plan id and label; both default to null.
 */
namespace Dramenex.Extensions.Abstractions.Llm;

using System.Text.Json.Serialization;

public sealed record LlmAccountStatusPlan(
    [property: JsonPropertyName("id")] string? Id = null,
    [property: JsonPropertyName("label")] string? Label = null);
