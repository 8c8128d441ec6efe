/*
 * Executes a human-task workflow node, either an approval or a choice, for a run that is in
 * progress. ExecuteAsync checks the node kind and confirms that the run is still running under
 * this execution owner and is pinned to an immutable published version that matches its instance.
 * It then reports the task already recorded for this run and node, or creates one. Pending tasks
 * get a notification delivery both when they are created and each time the node is re-entered.
 * Resolved and expired tasks are turned into an output object and a resume port, and approval
 * choices become the ports "true" and "false".
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextHumanTaskNodeExecutor(
    WorkflowVNextStore store)
    : IWorkflowVNextHumanTaskNodeExecutor
{
    public async ValueTask<WorkflowVNextHumanTaskNodeResult> ExecuteAsync(
        WorkflowVNextMafNodeInvocation invocation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(invocation);
        var nodeKind = StringProperty(invocation.Node, "kind");
        if (!WorkflowVNextHumanTasks.NodeKinds.Contains(nodeKind ?? string.Empty))
            throw new InvalidOperationException("human_task_node_not_supported");
        var run = await store.GetRunAsync(
            invocation.AccountId, invocation.RunId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // Any mismatch in account, version, run state or live execution owner is treated as losing
        // the execution lease.
        if (run.Owner.AccountId != invocation.AccountId ||
            run.VersionId != invocation.VersionId ||
            run.State != "running" ||
            !await store.IsLiveExecutionOwnerAsync(
                invocation.AccountId, invocation.RunId,
                invocation.ExecutionOwner, cancellationToken))
            throw new WorkflowVNextExecutionLeaseLostException();
        var instanceId = run.InstanceId
            ?? throw new InvalidOperationException(
                "human_task_published_instance_required");
        var instance = await store.GetInstanceAsync(
            invocation.AccountId, instanceId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        var versionId = run.VersionId
            ?? throw new InvalidOperationException(
                "human_task_published_version_required");
        // Human tasks run only from a published version, and the run's execution source must be
        // that same version.
        if (run.ExecutionSourceKind != "published-version" ||
            run.ExecutionSourceId != versionId)
            throw new InvalidOperationException(
                "human_task_published_source_required");
        var version = await store.GetVersionAsync(
            invocation.AccountId, versionId, cancellationToken)
            ?? throw new WorkflowVNextNotFoundException();
        // The version must be immutable and belong to the instance's definition, and the instance
        // must be pinned to the run's version.
        if (!version.Immutable ||
            version.DefinitionId != instance.DefinitionId ||
            instance.VersionId != run.VersionId)
            throw new InvalidOperationException(
                "human_task_pinned_version_invalid");

        // The task is looked up by run and node, so re-executing the same node finds the existing
        // task instead of creating a second one.
        var existing = await store.GetHumanTaskIdentityAsync(
            invocation.AccountId, invocation.RunId,
            invocation.NodeId, cancellationToken);
        if (existing is not null)
        {
            // "human-approval" maps to the "approval" task kind; every other supported node kind
            // maps to "choice".
            var expectedKind = nodeKind == "human-approval"
                ? "approval" : "choice";
            if (existing.TaskKind != expectedKind)
                throw new InvalidOperationException(
                    "human_task_identity_mismatch");
            // While the task has not resumed, the node reports it as pending with its task id and
            // makes sure a notification exists.
            if (!existing.Resumed)
            {
                await EnsureActionableNotificationAsync(
                    invocation, run, instance, version, existing,
                    cancellationToken);
                return new(true, TaskId: existing.Id);
            }
            // A cancelled task leaves through the "cancel" port, whether the status or the
            // recorded port says so.
            if (existing.Status == "cancelled" ||
                existing.ResumePort == "cancel")
            {
                return new(true, new JsonObject
                {
                    ["status"] = "cancelled",
                    ["resumePort"] = "cancel"
                }, "cancel", existing.Id);
            }
            return new(
                false, ResumedOutput(existing), ResumedPort(existing), existing.Id);
        }
        // The whole node definition is stored as the task's runtime assignment.
        var runtimeAssignment = JsonNode.Parse(invocation.Node.GetRawText())
            ?? throw new InvalidOperationException("human_task_node_invalid");
        // The store creates the task under the execution owner. The input is deep-cloned so the
        // stored copy is independent of the invocation's node tree.
        var created = await store.CreateOwnedHumanTaskAsync(
            invocation.AccountId, invocation.RunId,
            invocation.ExecutionOwner,
            new WorkflowVNextHumanTaskWrite(
                invocation.NodeId,
                "runtime-assigned",
                runtimeAssignment, null, null,
                invocation.Input?.DeepClone(), true),
            now: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            cancellationToken: cancellationToken);
        await EnsureActionableNotificationAsync(
            invocation, run, instance, version, created, cancellationToken);
        return new(true, TaskId: created.Id);
    }

    private async Task EnsureActionableNotificationAsync(
        WorkflowVNextMafNodeInvocation invocation,
        WorkflowVNextRunRecord run,
        WorkflowVNextInstanceRecord instance,
        WorkflowVNextVersionRecord version,
        WorkflowVNextHumanTaskRecord task,
        CancellationToken cancellationToken)
    {
        // Only pending tasks are notified. CreateDelivery may return null, and then nothing is
        // delivered.
        if (task.Status != "pending")
            return;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var write = WorkflowVNextHumanTaskNotificationIdentity.CreateDelivery(
            invocation.AccountId, task, run, instance, version, now);
        if (write is not null)
            await store.DeliverHumanTaskNotificationAsync(write, now, cancellationToken);
    }

    /// <summary>
    /// An expired task whose port is "timeout" or "no-response" yields a status object. Expired
    /// with any other port fails the resolved check and throws. A resolved result needs string
    /// choiceId and valueKind properties and a value of any JSON kind, which are copied into a
    /// fresh object.
    /// </summary>
    private static JsonNode ResumedOutput(WorkflowVNextHumanTaskRecord task)
    {
        if (task.Status == "expired" &&
            task.ResumePort is "timeout" or "no-response")
            return new JsonObject
            {
                ["status"] = "expired",
                ["resumePort"] = task.ResumePort
            };
        if (task.Status != "resolved" ||
            string.IsNullOrWhiteSpace(task.ResultJson))
            throw new InvalidOperationException(
                "human_task_result_unavailable");
        // The value is re-parsed from raw text because the JsonElement becomes invalid once this
        // document is disposed at the end of the method.
        using var document = JsonDocument.Parse(task.ResultJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("choiceId", out var choice) ||
            choice.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("valueKind", out var valueKind) ||
            valueKind.ValueKind != JsonValueKind.String ||
            !root.TryGetProperty("value", out var value))
            throw new InvalidOperationException("human_task_result_invalid");
        return new JsonObject
        {
            ["choiceId"] = choice.GetString(),
            ["valueKind"] = valueKind.GetString(),
            ["value"] = JsonNode.Parse(value.GetRawText())
        };
    }

    /// <summary>
    /// Expired, cancelled and unresolved tasks keep their stored port. For a resolved approval,
    /// "approve" becomes "true" and "reject" becomes "false", and any other choice throws. A choice
    /// task's selected id is its port, so choiceId "b" resumes through port "b".
    /// </summary>
    private static string ResumedPort(WorkflowVNextHumanTaskRecord task)
    {
        if (task.Status is "expired" or "cancelled")
            return task.ResumePort;
        if (task.Status != "resolved" ||
            string.IsNullOrWhiteSpace(task.ResultJson))
            return task.ResumePort;
        using var document = JsonDocument.Parse(task.ResultJson);
        if (!document.RootElement.TryGetProperty("choiceId", out var choice) ||
            choice.ValueKind != JsonValueKind.String)
            throw new InvalidOperationException("human_task_result_invalid");
        var selected = choice.GetString()!;
        return task.TaskKind == "approval"
            ? (selected switch
            {
                "approve" => "true",
                "reject" => "false",
                _ => throw new InvalidOperationException("human_task_result_invalid")
            })
            : selected;
    }

    /// <summary>
    /// Returns null when the node is not an object, lacks the property, or holds a non-string
    /// value.
    /// </summary>
    private static string? StringProperty(JsonElement node, string name) =>
        node.ValueKind == JsonValueKind.Object
        && node.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
