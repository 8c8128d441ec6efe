/*
 * Runs a subworkflow node as a child workflow run. It resolves the child's plan and starts or
 * observes a child run keyed by an idempotency key scoped to the parent run and node. It then
 * executes the child graph under an owner derived from the parent, while a background loop renews
 * the parent's and the child's execution leases. The child's final state is written back under
 * that owner, and the node gets either an envelope around the child's result or an exception.
 * Caller cancellation, outcome-unknown failures and other errors each complete the child with a
 * matching state if it is still owned, and losing the parent lease ends in a lease-lost exception.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;
#pragma warning disable IDE0130

namespace Dramenex.Code.Server;

internal sealed class WorkflowVNextSubworkflowExecutor(
    WorkflowVNextStore store,
    WorkflowVNextMafGraphRunner graphRunner) : IWorkflowVNextSubworkflowNodeExecutor
{
    public async Task<JsonNode> ExecuteAsync(
        WorkflowVNextMafNodeInvocation invocation,
        WorkflowVNextMafNodeHandler nodeHandler,
        CancellationToken cancellationToken)
    {
        var plan = await WorkflowVNextSubworkflowPlan.FromInvocationAsync(
            nodeHandler, store, invocation.AccountId, invocation.Node, cancellationToken).ConfigureAwait(false);
        // The key falls back to the node id when the node has no idempotencyKey, and either value
        // must match the validation pattern, so a node id that does not fit the pattern fails here
        // before any child run exists.
        var idempotencyKey = WorkflowVNextValidation.OptionalField(
            invocation.Node, "idempotencyKey") ?? invocation.NodeId;
        if (!WorkflowVNextValidation.IdempotencyKeyPattern.IsMatch(idempotencyKey))
        {
            throw new InvalidOperationException("Subworkflow idempotency key is invalid.");
        }

        // The start is keyed by a scope built from the parent run id, node id and key, and an
        // empty JsonObject is stored as the run's input; the plan's input reaches the child only
        // through the graph runner request below.
        var childRun = await store
            .StartOrObserveIdempotentRunAsync(
                invocation.AccountId,
                plan.VersionId,
                invocation.RunId,
                SubworkflowMetadata(invocation.RunId, invocation.Node, idempotencyKey),
                new JsonObject(),
                idempotencyKey,
                WorkflowVNextStore.SubworkflowStartIdempotencyScope(
                    invocation.RunId,
                    invocation.NodeId,
                    idempotencyKey),
                cancellationToken)
            .ConfigureAwait(false);
        // A child run without an instance id is rejected before any execution or lease renewal
        // begins.
        if (childRun.InstanceId is null)
        {
            throw new InvalidOperationException("Child run has no runtime instance identity.");
        }

        // The same derived owner is used to run the child, to renew its lease and to complete it,
        // so each completion call below only takes effect for this owner.
        var owner = WorkflowVNextStore.SubworkflowChildOwner(invocation.ExecutionOwner);
        // The linked source is what the renewal loop cancels when a lease is lost, and it is
        // cancelled again in finally to stop the loop itself.
        using var executionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The renewal task is started but not awaited here; it runs alongside the child execution
        // until finally stops it.
        var leaseRenewal = RenewParentAndChildLeasesUntilStoppedAsync(
            invocation, invocation.AccountId, childRun.Id, owner, executionCancellation, executionCancellation.Token);
        try
        {
            // The graph element is cloned so it stays valid after its JsonDocument is gone. The
            // plan input is deep-cloned twice so the initial input and the trigger input share no
            // nodes. Instance inputs are used only when non-empty and when they parse to a JSON
            // object; anything else becomes null.
            var childResult = await graphRunner.ExecuteInitializedRunAsync(
                new WorkflowVNextMafRunRequest(
                    invocation.AccountId,
                    childRun.Id,
                    plan.VersionId,
                    owner,
                    JsonDocument.Parse(plan.Version.GraphJson).RootElement.Clone(),
                    plan.Input?.DeepClone(),
                    InstanceInput: plan.Instance.InstanceInputsJson is { Length: > 0 } instanceInputs
                        ? JsonNode.Parse(instanceInputs) as JsonObject
                        : null,
                    TriggerInput: plan.Input?.DeepClone()),
                nodeHandler,
                executionCancellation.Token,
                executionCancellation.Token)
                .ConfigureAwait(false);
            // An outcome-unknown result is not stored with the runner's output; the child gets the
            // standard outcome-unknown error, the parent log gets a warning, and the exception
            // leaves the parent node pending.
            if (childResult.State == "outcome-unknown")
            {
                await CompleteOutcomeUnknownIfOwnedAsync(
                    invocation.AccountId, childRun.Id, owner, OutcomeUnknownError())
                    .ConfigureAwait(false);
                await PublishOutcomeUnknownAsync(
                    invocation,
                    childRun.Id,
                    "Child run outcome is unknown; the parent node remains pending for reconciliation.",
                    cancellationToken).ConfigureAwait(false);
                throw new WorkflowVNextOutcomeUnknownException("Child workflow run outcome is unknown.");
            }

            // Completion uses the execution token, so a lease loss detected by the renewal loop
            // can cancel this write as well.
            var completedChild = await store.CompleteOwnedRunAsync(
                invocation.AccountId,
                childRun.Id,
                owner,
                childResult.State,
                childResult.State,
                childResult.Output,
                childResult.Error,
                executionCancellation.Token).ConfigureAwait(false);
            return ResultOrThrow(completedChild);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only the caller's cancellation marks the child cancelled; cancellation caused by a
            // lost lease leaves the caller's token untouched and falls through to the later catch
            // clauses.
            await CompleteCancelledIfOwnedAsync(invocation.AccountId, childRun.Id, owner)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception exception) when (FindOutcomeUnknownCause(exception) is not null)
        {
            // Outcome-unknown causes are searched through the whole chain of inner exceptions, so
            // a wrapped cause is still recognised before the generic failure clause is reached.
            await CompleteOutcomeUnknownIfOwnedAsync(
                invocation.AccountId, childRun.Id, owner, OutcomeUnknownError())
                .ConfigureAwait(false);
            await PublishOutcomeUnknownAsync(
                invocation,
                childRun.Id,
                "Child run outcome was lost; the parent node remains pending for reconciliation.",
                cancellationToken).ConfigureAwait(false);
            throw new WorkflowVNextOutcomeUnknownException(
                "Child workflow run outcome is unknown.",
                FindOutcomeUnknownCause(exception)!);
        }
        catch when (!cancellationToken.IsCancellationRequested)
        {
            // Any other exception, including an OperationCanceledException raised because a lease
            // was lost, marks the child failed with child_workflow_failed and is rethrown.
            await CompleteFailureIfOwnedAsync(
                invocation.AccountId,
                childRun.Id,
                owner,
                "child_workflow_failed").ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Cancelling first ends the renewal loop's wait, so awaiting it returns promptly. A
            // throw from this block replaces any exception the try or catch clauses were
            // propagating.
            executionCancellation.Cancel();
            var outcome = await StopLeaseRenewalAsync(leaseRenewal).ConfigureAwait(false);
            if (outcome == LeaseRenewalStatus.ParentLost
                && !cancellationToken.IsCancellationRequested)
            {
                throw new WorkflowVNextExecutionLeaseLostException();
            }
        }
    }

    /// <summary>
    /// The parent run's log carries the unknown child outcome as a warning on the node, with the
    /// child run, its state and the error.
    /// </summary>
    private Task PublishOutcomeUnknownAsync(
        WorkflowVNextMafNodeInvocation invocation,
        string childRunId,
        string message,
        CancellationToken cancellationToken) =>
        store.AppendLogAsync(
            invocation.AccountId,
            invocation.RunId,
            new WorkflowVNextLogWrite(
                "warn",
                message,
                new JsonObject
                {
                    ["code"] = "subworkflow_child_outcome_unknown",
                    ["childRunId"] = childRunId,
                    ["childState"] = "outcome-unknown",
                    ["errorCategory"] = "outcome-unknown",
                    ["error"] = OutcomeUnknownError()
                },
                NodeId: invocation.NodeId,
                AttemptNumber: invocation.AttemptNumber),
            cancellationToken);

    /// <summary>
    /// What the child run records about its parent: the parent run and node, the key it was
    /// started under, and the child instance the node names.
    /// </summary>
    private static JsonObject SubworkflowMetadata(string parentRunId, JsonElement node, string idempotencyKey) =>
        new()
        {
            ["parentRunId"] = parentRunId,
            ["parentNodeId"] = WorkflowVNextValidation.OptionalField(node, "id"),
            ["idempotencyKey"] = idempotencyKey,
            ["instanceId"] = WorkflowVNextValidation.OptionalField(node, "instanceId")
                ?? WorkflowVNextValidation.OptionalField(node, "subWorkflow")
        };

    /// <summary>
    /// Only a succeeded child yields a value. The instance id was checked when the child run was
    /// started, and an empty or null ResultJson gives a null result. The states cancelled and
    /// outcome-unknown map to their own codes, and every other state maps to
    /// subworkflow_child_failed.
    /// </summary>
    private static JsonNode ResultOrThrow(CellWorkflowVNextRun childRun)
    {
        if (childRun.State == "succeeded")
        {
            return ResultEnvelope(
                childRun.Id,
                childRun.VersionId,
                childRun.InstanceId!,
                childRun.ResultJson is { Length: > 0 } ? JsonNode.Parse(childRun.ResultJson) : null);
        }

        var code = childRun.State == "cancelled"
            ? "subworkflow_child_cancelled"
            : childRun.State == "outcome-unknown"
                ? "subworkflow_child_outcome_unknown"
                : "subworkflow_child_failed";
        throw new WorkflowVNextSubworkflowException(code);
    }

    private static JsonObject ResultEnvelope(
        string runId,
        string versionId,
        string instanceId,
        JsonNode? result) =>
        new() { ["runId"] = runId, ["versionId"] = versionId, ["instanceId"] = instanceId, ["result"] = result?.DeepClone() };

    /// <summary>
    /// Every 20 seconds the loop renews the parent lease and then the child lease, so a child
    /// running 50 seconds is renewed at about 20 and 40 seconds, with no renewal at start. The
    /// first failed renewal cancels the execution and reports which lease was lost; if both are
    /// lost, the parent is checked first and ParentLost is reported. Cancellation of the loop's own
    /// token is the normal stop and reports Owned.
    /// </summary>
    private async Task<LeaseRenewalStatus> RenewParentAndChildLeasesUntilStoppedAsync(
        WorkflowVNextMafNodeInvocation parentInvocation,
        string accountId,
        string runId,
        string owner,
        CancellationTokenSource executionCancellation,
        CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(20));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                if (!await store.RenewOwnedExecutionLeaseAsync(
                        parentInvocation.AccountId,
                        parentInvocation.RunId,
                        parentInvocation.ExecutionOwner,
                        cancellationToken).ConfigureAwait(false))
                {
                    executionCancellation.Cancel();
                    return LeaseRenewalStatus.ParentLost;
                }

                if (!await store.RenewOwnedExecutionLeaseAsync(
                        accountId,
                        runId,
                        owner,
                        cancellationToken).ConfigureAwait(false))
                {
                    executionCancellation.Cancel();
                    return LeaseRenewalStatus.ChildLost;
                }
            }

            return LeaseRenewalStatus.Owned;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return LeaseRenewalStatus.Owned;
        }
    }

    /// <summary>
    /// Any OperationCanceledException that escapes the loop also counts as Owned, while other
    /// exceptions from the loop propagate out of ExecuteAsync's finally block.
    /// </summary>
    private static async Task<LeaseRenewalStatus> StopLeaseRenewalAsync(
        Task<LeaseRenewalStatus> leaseRenewal)
    {
        try { return await leaseRenewal.ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            return LeaseRenewalStatus.Owned;
        }
    }

    /// <summary>
    /// CancellationToken.None lets the failure be recorded even after the caller has cancelled. A
    /// child whose lease is already lost, or that can no longer be found, is left unchanged without
    /// an error.
    /// </summary>
    private async Task CompleteFailureIfOwnedAsync(
        string accountId,
        string runId,
        string owner,
        string code)
    {
        try
        {
            await store.CompleteOwnedRunAsync(
                accountId,
                runId,
                owner,
                "failed",
                "failed",
                null,
                new JsonObject { ["code"] = code },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (WorkflowVNextExecutionLeaseLostException)
        {
        }
        catch (WorkflowVNextNotFoundException)
        {
        }
    }

    /// <summary>
    /// The shared error object is deep-cloned so the stored error is a separate node from the
    /// caller's. Lease-lost and not-found outcomes are ignored, as in the other completion helpers.
    /// </summary>
    private async Task CompleteOutcomeUnknownIfOwnedAsync(
        string accountId,
        string runId,
        string owner,
        JsonObject error)
    {
        try
        {
            await store.CompleteOwnedRunAsync(
                accountId,
                runId,
                owner,
                "outcome-unknown",
                "outcome-unknown",
                null,
                error.DeepClone().AsObject(),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (WorkflowVNextExecutionLeaseLostException)
        {
        }
        catch (WorkflowVNextNotFoundException)
        {
        }
    }

    /// <summary>
    /// Walks the exception graph depth-first, starting with the exception itself, through
    /// InnerException and every AggregateException inner exception. It returns the first exception
    /// that FailureOutcome classifies as outcome-unknown, or null if none is found. The
    /// reference-based visited set keeps the walk from checking an exception twice; this happens
    /// for an aggregate, whose InnerException is also one of its InnerExceptions.
    /// </summary>
    private static Exception? FindOutcomeUnknownCause(Exception exception)
    {
        var pending = new Stack<Exception>();
        var visited = new HashSet<Exception>(ReferenceEqualityComparer.Instance);
        pending.Push(exception);
        while (pending.TryPop(out var current))
        {
            if (!visited.Add(current))
            {
                continue;
            }

            if (WorkflowVNextRunDispatcher.FailureOutcome(current) == "outcome-unknown")
            {
                return current;
            }

            if (current is AggregateException aggregate)
            {
                foreach (var inner in aggregate.InnerExceptions)
                {
                    pending.Push(inner);
                }
            }

            if (current.InnerException is not null)
            {
                pending.Push(current.InnerException);
            }
        }

        return null;
    }

    /// <summary>
    /// A new object is built on each call, so the copies used for the child's error and for the log
    /// entry never share a parent node.
    /// </summary>
    private static JsonObject OutcomeUnknownError() =>
        new() { ["category"] = "outcome-unknown", ["code"] = "outcome_unknown", ["retryable"] = false, ["source"] = "runtime", ["redaction"] = "none-required" };

    /// <summary>
    /// Records the child as cancelled under CancellationToken.None, because this runs exactly when
    /// the caller's token is already cancelled.
    /// </summary>
    private async Task CompleteCancelledIfOwnedAsync(
        string accountId,
        string runId,
        string owner)
    {
        try
        {
            await store.CompleteOwnedRunAsync(
                accountId,
                runId,
                owner,
                "cancelled",
                "cancelled",
                null,
                new JsonObject { ["code"] = "cancelled" },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (WorkflowVNextExecutionLeaseLostException)
        {
        }
        catch (WorkflowVNextNotFoundException)
        {
        }
    }

    /// <summary>
    /// ParentLost makes ExecuteAsync throw a lease-lost exception unless the caller cancelled. For
    /// ChildLost, the path taken by the cancelled execution's own exception decides the child's
    /// final state.
    /// </summary>
    private enum LeaseRenewalStatus
    {
        Owned,
        ParentLost,
        ChildLost
    }
}
