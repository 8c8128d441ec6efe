/*
 * Runs a delegated task as a nested magentic agent that inherits the parent's settings but can use
 * only read-only tools. The delegate's text events are collected, and the last one becomes the
 * result.
 */
namespace Dramenex.CodeAgent.Runtime;

public sealed class RuntimeTaskDelegator(
    ICodeAgentSession session,
    CodeAgentRunOptions parentOptions,
    Microsoft.Extensions.AI.IChatClient chatClient,
    ICodeAgentToolProvider parentTools,
    Microsoft.Extensions.Logging.ILoggerFactory? loggerFactory = null) : IDelegatedTaskRunner
{
    public async Task<DelegatedTaskResult> RunAsync(DelegatedTaskRequest request, CancellationToken ct)
    {
        var readOnlyTools = SelectReadOnlyTools(parentTools);
        // The child copies the parent's options but has its child sessions, delegation and
        // extension skill sources cleared. Iterations are clamped, so a MaxRounds of 20 becomes 12
        // and a MaxRounds of 0 becomes 2.
        var options = parentOptions with
        {
            AgentId = "agent_delegate_root",
            ParentAgentId = parentOptions.AgentId,
            RuntimeMode = "magentic",
            MaxIterations = Math.Clamp(request.MaxRounds, 2, 12),
            ChildSessions = null,
            Delegation = null,
            EphemeralDelegation = true,
            ExtensionSkillSources = null
        };

        var mode = new Runtime.MagenticCodeAgentMode(
            session,
            options,
            chatClient,
            toolProvider: new StaticCodeAgentToolProvider(readOnlyTools),
            loggerFactory: loggerFactory);

        var text = new List<string>();
        await foreach (var ev in mode.RunTurnAsync(new CodeAgentTurn(
            $"delegate_{Guid.NewGuid():N}",
            request.Task,
            PermissionMode: "readOnly",
            Model: parentOptions.Model,
            MaxIterationsOverride: options.MaxIterations), ct).ConfigureAwait(false))
        {
            // Only non-blank text events are kept, and they are trimmed. All other event kinds are
            // ignored.
            if (ev is CodeAgentTextEvent te && !string.IsNullOrWhiteSpace(te.Text))
                text.Add(te.Text.Trim());
        }

        // Only the last text chunk is returned, and earlier text is discarded.
        var final = text.Count > 0 ? text[^1] : "Delegation completed without a textual result.";
        // Caps the result, so a 20,000-character answer keeps its first 16,000 characters followed
        // by the truncation marker.
        if (final.Length > 16_000)
            final = final[..16_000] + "\n\n…(delegated result truncated)";
        return new DelegatedTaskResult(final);
    }

    /// <summary>
    /// Keeps only tools whose effective effect is read-only. It also drops the session-creation and
    /// delegation tools by exact ordinal name, so the delegate cannot open sessions or delegate
    /// again.
    /// </summary>
    internal static ToolDefinition[] SelectReadOnlyTools(ICodeAgentToolProvider parentTools) =>
        parentTools.GetTools()
            .Where(tool => tool.EffectiveEffect == ToolEffectKind.ReadOnly)
            .Where(tool => !string.Equals(tool.Name, "dramenex_create_session", StringComparison.Ordinal))
            .Where(tool => !string.Equals(tool.Name, "dramenex_delegate_task", StringComparison.Ordinal))
            .ToArray();
}
