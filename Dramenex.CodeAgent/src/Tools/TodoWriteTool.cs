using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// <c>TodoWrite</c> — the agent's working checklist for the session. Each call replaces the whole
/// list and returns it rendered, so the model sees the current plan in its context.
/// </summary>
public static class TodoWriteTool
{
    /// <summary>
    /// Compared ordinally, so a status must be exactly lowercase; "Pending" is rejected.
    /// </summary>
    private static readonly HashSet<string> Statuses = new(StringComparer.Ordinal) { "pending", "in_progress", "completed" };
    /// <summary>
    /// Process-wide and keyed by session id; each successful call overwrites that session's entry
    /// with the latest rendered list.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Lists = new(StringComparer.Ordinal);

    public static ToolDefinition Build() => new()
    {
        Name = "TodoWrite",
        Description = "Replace the session's todo list. Pass every item each time with its status " +
                      "(pending, in_progress, completed); keep at most one item in_progress.",
        ParametersSchema = JsonSchemas.Parse("""
            {
              "type": "object",
              "required": ["todos"],
              "properties": {
                "todos": {
                  "type": "array",
                  "items": {
                    "type": "object",
                    "required": ["id", "content", "status"],
                    "properties": {
                      "id":       { "type": "string", "description": "Stable step id; keep it across updates." },
                      "content":  { "type": "string" },
                      "status":   { "type": "string", "enum": ["pending", "in_progress", "completed"] },
                      "revision": { "type": "integer", "description": "Step revision last returned for a selected work item." },
                      "parentId": { "type": "string" }
                    }
                  }
                }
              }
            }
            """),
        ReadOnly = true,
        Silent = true,
        Execute = ExecuteAsync,
    };

    private static Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        if (!input.TryGetProperty("todos", out var todos) || todos.ValueKind != JsonValueKind.Array)
            return Task.FromResult("error: `todos` must be an array.");

        var sb = new StringBuilder();
        // The first invalid item returns an error before Lists is written, so a bad update leaves
        // the previous list in place.
        foreach (var item in todos.EnumerateArray())
        {
            var content = item.ValueKind == JsonValueKind.Object ? JsonSchemas.GetString(item, "content") : null;
            var status = item.ValueKind == JsonValueKind.Object ? JsonSchemas.GetString(item, "status") : null;
            // Only content and status are checked and rendered; id, revision and parentId are
            // accepted but not used here.
            if (string.IsNullOrWhiteSpace(content) || status is null || !Statuses.Contains(status))
                return Task.FromResult("error: each todo needs `content` and a `status` of pending, in_progress or completed.");
            // E.g. an in_progress item "Run tests" renders as "[~] Run tests".
            var mark = status switch { "completed" => "[x]", "in_progress" => "[~]", _ => "[ ]" };
            sb.Append(mark).Append(' ').Append(content.Trim()).Append('\n');
        }

        // An empty array is accepted and stores "(empty)", which clears the list.
        var rendered = sb.Length == 0 ? "(empty)" : sb.ToString();
        // Calls with no session id all share the empty-string key.
        Lists[ctx.SessionId ?? string.Empty] = rendered;
        return Task.FromResult("Todo list updated:\n" + rendered);
    }
}
