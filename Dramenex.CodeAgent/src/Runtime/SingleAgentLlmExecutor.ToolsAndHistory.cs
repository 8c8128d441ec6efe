using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Dramenex.Extensions.Abstractions;
using Microsoft.Agents.AI.Workflows;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    // TurnStartMessages are conversation messages only. Normal provider requests also append
    // prompt/memory/tool instruction messages at the front of the request, so splicing those
    // same indexes back into request history would target the wrong records.
    private static IReadOnlyList<List<ChatMessage>> BuildRemovableRequestHistoryGroups(
        IReadOnlyList<ChatMessage> messages,
        string turnStartUserMessageFingerprint)
    {
        // With no fingerprint there is no anchor, so nothing is offered for removal.
        if (string.IsNullOrWhiteSpace(turnStartUserMessageFingerprint))
            return [];

        var spans = Compaction.MessageGrouping.GroupMessages(messages, new Compaction.MessageAnnotationStore());
        var groups = new List<List<ChatMessage>>();
        List<ChatMessage>? current = null;
        var boundaryGroupIndex = -1;
        ChatMessage? boundaryMessage = null;

        // Anchor the removable range by conversation content, not by request-list index. The
        // boundary the executor captures is `request.Messages.Count`, which (when compaction is
        // configured) measures the COMPACTED conversation — not the RuntimeState transcript
        // `messages` that we cut from. Compaction shrinks conversation history; a system reminder
        // (a far larger chunk) is appended after it. So a boundary index can sit past most of
        // `messages.Count` and cut away every prior group at once, leaving the retry with no user
        // anchor and a prefix of only assistant/tool content. Identity-matching a real user message
        // (the turn-start input the executor mints) is index-agnostic and cannot mis-cut.
        //
        // Searched from the END of the list, not by the first fingerprint hit: FingerprintMessages
        // cuts per-message text at a FIXED character window, so two distinct long messages that
        // share a common prefix collide on the same fingerprint. A first-match scan then anchored
        // on the wrong (typically the older) copy, and GROUPING that single old message absorbed
        // every later group into one — silently discarding the model's entire tool loop on retry.
        // The boundary is the most recent turn-start message, so the last match wins.
        for (var index = messages.Count - 1; index >= 0; index--)
        {
            var message = messages[index];
            if (message.Role == ChatRole.User
                && string.Equals(
                    Compaction.CompactionProjectionState.FingerprintMessages([message]),
                    turnStartUserMessageFingerprint,
                    StringComparison.Ordinal))
            {
                boundaryMessage = message;
                break;
            }
        }

        if (boundaryMessage is null)
            return [];

        foreach (var span in spans)
        {
            if (span.Kind == Compaction.GroupKind.System)
                continue;

            // A User span closes the open group, so each group is one user span plus the spans
            // that follow it. Any non-System spans before the first User span form a group of
            // their own.
            if (span.Kind == Compaction.GroupKind.User && current is { Count: > 0 })
            {
                groups.Add(current);
                current = null;
            }

            current ??= new();
            // Each message is added before the group is closed, so groups.Count here is the index
            // this group will have once it is added to groups.
            for (var spanIndex = span.StartIndex; spanIndex <= span.EndIndex; spanIndex++)
            {
                current.Add(messages[spanIndex]);
                if (ReferenceEquals(messages[spanIndex], boundaryMessage))
                    boundaryGroupIndex = groups.Count;
            }
        }

        if (current is { Count: > 0 })
            groups.Add(current);

        // Only groups strictly before the boundary group are removable. The group holding the
        // latest turn-start message, and everything after it, always stays. If no non-System span
        // contains the boundary message, nothing is removable.
        return boundaryGroupIndex >= 0
            ? groups.Take(boundaryGroupIndex).ToArray()
            : [];
    }

    private static List<ChatMessage> MessagesAfterRemovingGroups(
        IReadOnlyList<ChatMessage> messages,
        IReadOnlyList<List<ChatMessage>> groups,
        int groupCount)
    {
        // A count of zero or less returns a copy, never the caller's list.
        if (groupCount <= 0)
            return messages.ToList();

        // Reference equality drops exactly the grouped instances. A separate message with equal
        // content stays. A groupCount larger than groups.Count simply removes every group.
        var removed = new HashSet<ChatMessage>(
            groups.Take(groupCount).SelectMany(group => group),
            ReferenceEqualityComparer.Instance);
        return messages.Where(message => !removed.Contains(message)).ToList();
    }

    private static AITool CreateToolDeclaration(ToolDefinition tool)
        => AIFunctionFactory.CreateDeclaration(
            tool.Name,
            tool.Description ?? string.Empty,
            tool.ParametersSchema.Clone());

    /// <summary>
    /// A SelectedProjectIntelligenceWork session is an execution turn on one persisted knowledge/task
    /// item, selected either by id or by the current execution grant.
    /// </summary>
    private bool HasSelectedProjectIntelligenceWork()
        => !string.IsNullOrWhiteSpace(_options.SelectedProjectIntelligenceWorkItemId)
            || !string.IsNullOrWhiteSpace(_options.GetProjectIntelligenceExecutionGrant?.Invoke()?.WorkItemId);

    private static IReadOnlyList<ToolDefinition> SelectRelevantTools(
        IReadOnlyList<ToolDefinition> tools,
        string turnText,
        bool selectedWork = false)
    {
        var hay = (turnText ?? string.Empty).ToLowerInvariant();

        var selected = new List<ToolDefinition>(tools.Count);
        foreach (var tool in tools)
        {
            // A SelectedProjectIntelligenceWork run is a normal execution turn on one explicit
            // persisted task item: it always gets the selected-work management surface
            // (ReadSelectedWorkItem/CompleteSelectedWorkItem/TodoWrite/code_write_doc) on top of
            // the core floor and the relevance matching below.
            if (selectedWork && SelectedWorkToolNames.Contains(tool.Name))
            {
                // This compares the original, unlowered name, so casing must match the set
                // exactly.
                selected.Add(tool);
                continue;
            }

            var name = tool.Name.ToLowerInvariant();

            // This is an ordinal substring test on the lowercased name, so an entry like "_edit"
            // also pulls in any tool whose name merely contains it.
            if (CoreToolSubstrings.Any(s => name.Contains(s, StringComparison.Ordinal)))
            {
                selected.Add(tool);
                continue;
            }

            // With empty or null turn text, only selected-work and core tools survive.
            if (hay.Length == 0)
                continue;

            // For example, "mcp__github_create_issue" becomes the tokens "github", "create" and
            // "issue". The tool is selected if any token of at least three characters that is not
            // generic appears anywhere in the lowercased turn text.
            var parts = name.Replace("mcp__", " ")
                            .Replace("code_", " ")
                            .Split(new[] { '_', ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Any(tok => tok.Length >= 3 && !GenericToolTokens.Contains(tok) && hay.Contains(tok, StringComparison.Ordinal)))
                selected.Add(tool);
        }

        return selected;
    }

    private IList<AITool>? BuildAITools(CodeAgentTurn turn)
    {
        var allTools = _toolProvider.GetTools();
        // An automatic triage run asks the model to inspect the project AND act on it, so the
        // session advertises its entire tool list. Every other session keeps relevance filtering.
        var tools = ProjectIntelligenceTriageRuntime.IsProjectTriagePurpose(_options.SessionPurpose)
            ? allTools
            : SelectRelevantTools(allTools, turn.Text, HasSelectedProjectIntelligenceWork());
        // This logs only when filtering actually dropped tools.
        if (tools.Count != allTools.Count)
        {
            _logger.LogDebug(
                "auto tool selection: advertised {Selected}/{Full} tools this turn.",
                tools.Count,
                allTools.Count);
        }

        // When no tool is selected, the method returns null rather than an empty list.
        if (tools.Count == 0)
            return null;

        var declarations = new List<AITool>(tools.Count);
        foreach (var t in tools)
        {
            declarations.Add(AIFunctionFactory.CreateDeclaration(
                t.Name,
                t.Description ?? string.Empty,
                t.ParametersSchema.Clone()));
        }
        return declarations;
    }

    private static readonly Regex ApiKeyPattern = new(
        @"\bsk-(?:ant|proj|live|test|admin|service)?[A-Za-z0-9_-]{12,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex BearerTokenPattern = new(
        @"(?i)\b(bearer\s+)[A-Za-z0-9._-]{16,}\b",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// The marker must stand alone on its line, with only spaces or tabs around it. Text such as
    /// "done: DRAMENEX_LOOP_DONE" does not match.
    /// </summary>
    private static readonly Regex StandaloneLoopDoneSentinelPattern = new(
        @"(?m)^[\t ]*" + Regex.Escape("DRAMENEX_LOOP_DONE") + @"[\t ]*(?:\r\n|\n|\r|$)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// This only matches a whole message made of one of these phrases plus optional trailing spaces
    /// or punctuation. "go on!" matches, but "go on with the tests" does not.
    /// </summary>
    private static readonly Regex ContinuationRe = new(
        @"^(continue|keep going|go on|carry on|proceed|go ahead|next|resume|yes|yep|yeah|ok|okay|sure|do it|and)\b[\s.!?]*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly HttpClient FallbackMemoryHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(15)
    };

    /// <summary>
    /// These entries are substrings matched anywhere in a lowercased tool name, not whole tool
    /// names.
    /// </summary>
    private static readonly string[] CoreToolSubstrings =
    {
        "bash", "read_file", "write_file", "_edit", "apply_patch", "ripgrep", "glob", "list_dir",
        "code_diff", "git_status", "todo", "search_project_memory", "remember", "workspace_memory"
    };

    /// <summary>
    /// These tokens are too common to signal relevance and are ignored even when the turn text
    /// contains them. They are lowercase because the name tokens are lowercased before comparison.
    /// </summary>
    private static readonly HashSet<string> GenericToolTokens = new(StringComparer.Ordinal)
    {
        "code", "tool", "tools", "get", "set", "list", "read", "write", "run",
        "the", "and", "for", "with", "session", "file", "files"
    };

    private static readonly HashSet<string> SelectedWorkToolNames = new(StringComparer.Ordinal)
    {
        "ReadSelectedWorkItem", "CompleteSelectedWorkItem", "TodoWrite", "code_write_doc"
    };

    /// <summary>
    /// None means neither continuing nor completed. Only Continue carries a next state.
    /// </summary>
    private readonly record struct GoalContinuationDecision(SingleAgentChatState? NextState, bool Completed)
    {
        public static GoalContinuationDecision None { get; } = new(null, false);

        public static GoalContinuationDecision GoalCompleted { get; } = new(null, true);

        public static GoalContinuationDecision Continue(SingleAgentChatState state)
            => new(state, false);
    }

    private sealed record LoopDoneEvaluation(
        bool Confirmed,
        string Reason,
        string Model,
        int PromptTokens,
        int CompletionTokens,
        int TotalTokens);

    private readonly record struct PromptComposition(
        int System,
        int Tools,
        int History,
        int User,
        int ToolResults);
}
