using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// Who delivers a human task's notification and under which idempotency key: the workflow
/// runtime application, as the run's workflow principal, once per task version.
/// </summary>
internal static class WorkflowVNextHumanTaskNotificationIdentity
{
    /// <summary>Null when the task is not pending or its deadline has passed.</summary>
    public static WorkflowVNextNotificationDeliverWrite? CreateDelivery(
        string accountId,
        WorkflowVNextHumanTaskRecord task,
        WorkflowVNextRunRecord run,
        WorkflowVNextInstanceRecord instance,
        WorkflowVNextVersionRecord version,
        long now)
    {
        if (task.Status != "pending" || task.ExpiresAt is { } expiresAt && expiresAt <= now)
            return null;
        return new WorkflowVNextNotificationDeliverWrite(
            accountId,
            task.Id,
            WorkflowAuthContext.RuntimeApplicationId,
            $"workflow:{instance.Id}:{version.Id}:{run.Id}",
            $"human-task:{task.Id}:{task.Version}");
    }
}
