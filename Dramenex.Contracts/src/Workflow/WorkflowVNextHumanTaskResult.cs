namespace Dramenex.Contracts.Workflow;

/// <summary>The structured result posted when responding to a human task.</summary>
public sealed record WorkflowVNextHumanTaskResult(
    string ChoiceId,
    System.Text.Json.JsonElement Value,
    string ValueKind,
    string? ResponderUserId,
    string? ResponderAppId,
    long RespondedAt);
