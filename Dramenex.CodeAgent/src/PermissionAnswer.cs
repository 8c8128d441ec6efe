using Dramenex.CodeAgent;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent;

/// <summary>Reply to a permission request.</summary>
public sealed record PermissionAnswer(
    [property: JsonPropertyName("decision")] PermissionDecision Decision,
    [property: JsonPropertyName("reason"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Reason = null);
