/*
 * Defines a session-rename tool whose execution only normalizes the requested title and returns a
 * confirmation string. The same NormalizeTitle routine also produces the tool-call title, so the
 * displayed title and the result text agree. Normalization turns line breaks into spaces, trims,
 * collapses repeated spaces and caps the length at MaxTitleLength.
 */
using System.Text.Json;
namespace Dramenex.CodeAgent.Tools;

public static class RenameSessionTool
{
    public const int MaxTitleLength = 80;

    public static ToolDefinition Build()
    {
        JsonElement schema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["title"],
              "properties": {
                "title": {
                  "type": "string",
                  "description": "Short human-readable session title, ideally 3-8 words."
                }
              }
            }
            """);

        return new ToolDefinition
        {
            Name = "code_rename_session",
            Description = "Rename the current Dramenex Code session with a short human-readable\r\ntitle (3-8 words) summarising the task. The app shows the rename as a\r\nquiet in-transcript notice and persists the title.\r\n\r\nWhen to call it (the rename policy — follow it exactly):\r\n- Rename ONCE, the moment the task first becomes clear (usually right\r\n  after your first substantive reply). Don't rename on the opening\r\n  turn before you understand the goal.\r\n- Rename AGAIN only on a drastic theme shift — the user pivots to a\r\n  genuinely different task. A follow-up, refinement, or continuation\r\n  of the SAME task is not a theme shift; do not rename for it.\r\n- Never rename repeatedly or to cosmetically tweak an existing title.\r\n- If the title already captures the work, or differs only trivially\r\n  from the current one (same words, different casing/punctuation),\r\n  do NOT call this tool — it would be a no-op the app ignores.\r\n- If the user appears to have set the title themselves (a manual\r\n  title that doesn't read like one you'd generate), leave it alone —\r\n  don't fight a user-chosen name.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = static input => NormalizeTitle(JsonSchemas.GetString(input, "title")) ?? "Rename session",
            Execute = ExecuteAsync
        };
    }

    private static Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // A missing, null or whitespace-only title normalizes to null, so the coalesce throws.
        string title = NormalizeTitle(JsonSchemas.GetString(input, "title"))
            ?? throw new ArgumentException("`title` is required");
        return Task.FromResult("Session renamed to \"" + title + "\".");
    }

    public static string? NormalizeTitle(string? title)
    {
        string normalized = (title ?? string.Empty)
            .Replace('\r', ' ')
            .Replace('\n', ' ')
            .Trim();
        // Replace works on non-overlapping pairs, so runs longer than two need repeated passes;
        // six spaces become three, then two, then one. Tabs are left as they are.
        while (normalized.Contains("  ", StringComparison.Ordinal))
        {
            normalized = normalized.Replace("  ", " ", StringComparison.Ordinal);
        }

        if (normalized.Length == 0) return null;
        // Truncation cuts at 80 characters and then trims trailing spaces, so a title whose 80th
        // character is a space comes back with 79.
        return normalized.Length <= MaxTitleLength
            ? normalized
            : normalized[..MaxTitleLength].TrimEnd();
    }
}
