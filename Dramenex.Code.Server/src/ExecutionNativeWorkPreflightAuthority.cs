/*
 * Resolves a preflight record for a durable execution command by finding a bound native work plan
 * and checking that the command agrees with it. ResolveAsync asks resolvers in a fixed order and
 * stops at the first non-null plan: sealed evidence, terminal evidence and cancellation-pending
 * status (each only when the injected resolver implements that interface), then retained
 * continuation candidate, then current plan. MatchesCommand then accepts the plan only if command
 * fields, a recomputed payload hash, the command state and attempt identity all agree. Only a null
 * command throws; every other failure returns null.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;

namespace Dramenex.Code.Server
{
    internal sealed class ExecutionNativeWorkPreflightAuthority
        : IExecutionWorkPreflightAuthority
    {
        /// <summary>
        /// One resolver; the optional evidence and cancellation lookups are found by type tests on
        /// this same instance.
        /// </summary>
        private readonly IExecutionNativeWorkPlanResolver _plans;
        public ExecutionNativeWorkPreflightAuthority(
            IExecutionNativeWorkPlanResolver plans) => _plans = plans;

        public async Task<CanonicalExecutionWorkPreflight?> ResolveAsync(
            DurableExecutionCommandFacts command,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(command);
            // A blank account or execution id returns null before any resolver is called.
            if (string.IsNullOrWhiteSpace(command.AccountId) ||
                string.IsNullOrWhiteSpace(command.ExecutionId))
            {
                return null;
            }
            ExecutionNativeWorkPlanBinding? plan = null;
            // Evidence-based plans outrank retained and current plans, so a sealed-evidence hit
            // skips every later lookup.
            if (_plans is IExecutionNativeSealedEvidenceWorkPlanResolver sealedResolver)
            {
                plan = await sealedResolver.ResolveSealedEvidenceAsync(
                    command.AccountId,
                    command.ExecutionId,
                    cancellationToken).ConfigureAwait(false);
            }
            if (plan is null &&
                _plans is IExecutionNativeTerminalEvidenceWorkPlanResolver terminalResolver)
            {
                plan = await terminalResolver.ResolveTerminalEvidenceAsync(
                    command.AccountId,
                    command.ExecutionId,
                    cancellationToken).ConfigureAwait(false);
            }
            if (plan is null &&
                _plans is IExecutionNativeCancellationStatusWorkPlanResolver
                    cancellationResolver)
            {
                plan = await cancellationResolver
                    .ResolveCancellationPendingStatusAsync(
                        command.AccountId,
                        command.ExecutionId,
                        cancellationToken).ConfigureAwait(false);
            }
            if (plan is null)
            {
                plan = await _plans.ResolveRetainedContinuationCandidateAsync(
                    command.AccountId,
                    command.ExecutionId,
                    cancellationToken).ConfigureAwait(false);
            }
            if (plan is null)
            {
                plan = await _plans.ResolveCurrentAsync(
                    command.AccountId,
                    command.ExecutionId,
                    cancellationToken).ConfigureAwait(false);
            }
            // A plan that is found but does not match returns null; the remaining resolvers are
            // not tried.
            if (plan is null || !MatchesCommand(command, plan))
            {
                return null;
            }
            // The preflight is built only from plan data, with the last argument left null.
            return new CanonicalExecutionWorkPreflight(
                ExecutionNativeWorkPlanner.ToIdentityDto(plan.Identity),
                plan.InvocationDigest,
                plan.SourceTrust,
                null);
        }

        private static bool MatchesCommand(
            DurableExecutionCommandFacts command,
            ExecutionNativeWorkPlanBinding plan)
        {
            ValidatedExecutionWorkIdentitySnapshot identity = plan.Identity;
            DurableNativeExecutionProcessDescriptor descriptor =
                plan.ProcessDescriptor;
            // Command and Cwd must be non-blank and carry no leading or trailing whitespace, so "
            // ls" fails. Timeout must equal the descriptor's. The three retained-continuation uses
            // need state "running", while terminal-evidence compatibility and sealed finalization
            // need a terminal state. Other uses get no state rule here beyond the final check.
            if (string.IsNullOrWhiteSpace(command.Command) ||
                !string.Equals(
                    command.Command,
                    command.Command.Trim(),
                    StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(command.Cwd) ||
                !string.Equals(
                    command.Cwd,
                    command.Cwd.Trim(),
                    StringComparison.Ordinal) ||
                command.TimeoutMs != descriptor.TimeoutMs ||
                ((plan.Use == ExecutionNativeWorkPlanUse
                        .RetainedContinuationCandidate ||
                    plan.Use == ExecutionNativeWorkPlanUse
                        .RetainedContinuationDispatchCandidate ||
                    plan.Use == ExecutionNativeWorkPlanUse
                        .RetainedContinuationSubmitReplay) &&
                    command.State != "running") ||
                ((plan.Use == ExecutionNativeWorkPlanUse
                        .TerminalEvidenceCompatibility ||
                    plan.Use == ExecutionNativeWorkPlanUse.SealedEvidenceFinalization) &&
                    !DurableExecutionStates.Terminal.Contains(command.State)))
            {
                return false;
            }
            // Rebuilds the submit payload from the command's own fields plus the plan's principal
            // id and invocation arguments, with fixed "durable-v1" and the session slot taken from
            // the command. Any field drift changes the hash.
            string payloadHash = DurableExecutionStore.HashPayload(
                new DurableExecutionSubmit(
                    command.AccountId,
                    command.MachineId,
                    command.TargetId,
                    command.IdempotencyKey,
                    command.Command,
                    command.Cwd,
                    command.TimeoutMs,
                    command.SessionId,
                    plan.Workflow.PrincipalId,
                    plan.Invocation.Arguments,
                    null,
                    command.ExecutionId,
                    "durable-v1"));
            // The hash must equal both the command's stored hash and the descriptor's, tying
            // command and plan to one payload. Machine, target and idempotency key are checked
            // against the worker identity. The session id must be null, and the state must be
            // claimable or terminal. The plan's digest must agree with its invocation, and the
            // attempt id and number must agree between identity and workflow.
            return command.ExecutionId == plan.ExecutionId &&
                command.AccountId == plan.AccountId &&
                command.MachineId == identity.WorkerMachineId &&
                command.TargetId == identity.WorkerTargetId &&
                command.SessionId is null &&
                command.IdempotencyKey == identity.OperationKey &&
                command.PayloadHash == payloadHash &&
                payloadHash == descriptor.PayloadHash &&
                command.TimeoutMs == descriptor.TimeoutMs &&
                (DurableExecutionStates.Claimable.Contains(
                    command.State) ||
                    DurableExecutionStates.Terminal.Contains(
                        command.State)) &&
                plan.Invocation.InvocationDigest ==
                    plan.InvocationDigest &&
                identity.AttemptId == plan.Workflow.AttemptId &&
                identity.AttemptNumber ==
                    plan.Workflow.AttemptNumber;
        }
    }
}
