namespace Dramenex.Code.Server;

/// <summary>Which installed packages may publish which workflow events.</summary>
internal interface IWorkflowPublisherEventAuthority
{
    /// <summary>Every event the installed packages currently declare for workflows.</summary>
    IReadOnlyList<WorkflowPublisherEventBinding> ListPublishedEvents();

    /// <summary>Resolves one declared event of an installed package; false when none matches.</summary>
    bool TryResolve(string packageId, string eventType, int schemaVersion, out WorkflowPublisherEventBinding binding);
}
