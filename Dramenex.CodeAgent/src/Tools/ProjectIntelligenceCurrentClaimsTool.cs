/*
 * Defines a read-only agent tool with no parameters that reloads the current Project Intelligence
 * claims for the session's workspace on request. Build returns the tool definition, and
 * ExecuteAsync serves each call by copying fields from the tool call context into run options for
 * ProjectIntelligenceSessionContextProvider.LoadAsync. The reply is always a plain string: the
 * loaded prompt context, the provider's availability notice, or a fixed fallback sentence.
 */
using System.Text.Json;

using Dramenex.CodeAgent.Runtime;

using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Exposes an explicit, read-only, on-demand re-check of the current Project Intelligence claims snapshot.
/// </summary>
public static class ProjectIntelligenceCurrentClaimsTool
{
    /// <summary>
    /// This name is the identifier under which the tool is registered and called.
    /// </summary>
    public const string ToolName = "project_intelligence_get_current_claims";

    public static ToolDefinition Build()
    {
        // An object with no properties and additionalProperties false means only an empty argument
        // object matches the schema.
        var schema = JsonSchemas.Parse("""
        {
          "type": "object",
          "properties": {},
          "additionalProperties": false
        }
        """);
        // TitleFactory ignores its input and returns the same label for every call.
        return new ToolDefinition
        {
            Name = ToolName,
            Description = "Fetch the current, server-accepted Project Intelligence claims for this session's "
                + "workspace on demand, even when automatic Project Intelligence context is disabled for the project. "
                + "This is the same authoritative, scope-validated snapshot provided automatically at the start of "
                + "turns for enabled projects; use this tool only when you need a fresh re-check mid-turn (for "
                + "example, immediately after submitting a correction), not as a routine replacement for the automatic "
                + "context. Read-only. Returns a short unavailability notice instead of claims when the session has "
                + "no workspace, no authenticated Project Intelligence configuration, or no current accepted claims.",
            ParametersSchema = schema,
            ReadOnly = true,
            TitleFactory = (JsonElement _) => "fetch current project claims",
            Execute = ExecuteAsync,
        };
    }

    /// <summary>
    /// The input is never read; every value used comes from the call context.
    /// </summary>
    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext ctx)
    {
        // A session without a workspace is answered here without calling the provider.
        if (string.IsNullOrWhiteSpace(ctx.WorkspaceId))
        {
            return "This session is not attached to a workspace; no Project Intelligence claims are available.";
        }

        // The options are built just for this load: the shared-memory URL, token and client are
        // passed as the server settings, and the read grant is supplied through a delegate that
        // reads the context when invoked; NullLogger discards the provider's logging.
        var result = await ProjectIntelligenceSessionContextProvider
            .LoadAsync(new CodeAgentRunOptions
            {
                Model = "n/a",
                WorkingDirectory = ctx.WorkingDirectory,
                WorkspaceId = ctx.WorkspaceId,
                SessionId = ctx.SessionId,
                AttachmentAccountId = ctx.AccountId,
                DramenexServerUrl = ctx.SharedMemoryServerUrl,
                DramenexServerToken = ctx.SharedMemoryBearerToken,
                SharedMemoryHttpClient = ctx.SharedMemoryHttpClient,
                GetProjectIntelligenceReadGrant = () => ctx.ProjectIntelligenceReadGrant
            }, NullLogger.Instance, ctx.CancellationToken)
            .ConfigureAwait(false);

        // Claims take precedence: when prompt context is non-blank, any availability notice is not
        // returned.
        if (!string.IsNullOrWhiteSpace(result.PromptContext))
        {
            return result.PromptContext!;
        }

        // A blank notice is replaced with a fixed sentence, so the tool never returns an empty
        // string on this path.
        return string.IsNullOrWhiteSpace(result.AvailabilityNotice)
            ? "No current Project Intelligence claims are available for this workspace."
            : result.AvailabilityNotice!;
    }
}
