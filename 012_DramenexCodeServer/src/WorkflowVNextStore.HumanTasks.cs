using System.Text.Json;
using Dramenex.Contracts.Workflow;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Reads of the human tasks that human-approval and human-choice nodes create.</summary>
internal sealed partial class WorkflowVNextStore
{
    /// <summary>The task a node of a run created, if any; one node of one run has at most one task.</summary>
    public async Task<WorkflowVNextHumanTaskRecord?> GetHumanTaskIdentityAsync(string accountId, string runId, string nodeId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var row = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.RunId == runId && item.NodeId == nodeId)
            .OrderBy(item => item.CreatedAt)
            .FirstOrDefaultAsync(cancellationToken);
        return row is null ? null : HumanTask(row.RecordJson);
    }

    /// <summary>The instance's human tasks, oldest first.</summary>
    public async Task<IReadOnlyList<WorkflowVNextHumanTaskRecord>> ListHumanTasksAsync(string accountId, string instanceId, CancellationToken cancellationToken)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var rows = await db.WorkflowVNextHumanTasks.AsNoTracking()
            .Where(item => item.AccountId == accountId && item.InstanceId == instanceId)
            .OrderBy(item => item.CreatedAt)
            .Select(item => item.RecordJson)
            .ToListAsync(cancellationToken);
        return rows.Select(HumanTask).ToArray();
    }

    private static WorkflowVNextHumanTaskRecord HumanTask(string json)
        => JsonSerializer.Deserialize<WorkflowVNextHumanTaskRecord>(json, RecordJson)
            ?? throw new InvalidDataException("workflow_human_task_record_empty");
}
