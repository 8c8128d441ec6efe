/*
 * Builds the text sent to the model for a flagged user turn, adding a notice when Dramenex-owned
 * /loop or /goal flags are present, and defines the plan and runtime-state records a planner
 * returns. Format creates a fresh planner on each call with a default iteration cap of 10 and
 * keeps only the planned model text. The runtime state record holds per-turn request switches and
 * intents, all false or null by default.
 */
using Dramenex.Wire;
using System.Text.Json;

namespace Dramenex.CodeAgent;

public sealed record AgentFlagRuntimePlan(
    string TextForModel,
    string CleanUserText,
    IReadOnlyList<AgentFlagMeta> DramenexFlags,
    IReadOnlyList<AgentFlagMeta> ProviderFlags,
    IReadOnlyList<SessionServiceEvent> ServiceNotices,
    int? MaxIterationsOverride,
    AgentFlagRuntimeState RuntimeState);

public sealed record AgentFlagRuntimeState(
    bool LoopRequested = false,
    bool GoalRequested = false,
    bool CompactRequested = false,
    bool ScheduleRequested = false,
    bool SubagentRequested = false,
    bool HandoffRequested = false,
    bool BtwRequested = false,
    string? ActiveGoal = null,
    string? ScheduleIntent = null,
    string? SubagentIntent = null,
    string? HandoffIntent = null,
    string? BtwIntent = null,
    int? LoopCount = null)
{
    /// <summary>
    /// Shared single instance with every switch false and every intent null.
    /// </summary>
    public static AgentFlagRuntimeState Empty { get; } = new();
}

public static class AgentFlagTurnFormatter
{
    public static string Format(string text, IReadOnlyList<AgentFlagMeta>? flags)
    {
        // The plan's other fields (flags, notices, iteration override, state) are dropped here, so
        // callers receive text only.
        var plan = new AgentFlagRuntimePlanner().PlanTurn(text, flags, defaultMaxIterations: 10);
        var formatted = plan.TextForModel;
        if (HasArmingFlag(flags))
        {
            const string notice = "[Dramenex runtime notice] /loop and /goal flags are ignored mid-turn — arm them on a fresh message, not while a turn is running.";
            // A blank planned text is replaced by the notice alone rather than leaving it after
            // two empty lines.
            formatted = string.IsNullOrWhiteSpace(formatted) ? notice : formatted + "\n\n" + notice;
        }
        return formatted;
    }

    private static bool HasArmingFlag(IReadOnlyList<AgentFlagMeta>? flags)
    {
        // A null flag list means no notice is added.
        if (flags is null) return false;
        foreach (var f in flags)
        {
            // Only Dramenex-owned /loop or /goal flags count, matched case-insensitively; the same
            // command under another owner adds no notice.
            if ((string.Equals(f.Command, "/loop", StringComparison.OrdinalIgnoreCase)
                || string.Equals(f.Command, "/goal", StringComparison.OrdinalIgnoreCase))
                && string.Equals(f.Owner, "dramenex", StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}
