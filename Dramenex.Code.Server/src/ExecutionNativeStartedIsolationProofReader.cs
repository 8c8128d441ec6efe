using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>Read side of the started-isolation proofs, for consumers that may not accept one.</summary>
internal sealed class ExecutionNativeStartedIsolationProofReader(IDbContextFactory<CellDbContext> contextFactory) : IExecutionNativeStartedIsolationProofReader
{
    /// <summary>
    /// Null comes back when no row matches or its stored proof does not validate.
    /// </summary>
    public async Task<ExecutionNativeStartedIsolationProof> ReadValidatedAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken = default)
    {
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        // The row is looked up by account as well as id.
        var row = await context.CommandExecutions.AsNoTracking()
            .SingleOrDefaultAsync(item => item.AccountId == accountId && item.Id == executionId, cancellationToken)
            .ConfigureAwait(false);
        return row is null ? null! : ExecutionNativeStartedIsolationProofStore.ReadValidatedPersistedRow(row)!;
    }
}
