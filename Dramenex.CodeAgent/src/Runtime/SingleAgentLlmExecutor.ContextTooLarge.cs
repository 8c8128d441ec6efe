using Dramenex.CodeAgent;
using Microsoft.Agents.AI.Workflows;

namespace Dramenex.CodeAgent.Runtime;

public sealed partial class SingleAgentLlmExecutor : StatefulExecutor<SingleAgentChatState>
{
    private async ValueTask SetContextTooLargeAsync(IWorkflowContext context, string message, CancellationToken cancellationToken)
    {
        // Awaited before throwing so the warning is recorded before this step fails.
        await context.AddEventAsync(new CodeAgentRuntimeEventEnvelope(CodeAgentServiceEvent.Warning(message, "context.request-too-large", "Request exceeds model context")), cancellationToken).ConfigureAwait(false);
        // Always throws, carrying the same message as the warning.
        throw new InvalidOperationException(message);
    }
}
