/*
 * Exposes a read-only tool that takes no arguments and re-reads the selected work item for the
 * session's execution grant, returning the reader's detail text. It builds a one-off run options
 * object from the call context and the grant, and passes it to
 * ProjectIntelligenceQuickWorkItemWriter.ReadSelectedWorkItemAsync. An error result, or a missing
 * grant, is returned as text and flagged on the context's error sink.
 */
using System.Text.Json;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent.Tools;

public static class ReadSelectedWorkItemTool
{
    public static ToolDefinition Build()
        => new()
        {
            Name = "ReadSelectedWorkItem",
            Description = "Refresh the current server-owned selected work item and all canonical step revisions for this owning session. Use after a stale-revision response or whenever step revisions may have changed. This is a bounded read of the task bound to this session.",
            ParametersSchema = JsonSchemas.Parse("""{ "type": "object", "properties": {}, "additionalProperties": false }"""),
            ReadOnly = true,
            TitleFactory = static _ => "Refresh selected work",
            Execute = ExecuteAsync
        };

    /// <summary>
    /// The JSON input is discarded because the schema admits only an empty object; every value the
    /// read needs comes from the context and the grant.
    /// </summary>
    private static async Task<string> ExecuteAsync(JsonElement _, ToolCallContext context)
    {
        CodeAgentProjectIntelligenceExecutionGrant? grant = context.ProjectIntelligenceExecutionGrant;
        if (grant is null)
        {
            context.ErrorSink.IsError = true;
            return "Selected work context is unavailable because this session has no execution grant.";
        }

        // The options report Project Intelligence as enabled and hand back the grant captured
        // above, so the read runs only within that grant's project.
        ProjectIntelligenceWriteResult result = await ProjectIntelligenceQuickWorkItemWriter.ReadSelectedWorkItemAsync(new CodeAgentRunOptions
        {
            Model = "project-intelligence-selected-work-read",
            WorkingDirectory = context.WorkingDirectory,
            SessionId = context.SessionId,
            WorkspaceId = context.WorkspaceId,
            ExecutionEnvironmentId = context.ExecutionEnvironmentId,
            ProjectId = grant.ProjectId,
            DramenexServerUrl = context.SharedMemoryServerUrl,
            SharedMemoryHttpClient = context.SharedMemoryHttpClient,
            GetProjectIntelligenceEnabled = static () => true,
            GetProjectIntelligenceExecutionGrant = () => grant
        }, context.CancellationToken).ConfigureAwait(false);

        if (result.Error is { } error)
        {
            context.ErrorSink.IsError = true;
            return error;
        }

        // A result with neither an error nor detail still counts as success; only this fallback
        // text shows that nothing came back.
        return result.Detail ?? "Selected work context was read, but no bounded task data was returned.";
    }
}
