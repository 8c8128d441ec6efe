/*
 * Resolves the settings for spawning a session. Model, reasoning effort and permission mode each
 * take the first non-blank value from the request body, then the workspace row, then the project
 * row. Rules come only from the body or the project. The system prompt and its mode are resolved
 * as a pair by ResolvePrompt. Only the model is required: if none resolves, TryResolve returns
 * false, a null config and "default_model" as the missing item.
 */
namespace Dramenex.Code.Server;

using Dramenex.Cell.Db.Snapshot;

internal static class BundledSpawnConfigResolver
{
    internal sealed record SpawnConfig(
        string Model,
        string? ReasoningEffort,
        string? PermissionMode,
        string? RulesMd,
        string? SystemPromptMode,
        string? SystemPrompt);

    internal static bool TryResolve(
        string? bodyModel,
        string? bodyReasoningEffort,
        string? bodyPermissionMode,
        string? bodyRulesMd,
        string? bodySystemPromptMode,
        string? bodySystemPrompt,
        CellWorkspaceRow? workspace,
        CellProjectRow? project,
        out SpawnConfig? config,
        out IReadOnlyList<string> missing)
    {
        var model = FirstNonEmpty(bodyModel, workspace?.DefaultModel, project?.DefaultModel);
        var effort = FirstNonEmpty(bodyReasoningEffort, workspace?.DefaultReasoningEffort, project?.DefaultReasoningEffort);
        var permission = FirstNonEmpty(bodyPermissionMode, workspace?.DefaultPermissionMode, project?.DefaultPermissionMode);
        var rules = FirstNonEmpty(bodyRulesMd, project?.RulesMd);
        var (promptMode, prompt) = ResolvePrompt(
            bodySystemPromptMode, bodySystemPrompt,
            project?.SystemPromptMode, project?.SystemPrompt);

        if (string.IsNullOrWhiteSpace(model))
        {
            config = null;
            missing = ["default_model"];
            return false;
        }

        // Only the model is trimmed. The other resolved values pass through as given, including
        // any surrounding whitespace.
        config = new SpawnConfig(model.Trim(), effort, permission, rules, promptMode, prompt);
        missing = Array.Empty<string>();
        return true;
    }

    /// <summary>
    /// The match is a case-insensitive substring test, so any message containing "no model" counts.
    /// Null, empty or blank messages give false.
    /// </summary>
    internal static bool IsMissingModelDaemonError(string message) =>
        !string.IsNullOrWhiteSpace(message)
        && message.Contains("no model", StringComparison.OrdinalIgnoreCase);

    private static string? FirstNonEmpty(params string?[] candidates)
    {
        foreach (var candidate in candidates)
        {
            if (!string.IsNullOrWhiteSpace(candidate))
                return candidate;
        }

        return null;
    }

    private static (string? Mode, string? Prompt) ResolvePrompt(
        string? bodyMode,
        string? bodyPrompt,
        string? projectMode,
        string? projectPrompt)
    {
        // A single-argument call acts as a blank check. A body prompt wins only if its mode
        // normalizes. For example, prompt "X" with mode "replace" falls through to the project's
        // pair.
        var body = FirstNonEmpty(bodyPrompt);
        if (body != null)
        {
            var bodyResolved = NormalizeSystemPromptMode(bodyMode);
            if (bodyResolved != null)
                return (bodyResolved, body);
        }

        var project = FirstNonEmpty(projectPrompt);
        if (project != null)
        {
            var projectResolved = NormalizeSystemPromptMode(projectMode);
            if (projectResolved != null)
                return (projectResolved, project);
        }

        return (null, null);
    }

    /// <summary>
    /// Trims the value and compares it case-insensitively, returning the lowercase "override" or
    /// "append". Any other value, or a blank one, yields null.
    /// </summary>
    internal static string? NormalizeSystemPromptMode(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;
        if (value.Trim().Equals("override", StringComparison.OrdinalIgnoreCase))
            return "override";
        if (value.Trim().Equals("append", StringComparison.OrdinalIgnoreCase))
            return "append";
        return null;
    }
}
