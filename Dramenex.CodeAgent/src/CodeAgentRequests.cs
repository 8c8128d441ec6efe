using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent;

/// <summary>What a tool asks the user to allow before it runs (ICodeAgentSession.WaitPermissionAsync).</summary>
public sealed record PermissionRequest
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("tool_name")] public required string ToolName { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
    [JsonPropertyName("input")] public IReadOnlyDictionary<string, object?> Input { get; init; } = new Dictionary<string, object?>();
    /// <summary>The file change a write or edit would make, shown for review.</summary>
    [JsonPropertyName("diff"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PermissionDiff? Diff { get; init; }
    [JsonPropertyName("agent_id")] public string? AgentId { get; init; }
    [JsonPropertyName("turn_id")] public string? TurnId { get; init; }
    [JsonPropertyName("is_orchestrated")] public bool IsOrchestrated { get; init; }
}

/// <summary>File text before and after the change a permission request asks for.</summary>
public sealed record PermissionDiff(
    [property: JsonPropertyName("before")] string? Before,
    [property: JsonPropertyName("after")] string? After);

/// <summary>A plan the agent asks the user to review before it executes it.</summary>
public sealed record PlanReviewRequest
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("title")] public string? Title { get; init; }
    [JsonPropertyName("plan")] public required string Plan { get; init; }
    [JsonPropertyName("steps")] public IReadOnlyList<string> Steps { get; init; } = [];
    [JsonPropertyName("agent_id")] public string? AgentId { get; init; }
    [JsonPropertyName("turn_id")] public string? TurnId { get; init; }
}

/// <summary>The user's verdict on a plan; Guidance carries revision notes or edits.</summary>
public sealed record PlanReviewAnswer(
    [property: JsonPropertyName("decision")] PlanReviewDecision Decision,
    [property: JsonPropertyName("guidance"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Guidance = null);

/// <summary>A multiple-choice question the agent puts to the user (request_user_input tool).</summary>
public sealed record UserInputRequest
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("header")] public required string Header { get; init; }
    [JsonPropertyName("question")] public required string Question { get; init; }
    [JsonPropertyName("choices")] public IReadOnlyList<UserInputChoice> Choices { get; init; } = [];
    [JsonPropertyName("recommended_choice_id")] public string? RecommendedChoiceId { get; init; }
    [JsonPropertyName("allow_custom_input")] public bool AllowCustomInput { get; init; }
    [JsonPropertyName("agent_id")] public string? AgentId { get; init; }
    [JsonPropertyName("turn_id")] public string? TurnId { get; init; }
}

public sealed record UserInputChoice
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("label")] public required string Label { get; init; }
    [JsonPropertyName("description")] public string? Description { get; init; }
}
