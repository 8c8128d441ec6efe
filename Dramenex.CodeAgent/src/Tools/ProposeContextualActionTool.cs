/*
 * Builds a read-only tool whose execution only checks the model's input and returns a fixed
 * confirmation string. It never performs the suggested action. The kind is trimmed, lower-cased
 * and matched against the same four values the schema lists. The title, body and optional label
 * are trimmed and capped at the schema's lengths. The title factory reuses NormalizeKind, so an
 * unknown or missing kind is shown as "Suggest action".
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace Dramenex.CodeAgent.Tools;

/// <summary>Typed contextual-action presentation; it performs no action and is read-only.</summary>
public static class ProposeContextualActionTool
{
    public const string ToolName = "code_propose_contextual_action";

    /// <summary>
    /// Ordinal matching works because NormalizeKind lower-cases first; this set must stay equal to
    /// the schema's enum.
    /// </summary>
    private static readonly IReadOnlySet<string> Kinds = new HashSet<string>(
        ["idea", "followup", "todo", "repeat"], StringComparer.Ordinal);

    public static ToolDefinition Build() => new()
    {
        Name = ToolName,
        Description = "Offer one typed contextual action for the app to show as an accept/dismiss card. Call only for kinds explicitly enabled by the system prompt. The tool never performs the action or writes memory.",
        ParametersSchema = JsonSchemas.Parse("""
{
  "type": "object",
  "additionalProperties": false,
  "required": ["kind", "title", "body"],
  "properties": {
    "kind": {
      "type": "string",
      "enum": ["idea", "followup", "todo", "repeat"],
      "description": "Typed action kind enabled by the current system prompt."
    },
    "title": {
      "type": "string",
      "maxLength": 120,
      "description": "Concise card title."
    },
    "body": {
      "type": "string",
      "maxLength": 2000,
      "description": "Concrete suggestion shown for user review."
    },
    "action_label": {
      "type": "string",
      "maxLength": 32,
      "description": "Optional short accept-button label."
    }
  }
}
"""),
        ReadOnly = true,
        TitleFactory = input => $"Suggest {NormalizeKind(JsonSchemas.GetString(input, "kind")) ?? "action"}",
        Execute = static (input, _) =>
        {
            string? kind = NormalizeKind(JsonSchemas.GetString(input, "kind"))
                ?? throw new ArgumentException("`kind` must be idea|followup|todo|repeat.");
            // The normalized values are not used; these calls matter only because
            // NormalizeRequired throws when title or body is missing or blank.
            NormalizeRequired(JsonSchemas.GetString(input, "title"), "title", 120);
            NormalizeRequired(JsonSchemas.GetString(input, "body"), "body", 2000);
            NormalizeOptional(JsonSchemas.GetString(input, "action_label"), 32);
            return Task.FromResult($"Structured {kind} suggestion offered for user review; no action was performed.");
        },
    };

    internal static string? NormalizeKind(string? value)
    {
        string? result = value?.Trim().ToLowerInvariant();
        return result is not null && Kinds.Contains(result) ? result : null;
    }

    private static string NormalizeRequired(string? value, string name, int maxLength) =>
        NormalizeOptional(value, maxLength) ?? throw new ArgumentException($"`{name}` is required.");

    private static string? NormalizeOptional(string? value, int maxLength)
    {
        string? result = value?.Trim();
        // Whitespace-only text counts as absent, so a required field holding only spaces is
        // rejected.
        if (string.IsNullOrWhiteSpace(result)) return null;
        // A 130-character title is cut to 120 characters and then trailing whitespace is trimmed,
        // so the result can be shorter than the cap.
        return result.Length <= maxLength ? result : result[..maxLength].TrimEnd();
    }
}
