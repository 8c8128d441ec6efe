/*
 * Builds a cold-cleanup recovery descriptor for one native execution, returning null when anything
 * disagrees; only a null scope, identity or pin throws. ResolveAsync checks the ambient machine
 * scope, the pin and the identity before touching the database. It then reads the command row,
 * reads a validated started-isolation proof, and reads the row again. The descriptor is built only
 * if both reads are eligible and equal column for column, so a row that changed while the proof
 * was read is rejected. The protocol's Require check is the last gate.
 */
using Dramenex.Auth;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed class ExecutionNativeColdCleanupRecoveryDescriptorAuthority
{
    /// <summary>
    /// Each read creates its own context, so the before and after snapshots come from separate
    /// queries.
    /// </summary>
    private readonly IDbContextFactory<CellDbContext> contextFactory;
    private readonly IExecutionNativeStartedIsolationProofReader startedProofReader;

    public ExecutionNativeColdCleanupRecoveryDescriptorAuthority(
        IDbContextFactory<CellDbContext> contextFactory,
        IExecutionNativeStartedIsolationProofReader startedProofReader)
    {
        this.contextFactory = contextFactory;
        this.startedProofReader = startedProofReader;
    }

    public async Task<ExecutionNativeColdCleanupRecoveryDescriptor?> ResolveAsync(
        ExecutionNativeMachineAuthenticatedScope scope,
        ExecutionNativeMachineIdentity identity,
        ExecutionNativeAtStartCleanupPin expectedPin,
        string expectedBindingGeneration,
        string targetOperatingSystem,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(expectedPin);
        cancellationToken.ThrowIfCancellationRequested();
        // These checks need no database. An unsupported OS or a blank binding generation returns
        // null before any read.
        if (!IsAuthenticatedMachineScope(scope)
            || !ExecutionNativeRemotePaths.IsSupportedOperatingSystem(targetOperatingSystem)
            || string.IsNullOrWhiteSpace(expectedBindingGeneration))
        {
            return null;
        }

        // Used only by the final Require call, which checks the descriptor against this account,
        // machine, target and execution.
        var route = new ExecutionNativeWorkRouteBinding(
            scope.AccountId,
            scope.MachineId,
            scope.TargetId,
            identity.ExecutionId);
        ExecutionNativeAtStartCleanupPin pin;
        try
        {
            // RequirePin ties the caller's pin to the scope's account, machine and target. An
            // ArgumentException here means a mismatched or malformed pin and becomes null.
            pin = ExecutionNativeAtStartCleanupPinProtocol.RequirePin(
                expectedPin,
                scope.AccountId,
                scope.MachineId,
                scope.TargetId);
        }
        catch (ArgumentException)
        {
            return null;
        }

        // Execution id and binding generation must match the caller's values. Identity ids must
        // match the scope. IdentityMatchesPin then compares the run, attempt, operation and fence
        // fields.
        if (pin.ExecutionId != identity.ExecutionId
            || pin.MachineBindingGeneration != expectedBindingGeneration
            || identity.AccountId != scope.AccountId
            || identity.MachineId != scope.MachineId
            || identity.TargetId != scope.TargetId
            || !IdentityMatchesPin(identity, pin))
        {
            return null;
        }

        // First snapshot, taken before the proof read so any change during that read can be
        // detected.
        var before = await ReadCommandAsync(
            scope.AccountId,
            identity.ExecutionId,
            cancellationToken).ConfigureAwait(false);
        if (!IsEligibleSnapshot(before, pin))
        {
            return null;
        }

        // The proof reader validates the proof itself; a null result ends resolution.
        var proof = await startedProofReader.ReadValidatedAsync(
            scope.AccountId,
            identity.ExecutionId,
            cancellationToken).ConfigureAwait(false);
        if (proof is null)
        {
            return null;
        }

        var after = await ReadCommandAsync(
            scope.AccountId,
            identity.ExecutionId,
            cancellationToken).ConfigureAwait(false);
        // The null-forgiving operators rely on IsEligibleSnapshot having rejected null rows.
        // Record equality compares every captured column, so a single difference between reads,
        // such as UpdatedAt moving from 100 to 101, returns null.
        if (!IsEligibleSnapshot(after, pin)
            || CleanupRowSnapshot.From(before!) != CleanupRowSnapshot.From(after!))
        {
            return null;
        }

        // The contract version is fixed, and Require checks the assembled descriptor as a whole.
        var descriptor = new ExecutionNativeColdCleanupRecoveryDescriptor
        {
            ContractVersion = "dramenex.native-cold-cleanup-recovery.v1",
            Pin = pin,
            StartedIsolationProof = proof
        };
        try
        {
            // Any ArgumentException from Require is mapped to null, like the earlier pin check.
            return ExecutionNativeColdCleanupRecoveryDescriptorProtocol.Require(
                descriptor,
                pin,
                route,
                targetOperatingSystem);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// AsNoTracking keeps the snapshot independent of change tracking. SingleOrDefaultAsync yields
    /// null when no row matches and throws when more than one does.
    /// </summary>
    private async Task<CellCommandExecution?> ReadCommandAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken)
            .ConfigureAwait(false);
        return await context.CommandExecutions
            .AsNoTracking()
            .SingleOrDefaultAsync(
                row => row.AccountId == accountId && row.Id == executionId,
                cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A row qualifies only if it exists and TryReadCommand accepts it for this pin; the parsed
    /// output is discarded. Its four ids must also equal the pin's.
    /// </summary>
    private static bool IsEligibleSnapshot(
        CellCommandExecution? row,
        ExecutionNativeAtStartCleanupPin pin)
        => row is not null
            && ExecutionNativeAtStartCleanupSnapshot.TryReadCommand(row, pin, out _)
            && row.AccountId == pin.AccountId
            && row.MachineId == pin.MachineId
            && row.TargetId == pin.TargetId
            && row.Id == pin.ExecutionId;

    /// <summary>
    /// The scope's authorization must be a machine principal with the scope's ids. The ambient
    /// operation context must be a machine context from the daemon application with the same ids.
    /// The static Equals returns false when CurrentScope is null or holds a different scope.
    /// </summary>
    private static bool IsAuthenticatedMachineScope(
        ExecutionNativeMachineAuthenticatedScope scope)
        => scope.MachineAuthorization.PrincipalKind == "machine"
            && scope.MachineAuthorization.AccountId == scope.AccountId
            && scope.MachineAuthorization.PrincipalId == scope.PrincipalId
            && scope.MachineAuthorization.MachineId == scope.MachineId
            && ExecutionNativeMachineOperationContext.Current is { IsMachine: true } context
            && context.ApplicationId == "app.dramenex-daemon"
            && context.AccountId == scope.AccountId
            && context.PrincipalId == scope.PrincipalId
            && context.MachineId == scope.MachineId
            && Equals(ExecutionNativeMachineOperationContext.CurrentScope, scope);

    /// <summary>
    /// Besides the ids, the identity must use the native-work v1 contract and carry the pin's run,
    /// attempt, operation and fence values.
    /// </summary>
    private static bool IdentityMatchesPin(
        ExecutionNativeMachineIdentity identity,
        ExecutionNativeAtStartCleanupPin pin)
        => identity.ContractVersion == "dramenex.native-work.v1"
            && identity.AccountId == pin.AccountId
            && identity.MachineId == pin.MachineId
            && identity.TargetId == pin.TargetId
            && identity.ExecutionId == pin.ExecutionId
            && identity.RunId == pin.RunId
            && identity.AttemptId == pin.AttemptId
            && identity.OperationId == pin.OperationId
            && identity.Fence == pin.Fence;

    /// <summary>
    /// Holds the command row's columns so two reads can be compared by record value equality.
    /// String members compare ordinally.
    /// </summary>
    private sealed record CleanupRowSnapshot(
        string Id,
        string AccountId,
        string MachineId,
        string TargetId,
        string State,
        string ExecutionProfile,
        string IdempotencyKey,
        string PayloadHash,
        string? WorkIdentityJson,
        string? InvocationDigest,
        string? CanonicalInvocationJson,
        string? CanonicalWorkPlanJson,
        string? CanonicalWorkPlanDigest,
        string? OriginalExecutionOwner,
        string? NativeAdmissionLeaseId,
        string? NativeAdmissionClaimId,
        string? AtStartCleanupPinJson,
        string? AtStartCleanupPinDigest,
        string? NativeStartedIsolationProofJson,
        string? ExecutionResultId,
        string? ResultReceiptJson,
        string? SourceTrust,
        string Command,
        string Cwd,
        int TimeoutMs,
        string? SessionId,
        string? PrincipalId,
        string? ClaimId,
        long? ClaimLeaseExpiresAt,
        int AttemptCount,
        bool CancelRequested,
        int? ExitCode,
        string? ErrorCode,
        bool OutputTruncated,
        long CreatedAt,
        long UpdatedAt,
        long? DispatchedAt,
        long? StartedAt,
        long? FinishedAt)
    {
        /// <summary>
        /// Copies columns by position. A column left out here is not part of the before-and-after
        /// comparison.
        /// </summary>
        public static CleanupRowSnapshot From(CellCommandExecution row)
            => new(
                row.Id,
                row.AccountId,
                row.MachineId,
                row.TargetId,
                row.State,
                row.ExecutionProfile,
                row.IdempotencyKey,
                row.PayloadHash,
                row.WorkIdentityJson,
                row.InvocationDigest,
                row.CanonicalInvocationJson,
                row.CanonicalWorkPlanJson,
                row.CanonicalWorkPlanDigest,
                row.OriginalExecutionOwner,
                row.NativeAdmissionLeaseId,
                row.NativeAdmissionClaimId,
                row.AtStartCleanupPinJson,
                row.AtStartCleanupPinDigest,
                row.NativeStartedIsolationProofJson,
                row.ExecutionResultId,
                row.ResultReceiptJson,
                row.SourceTrust,
                row.Command,
                row.Cwd,
                row.TimeoutMs,
                row.SessionId,
                row.PrincipalId,
                row.ClaimId,
                row.ClaimLeaseExpiresAt,
                row.AttemptCount,
                row.CancelRequested,
                row.ExitCode,
                row.ErrorCode,
                row.OutputTruncated,
                row.CreatedAt,
                row.UpdatedAt,
                row.DispatchedAt,
                row.StartedAt,
                row.FinishedAt);
    }
}
