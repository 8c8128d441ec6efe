/*
 * Moves a paused work item to running when an inactive workbench session resumes, and can move it
 * back to paused before any effect takes place. AdmitAsync validates the session through the grant
 * guard and writes a running revision one above the paused one. It returns an Admission that
 * RestorePausedBeforeEffectAsync needs later. The rollback only writes if the item is still at
 * that running revision and still owned by the session. Both writes name the source and target
 * revisions and pass a key string built from the session id and the source revision.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Contracts.ProjectIntelligence;
using Microsoft.EntityFrameworkCore;
using Npgsql;

namespace Dramenex.Code.Server;

internal static class WorkbenchInactiveResumeTransition
{
    /// <summary>
    /// Holds the pre-resume snapshot to restore and the revision number the rollback expects to
    /// find.
    /// </summary>
    internal sealed record Admission(
        ProjectIntelligenceWorkItemRevision PausedWork,
        long RunningRevision);

    /// <summary>
    /// Web defaults are used for both serializing and deserializing, so payloads written here read
    /// back with the same property naming.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static async Task<Admission?> AdmitAsync(
        AuthorizedAccountContext actor,
        IDbContextFactory<CellDbContext> factory,
        ProjectIntelligenceStore store,
        WorkbenchSessionPolicy policy,
        string environmentId,
        CancellationToken cancellationToken)
    {
        await using var context = await factory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var session = await ProjectIntelligenceWorkbenchSessionGrantGuard
            .ValidateInactiveResumeAsync(
                context,
                actor.AccountId,
                policy.ProjectId,
                policy.WorkspaceId,
                policy.SessionId,
                policy.WorkItemId,
                environmentId,
                cancellationToken)
            .ConfigureAwait(false);
        var work = session.WorkItem;
        // Only paused items are admitted; any other execution status returns null without writing
        // anything.
        if (work.ExecutionStatus != "paused") return null;
        // For example, paused revision 7 becomes revision 8 with predecessor 7, running in both
        // status fields.
        var running = work with
        {
            Revision = work.Revision + 1,
            PredecessorRevision = work.Revision,
            Status = "running",
            ExecutionStatus = "running"
        };
        var result = await store.WriteAsync(
                actor,
                new ProjectIntelligenceRevisionTransition(
                    "work_item",
                    work.WorkItemId,
                    work.Scope,
                    work.Revision,
                    running.Revision),
                JsonSerializer.SerializeToElement(running, JsonOptions),
                $"pi-workbench-resume-running:{policy.SessionId}:{work.Revision}",
                cancellationToken)
            .ConfigureAwait(false);
        // The error code falls back from the first issue code, to the result code, to a fixed
        // default.
        if (!result.Ok)
            throw new WorkbenchSessionGrantGuardException(
                result.Issues?.FirstOrDefault()?.Code ?? result.Code ?? "workbench_resume_admission_failed");
        return new Admission(work, running.Revision);
    }

    internal static async Task RestorePausedBeforeEffectAsync(
        AuthorizedAccountContext actor,
        ProjectIntelligenceStore store,
        string sessionId,
        Admission admission,
        CancellationToken cancellationToken)
    {
        var paused = admission.PausedWork;
        var current = await store.GetAsync(
                actor,
                paused.Scope.ProjectId,
                "work_item",
                paused.WorkItemId,
                cancellationToken)
            .ConfigureAwait(false);
        var latest = current is null ? null :
            JsonSerializer.Deserialize<ProjectIntelligenceWorkItemRevision>(current.Payload, JsonOptions);
        // A missing item, a newer revision, another owner, archiving or a non-running status
        // leaves the item untouched, so later state is not overwritten.
        if (latest is null || latest.Revision != admission.RunningRevision ||
            latest.OwnerSessionId != sessionId || latest.Archived ||
            latest.Status != "running" || latest.ExecutionStatus != "running")
        {
            return;
        }
        // The paused content is kept but the chain continues: paused 7, running 8, restored 9 with
        // predecessor 8.
        var restored = paused with
        {
            Revision = latest.Revision + 1,
            PredecessorRevision = latest.Revision
        };
        await store.WriteAsync(
            actor,
            new ProjectIntelligenceRevisionTransition(
                "work_item",
                paused.WorkItemId,
                paused.Scope,
                latest.Revision,
                restored.Revision),
            JsonSerializer.SerializeToElement(restored, JsonOptions),
            $"pi-workbench-resume-rollback:{sessionId}:{latest.Revision}",
            cancellationToken).ConfigureAwait(false);
    }
}
