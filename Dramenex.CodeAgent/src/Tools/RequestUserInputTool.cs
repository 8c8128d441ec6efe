/*
 * Turns a model's structured question into a UserInputRequest, waits on the session for the user's
 * answer, and returns that answer as JSON. ExecuteAsync uses the trimmed tool-call id as the
 * request id. ParseRequest and ParseChoices normalize and validate the fields, and SerializeAnswer
 * builds the result around the same id. Text fields are trimmed, and values over their limits are
 * cut to length rather than rejected.
 */
using System.Text.Json;
namespace Dramenex.CodeAgent.Tools;

/// <summary>Asks the user one structured question with labelled choices and waits for the answer.</summary>
public static class RequestUserInputTool
{
    public const string ToolName = "code_request_user_input";

    public static ToolDefinition Build()
    {
        JsonElement schema = JsonSchemas.Parse("""
        {
          "type": "object",
          "additionalProperties": false,
          "required": ["header", "question", "choices", "recommended_choice_id", "allow_custom_input"],
          "properties": {
            "header": {
              "type": "string",
              "minLength": 1,
              "maxLength": 80,
              "description": "Short card header (12 characters preferred)."
            },
            "question": {
              "type": "string",
              "minLength": 1,
              "maxLength": 600,
              "description": "One concrete material decision for the user."
            },
            "choices": {
              "type": "array",
              "minItems": 2,
              "maxItems": 3,
              "items": {
                "type": "object",
                "additionalProperties": false,
                "required": ["id", "label", "description"],
                "properties": {
                  "id": { "type": "string", "minLength": 1, "maxLength": 40 },
                  "label": { "type": "string", "minLength": 1, "maxLength": 60 },
                  "description": { "type": "string", "minLength": 1, "maxLength": 240 }
                }
              }
            },
            "recommended_choice_id": {
              "type": "string",
              "minLength": 1,
              "maxLength": 40,
              "description": "Id of the recommended choice."
            },
            "allow_custom_input": {
              "type": "boolean",
              "description": "Whether the card also accepts a typed custom answer."
            }
          }
        }
        """);

        return new ToolDefinition
        {
            Name = ToolName,
            Description = "Ask one structured question only when a material product or implementation decision blocks useful progress. " +
            "Offer 2-3 mutually exclusive labelled choices, explain each, mark exactly one recommended choice, and normally allow custom input. " +
            "Do not use for trivial confirmation, permission to run tools, destructive-operation approval, credentials, or secrets; those keep their dedicated approval flows.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = input => NormalizeRequired(JsonSchemas.GetString(input, "header"), "header", 80),
            Execute = ExecuteAsync
        };
    }

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext context)
    {
        // The tool-call id doubles as the request id and appears in the serialized answer, so a
        // call without one cannot proceed.
        string requestId = context.ToolCallId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(requestId))
        {
            throw new InvalidOperationException("Structured user input requires a durable tool-call id.");
        }

        UserInputRequest request = ParseRequest(input, requestId, context.AgentId, context.TurnId);
        UserInputAnswer answer = await context.Session.WaitUserInputAsync(request, context.CancellationToken)
            .ConfigureAwait(false);
        return SerializeAnswer(requestId, answer);
    }

    public static UserInputRequest ParseRequest(JsonElement input, string requestId, string? agentId = null, string? turnId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(requestId);
        string header = NormalizeRequired(JsonSchemas.GetString(input, "header"), "header", 80);
        string question = NormalizeRequired(JsonSchemas.GetString(input, "question"), "question", 600);
        string recommended = NormalizeRequired(JsonSchemas.GetString(input, "recommended_choice_id"), "recommended_choice_id", 40);
        // allow_custom_input defaults to false when it is missing or not a JSON boolean; the
        // ValueKind test keeps GetBoolean from being called on any other kind.
        bool allowCustom = input.TryGetProperty("allow_custom_input", out JsonElement allowCustomElement)
            && allowCustomElement.ValueKind is JsonValueKind.True or JsonValueKind.False
            && allowCustomElement.GetBoolean();
        IReadOnlyList<UserInputChoice> choices = ParseChoices(input);
        // The recommended id must equal a choice id exactly, using an ordinal comparison. Both
        // sides are first trimmed and cut to 40 characters, so they are compared in the same
        // normalized form.
        if (!choices.Any(choice => string.Equals(choice.Id, recommended, StringComparison.Ordinal)))
        {
            throw new ArgumentException("`recommended_choice_id` must match one of the choice ids.");
        }

        return new UserInputRequest
        {
            Id = requestId,
            Header = header,
            Question = question,
            Choices = choices,
            RecommendedChoiceId = recommended,
            AllowCustomInput = allowCustom,
            AgentId = agentId,
            TurnId = turnId
        };
    }

    /// <summary>Returns the stable result contract for a settled user-input question.</summary>
    public static string SerializeAnswer(string requestId, UserInputAnswer answer)
    {
        ArgumentException.ThrowIfNullOrEmpty(requestId);
        ArgumentNullException.ThrowIfNull(answer);
        // Produces an object with requestId, state, choiceId and text. The state is the enum
        // member's name in lower case, and a null choiceId or text is written as JSON null.
        return JsonSerializer.Serialize(new
        {
            requestId,
            state = answer.State.ToString().ToLowerInvariant(),
            choiceId = answer.ChoiceId,
            @text = answer.Text
        });
    }

    internal static IReadOnlyList<UserInputChoice> ParseChoices(JsonElement input)
    {
        if (!input.TryGetProperty("choices", out JsonElement choicesElement) || choicesElement.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException("`choices` must contain 2-3 options.");
        }

        // Each field error names its position; for example, a blank label in the second choice
        // reports choices[1].label. These errors are raised while ToArray runs, before the count
        // check.
        var choices = choicesElement.EnumerateArray().Select((choice, index) => new UserInputChoice
        {
            Id = NormalizeRequired(JsonSchemas.GetString(choice, "id"), $"choices[{index}].id", 40),
            Label = NormalizeRequired(JsonSchemas.GetString(choice, "label"), $"choices[{index}].label", 60),
            Description = NormalizeRequired(JsonSchemas.GetString(choice, "description"), $"choices[{index}].description", 240)
        }).ToArray();

        // Because the count is checked after parsing, an array of 1 or 4 valid choices is rejected
        // here. An invalid element in a 4-item array reports its field error first.
        if (choices.Length is < 2 or > 3)
        {
            throw new ArgumentException("`choices` must contain 2-3 options.");
        }
        // Ids are compared after trimming and truncation, so two ids that differ only beyond the
        // 40th character count as duplicates.
        if (choices.Select(choice => choice.Id).Distinct(StringComparer.Ordinal).Count() != choices.Length)
        {
            throw new ArgumentException("Choice ids must be unique.");
        }
        return choices;
    }

    private static string NormalizeRequired(string? value, string name, int maxLength)
    {
        string normalized = value?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(normalized)) throw new ArgumentException($"`{name}` is required.");
        // A value longer than maxLength is cut and then loses its trailing whitespace. For
        // example, a 90-character header keeps its first 80 characters, or fewer if the 80th is a
        // space.
        return normalized.Length <= maxLength ? normalized : normalized[..maxLength].TrimEnd();
    }
}
