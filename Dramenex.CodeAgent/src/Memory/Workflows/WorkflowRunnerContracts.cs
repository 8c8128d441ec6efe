/*
 * Hooks used by a workflow runner: running an agent step, waiting on a gate, taking pending
 * guidance, calling a sub-workflow and routing user messages to a step.
 */
using System.Threading.Channels;
using Dramenex.CodeAgent.Memory.Agents;
using Dramenex.CodeAgent.Runtime;

namespace Dramenex.CodeAgent.Memory.Workflows;

public interface IWorkflowAgentInvoker
{
    /// <summary>
    /// Step inputs are passed as string pairs, user messages arrive through the channel reader, and
    /// results stream back as runtime events.
    /// </summary>
    IAsyncEnumerable<CodeAgentRuntimeEvent> InvokeAsync(
        AgentSpec agent,
        string prompt,
        IReadOnlyDictionary<string, string> stepInputs,
        ChannelReader<string> userMessages,
        CancellationToken ct);
}

public interface IWorkflowGateBroker
{
    Task<WorkflowGateAnswer> WaitForAnswerAsync(WorkflowGateRequestedEvent request, CancellationToken ct);
}

public interface IWorkflowGuidanceProvider
{
    Task<IReadOnlyList<WorkflowGuidanceNote>> ConsumePendingAsync(string stepId, string stepPath, CancellationToken ct);
}

public interface IWorkflowSubInvoker
{
    /// <summary>
    /// A sub-workflow is named by slug and gets the parent path, and its result comes back as a
    /// single string.
    /// </summary>
    Task<string> InvokeAsync(
        string subWorkflowSlug,
        IReadOnlyDictionary<string, string> inputs,
        string parentPath,
        CancellationToken ct);
}

public interface IWorkflowUserMessageRouter
{
    /// <summary>
    /// Register takes both a step id and a path, but Unregister takes only the step id.
    /// </summary>
    ChannelReader<string> Register(string stepId, string stepPath);

    void Unregister(string stepId);
}

public enum WorkflowGateOnDeny
{
    Halt = 0,
    Continue = 1,
}

public enum WorkflowStepKind
{
    Agent = 0,
    SubWorkflow = 1,
    Gate = 2,
}
