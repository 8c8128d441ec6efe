/*
 * Gathers the definitions of every built-in tool into one list by calling each tool class's static
 * Build method.
 */
namespace Dramenex.CodeAgent.Tools;

/// <summary>
/// Default tool registry — everything this runtime ships with.
/// </summary>
public static class DefaultTools
{
    /// <summary>
    /// Expression-bodied, so each call runs all 31 Build methods again and returns new definition
    /// objects rather than a cached list; a tool is added or removed only by editing this list.
    /// </summary>
    public static IReadOnlyList<ToolDefinition> Build() =>
    [
        BashTool.Build(),
        BackgroundCommandTool.Build(),
        ReadFileTool.Build(),
        ReadImageTool.Build(),
        WriteFileTool.Build(),
        EditTool.Build(),
        RipgrepTool.Build(),
        GlobTool.Build(),
        GitStatusTool.Build(),
        ListDirTool.Build(),
        TodoWriteTool.Build(),
        ReadSelectedWorkItemTool.Build(),
        CompleteSelectedWorkItemTool.Build(),
        ApplyPatchTool.Build(),
        DiffTool.Build(),
        SearchProjectMemoryTool.Build(),
        CodeRememberTool.Build(),
        ResolveSecretTool.Build(),
        RenameSessionTool.Build(),
        ProposeContextualActionTool.Build(),
        RequestUserInputTool.Build(),
        WriteWorkspaceMemoryTool.Build(),
        WriteDocTool.Build(),
        RecordDecisionTool.Build(),
        RecordReleaseTool.Build(),
        NotifyTool.Build(),
        CreateSessionTool.Build(),
        DelegateTaskTool.Build(),
        GitLabPipelineStatusTool.Build(),
        GitLabPipelineTriggerTool.Build(),
        GitLabPipelineWatchTool.Build()
    ];
}
