/*
 * Static helpers for the single-agent chat loop: they repair tool-call history, estimate its size,
 * classify tool calls, and turn plan-mode output into titles, steps and an execution prompt.
 * PruneDanglingToolCallHistory, with ClassifyToolResults, rebuilds history so each kept assistant
 * tool call is followed by results for all its call ids. EstimateHistoryTokens approximates size
 * from character counts. ExtractPlanSteps and ExtractPlanTitle read the Markdown shape that
 * PlanModeSystemPrompt asks for, and BuildApprovedPlanExecutionContext numbers a step list of that
 * kind into milestones.
 */
using System.Text.Json;
using Microsoft.Extensions.AI;
using Dramenex.CodeAgent.Tools;
using CodeTool = Dramenex.CodeAgent.ToolDefinition;

namespace Dramenex.CodeAgent.Runtime;

internal static class SingleAgentChatHelpers
{
    /// <summary>
    /// Its section list includes Milestones and Files and changes, the headings ExtractPlanSteps
    /// looks for first.
    /// </summary>
    public const string PlanModeSystemPrompt =
        """
        You are in dramenex-code plan mode. Produce a grounded design document only.
        Do not call tools, edit files, run commands, or claim that work has been done.
        Use a Markdown title and these sections: Goal and scope, What I found,
        Proposed design, Milestones, Files and changes, Verification and acceptance,
        Risks and recovery, and Decision log.
        Cite only workspace files that were actually inspected; do not invent
        package-cache, tool-installation, or host-machine paths.
        CRITICAL: output ONLY human-readable plan text. Never emit tool calls or any
        tool-call/protocol syntax — no `TodoWrite [...]`, no `assistant{...}` /
        `system{...}` blocks, no JSON arrays of todos, no function-call markup. If you
        want to track tasks, put independently verifiable increments under Milestones; the
        real task list is created with the TodoWrite tool later, during execution.
        If repository context is missing, state that limitation plainly instead of inventing files.
        End with a short note that execution will start only after approval.
        """;


    /// <summary>
    /// Removes assistant tool-call turns whose results are incomplete, together with
    /// orphaned tool messages and unmatched results. Returns the number of removed items.
    /// </summary>
    public static int PruneDanglingToolCallHistory(List<ChatMessage> history)
    {
        if (history.Count == 0) return 0;
        var removed = 0;
        var sanitized = new List<ChatMessage>(history.Count);
        // The index advances manually: by one for an ordinary message, or past a call and all its
        // contiguous tool messages in one jump.
        for (var i = 0; i < history.Count;)
        {
            var call = history[i];
            if (!IsAssistantToolCallMessage(call))
            {
                // A tool message reached here follows no assistant tool call, so it is orphaned
                // and left out.
                if (IsToolMessage(call)) removed++;
                else sanitized.Add(call);
                i++;
                continue;
            }

            // Null or blank call ids are ignored, so a call whose ids are all blank has an empty
            // expected set and is never retained.
            var expected = call.Contents.OfType<FunctionCallContent>()
                .Select(item => item.CallId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToHashSet(StringComparer.Ordinal);
            var valid = new List<ChatMessage>();
            var satisfied = new HashSet<string>(StringComparer.Ordinal);
            var cursor = i + 1;
            for (; cursor < history.Count && IsToolMessage(history[cursor]); cursor++)
            {
                var result = history[cursor];
                // A tool message goes into valid if at least one of its results matches an
                // expected id. Results matching none add to removed. A message with no match is
                // left out of valid and counts only through its unmatched result contents.
                var (ids, contentInvalid) = ClassifyToolResults(result, expected);
                if (ids.Count > 0)
                {
                    foreach (var id in ids) satisfied.Add(id);
                    valid.Add(result);
                }
                removed += contentInvalid;
            }

            // The block survives only when every expected id has a result. For call ids a and b
            // with a result only for a, the call and that one result message are both dropped and
            // removed grows by 2.
            var retainAll = expected.Count > 0 && satisfied.Count == expected.Count;
            if (retainAll)
            {
                sanitized.Add(call);
                sanitized.AddRange(valid);
            }
            else
            {
                removed += 1 + valid.Count; // call + its matched results
            }
            i = cursor;
        }
        // With nothing counted, the list is left untouched; otherwise its contents are replaced in
        // place, so callers holding the same List see the pruned history.
        if (removed == 0) return 0;
        history.Clear();
        history.AddRange(sanitized);
        return removed;
    }

    /// <summary>
    /// Splits one tool message's results into call ids found in expected and a count of results
    /// whose id is empty or unexpected.
    /// </summary>
    private static (List<string> Ids, int InvalidContents) ClassifyToolResults(ChatMessage message, HashSet<string> expected)
    {
        var ids = new List<string>();
        var invalid = 0;
        foreach (var result in message.Contents.OfType<FunctionResultContent>())
        {
            if (!string.IsNullOrEmpty(result.CallId) && expected.Contains(result.CallId))
                ids.Add(result.CallId);
            else invalid++;
        }
        return (ids, invalid);
    }

    public static bool IsAssistantToolCallMessage(ChatMessage message) =>
        message.Role == ChatRole.Assistant && message.Contents.OfType<FunctionCallContent>().Any();

    public static bool IsToolMessage(ChatMessage message) => message.Role == ChatRole.Tool;

    /// <summary>
    /// Approximates 6 tokens per message plus a quarter of its characters, rounded down per
    /// message, so a 400-character text message gives 6 + 100 = 106. Only text, function-call names
    /// and arguments, and function results are counted; other content types add nothing.
    /// </summary>
    public static int EstimateHistoryTokens(IReadOnlyList<ChatMessage> history)
    {
        var tokens = 0;
        foreach (var message in history)
        {
            var chars = message.AuthorName?.Length ?? 0;
            foreach (var content in message.Contents)
            {
                switch (content)
                {
                    case TextContent text:
                        chars += text.Text?.Length ?? 0;
                        break;
                    case FunctionCallContent call:
                        chars += call.Name?.Length ?? 0;
                        if (call.Arguments is not null) chars += JsonSerializer.Serialize(call.Arguments).Length;
                        break;
                    case FunctionResultContent result:
                        chars += SerializeResultLength(result.Result);
                        break;
                }
            }
            tokens += 6 + chars / 4;
        }
        return tokens;
    }

    /// <summary>
    /// Strings and string JsonElements count their bare text without JSON quotes. Other
    /// JsonElements count their raw JSON, and any remaining object counts its serialized JSON.
    /// </summary>
    private static int SerializeResultLength(object? result) => result switch
    {
        null => 0,
        string text => text.Length,
        JsonElement element when element.ValueKind != JsonValueKind.String => element.GetRawText().Length,
        JsonElement element => element.GetString()?.Length ?? 0,
        _ => JsonSerializer.Serialize(result).Length,
    };

    /// <summary>
    /// Matches "plan" case-insensitively; null or any other mode is not plan mode.
    /// </summary>
    public static bool IsPlanMode(string? permissionMode) =>
        string.Equals(permissionMode, "plan", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// code_bash is judged by its command argument instead of its ReadOnly flag, and a missing
    /// command is checked as an empty string. Every other tool is mutating exactly when it is not
    /// flagged ReadOnly.
    /// </summary>
    public static bool IsMutatingTool(CodeTool tool, JsonElement args) =>
        tool.Name == "code_bash"
            ? !BashTool.IsReadOnly(JsonSchemas.GetString(args, "command") ?? string.Empty)
            : !tool.ReadOnly;

    /// <summary>
    /// Returns whether a tool call may have an effect; Bash calls are classified by their command.
    /// </summary>
    public static bool HasEffect(CodeTool tool, JsonElement args) =>
        tool.Name == "code_bash"
            ? !BashTool.IsReadOnly(JsonSchemas.GetString(args, "command") ?? string.Empty)
            : tool.EffectiveEffect != ToolEffectKind.ReadOnly;

    public static bool IsTestCommand(CodeTool tool, JsonElement args)
    {
        if (tool.Name != "code_bash") return false;
        // Matching is by lowercase substring, so "npm run test" hits via " test" and "pytest -q"
        // hits via "pytest". A command that merely contains one of these strings elsewhere also
        // counts.
        var command = (JsonSchemas.GetString(args, "command") ?? string.Empty).Trim().ToLowerInvariant();
        return command.Contains(" test", StringComparison.Ordinal) ||
            command.StartsWith("test ", StringComparison.Ordinal) ||
            command.Contains("dotnet test", StringComparison.Ordinal) ||
            command.Contains("npm test", StringComparison.Ordinal) ||
            command.Contains("yarn test", StringComparison.Ordinal) ||
            command.Contains("pnpm test", StringComparison.Ordinal) ||
            command.Contains("pytest", StringComparison.Ordinal) ||
            command.Contains("go test", StringComparison.Ordinal) ||
            command.Contains("cargo test", StringComparison.Ordinal);
    }

    public static IReadOnlyList<string> ExtractPlanSteps(string plan)
    {
        // Lines are trimmed and blank ones dropped first, so headings and bullets are compared
        // without indentation.
        var lines = plan.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Trim()).ToArray();
        // Sections are tried in this order: Milestones, then Files and changes, then
        // Implementation. A heading present with no lines under it yields an empty array, which
        // still stops this chain at that section.
        var sectionLines = LinesInSection(lines, "Milestones") ?? LinesInSection(lines, "Files and changes") ?? LinesInSection(lines, "Implementation");
        var steps = ExtractSteps(sectionLines ?? lines);
        // If the chosen section holds no list items, the whole plan is scanned instead.
        if (steps.Length == 0 && sectionLines is not null) steps = ExtractSteps(lines);
        // With no steps found anywhere, the single fallback step is the plan itself, cut to 240
        // characters plus "..." when longer.
        return steps.Length > 0 ? steps : [plan.Length <= 240 ? plan : plan[..240] + "..."];
    }

    /// <summary>
    /// Keeps lines starting with "- ", "* " or a digit, strips leading bullet characters, then
    /// removes an all-digit "N. " prefix. For example, "- 2. Add parser" becomes "Add parser",
    /// while "10x faster. Done" stays whole because "10x faster" is not all digits. At most 8 steps
    /// are kept.
    /// </summary>
    private static string[] ExtractSteps(IEnumerable<string> lines) => lines
        .Where(line => line.StartsWith("- ", StringComparison.Ordinal) || line.StartsWith("* ", StringComparison.Ordinal) || char.IsDigit(line.FirstOrDefault()))
        .Select(line => line.TrimStart('-', '*', ' ', '\t'))
        .Select(line =>
        {
            var numbered = line.IndexOf(". ", StringComparison.Ordinal);
            return numbered > 0 && line[..numbered].All(char.IsDigit) ? line[(numbered + 2)..].Trim() : line.Trim();
        })
        .Where(line => line.Length > 0)
        .Take(8)
        .ToArray();

    /// <summary>
    /// Only a level-one heading counts, since a line like "## Goal" does not start with "# ";
    /// without one, the title is "Plan ready".
    /// </summary>
    public static string ExtractPlanTitle(string plan) =>
        plan.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault(line => line.StartsWith("# ", StringComparison.Ordinal))?[2..].Trim()
        is { Length: > 0 } title ? title : "Plan ready";

    /// <summary>
    /// The user's edits, when given, follow the plan and take precedence over it.
    /// </summary>
    public static string BuildApprovedPlanExecutionContext(string planId, string plan, IReadOnlyList<string> steps, string? edits = null)
    {
        // With no steps, a single generic milestone is used, so the prompt always lists at least
        // one.
        var milestones = steps.Count > 0
            ? string.Join('\n', steps.Select((step, index) => $"{index + 1}. {step}"))
            : "1. Execute the approved design and verify its acceptance criteria.";
        var context = $"""
        The user approved this implementation plan (`{planId}`). Treat its scope and decisions as binding for this execution turn.

        Before any mutable tool, call TodoWrite with planId `{planId}` and the complete approved milestone list below. Give each task a stable ID such as `step-1`; preserve IDs and completed tasks in every later snapshot; keep exactly one task `in_progress` while actionable work remains.

        Update TodoWrite after each meaningful milestone, not after arbitrary tool calls. Carry execution-time discoveries and decisions forward as complete lists. If evidence requires a material scope change, mark the affected task `blocked`, explain the conflict, and request replanning instead of silently changing approved scope.

        Before the final response, publish a terminal TodoWrite snapshot: every task `completed` with a concise outcome, or a `blocked` task with the blocker and outcome. Verification is part of the approved work.

        Approved milestones:
        {milestones}

        Approved plan:
        {plan.Trim()}
        """;
        // Null, empty or whitespace-only edits add nothing to the context.
        return string.IsNullOrWhiteSpace(edits)
            ? context
            : context + "\n\nUser edits to the approved plan (they take precedence over it):\n" + edits.Trim();
    }

    /// <summary>
    /// Returns the lines after the first "## section" heading, matched case-insensitively against
    /// the whole trimmed line, up to the next line starting with '#' at any level. Returns null
    /// when the heading is absent.
    /// </summary>
    private static string[]? LinesInSection(IReadOnlyList<string> lines, string section)
    {
        var heading = "## " + section;
        var start = -1;
        for (var i = 0; i < lines.Count; i++) if (string.Equals(lines[i], heading, StringComparison.OrdinalIgnoreCase)) { start = i + 1; break; }
        if (start < 0) return null;
        var result = new List<string>();
        for (var i = start; i < lines.Count && !lines[i].StartsWith('#'); i++) result.Add(lines[i]);
        return [.. result];
    }
}
