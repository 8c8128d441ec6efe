/*
 * Turns the flag metadata attached to a user turn into a plan for that turn. It deduplicates the
 * flags, strips a leading "[agent flags: ...]" header from the text, and sorts the flags into
 * three groups: commands run locally, commands rejected for the current mode, and flags passed to
 * the provider. It then builds the model prompt, with directive sections ahead of the user text.
 * PlanTurn drives this through Normalize, StripVisibleHeader, the loop-budget parsers and
 * BuildModelText, collecting status events as it goes. One instance keeps a standing goal across
 * turns; it is set by /goal text or SetGoal, cleared by ApplyControls or ClearGoal, and repeated
 * in each later prompt while it stays set.
 */
using System.Text.RegularExpressions;
using Dramenex.Wire;

namespace Dramenex.CodeAgent;

/// <summary>
/// Interprets the user's composer-selected flag headers before a provider hop.
///
/// Dramenex-owned flags become local runtime policy. Provider-owned native flags
/// remain visible to their selected provider as composer metadata. That lets a
/// concrete provider such as Gemini decide whether, say, "/goal" means its own
/// native command or a non-terminal directive, instead of Dramenex assuming that
/// host-visible slash commands are always provider-native commands.
/// </summary>
public sealed partial class AgentFlagRuntimePlanner
{
    /// <summary>
    /// Fallback loop budget used when /loop has neither a structured count nor a leading number in
    /// the text. It is also the figure quoted in the /loop directive when no budget is known.
    /// </summary>
    public const int LoopIterationBudget = 10;
    /// <summary>
    /// Upper clamp for explicit loop counts, 200. A larger defaultMaxIterations raises the cap
    /// instead, so a default of 300 allows counts up to 300.
    /// </summary>
    private const int MaxLoopIterationBudget = LoopIterationBudget * 20;
    /// <summary>
    /// Literal line the model is told to end its reply with once the looped task is done; it is
    /// embedded in the /loop directive text.
    /// </summary>
    public const string LoopDoneSentinel = "DRAMENEX_LOOP_DONE";

    /// <summary>
    /// Standing goal shared across turns, at most 240 characters; null or blank means no goal.
    /// PlanTurn, BuildModelText and GoalInstruction all read it.
    /// </summary>
    private string? _activeGoal;

    public void ClearGoal() => _activeGoal = null;

    /// <summary>
    /// Null or blank input leaves any current goal in place rather than clearing it; ClearGoal does
    /// that. Longer text is cut to 240 characters by GoalTextFrom.
    /// </summary>
    public void SetGoal(string? goal)
    {
        var trimmed = goal?.Trim();
        if (!string.IsNullOrWhiteSpace(trimmed))
        {
            _activeGoal = GoalTextFrom(trimmed);
        }
    }

    public string? ActiveGoal => _activeGoal;

    /// <summary>
    /// Processes out-of-band control actions in list order. Only the pairs "/goal clear" and "/loop
    /// stop" are recognised, after trimming and ignoring case. Any other control, or one with a
    /// blank command or action, is skipped. The planner keeps no loop state, so a stop request is
    /// only reported back to the caller.
    /// </summary>
    public AgentFlagControlResult ApplyControls(IReadOnlyList<AgentFlagControl>? controls)
    {
        if (controls is null || controls.Count == 0)
        {
            // Nothing to apply, so the standing goal is left untouched.
            return AgentFlagControlResult.None;
        }

        var goalCleared = false;
        var loopStopRequested = false;
        foreach (var control in controls)
        {
            var command = control.Command?.Trim();
            var action = control.Action?.Trim();
            if (string.IsNullOrWhiteSpace(command) || string.IsNullOrWhiteSpace(action))
            {
                continue;
            }

            if (string.Equals(command, "/goal", StringComparison.OrdinalIgnoreCase)
                && string.Equals(action, "clear", StringComparison.OrdinalIgnoreCase))
            {
                // Clearing an absent goal is not reported, so GoalCleared is true only when a goal
                // was actually removed; a repeated clear returns false.
                if (!string.IsNullOrWhiteSpace(_activeGoal))
                {
                    ClearGoal();
                    goalCleared = true;
                }

                continue;
            }

            if (string.Equals(command, "/loop", StringComparison.OrdinalIgnoreCase)
                && string.Equals(action, "stop", StringComparison.OrdinalIgnoreCase))
            {
                loopStopRequested = true;
            }
        }

        return new AgentFlagControlResult(goalCleared, loopStopRequested);
    }

    /// <summary>
    /// Plans one turn and may change the standing goal as a side effect. defaultMaxIterations does
    /// not set the default loop budget; it only raises the ceiling used to clamp explicit counts.
    /// runtimeMode decides which Dramenex commands are allowed, as described at IsSupportedInMode.
    /// </summary>
    public AgentFlagRuntimePlan PlanTurn(
        string text,
        IReadOnlyList<AgentFlagMeta>? flags,
        int defaultMaxIterations,
        string? runtimeMode = null)
    {
        var normalized = Normalize(flags);
        var cleanText = StripVisibleHeader(text);
        // Fast path: with no usable flags and no standing goal, the prompt is just the header-free
        // text, and the plan carries no flags, events or iteration limit.
        if (normalized.Count == 0 && string.IsNullOrWhiteSpace(_activeGoal))
        {
            return new AgentFlagRuntimePlan(
                cleanText,
                cleanText,
                Array.Empty<AgentFlagMeta>(),
                Array.Empty<AgentFlagMeta>(),
                Array.Empty<SessionServiceEvent>(),
                null,
                AgentFlagRuntimeState.Empty);
        }

        var intentTaskText = cleanText.TrimStart();
        // Flags are split three ways. Dramenex-owned known commands are run locally. Those not
        // allowed in this mode are dropped after a warning. Everything else goes to the provider,
        // including Dramenex-owned commands that are not in KnownDramenexCommands.
        var declaredFlags = normalized.Where(IsRuntimeInterpreted).ToArray();
        var dramenexFlags = declaredFlags
            .Where(flag => IsSupportedInMode(flag.Command, runtimeMode))
            .ToArray();
        var unsupportedDramenexFlags = declaredFlags
            .Where(flag => !IsSupportedInMode(flag.Command, runtimeMode))
            .ToArray();
        // Flags from any other owner land here, and are described to the model rather than run
        // locally.
        var providerFlags = normalized.Where(flag => !IsRuntimeInterpreted(flag)).ToArray();

        var hasLoop = Has(dramenexFlags, "/loop");
        var hasGoalBeforeTurn = Has(dramenexFlags, "/goal");
        var hasCompact = Has(dramenexFlags, "/compact");
        var hasSchedule = Has(dramenexFlags, "/schedule");
        var hasSubagent = Has(dramenexFlags, "/subagent");
        var hasHandoff = Has(dramenexFlags, "/handoff");
        var hasBtw = Has(dramenexFlags, "/btw");

        // A structured count on the /loop flag wins over a number typed in the text. Only when
        // that count is absent is the text scanned for a leading integer, which is then removed
        // from the task text.
        var structuredLoopMaxIterations = hasLoop
            ? StructuredLoopCount(dramenexFlags, defaultMaxIterations)
            : null;
        var parsedInput = hasLoop
            ? structuredLoopMaxIterations is { } explicitBudget
                ? new LoopInput(explicitBudget, intentTaskText)
                : ExtractLoopBudgetAndTask(intentTaskText, defaultMaxIterations)
            : new LoopInput(null, intentTaskText);

        var taskText = parsedInput.TaskText;

        var intentText = IntentTextFrom(taskText);
        var events = new List<SessionServiceEvent>();
        foreach (var ignored in unsupportedDramenexFlags)
        {
            events.Add(SessionServiceEvent.Warning(
                $"Dramenex {ignored.Command} ignored: this command is not supported in {DisplayMode(runtimeMode)} sessions.",
                code: "command.unsupported",
                summary: $"{ignored.Command} is unavailable here"));
        }

        int? maxIterations = null;
        // The goal is taken from the task text after any loop count was removed. For example, with
        // both /loop and /goal flags and the text "5 ship it", the budget is 5 and the stored goal
        // is "ship it". Empty task text keeps the previous goal.
        if (hasGoalBeforeTurn)
        {
            var goalText = GoalTextFrom(taskText);
            if (!string.IsNullOrWhiteSpace(goalText))
            {
                _activeGoal = goalText;
            }
        }

        if (hasLoop)
        {
            // Never null here: the budget is either an explicit or parsed count, already clamped
            // to at least 1, or the fallback of 10.
            var loopBudget = parsedInput.Budget ?? LoopIterationBudget;
            maxIterations = loopBudget;
        }

        if (hasLoop)
        {
            events.Add(SessionServiceEvent.Detail(
                $"Dramenex /loop active: local iteration budget for this turn is {maxIterations!.Value}.",
                code: "loop.configured",
                summary: $"Loop budget: {maxIterations!.Value}"));
        }

        // A goal gets a round limit only when /loop is also present. With /goal alone,
        // maxIterations stays null and the directive says there is no fixed limit.
        if (hasGoalBeforeTurn && maxIterations is { } goalLoopLimit)
        {
            events.Add(SessionServiceEvent.Detail(
                $"Dramenex /goal has the explicit /loop limit of {goalLoopLimit} rounds for this turn.",
                code: "goal.loop-configured",
                summary: $"Goal iteration limit: {goalLoopLimit}"));
        }

        if (hasGoalBeforeTurn)
        {
            // Shows the goal after this turn's update, which may be an earlier goal if this turn's
            // task text was empty.
            var active = string.IsNullOrWhiteSpace(_activeGoal)
                ? "Dramenex /goal active: standing-goal mode is enabled for this turn."
                : $"Dramenex /goal active: {_activeGoal}";
            events.Add(SessionServiceEvent.Milestone(
                active,
                code: "goal.activated",
                summary: string.IsNullOrWhiteSpace(_activeGoal) ? "Goal activated" : $"Goal set: {_activeGoal}"));
        }

        if (hasCompact)
        {
            events.Add(SessionServiceEvent.Detail(
                "Dramenex /compact active: the local compaction pipeline will run before the next model call.",
                code: "compact.requested",
                summary: "Compaction requested"));
        }

        if (hasSchedule)
        {
            events.Add(SessionServiceEvent.Detail(
                "Dramenex /schedule captured: the runtime will save a local schedule request.",
                code: "schedule.captured",
                summary: "Schedule request captured"));
        }

        if (hasSubagent)
        {
            events.Add(SessionServiceEvent.Detail(
                "Dramenex /subagent active: runtime should use subagent-capable modes when available, otherwise split subtasks explicitly.",
                code: "subagent.requested",
                summary: "Subagent routing requested"));
        }

        if (hasHandoff)
        {
            events.Add(SessionServiceEvent.Detail(
                "Dramenex /handoff active: preserve handoff-ready context and next steps for continuation.",
                code: "handoff.requested",
                summary: "Handoff requested"));
        }

        if (hasBtw)
        {
            events.Add(SessionServiceEvent.Detail(
                "Dramenex /btw active: saving this as side context for the current task.",
                code: "btw.requested",
                summary: "Side context captured"));
        }

        // LoopRequested is set by /goal alone too, while LoopCount stays null in that case. Each
        // intent field repeats the trimmed task text, or is null when that text is blank.
        var state = new AgentFlagRuntimeState(
            LoopRequested: hasLoop || hasGoalBeforeTurn,
            GoalRequested: hasGoalBeforeTurn,
            CompactRequested: hasCompact,
            ScheduleRequested: hasSchedule,
            SubagentRequested: hasSubagent,
            HandoffRequested: hasHandoff,
            BtwRequested: hasBtw,
            ActiveGoal: _activeGoal,
            ScheduleIntent: hasSchedule ? intentText : null,
            SubagentIntent: hasSubagent ? intentText : null,
            HandoffIntent: hasHandoff ? intentText : null,
            BtwIntent: hasBtw ? intentText : null,
            LoopCount: maxIterations);

        // The prompt is built from the task text with any loop count already removed. The plan's
        // second field keeps that same text without directives.
        var modelText = BuildModelText(taskText, dramenexFlags, providerFlags, maxIterations);
        return new AgentFlagRuntimePlan(
            modelText,
            taskText,
            dramenexFlags,
            providerFlags,
            events,
            maxIterations,
            state);
    }

    /// <summary>
    /// Keeps only flags whose trimmed command starts with "/", trims command and owner, and fills
    /// in a missing owner label. Later duplicates of the same owner and command are dropped,
    /// ignoring case: "/Loop" and "/loop" from owner "dramenex" collapse into the first one, while
    /// the same command from two owners is kept twice. Input order is preserved.
    /// </summary>
    internal static IReadOnlyList<AgentFlagMeta> Normalize(IReadOnlyList<AgentFlagMeta>? flags)
    {
        if (flags is null || flags.Count == 0)
        {
            return Array.Empty<AgentFlagMeta>();
        }

        var normalized = new List<AgentFlagMeta>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var flag in flags)
        {
            var command = flag.Command?.Trim();
            if (string.IsNullOrWhiteSpace(command) || !command.StartsWith("/", StringComparison.Ordinal))
            {
                continue;
            }

            // A blank owner becomes empty, which OwnerLabel shows as Provider and
            // IsRuntimeInterpreted never treats as Dramenex.
            var owner = string.IsNullOrWhiteSpace(flag.Owner) ? string.Empty : flag.Owner.Trim();
            var key = owner + ":" + command;
            if (!seen.Add(key))
            {
                continue;
            }

            normalized.Add(flag with
            {
                Command = command,
                Owner = owner,
                OwnerLabel = string.IsNullOrWhiteSpace(flag.OwnerLabel)
                    ? OwnerLabel(owner)
                    : flag.OwnerLabel.Trim()
            });
        }

        return normalized;
    }

    /// <summary>
    /// Removes a leading "[agent flags: ...]" prefix from the text. Text without that prefix is
    /// returned exactly as given, including its leading whitespace.
    /// </summary>
    internal static string StripVisibleHeader(string text)
    {
        var trimmedStart = text.TrimStart();
        if (!trimmedStart.StartsWith("[agent flags:", StringComparison.OrdinalIgnoreCase))
        {
            return text;
        }

        // The first "]" ends the header. If there is none, or it lies past index 240, the text is
        // returned unchanged. After the header, only CR, LF and spaces are trimmed.
        var close = trimmedStart.IndexOf(']');
        if (close < 0 || close > 240)
        {
            return text;
        }

        return trimmedStart[(close + 1)..].TrimStart('\r', '\n', ' ');
    }

    /// <summary>
    /// Sections are joined by one blank line in a fixed order: Dramenex directives, provider flags,
    /// then the user text. With empty text, only the directive sections remain.
    /// </summary>
    private string BuildModelText(
        string cleanText,
        IReadOnlyList<AgentFlagMeta> dramenexFlags,
        IReadOnlyList<AgentFlagMeta> providerFlags,
        int? maxIterations)
    {
        var sections = new List<string>();

        // The directive block appears for a standing goal even on turns that carry no Dramenex
        // flags.
        if (dramenexFlags.Count > 0 || !string.IsNullOrWhiteSpace(_activeGoal))
        {
            var lines = new List<string>
            {
                "[Dramenex runtime directives]",
                "Dramenex has interpreted these composer flags locally. Follow this runtime state; do not treat Dramenex-owned slash flags as provider-native commands:"
            };
            foreach (var flag in dramenexFlags)
            {
                lines.Add($"- {flag.Command} (Dramenex runtime): {DramenexInstructionFor(flag.Command, maxIterations)}");
            }

            // When this turn has /goal, its own line already quotes the goal through
            // GoalInstruction. This extra line therefore appears only for a goal carried over from
            // an earlier turn.
            if (!string.IsNullOrWhiteSpace(_activeGoal) && !Has(dramenexFlags, "/goal"))
            {
                lines.Add($"- active goal: {_activeGoal}");
            }

            lines.Add("[/Dramenex runtime directives]");
            sections.Add(string.Join(Environment.NewLine, lines));
        }

        if (providerFlags.Count > 0)
        {
            var lines = new List<string>
            {
                "[Provider-native composer flags]",
                "The user selected these provider-native flags for the chosen concrete provider:"
            };
            foreach (var flag in providerFlags)
            {
                lines.Add($"- {FormatFlagLabel(flag)}: {ProviderInstructionFor(flag.Command)}");
            }

            lines.Add("[/Provider-native composer flags]");
            sections.Add(string.Join(Environment.NewLine, lines));
        }

        if (!string.IsNullOrWhiteSpace(cleanText))
        {
            sections.Add(cleanText);
        }

        return string.Join(Environment.NewLine + Environment.NewLine, sections);
    }

    private static bool Has(IReadOnlyList<AgentFlagMeta> flags, string command) =>
        flags.Any(flag => string.Equals(flag.Command, command, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Commands the runtime handles itself when the owner is dramenex, matched ignoring case.
    /// DramenexInstructionFor has a case for each of them.
    /// </summary>
    private static readonly HashSet<string> KnownDramenexCommands = new(StringComparer.OrdinalIgnoreCase)
    {
        "/loop",
        "/goal",
        "/compact",
        "/schedule",
        "/subagent",
        "/handoff",
        "/btw",
        "/quick-choice",
        "/quick-choice-off"
    };

    /// <summary>
    /// Both the owner "dramenex" and a known command are required. An unknown Dramenex command is
    /// passed on as a provider flag.
    /// </summary>
    private static bool IsRuntimeInterpreted(AgentFlagMeta flag) =>
        string.Equals(flag.Owner, "dramenex", StringComparison.OrdinalIgnoreCase)
        && flag.Command is not null
        && KnownDramenexCommands.Contains(flag.Command);

    /// <summary>
    /// Only the modes magentic, group and plain-chat restrict commands, and they are matched
    /// exactly and case-sensitively. In those modes only /schedule, /handoff, /quick-choice and
    /// /quick-choice-off pass, so /loop in a group session is dropped with a warning. Any other
    /// mode, including null, allows every command.
    /// </summary>
    private static bool IsSupportedInMode(string? command, string? runtimeMode)
    {
        if (runtimeMode is not ("magentic" or "group" or "plain-chat"))
        {
            return true;
        }

        return string.Equals(command, "/schedule", StringComparison.OrdinalIgnoreCase)
            || string.Equals(command, "/handoff", StringComparison.OrdinalIgnoreCase)
            || string.Equals(command, "/quick-choice", StringComparison.OrdinalIgnoreCase)
            || string.Equals(command, "/quick-choice-off", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Used in the unsupported-command warning text.
    /// </summary>
    private static string DisplayMode(string? runtimeMode) => runtimeMode ?? "this";

    /// <summary>
    /// Maps the two known owner ids to fixed labels, ignoring case. A blank owner becomes Provider,
    /// and any other owner is shown as its own trimmed text.
    /// </summary>
    private static string OwnerLabel(string owner)
    {
        if (string.Equals(owner, "provider", StringComparison.OrdinalIgnoreCase))
        {
            return "Provider";
        }

        if (string.Equals(owner, "dramenex", StringComparison.OrdinalIgnoreCase))
        {
            return "Dramenex";
        }

        return string.IsNullOrWhiteSpace(owner) ? "Provider" : owner.Trim();
    }

    /// <summary>
    /// Budget is null when no count was found, so the caller falls back to LoopIterationBudget.
    /// </summary>
    private sealed record LoopInput(int? Budget, string TaskText);

    /// <summary>
    /// Reads the Count of the first /loop flag only. A count of 0 becomes 1, and 500 with
    /// defaultMaxIterations 10 becomes 200.
    /// </summary>
    private static int? StructuredLoopCount(IReadOnlyList<AgentFlagMeta> dramenexFlags, int defaultMaxIterations)
    {
        var explicitCount = dramenexFlags
            .FirstOrDefault(flag => string.Equals(flag.Command, "/loop", StringComparison.OrdinalIgnoreCase))
            ?.Count;
        return explicitCount is { } count
            ? Math.Clamp(count, 1, Math.Max(defaultMaxIterations, MaxLoopIterationBudget))
            : null;
    }

    /// <summary>
    /// Gives labels such as "/goal (Provider provider-native)" for owner provider with no label
    /// set. The provider-native suffix is added only for owner provider, so a Dramenex command sent
    /// to the provider shows as "/foo (Dramenex)".
    /// </summary>
    private static string FormatFlagLabel(AgentFlagMeta flag)
    {
        var ownerLabel = string.IsNullOrWhiteSpace(flag.OwnerLabel)
            ? OwnerLabel(flag.Owner)
            : flag.OwnerLabel.Trim();
        var ownerSuffix = string.Equals(flag.Owner, "provider", StringComparison.OrdinalIgnoreCase)
            ? " provider-native"
            : string.Empty;
        return $"{flag.Command} ({ownerLabel}{ownerSuffix})";
    }

    /// <summary>
    /// Caps stored goals at 240 characters and trims any trailing whitespace left by the cut.
    /// </summary>
    private static string GoalTextFrom(string cleanText)
    {
        var goal = cleanText.Trim();
        return goal.Length <= 240
            ? goal
            : goal[..240].TrimEnd();
    }

    /// <summary>
    /// Blank text gives null, so the intent fields of the state stay unset.
    /// </summary>
    private static string? IntentTextFrom(string cleanText)
    {
        var intent = cleanText.Trim();
        return string.IsNullOrWhiteSpace(intent) ? null : intent;
    }

    /// <summary>
    /// Reads a leading integer followed by whitespace or the end of the text. "3 fix tests" gives
    /// budget 3 and task "fix tests", "0 go" gives 1, and "3rd pass" does not match. A number too
    /// large for int fails TryParse and leaves the text whole, so the fallback budget applies.
    /// </summary>
    private static LoopInput ExtractLoopBudgetAndTask(string cleanText, int defaultMaxIterations)
    {
        var trimmed = cleanText.TrimStart();
        var match = LeadingIntegerPattern().Match(trimmed);
        if (!match.Success)
        {
            return new LoopInput(null, cleanText);
        }

        if (!int.TryParse(match.Groups["count"].Value, out var count))
        {
            return new LoopInput(null, cleanText);
        }

        var clamped = Math.Clamp(count, 1, Math.Max(defaultMaxIterations, MaxLoopIterationBudget));
        // match.Length covers the digits and the whitespace after them, so the task text starts at
        // its first word.
        var task = trimmed[match.Length..].TrimStart();
        return new LoopInput(clamped, task);
    }

    /// <summary>
    /// Anchored at the start of the text; the trailing group stops a count from matching the front
    /// of a word such as "3rd".
    /// </summary>
    [GeneratedRegex(@"^(?<count>\d+)(?:\s+|$)", RegexOptions.CultureInvariant)]
    private static partial Regex LeadingIntegerPattern();

    /// <summary>
    /// Texts written into the directive block for locally handled flags, matched on the lowercased
    /// command. The /loop text quotes this turn's budget and the done sentinel.
    /// </summary>
    private string DramenexInstructionFor(string? command, int? maxIterations) =>
        command?.ToLowerInvariant() switch
        {
            "/loop" => $"local loop policy is active; the runtime will re-prompt you up to {maxIterations ?? LoopIterationBudget} rounds this turn. Keep working the task each round — if the user's task states a specific number of rounds or an explicit condition for when to stop, honor that exactly and do not treat one round of progress as the whole task. Only when the task is verifiably complete (or you are genuinely blocked and have stated the exact next input you need), end your reply with the literal sentinel {LoopDoneSentinel} on its own line and stop. The runtime independently double-checks that claim against what the user actually asked for before ending the loop early, so do NOT emit the sentinel while work remains — it will not save you a round if the check rejects it.",
            "/schedule" => "capture the user's follow-up timing intent. After your reply, the Dramenex runtime will persist the schedule request and register its background reminder or command when the host watch registrar is configured. Describe the request as scheduled; do not claim it cannot fire merely because no model-visible timer tool is exposed.",
            "/compact" => "run with compacted/current context and avoid re-expanding stale history unless needed.",
            "/btw" => "save this turn as side context that should not derail the active task.",
            "/goal" => GoalInstruction(maxIterations),
            "/subagent" => "prefer runtime subagent/multi-agent routing when this mode supports it; otherwise split subtasks explicitly.",
            "/handoff" => "produce continuation-ready context and concrete next steps when the turn finishes.",
            "/quick-choice" => "Quick Choice mode is enabled for this turn. When a meaningful clarification or follow-up would materially help, prefer code_request_user_input with 2-3 mutually exclusive choices, short tradeoff descriptions, one recommended choice, and custom input. Infer safe details and inspect context instead of asking trivial questions. Never use structured choices for tool permission, destructive-action approval, credentials, secrets, or to bypass a dedicated approval flow. If no meaningful decision is needed, continue without asking.",
            "/quick-choice-off" => "Quick Choice mode is disabled for this turn. Do not proactively turn ordinary follow-ups into choice cards. The existing structured question tool remains available only for genuinely material blocking decisions, and never replaces tool permission or destructive-action approval.",
            _ => "apply this Dramenex-owned flag through local runtime policy."
        };

    /// <summary>
    /// The limit wording appears only when /loop also set a budget. The goal itself is quoted
    /// whenever one is stored.
    /// </summary>
    private string GoalInstruction(int? maxIterations)
    {
        var iterationText = maxIterations is { } limit
            ? $" with an explicit limit of {limit} autonomous rounds"
            : " without a fixed round limit";

        return string.IsNullOrWhiteSpace(_activeGoal)
            ? $"local goal policy is active for this turn{iterationText}; repeatedly ask whether the goal is done and continue until complete or genuinely blocked."
            : $"standing goal is active: {_activeGoal}; local goal policy is active for this turn{iterationText}.";
    }

    /// <summary>
    /// Describes flags passed to the provider, matched on the lowercased command. Commands without
    /// a case here, such as a quick-choice flag from a non-Dramenex owner, get the generic text.
    /// </summary>
    private static string ProviderInstructionFor(string? command) =>
        command?.ToLowerInvariant() switch
        {
            "/loop" => "continue autonomously until the requested work is genuinely complete or you are blocked; keep implementing and testing instead of stopping at a partial handoff.",
            "/schedule" => "handle this as scheduled follow-up work or a reminder request; use the available scheduling or automation surface when one is available, otherwise preserve the schedule intent explicitly.",
            "/compact" => "compact or summarize the relevant working context before continuing, then proceed from that reduced state without losing the user's current request.",
            "/btw" => "treat this turn as a side note that should be incorporated without derailing the active task.",
            "/goal" => "treat this turn as a standing objective; keep progress oriented toward achieved or genuinely blocked status and use goal/workflow support when available.",
            "/subagent" => "delegate separable subtasks through available subagent or workflow support when available; otherwise split the work explicitly and report each subtask result.",
            "/handoff" => "prepare a provider-native continuation handoff with durable context, decisions, and next steps.",
            _ => "apply this selected flag according to the provider semantics for the current turn."
        };
}

/// <summary>
/// Result of ApplyControls; each flag reports an effect that actually took place.
/// </summary>
public sealed record AgentFlagControlResult(bool GoalCleared, bool LoopStopRequested)
{
    /// <summary>
    /// Shared result with both flags false, returned for a null or empty control list.
    /// </summary>
    public static AgentFlagControlResult None { get; } = new(false, false);
}
