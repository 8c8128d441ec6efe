/*
 * Persists a standing goal to Project Intelligence through the session execution grant. It checks
 * that the feature is enabled and that a grant exists, normalizes and redacts the goal text, and
 * maps the execution status onto three server states. It then posts a camelCase JSON body to the
 * standing-goal endpoint. Each outcome comes back as Skipped, Saved or Failed, and a disabled
 * response from the server is treated as Skipped rather than as an error.
 */
using System.Text.Json;

namespace Dramenex.CodeAgent.Runtime;

internal static class ProjectIntelligenceStandingGoalWriter
{
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    public static async Task<ProjectIntelligenceWriteResult> PersistAsync(
        CodeAgentRunOptions options,
        string goal,
        string deliveryStyle,
        string executionStatus,
        string? blocker,
        CancellationToken cancellationToken)
    {
        if (!ProjectIntelligenceSessionGrantAccess.IsEnabled(options))
            return ProjectIntelligenceWriteResult.Skipped;
        if (!ProjectIntelligenceSessionGrantAccess.TryGetExecutionGrant(
            options,
            null,
            out var grant,
            out var grantError) || grant is null)
        {
            return ProjectIntelligenceWriteResult.Failed(
                "Project Intelligence did not save the standing goal because " +
                (grantError ?? "the session execution grant is unavailable."));
        }

        var normalizedGoal = Dramenex.CodeAgent.Security.SensitiveValueDetector.Redact(Normalize(goal));
        // Length is checked after redaction, so the 2000-character limit applies to the text that
        // is actually sent.
        if (normalizedGoal.Length is 0 or > 2000)
        {
            return ProjectIntelligenceWriteResult.Failed(
                "Project Intelligence did not save the standing goal because its redacted objective is empty or too long.");
        }

        // Blocked and achieved goals are sent as paused. Any other status, including one that
        // differs only in case, is rejected.
        var state = executionStatus switch
        {
            "running" => "running",
            "cancelled" => "cancelled",
            "paused" or "blocked" or "achieved" => "paused",
            _ => null,
        };
        if (state is null)
        {
            return ProjectIntelligenceWriteResult.Failed(
                "Project Intelligence did not save the standing goal because its execution status is invalid.");
        }

        var body = JsonSerializer.SerializeToElement(new
        {
            goal = normalizedGoal,
            deliveryStyle = ValidDeliveryStyle(deliveryStyle),
            executionStatus = state,
        }, WebJson);
        var result = await ProjectIntelligenceSessionGrantAccess.PostExecutionAsync(options, "standing-goal", grant, body, cancellationToken)
            .ConfigureAwait(false);
        if (result.Disabled)
            return ProjectIntelligenceWriteResult.Skipped;
        return result.Confirmed
            ? ProjectIntelligenceWriteResult.Saved
            : ProjectIntelligenceWriteResult.Failed("Project Intelligence did not confirm the standing goal: " + (result.Error ?? "the server returned an unconfirmed response."));
    }

    /// <summary>
    /// Collapses every whitespace run to one space, so " fix\n the  tests " becomes "fix the
    /// tests". Null yields an empty string, which the length check then rejects.
    /// </summary>
    private static string Normalize(string? value)
        => string.Join(' ', (value ?? string.Empty).Split(default(char[]?), StringSplitOptions.RemoveEmptyEntries)).Trim();

    /// <summary>
    /// Unknown, null or blank styles fall back to guided, while " Quick " becomes quick.
    /// </summary>
    private static string ValidDeliveryStyle(string? value)
    {
        var normalized = value?.Trim().ToLowerInvariant();
        return normalized is "quick"
            or "managed"
            or "manual"
            or "guided"
            or "delegated"
                ? normalized!
                : "guided";
    }
}
