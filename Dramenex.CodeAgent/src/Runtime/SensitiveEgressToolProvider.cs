/*
 * Decorates another tool provider so every tool it exposes passes through sensitive-content
 * checks. GetTools rewraps each inner tool: names are inspected and fail the whole inventory if
 * flagged, and descriptions and schemas are redacted. Execute and the title callback are replaced
 * with closures that scan input, output and exception text. A flagged call does not throw to the
 * agent; instead it marks the call's error sink, logs the kinds found with a redacted tool name,
 * and returns BlockedMessage as the tool result.
 */
using System.Text.Json;
using Dramenex.CodeAgent.Security;
using Microsoft.Extensions.Logging;

namespace Dramenex.CodeAgent.Runtime;

/// <summary>
/// Tool-boundary egress control. Every registered tool inherits these checks:
/// descriptions and schemas are redacted, arguments and results are scanned, and
/// tool-controlled exception messages cannot bypass redaction.
/// </summary>
public sealed class SensitiveEgressToolProvider : ICodeAgentToolProvider
{
    /// <summary>
    /// Returned as the tool output in place of any argument, result or exception that was flagged,
    /// so the flagged content itself is not passed on.
    /// </summary>
    public const string BlockedMessage = "Sensitive content was blocked at the tool boundary. Use a named vault reference or an authorized credential lease.";

    private readonly ICodeAgentToolProvider inner;
    private readonly ILogger logger;

    public SensitiveEgressToolProvider(ICodeAgentToolProvider inner, ILogger logger)
    {
        this.inner = inner;
        this.logger = logger;
    }

    public IReadOnlyList<ToolDefinition> GetTools()
    {
        List<ToolDefinition> tools = [];
        // Wrap runs eagerly here, so a single tool with a flagged name throws out of GetTools and
        // no list is returned.
        tools.AddRange(inner.GetTools().Select(Wrap));
        return tools;
    }

    private ToolDefinition Wrap(ToolDefinition tool)
    {
        IReadOnlyList<string> nameKinds = SensitiveEgressInspector.FindKinds(tool.Name);
        if (nameKinds.Count > 0)
        {
            logger.LogWarning("Tool inventory blocked because a tool name contains sensitive content: kinds={Kinds}.", string.Join(',', nameKinds));
            throw new SensitiveValueBlockedException();
        }

        return new ToolDefinition
        {
            Name = tool.Name,
            Description = SensitiveEgressInspector.RedactTextOrJson(tool.Description),
            ParametersSchema = SensitiveEgressInspector.RedactJson(tool.ParametersSchema),
            ReadOnly = tool.ReadOnly,
            Effect = tool.Effect,
            Silent = tool.Silent,
            TitleFactory = tool.TitleFactory is null ? null : input => BuildSafeTitle(tool, input),
            Execute = async (input, context) =>
            {
                // Arguments are checked before the inner tool runs, so a flagged call never
                // reaches it.
                IReadOnlyList<string> argumentKinds = SensitiveEgressInspector.FindKinds(input);
                if (argumentKinds.Count > 0)
                {
                    Block(context, tool.Name, "arguments", argumentKinds);
                    return BlockedMessage;
                }

                string result;
                try
                {
                    result = await tool.Execute(input, context).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // Only exceptions whose content is flagged become the blocked result; other
                    // exceptions and every cancellation propagate unchanged.
                    IReadOnlyList<string> exceptionKinds = SensitiveEgressInspector.FindExceptionKinds(exception);
                    if (exceptionKinds.Count > 0)
                    {
                        Block(context, tool.Name, "exception", exceptionKinds);
                        return BlockedMessage;
                    }
                    throw;
                }
                var resultKinds = SensitiveEgressInspector.FindKinds(result);
                if (resultKinds.Count == 0) return result;

                Block(context, tool.Name, "result", resultKinds);
                return BlockedMessage;
            },
        };
    }

    /// <summary>
    /// Used only for tools that had a TitleFactory. Flagged arguments skip the callback and give a
    /// fixed title; otherwise the callback's title is redacted. An exception thrown by the callback
    /// is swallowed for a generic title only when its content is flagged, and is rethrown
    /// otherwise.
    /// </summary>
    private string BuildSafeTitle(ToolDefinition tool, JsonElement input)
    {
        var titleKinds = SensitiveEgressInspector.FindKinds(input);
        if (titleKinds.Count > 0)
        {
            logger.LogWarning(
                "Tool title callback skipped: tool={Tool} kinds={Kinds}.",
                SensitiveValueDetector.Redact(tool.Name),
                string.Join(',', titleKinds));
            return "Sensitive tool call blocked";
        }

        try
        {
            return SensitiveEgressInspector.RedactTextOrJson(tool.TitleFactory!(input));
        }
        catch (Exception exception)
        {
            var kinds = SensitiveEgressInspector.FindExceptionKinds(exception);
            if (kinds.Count == 0) throw;

            logger.LogWarning(
                "Tool title callback failed with sensitive content: tool={Tool} kinds={Kinds}.",
                SensitiveValueDetector.Redact(tool.Name),
                string.Join(',', kinds));
            return "Tool call";
        }
    }

    /// <summary>
    /// Shared by the three blocking paths: direction records whether arguments, exception or result
    /// triggered it. The call is flagged as failed through its context's ErrorSink, while the
    /// returned text stays BlockedMessage.
    /// </summary>
    private void Block(ToolCallContext context, string toolName, string direction, IReadOnlyList<string> kinds)
    {
        context.ErrorSink.IsError = true;
        logger.LogWarning(
            "Tool egress blocked: tool={Tool} direction={Direction} kinds={Kinds}.",
            SensitiveValueDetector.Redact(toolName),
            direction,
            string.Join(',', kinds));
    }
}
