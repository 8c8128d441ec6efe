using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon.Sessions.Isolation;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Keeps the started-isolation proof a worker reports for its claimed durable-v1 command, once, in
/// the command row's canonical proof column, and reads it back validated.
/// </summary>
internal sealed class ExecutionNativeStartedIsolationProofStore(
    IDbContextFactory<CellDbContext> contextFactory,
    IExecutionNativeStartedIsolationProofAuthority authority) : IExecutionNativeStartedIsolationProofStore
{
    /// <summary>
    /// False covers every refusal. True means the proof was written now or is an identical replay
    /// of the stored one.
    /// </summary>
    public async Task<bool> AcceptAsync(
        ExecutionNativeMachineAuthenticatedScope scope,
        DurableNativeExecutionIdentity identity,
        string claimId,
        ExecutionNativeStartedIsolationProof proof,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(identity);
        // The identity must lie within the authenticated scope; these checks run before the
        // authority and the database are asked.
        if (proof is null || string.IsNullOrWhiteSpace(claimId)
            || identity.AccountId != scope.AccountId || identity.MachineId != scope.MachineId || identity.TargetId != scope.TargetId)
            return false;
        if (!await authority.IsAuthorizedForStartedIsolationProofAsync(identity, claimId, cancellationToken).ConfigureAwait(false))
            return false;
        string canonical;
        try
        {
            // The proof is checked against the identity the request was authorized for; only the
            // contract version is taken from the proof.
            var validated = ExecutionNativeStartedIsolationProofProtocol.RequireProof(
                proof,
                new ExecutionNativeMachineIdentity
                {
                    ContractVersion = proof.Identity.ContractVersion,
                    AccountId = identity.AccountId,
                    MachineId = identity.MachineId,
                    TargetId = identity.TargetId,
                    RunId = identity.RunId,
                    AttemptId = identity.AttemptId,
                    OperationId = identity.OperationId,
                    ExecutionId = identity.ExecutionId,
                    Fence = identity.Fence
                },
                claimId,
                proof.MachineBindingGeneration,
                proof.ProcessScopeId);
            // This canonical text is what gets stored, and a replay is compared against it byte
            // for byte.
            canonical = ExecutionNativeStartedIsolationProofProtocol.SerializeCanonical(validated);
        }
        catch (ExecutionNativeStartedIsolationProofProtocolException) { return false; }
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The proof binds the row's current claim, start pin and work plan; it is written once.
        var updated = await context.CommandExecutions
            .Where(row => row.AccountId == identity.AccountId
                          && row.Id == identity.ExecutionId
                          && row.ExecutionProfile == "durable-v1"
                          && row.ClaimId == claimId
                          && row.NativeAdmissionClaimId == claimId
                          && row.AtStartCleanupPinDigest == proof.StartPinDigest
                          && row.CanonicalWorkPlanDigest == proof.CanonicalWorkPlanDigest
                          && row.NativeStartedIsolationProofJson == null)
            .ExecuteUpdateAsync(setters => setters
                .SetProperty(row => row.NativeStartedIsolationProofJson, canonical)
                .SetProperty(row => row.UpdatedAt, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), cancellationToken)
            .ConfigureAwait(false);
        // No row updated means a condition failed or a proof is already stored; the read below
        // tells a replay from the rest.
        if (updated == 1) return true;
        // A replay of the same proof for the same claim is accepted; any other proof is not.
        var stored = await context.CommandExecutions.AsNoTracking()
            .Where(row => row.AccountId == identity.AccountId && row.Id == identity.ExecutionId && row.ClaimId == claimId)
            .Select(row => row.NativeStartedIsolationProofJson)
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        // A missing row or an empty proof column yields null, which never equals the canonical
        // text.
        return string.Equals(stored, canonical, StringComparison.Ordinal);
    }

    /// <summary>
    /// This reads through the same context factory the store writes with.
    /// </summary>
    public Task<ExecutionNativeStartedIsolationProof> ReadValidatedAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
        => new ExecutionNativeStartedIsolationProofReader(contextFactory).ReadValidatedAsync(accountId, executionId, cancellationToken);

    /// <summary>
    /// The stored proof, parsed canonically, when it names this row and its admission claim and
    /// its digest holds; otherwise null.
    /// </summary>
    internal static ExecutionNativeStartedIsolationProof? ReadValidatedPersistedRow(CellCommandExecution row)
    {
        // A null row or an empty proof column gives null.
        if (row?.NativeStartedIsolationProofJson is not { Length: > 0 } json) return null;
        try
        {
            var proof = ExecutionNativeStartedIsolationProofProtocol.ParseCanonical(json);
            // The check is against NativeAdmissionClaimId, not ClaimId, so a later change of
            // ClaimId alone does not hide a stored proof.
            return proof.Identity.AccountId == row.AccountId
                   && proof.Identity.ExecutionId == row.Id
                   && proof.ClaimId == row.NativeAdmissionClaimId
                   && proof.ProofDigest == ExecutionNativeStartedIsolationProofProtocol.ComputeProofDigest(proof)
                ? proof
                : null;
        }
        catch (ExecutionNativeStartedIsolationProofProtocolException) { return null; }
    }
}
