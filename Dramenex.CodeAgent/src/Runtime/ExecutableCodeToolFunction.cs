/*
 * Exposes a ToolDefinition to Microsoft.Extensions.AI as an AIFunction. Name, description and
 * schema come from the definition, and each invocation goes to the supplied delegate, whose string
 * result is the function's return value.
 */
using Microsoft.Extensions.AI;

namespace Dramenex.CodeAgent.Runtime;

internal sealed class ExecutableCodeToolFunction : AIFunction
{
    private readonly ToolDefinition _tool;
    private readonly Func<AIFunctionArguments, CancellationToken, Task<string>> _dispatch;

    public ExecutableCodeToolFunction(
        ToolDefinition tool,
        Func<AIFunctionArguments, CancellationToken, Task<string>> dispatch)
    {
        _tool = tool;
        _dispatch = dispatch;
    }

    public override string Name => _tool.Name;

    public override string Description => _tool.Description;

    /// <summary>
    /// Cloning gives each caller a JsonElement that does not depend on the lifetime of the tool's
    /// underlying JsonDocument.
    /// </summary>
    public override System.Text.Json.JsonElement JsonSchema => _tool.ParametersSchema.Clone();

    protected override async ValueTask<object?> InvokeCoreAsync(
        AIFunctionArguments arguments,
        CancellationToken cancellationToken) =>
        await _dispatch(arguments, cancellationToken).ConfigureAwait(false);
}
