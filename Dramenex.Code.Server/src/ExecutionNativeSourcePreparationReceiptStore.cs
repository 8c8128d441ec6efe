using System.Text.Json;
using Dramenex.Cell.Db;
using Dramenex.Contracts.Execution;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

/// <summary>
/// Reads the native source-preparation receipt kept on the workflow node attempt of a scope. The
/// anchor is any stored receipt whose digest and scope check out; the current receipt is an anchor
/// that was validated under the given machine credential version.
/// </summary>
internal sealed class ExecutionNativeSourcePreparationReceiptStore(IDbContextFactory<CellDbContext> contextFactory)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<ExecutionNativeSourcePreparationReceipt?> ReadAnchorAsync(
        ExecutionNativeSourcePreparationScope scope,
        CancellationToken cancellationToken = default)
        => (await ReadAsync(scope, cancellationToken).ConfigureAwait(false))?.Receipt;

    public async Task<ExecutionNativeSourcePreparationReceipt?> ReadCurrentAsync(
        ExecutionNativeSourcePreparationScope scope,
        int machineCredentialVersion,
        CancellationToken cancellationToken = default)
    {
        var stored = await ReadAsync(scope, cancellationToken).ConfigureAwait(false);
        return stored is { ValidatedAt: not null } && stored.Value.CredentialVersion == machineCredentialVersion
            ? stored.Value.Receipt
            : null;
    }

    private async Task<(ExecutionNativeSourcePreparationReceipt Receipt, long? ValidatedAt, int? CredentialVersion)?> ReadAsync(
        ExecutionNativeSourcePreparationScope scope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(scope);
        await using var context = await contextFactory.CreateDbContextAsync(cancellationToken).ConfigureAwait(false);
        var row = await context.WorkflowVNextNodeAttempts.AsNoTracking()
            .Where(attempt => attempt.AccountId == scope.AccountId
                && attempt.RunId == scope.RunId
                && attempt.NodeId == scope.NodeId
                && attempt.AttemptNumber == scope.AttemptNumber)
            .Select(attempt => new
            {
                attempt.NativeSourcePreparationReceiptJson,
                attempt.NativeSourcePreparationReceiptDigest,
                attempt.NativeSourcePreparationValidatedAtUnixMilliseconds,
                attempt.NativeSourcePreparationMachineCredentialVersion
            })
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (row?.NativeSourcePreparationReceiptJson is null) return null;
        try
        {
            var receipt = JsonSerializer.Deserialize<ExecutionNativeSourcePreparationReceipt>(row.NativeSourcePreparationReceiptJson, Json);
            // A stored receipt counts only when it names this scope and its digest is the one stored beside it.
            if (receipt is null
                || receipt.Scope != scope
                || !string.Equals(ExecutionNativeSourcePreparationProtocol.ComputeReceiptDigest(receipt), row.NativeSourcePreparationReceiptDigest, StringComparison.Ordinal))
                return null;
            return (receipt, row.NativeSourcePreparationValidatedAtUnixMilliseconds, row.NativeSourcePreparationMachineCredentialVersion);
        }
        catch (Exception exception) when (exception is JsonException or ExecutionNativeSourcePreparationProtocolException)
        {
            return null;
        }
    }
}
