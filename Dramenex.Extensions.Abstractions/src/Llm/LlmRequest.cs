namespace Dramenex.Extensions.Abstractions.Llm;

/// <summary>
/// Normalized request frame owned by an Abstractions-only downstream consumer such as an Agent
/// module. The provider-agnostic payload a consumer hands to the LLM service.
/// </summary>
public sealed record LlmRequest(
    string RequestId,
    string Model,
    IReadOnlyList<LlmMessage> Messages,
    IReadOnlyList<ToolDefinition> Tools);
