using System;

namespace Dramenex.Contracts.Workflow;

/// <summary>Failure in the isolated notification↔command authority vocabulary.</summary>
public sealed class WorkflowVNextNotificationActionException(string code, string message) : InvalidOperationException(message)
{
    /// <summary>
    /// Machine-readable failure code, kept apart from the human-readable message.
    /// </summary>
    public string Code { get; } = code;
}
