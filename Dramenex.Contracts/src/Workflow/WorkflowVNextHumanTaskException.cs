/*
 * An InvalidOperationException that also carries a caller-supplied code string.
 */
namespace Dramenex.Contracts.Workflow;

public sealed class WorkflowVNextHumanTaskException : InvalidOperationException
{
    public WorkflowVNextHumanTaskException(string code, string message)
        : base(message)
    {
        Code = code;
    }

    /// <summary>
    /// Read-only; fixed by the constructor.
    /// </summary>
    public string Code { get; }
}
