/*
 * Lets the root agent hand a bounded investigation to ctx.Delegation and get an answer back in the
 * same turn. Build supplies the schema and title. ExecuteAsync checks the caller and the runtime
 * capability, validates `task`, settles a round count, then awaits RunAsync and returns only the
 * run's summary as the tool result.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Exposes read-only ephemeral orchestration as a callable specialist tool,
/// so a coordinator can ask Dramenex subagents to investigate in this turn
/// without creating durable child sessions.
/// </summary>
public static class DelegateTaskTool
{
    /// <summary>
    /// The create-session tool's description steers the model to this name for quick bounded work.
    /// </summary>
    public const string ToolName = "dramenex_delegate_task";

    public static ToolDefinition Build()
        => new()
        {
            Name = ToolName,
            Description = "Delegate a bounded read-only investigation to ephemeral specialist agents and return their synthesis in this turn. The delegation is not a user-visible session, cannot mutate files, cannot recursively delegate, and cannot create sessions.",
            ParametersSchema = JsonSchemas.Parse("""
                {
                  "type": "object",
                  "required": ["task"],
                  "properties": {
                    "task": { "type": "string", "description": "Focused investigation or review with a concrete expected answer." },
                    "max_rounds": { "type": "integer", "minimum": 2, "maximum": 12, "description": "Maximum orchestration rounds. Defaults to 6." }
                  }
                }
                """),
            ReadOnly = true,
            TitleFactory = input => "Delegate: " + TrimTitle(JsonSchemas.GetString(input, "task")),
            Execute = ExecuteAsync
        };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // Ordinal comparison: any agent id other than exactly "agent_root", null included, is
        // rejected before the input is looked at.
        if (!string.Equals(ctx.AgentId, "agent_root", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only the root agent can start an ephemeral delegation.");
        }
        if (ctx.Delegation == null)
        {
            throw new InvalidOperationException("Ephemeral delegation is unavailable in this runtime.");
        }

        var task = JsonSchemas.GetString(input, "task")?.Trim();
        // Input was trimmed first, so whitespace-only counts as missing and the 8,000-character
        // limit is measured after trimming.
        if (string.IsNullOrWhiteSpace(task))
        {
            throw new ArgumentException("`task` is required");
        }
        if (task.Length > 8000)
        {
            throw new ArgumentException("`task` must be 8,000 characters or fewer");
        }

        // The schema's 2–12 range is enforced here as well: 20 becomes 12 and 1 becomes 2. An
        // absent value, or a number that is not a whole 32-bit integer such as 3.5, gives the
        // default 6.
        var rounds = input.TryGetProperty("max_rounds", out var roundsElement)
            && roundsElement.TryGetInt32(out var parsed)
            ? Math.Clamp(parsed, 2, 12)
            : 6;
        var result = await ctx.Delegation.RunAsync(
            new DelegatedTaskRequest(task, rounds),
            ctx.CancellationToken).ConfigureAwait(false);
        // Only the summary reaches the model; nothing else on the result is returned.
        return result.Summary;
    }

    private static string TrimTitle(string? value)
    {
        // The placeholder is "task" here, unlike "new task" for child sessions; long titles keep
        // 48 characters plus an ellipsis.
        var trimmed = string.IsNullOrWhiteSpace(value) ? "task" : value.Trim();
        return trimmed.Length <= 48 ? trimmed : trimmed[..48] + "…";
    }
}
