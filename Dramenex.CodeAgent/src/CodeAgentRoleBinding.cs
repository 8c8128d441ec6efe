namespace Dramenex.CodeAgent;

/// <summary>
/// Per-call role binding: model, reasoning level and optional integration
/// account and agent preset for one role.
/// </summary>
public sealed record CodeAgentRoleBinding(
    string RoleId,
    string Label,
    string Model,
    string Reasoning,
    string? IntegrationAccountId = null,
    string? AgentPresetId = null);
