/*
 * Copies a validated work identity snapshot into an immutable record naming the account, work,
 * run, node, job, stage, attempt, result, operation and worker that a result belongs to. From maps
 * every snapshot field one to one, so the two types must stay in step.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Code.Server;

public sealed record ExecutionResultParty(
    string AccountId,
    string WorkId,
    string RunId,
    string NodeId,
    string JobId,
    string StageId,
    string AttemptId,
    long AttemptNumber,
    string ResultId,
    string OperationKey,
    string WorkerTargetId,
    string WorkerMachineId)
{
    public string? PreviousAttemptId { get; init; }

    public static ExecutionResultParty From(ValidatedExecutionWorkIdentitySnapshot identity)
    {
        // A null snapshot throws ArgumentNullException before any field is read.
        ArgumentNullException.ThrowIfNull(identity);

        // PreviousAttemptId is not a positional parameter, so the initializer below must copy it;
        // leaving it out would silently make it null.
        return new(
            identity.AccountId,
            identity.WorkId,
            identity.RunId,
            identity.NodeId,
            identity.JobId,
            identity.StageId,
            identity.AttemptId,
            identity.AttemptNumber,
            identity.ResultId,
            identity.OperationKey,
            identity.WorkerTargetId,
            identity.WorkerMachineId)
        {
            PreviousAttemptId = identity.PreviousAttemptId
        };
    }
}
