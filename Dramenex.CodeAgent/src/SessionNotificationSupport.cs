/*
 * Builds the strings needed to deliver a code-session notification: a deep link, a thread id, a
 * collapse id, a live state and an urgency. Each helper trims its inputs and falls back to a fixed
 * value or null when an input is blank.
 */
namespace Dramenex.CodeAgent;

public static class SessionNotificationSupport
{
    /// <summary>
    /// These are the category names that LiveStateForCategory maps; any other category string gets
    /// no live state.
    /// </summary>
    public const string AgentContact = "agent.contact";
    public const string SessionAwaitingApproval = "session.awaitingApproval";
    public const string SessionCompleted = "session.completed";
    public const string SessionFailed = "session.failed";
    public const string GoalCompleted = "goal.completed";
    public const string PlanReady = "plan.ready";
    public const string ScheduleSaved = "schedule.saved";
    public const string ScheduleFailed = "schedule.failed";
    public const string WorkflowGateWaiting = "workflow.gateWaiting";
    public const string WorkflowCompleted = "workflow.completed";
    public const string WorkflowFailed = "workflow.failed";

    /// <summary>
    /// Returns null for a blank session id. Otherwise it appends the request segment and then the
    /// workflow-run segment, each only when present.
    /// </summary>
    public static string? BuildCodeSessionDeepLink(
        string? sessionId,
        string focus = "latest",
        string? requestId = null,
        string? workflowRunId = null)
    {
        if (string.IsNullOrWhiteSpace(sessionId))
        {
            return null;
        }

        // Only the exact word approval, compared after trimming and case-sensitively, keeps that
        // focus; "Approval" or null becomes latest.
        var normalizedFocus = string.Equals(focus?.Trim(), "approval", StringComparison.Ordinal)
            ? "approval"
            : "latest";
        var link = $"glixocode:///sessions/{Uri.EscapeDataString(sessionId.Trim())}/notifications/{normalizedFocus}";
        if (!string.IsNullOrWhiteSpace(requestId))
        {
            link += $"/requests/{Uri.EscapeDataString(requestId.Trim())}";
        }

        if (!string.IsNullOrWhiteSpace(workflowRunId))
        {
            link += $"/workflow-runs/{Uri.EscapeDataString(workflowRunId.Trim())}";
        }

        return link;
    }

    public static string? ThreadId(string? sessionId)
    {
        return !string.IsNullOrWhiteSpace(sessionId)
            ? $"code-session:{sessionId.Trim()}"
            : null;
    }

    /// <summary>
    /// For example, a blank category, session " s1 " and suffix "x" give
    /// "session.notification:s1:x"; a blank session drops the middle part.
    /// </summary>
    public static string CollapseId(string category, string? sessionId, string fallbackSuffix)
    {
        var normalizedCategory = string.IsNullOrWhiteSpace(category)
            ? "session.notification"
            : category.Trim();
        // A blank suffix gets a fresh 32-character GUID, so such ids never match one another.
        var suffix = string.IsNullOrWhiteSpace(fallbackSuffix)
            ? Guid.NewGuid().ToString("N")
            : fallbackSuffix.Trim();
        return string.IsNullOrWhiteSpace(sessionId)
            ? $"{normalizedCategory}:{suffix}"
            : $"{normalizedCategory}:{sessionId.Trim()}:{suffix}";
    }

    /// <summary>
    /// Categories that wait on the user map to attention and finished ones map to clear. Matching
    /// is exact and case-sensitive, and an unknown or null category gives null.
    /// </summary>
    public static string? LiveStateForCategory(string? category)
    {
        return category switch
        {
            AgentContact => "attention",
            SessionAwaitingApproval => "attention",
            SessionCompleted => "clear",
            SessionFailed => "clear",
            GoalCompleted => "clear",
            PlanReady => "attention",
            ScheduleSaved => "clear",
            ScheduleFailed => "clear",
            WorkflowGateWaiting => "attention",
            WorkflowFailed => "clear",
            WorkflowCompleted => "clear",
            _ => null
        };
    }

    /// <summary>
    /// Only "high" is time-sensitive; the match ignores case but does not trim, so " high" or null
    /// is normal.
    /// </summary>
    public static string UrgencyForPriority(string? priority)
    {
        return string.Equals(priority, "high", StringComparison.OrdinalIgnoreCase)
            ? "timeSensitive"
            : "normal";
    }
}
