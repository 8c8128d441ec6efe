namespace Dramenex.Code.Server;

using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// The "property:" target puts each JSON name on the generated property, which System.Text.Json
    /// uses to match fields to constructor parameters. Every field is nullable, so a field missing
    /// from the body arrives as null rather than failing. Fields from SessionPurpose on have
    /// defaults, so C# callers may leave them out; the ones before must all be passed. Mcp stays a
    /// raw JsonElement and is not parsed here.
    /// </summary>
    internal sealed partial record StartCodeSessionBody(
        [property: JsonPropertyName("execution_environment_id")] string? ExecutionEnvironmentId,
        [property: JsonPropertyName("cwd")] string? Cwd,
        [property: JsonPropertyName("checkpoint_id")] string? CheckpointId,
        [property: JsonPropertyName("approved_new_directory_creation")] bool? ApprovedNewDirectoryCreation,
        [property: JsonPropertyName("workspace_id")] string? WorkspaceId,
        [property: JsonPropertyName("project_id")] string? ProjectId,
        [property: JsonPropertyName("environment_id")] string? EnvironmentId,
        [property: JsonPropertyName("stage")] string? Stage,
        [property: JsonPropertyName("work_item_context_id")] string? WorkItemContextId,
        [property: JsonPropertyName("model")] string? Model,
        [property: JsonPropertyName("reasoning_effort")] string? ReasoningEffort,
        [property: JsonPropertyName("permission_mode")] string? PermissionMode,
        [property: JsonPropertyName("rules_md")] string? RulesMd,
        [property: JsonPropertyName("system_prompt_mode")] string? SystemPromptMode,
        [property: JsonPropertyName("system_prompt")] string? SystemPrompt,
        [property: JsonPropertyName("orchestrator")] string? Orchestrator,
        [property: JsonPropertyName("team_run")] StartCodeSessionTeamRunBody? TeamRun,
        [property: JsonPropertyName("integration_account_id")] string? IntegrationAccountId,
        [property: JsonPropertyName("mcp")] JsonElement? Mcp,
        [property: JsonPropertyName("plain_chat")] bool? PlainChat,
        [property: JsonPropertyName("parent_session_id")] string? ParentSessionId,
        [property: JsonPropertyName("created_by_agent_id")] string? CreatedByAgentId,
        [property: JsonPropertyName("spawn_reason")] string? SpawnReason,
        [property: JsonPropertyName("initial_prompt")] string? InitialPrompt,
        [property: JsonPropertyName("parent_project_intelligence_read_grant")] string? ParentProjectIntelligenceReadGrant,
        [property: JsonPropertyName("session_purpose")] string? SessionPurpose = null,
        [property: JsonPropertyName("fast_mode")] bool? FastMode = null,
        [property: JsonPropertyName("selected_work_item_id")] string? SelectedWorkItemId = null,
        [property: JsonPropertyName("selected_work_item_revision")] long? SelectedWorkItemRevision = null,
        [property: JsonPropertyName("selected_queue_revision")] long? SelectedQueueRevision = null,
        [property: JsonPropertyName("workbench_initial_prompt")] string? WorkbenchInitialPrompt = null,
        [property: JsonPropertyName("selected_workbench_plan_revision")] long? SelectedWorkbenchPlanRevision = null,
        [property: JsonPropertyName("selected_work_step_revisions")] IReadOnlyList<SelectedWorkStepRevisionBody>? SelectedWorkStepRevisions = null);

    /// <summary>
    /// One entry of SelectedWorkStepRevisions, pairing a step id with the revision the caller
    /// selected.
    /// </summary>
    internal sealed partial record SelectedWorkStepRevisionBody(
        [property: JsonPropertyName("step_id")] string StepId,
        [property: JsonPropertyName("revision")] long Revision);
}
