namespace Dramenex.Code.Server;

/// <summary>An LLM provider account a workflow step may run on, with the models and capabilities it offers.</summary>
internal sealed record WorkflowVNextProviderAccountChoice(
    string Id,
    string ProviderId,
    string ProviderLabel,
    string DefaultModel,
    IReadOnlyList<string> Models,
    IReadOnlyList<string> Capabilities);
