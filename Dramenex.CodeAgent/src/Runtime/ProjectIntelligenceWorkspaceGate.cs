/*
 * Decides whether project-intelligence features apply to a run and which project they target,
 * using delegates on the run options. An execution grant is preferred over a read grant. Each
 * grant must be unexpired and match the run's session and workspace, and the execution grant must
 * also match its execution environment. Write outcomes are reported as a small value with skipped,
 * saved or failed dispositions, and an InvalidOperationException subtype carries admission-denied
 * messages.
 */
using System;

namespace Dramenex.CodeAgent.Runtime;

internal static class ProjectIntelligenceWorkspaceGate
{
    public static bool IsEnabled(CodeAgentRunOptions options)
    {
        // A missing delegate or a false or null result both count as disabled, because only an
        // explicit true passes.
        return options.GetProjectIntelligenceEnabled?.Invoke() == true;
    }

    public static string? CurrentProjectId(CodeAgentRunOptions options)
    {
        if (!IsEnabled(options))
        {
            return null;
        }

        var execution = options.GetProjectIntelligenceExecutionGrant?.Invoke();
        // One timestamp is taken so both grants are checked against the same instant. A grant
        // expiring exactly now is rejected because the comparison is strict.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (execution is not null &&
            execution.ExpiresAtUnixMs > now &&
            string.Equals(execution.SessionId, options.SessionId, StringComparison.Ordinal) &&
            string.Equals(execution.WorkspaceId, options.WorkspaceId, StringComparison.Ordinal) &&
            string.Equals(execution.ExecutionEnvironmentId, options.ExecutionEnvironmentId, StringComparison.Ordinal))
        {
            return execution.ProjectId;
        }

        // Reached when the execution grant is absent, expired or mismatched. The read grant needs
        // no execution-environment match.
        var grant = options.GetProjectIntelligenceReadGrant?.Invoke();
        return grant is not null &&
               grant.ExpiresAtUnixMs > now &&
               string.Equals(grant.SessionId, options.SessionId, StringComparison.Ordinal) &&
               string.Equals(grant.WorkspaceId, options.WorkspaceId, StringComparison.Ordinal)
            ? grant.ProjectId
            : null;
    }
}

internal readonly record struct ProjectIntelligenceWriteResult(
    ProjectIntelligenceWriteDisposition Disposition,
    string? Error = null,
    bool AdmissionDenied = false,
    string? Detail = null)
{
    public static ProjectIntelligenceWriteResult Skipped { get; } = new(ProjectIntelligenceWriteDisposition.Skipped);
    public static ProjectIntelligenceWriteResult Saved { get; } = new(ProjectIntelligenceWriteDisposition.Saved);

    public static ProjectIntelligenceWriteResult SavedWithDetail(string detail) =>
        new(ProjectIntelligenceWriteDisposition.Saved, Detail: detail);

    /// <summary>
    /// Only failures carry an error and the admission-denied flag. Skipped and Saved leave both at
    /// their defaults.
    /// </summary>
    public static ProjectIntelligenceWriteResult Failed(string error, bool admissionDenied = false) =>
        new(ProjectIntelligenceWriteDisposition.Failed, Error: error, AdmissionDenied: admissionDenied);
}

internal sealed class ProjectIntelligenceAdmissionDeniedException : InvalidOperationException
{
    public ProjectIntelligenceAdmissionDeniedException(string message)
        : base(message)
    {
    }
}
