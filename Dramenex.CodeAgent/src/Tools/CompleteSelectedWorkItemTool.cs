/*
 * Marks the session's selected Project Intelligence work item as execution-achieved: it first
 * checks that the session's execution grant is present, unexpired and in scope, then hands the raw
 * tool input, with run options built from the context and grant, to
 * ProjectIntelligenceQuickWorkItemWriter. It reports the writer's error text, or a fixed success
 * message that leaves verification status unchanged.
 */
using System.Text.Json;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Explicit execution-status operation for a Quick Project Intelligence session already
/// bound to one selected work item. Each step must cite exact existing evidence.
/// Execution evidence is not verification evidence and must not be used as a proxy.
/// </summary>
public static class CompleteSelectedWorkItemTool
{
    /// <summary>
    /// The schema requires 1 to 200 steps, each citing 1 to 32 evidence records, with every
    /// revision at least 1. This code passes the input on unchanged, so these limits and the
    /// required fields are the only shape it declares here.
    /// </summary>
    public static ToolDefinition Build()
    {
        return new ToolDefinition
        {
            Name = "CompleteSelectedWorkItem",
            Description = "Explicitly mark the currently selected Project Intelligence work item execution achieved. Call only after all canonical steps are achieved and provide the exact current work-item revision, each exact step revision, and supporting evidence IDs/revisions from current server context. If any revision is stale, refresh with ReadSelectedWorkItem and review the change. This records execution evidence, not verification; never claim the work is verified from this tool.",
            ParametersSchema = JsonSchemas.Parse(
                /*lang=json,strict*/
                """
                {
                  "type": "object",
                  "required": ["expectedWorkRevision", "steps"],
                  "properties": {
                    "expectedWorkRevision": { "type": "integer", "minimum": 1, "description": "Exact current selected work-item revision from ReadSelectedWorkItem or the latest TodoWrite receipt." },
                    "steps": {
                      "type": "array",
                      "minItems": 1,
                      "maxItems": 200,
                      "description": "Every canonical work step exactly once, using its original step ID. Each step must cite at least one exact current Project Intelligence evidence record.",
                      "items": {
                        "type": "object",
                        "required": ["stepId", "expectedRevision", "evidence"],
                        "properties": {
                          "stepId": { "type": "string", "description": "Exact canonical WorkStep ID from the selected work context." },
                          "expectedRevision": { "type": "integer", "minimum": 1, "description": "Exact current canonical WorkStep revision from ReadSelectedWorkItem or the latest TodoWrite receipt." },
                          "evidence": {
                            "type": "array",
                            "minItems": 1,
                            "maxItems": 32,
                            "items": {
                              "type": "object",
                              "required": ["evidenceId", "evidenceRevision"],
                              "properties": {
                                "evidenceId": { "type": "string" },
                                "evidenceRevision": { "type": "integer", "minimum": 1 }
                              }
                            }
                          }
                        }
                      }
                    }
                  }
                }
                """),
            ReadOnly = false,
            Effect = ToolEffectKind.WorkspaceWrite,
            TitleFactory = _ => "Complete selected work",
            Execute = ExecuteAsync
        };
    }

    /// <summary>
    /// Every failure path sets ErrorSink.IsError and returns a message instead of throwing, so the
    /// model receives the reason as the tool result.
    /// </summary>
    private static async Task<string> ExecuteAsync(JsonElement input, ToolCallContext context)
    {
        var grant = context.ProjectIntelligenceExecutionGrant;
        // A grant without a work item ID is treated the same as no grant at all.
        if (grant is null || string.IsNullOrWhiteSpace(grant.WorkItemId))
        {
            context.ErrorSink.IsError = true;
            return "Completion is available only in a session bound to a selected Project Intelligence work item.";
        }

        // A grant whose expiry equals the current millisecond already counts as expired. The
        // session, workspace and execution environment must all match the current context, so a
        // grant issued for another session or environment is refused before anything is sent.
        if (grant.ExpiresAtUnixMs <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() ||
            grant.SessionId != context.SessionId ||
            grant.WorkspaceId != context.WorkspaceId ||
            grant.ExecutionEnvironmentId != context.ExecutionEnvironmentId)
        {
            context.ErrorSink.IsError = true;
            return "The selected work-item execution grant is expired or out of scope; completion was not sent.";
        }

        // The run options carry a fixed model name and closures that report Project Intelligence
        // as enabled and return the grant already checked above, so the writer sees the same grant
        // that passed these checks.
        var result = await ProjectIntelligenceQuickWorkItemWriter.CompleteSelectedWorkItemAsync(
            new CodeAgentRunOptions
            {
                Model = "project-intelligence-completion",
                WorkingDirectory = context.WorkingDirectory,
                SessionId = context.SessionId,
                WorkspaceId = context.WorkspaceId,
                ExecutionEnvironmentId = context.ExecutionEnvironmentId,
                ProjectId = grant.ProjectId,
                DramenexServerUrl = context.SharedMemoryServerUrl,
                SharedMemoryHttpClient = context.SharedMemoryHttpClient,
                GetProjectIntelligenceEnabled = () => true,
                GetProjectIntelligenceExecutionGrant = () => grant
            },
            input,
            context.CancellationToken).ConfigureAwait(false);

        // A non-null Error from the writer is passed back as the tool result.
        if (result.Error is not null)
        {
            context.ErrorSink.IsError = true;
            return result.Error;
        }

        // Success reports execution only; the message states that verification status was kept and
        // not set by this call.
        return "The selected work item is execution-achieved with evidence recorded. Its separate verification status was preserved; this operation does not verify the result.";
    }
}
