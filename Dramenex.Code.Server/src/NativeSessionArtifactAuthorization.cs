/*
 * A single boolean expression decides whether a machine principal may reach a code session's
 * artifacts. The session must be active, unarchived and owned by the account, with project,
 * workspace and environment ids set. A launch witness must bind that same session, machine and
 * ids, and a writer lease for the same account, project and environment must not have expired at
 * the given time.
 */
using Dramenex.Cell.Db.Snapshot;

namespace Dramenex.Code.Server;

internal static class NativeSessionArtifactAuthorization
{
    internal static bool IsAuthorized(
        string principalKind,
        string machineId,
        string accountId,
        CellSessionRow? session,
        CellCoordinationStore.LaunchWitness? witness,
        CellCoordinationStore.WriterLease? writer,
        long now)
    {
        // Short-circuit order ensures each null check runs before its members are read. The lease
        // must expire strictly after now, so a lease expiring exactly at now is refused.
        return principalKind == "machine"
            && !string.IsNullOrWhiteSpace(machineId)
            && session is not null
            && session.Active
            && !session.Archived
            && session.Kind == "code"
            && session.AccountId == accountId
            && !string.IsNullOrWhiteSpace(session.ProjectId)
            && !string.IsNullOrWhiteSpace(session.WorkspaceId)
            && !string.IsNullOrWhiteSpace(session.ExecutionEnvironmentId)
            && witness is not null
            && witness.SessionId == session.Id
            && witness.MachineId == machineId
            && witness.ProjectId == session.ProjectId
            && witness.WorkspaceId == session.WorkspaceId
            && witness.EnvironmentId == session.ExecutionEnvironmentId
            && writer is not null
            && writer.AccountId == accountId
            && writer.ProjectId == session.ProjectId
            && writer.ExecutionEnvironmentId == session.ExecutionEnvironmentId
            && writer.ExpiresAt > now;
    }
}
