/*
 * Narrows the tools of an inner provider by session purpose. Research sessions see only names in
 * ResearchTools. Fix sessions see those names plus the extra names in FixTools. Any other purpose
 * sees nothing. GetTools filters the inner list on each call, and AllowsTool lets callers check a
 * single name directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dramenex.CodeAgent;
using Dramenex.Contracts.Workflow;
using CodeToolDefinition = Dramenex.CodeAgent.ToolDefinition;

namespace Dramenex.Daemon.Sessions;

internal sealed class WorkflowSessionPurposeToolProvider(
    ICodeAgentToolProvider inner,
    WorkflowVNextSessionPurpose purpose) : ICodeAgentToolProvider
{
    private static readonly HashSet<string> ResearchTools = new(StringComparer.Ordinal)
    {
        "code_read_file",
        "code_read_image",
        "code_ripgrep",
        "code_glob",
        "code_git_status",
        "code_list_dir",
        "code_diff",
        "browser_list_sessions",
        "browser_tabs",
        "browser_snapshot",
        "browser_screenshot"
    };

    /// <summary>
    /// This set is built by copying ResearchTools before adding its own names, so every research
    /// tool is also a fix tool. A name added to ResearchTools therefore reaches both purposes.
    /// </summary>
    private static readonly HashSet<string> FixTools = new(ResearchTools, StringComparer.Ordinal)
    {
        "code_bash",
        "code_write_file",
        "code_edit",
        "code_apply_patch",
        "browser_open",
        "browser_new_tab",
        "browser_close_tab",
        "browser_navigate",
        "browser_click",
        "browser_fill",
        "browser_press",
        "browser_scroll",
        "browser_close"
    };

    /// <summary>
    /// The inner list is filtered again and copied into a new array on every call, so the result
    /// follows whatever the inner provider returns at that time.
    /// </summary>
    public IReadOnlyList<CodeToolDefinition> GetTools()
        => inner.GetTools()
            .Where(tool => AllowsTool(tool.Name, purpose))
            .ToArray();

    /// <summary>
    /// Matching is ordinal and case-sensitive. A purpose outside the two handled values returns
    /// false, so new purposes get no tools until a set is added here.
    /// </summary>
    internal static bool AllowsTool(string name, WorkflowVNextSessionPurpose purpose)
        => purpose switch
        {
            WorkflowVNextSessionPurpose.Research => ResearchTools.Contains(name),
            WorkflowVNextSessionPurpose.Fix => FixTools.Contains(name),
            _ => false
        };
}
