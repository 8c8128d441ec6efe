namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// Provider-neutral sampling controls. Every value is nullable: an unset value defers
/// to the provider's own default.
/// </summary>
public sealed record LlmSamplingOptions(
    float? Temperature,
    float? TopP,
    int? MaxOutputTokens);
