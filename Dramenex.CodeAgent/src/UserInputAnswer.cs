using Dramenex.CodeAgent;
using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent;

/// <summary>Reply to a user input request.</summary>
public sealed record UserInputAnswer(
    [property: JsonPropertyName("state")] UserInputRequestState State,
    [property: JsonPropertyName("choice_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ChoiceId = null,
    [property: JsonPropertyName("text"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Text = null);
