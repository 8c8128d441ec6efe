/*
 * Turns a model request into a durable child session: Build describes the `task`/`orchestrator`
 * schema and the title, and ExecuteAsync runs per call. It admits only the root agent and requires
 * child-session control from the runtime. It then validates the input, hands a ChildSessionRequest
 * to ctx.ChildSessions and reports the new session's id and link.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Creates a durable read-only child session. Unlike dramenex_delegate_task, the
/// child is a first-class ICodeAgentSession: it has its own history, can be
/// opened by the user, and interrupts independently of this turn.
/// </summary>
public static class CreateSessionTool
{
    /// <summary>
    /// Public so other code can refer to the tool by name instead of repeating the string.
    /// </summary>
    public const string ToolName = "dramenex_create_session";

    public static ToolDefinition Build()
        => new()
        {
            Name = ToolName,
            Description = "Create a durable child Dramenex Code session for work that should continue independently and remain visible to the user. The child inherits this session's project and machine, starts read-only, and cannot create another child. Do not use this for a quick bounded investigation; use dramenex_delegate_task instead.",
            ParametersSchema = JsonSchemas.Parse("""
                {
                  "type": "object",
                  "required": ["task"],
                  "properties": {
                    "task": { "type": "string", "description": "Self-contained task and expected deliverable for the child session." },
                    "orchestrator": { "type": "string", "enum": ["none", "magentic", "group"], "description": "Optional child orchestration style. Defaults to a normal single-agent session." }
                  }
                }
                """),
            ReadOnly = true,
            TitleFactory = input => "Create child session: " + TrimTitle(JsonSchemas.GetString(input, "task")),
            Execute = ExecuteAsync
        };

    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // Ordinal, case-sensitive match, so only the exact id "agent_root" passes; every other id,
        // including null or a differently cased one, throws before any input is read.
        if (!string.Equals(ctx.AgentId, "agent_root", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Only the root agent can create a durable child session.");
        }
        // Checked before the arguments, so a runtime without child-session support fails the same
        // way whatever was sent.
        if (ctx.ChildSessions == null)
        {
            throw new InvalidOperationException("Durable child-session control is unavailable in this runtime.");
        }

        // Trimming comes before both checks, so whitespace-only input counts as missing and the
        // length limit applies to the trimmed text.
        var task = JsonSchemas.GetString(input, "task")?.Trim();
        if (string.IsNullOrWhiteSpace(task))
        {
            throw new ArgumentException("`task` is required");
        }
        // For example, a 8,001-character task throws while exactly 8,000 passes.
        if (task.Length > 8000)
        {
            throw new ArgumentException("`task` must be 8,000 characters or fewer");
        }

        // An absent orchestrator means "none"; the match below is exact and case-sensitive, so
        // "Group" is rejected rather than normalised.
        var orchestrator = JsonSchemas.GetString(input, "orchestrator") ?? "none";
        if (orchestrator is not ("none" or "magentic" or "group"))
        {
            throw new ArgumentException("`orchestrator` must be none, magentic, or group");
        }

        var child = await ctx.ChildSessions.CreateAsync(
            new ChildSessionRequest(task, orchestrator),
            ctx.CancellationToken).ConfigureAwait(false);
        // Gives the model the id and deep link of the created session so it can point the user at
        // it.
        return $"Created durable child session {child.SessionId}. Open it at {child.DeepLink}";
    }

    private static string TrimTitle(string? value)
    {
        // A blank task gets the placeholder "new task"; otherwise the text is trimmed and cut to
        // 48 characters plus an ellipsis, so a 60-character task yields a 49-character suffix.
        var trimmed = string.IsNullOrWhiteSpace(value) ? "new task" : value.Trim();
        return trimmed.Length <= 48 ? trimmed : trimmed[..48] + "…";
    }
}
