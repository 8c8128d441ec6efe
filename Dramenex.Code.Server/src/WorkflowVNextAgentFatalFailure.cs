/*
 * Holds the first LLM node failure raised across concurrent work, so later budget checks rethrow
 * it and later Set calls change nothing.
 */
namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextAgentFatalFailure
{
    private WorkflowVNextLlmNodeException? failure;

    public void Set(WorkflowVNextLlmNodeException value)
    {
        _ = Interlocked.CompareExchange(ref failure, value, null);
    }

    public void ThrowIfPresent()
    {
        var current = Volatile.Read(in failure);
        if (current is not null) throw current;
    }
}
