/*
 * Starts a durable execution by creating a fresh connector key seed and deriving its public key.
 * It then uses a serializable transaction on the account's SQLite database to record a Start
 * command that the cloud code connector has already claimed. Two domain events, queued then
 * claimed, are appended at the next two positions after the execution's current maximum. Transient
 * concurrency failures roll back and retry with backoff, up to three attempts in all, and the seed
 * is wiped on every exit path.
 */
using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Entities;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal sealed partial class DurableExecutionStore
{
    public async Task<DurableExecutionStartResult> StartAsync(
        string accountId,
        string executionId,
        CancellationToken cancellationToken)
    {
        // The seed is secret. Only its derived public key is stored or returned, and the outer
        // finally zeroes the seed bytes.
        byte[] connectorSeed = EdExecutionIdentity.RandomSeed();
        string connectorPublicKeyBase64;
        try
        {
            connectorPublicKeyBase64 = EdDSA.Base64UrlEncode(EdDSA.PublicKey(connectorSeed));
            // The account's context is opened once, and each attempt builds a new CellDbContext on
            // its connection, so a retry starts with no tracked entities left over from the failed
            // try.
            SqliteDbContext sqliteDbContext = await SqliteDbContext.CreateForAccountAsync(accountId);
            int attempts = 0;
            const int maxAttempts = 3;
            while (true)
            {
                attempts += 1;
                using CellDbContext dbContext = new CellDbContext(sqliteDbContext.Connection);
                // Serializable isolation makes reading the maximum position and appending events
                // conflict with a concurrent writer, so two writers cannot both take the same
                // positions.
                Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction transaction =
                    await dbContext.Database.BeginTransactionAsync(
                        System.Data.IsolationLevel.Serializable,
                        cancellationToken);
                bool committed = false;
                try
                {
                    // The position is one past the highest existing one. For example, a maximum of
                    // 7 puts the queued event at 8 and the claimed event at 9.
                    int position = await GetMaxPositionAsync(dbContext, accountId, executionId, cancellationToken) + 1;
                    CellCommandExecution execution = new CellCommandExecution
                    {
                        Id = CellDbContext.NewId(),
                        AccountId = accountId,
                        ExecutionId = executionId,
                        CommandSequence = 0,
                        CommandKind = CellCommandKind.Start,
                        Status = CellExecutionStatus.Claimed,
                        ConnectorIdentityId = CellConnectorIds.CloudCode,
                        ConnectorPublicKeyBase64 = connectorPublicKeyBase64,
                        LeaseExpiresAt = Dramenex.Auth.TimeCatalogRosetta.UnixTimeMilliseconds(Dramenex.Auth.Rosetta.RosettaEntry.COMMAND_LEASE_TIMEOUT),
                        LastClaimedAt = Dramenex.Auth.TimeCatalogRosetta.HttpNow()
                    };
                    CellDomainEvent cursor = await AppendEventAsync(
                        dbContext,
                        accountId,
                        executionId,
                        position,
                        CellDomainEventTypes.CommandQueued,
                        new
                        {
                            command_sequence = execution.CommandSequence,
                            command_kind = execution.CommandKind,
                            connector = CellConnectorIds.CloudCode,
                            connector_public_key_base64 = execution.ConnectorPublicKeyBase64
                        },
                        cancellationToken);
                    // The claimed event takes the position right after the queued event.
                    position += 1;
                    dbContext.CellCommandExecutions.Add(execution);
                    cursor = await AppendEventAsync(
                        dbContext,
                        accountId,
                        executionId,
                        position,
                        CellDomainEventTypes.CommandClaimed,
                        new
                        {
                            command_sequence = execution.CommandSequence,
                            connector = CellConnectorIds.CloudCode,
                            connector_public_key_base64 = execution.ConnectorPublicKeyBase64,
                            lease_expires_at = execution.LeaseExpiresAt,
                            lease_ttl_seconds = CommandLeaseProtocol.TimeoutSeconds,
                            idle_renewal_limit_seconds = CommandLeaseProtocol.IdleRenewalLimitSeconds,
                            reason = "start execution claimed by dramenex/code, command queued"
                        },
                        cancellationToken);
                    // Events and the execution row are saved together inside the transaction and
                    // become visible only at commit.
                    await dbContext.SaveChangesAsync(cancellationToken);
                    await transaction.CommitAsync(cancellationToken);
                    committed = true;
                    // This call is not awaited, so account maintenance runs on its own and its
                    // outcome does not change the returned result.
                    _ = SqliteDbContext.MaintainAccountAsync(accountId, sqliteDbContext.Path);
                    // The returned position is that of the claimed event, the last one appended.
                    // The attempt count shows how many tries the start took.
                    return new DurableExecutionStartResult(
                        accountId,
                        executionId,
                        cursor.Position,
                        0,
                        CellCommandKind.Start,
                        CellConnectorIds.CloudCode,
                        execution.ConnectorPublicKeyBase64,
                        execution.LeaseExpiresAt,
                        attempts);
                }
                catch (Exception exception) when (
                    IsTransientConcurrencyException(exception) &&
                    attempts < maxAttempts &&
                    !cancellationToken.IsCancellationRequested)
                {
                    // This runs only when the failure is transient, fewer than three attempts have
                    // been made and cancellation is not requested. Any other failure, or a third
                    // transient one, propagates.
                    await transaction.RollbackAsync(cancellationToken);
                    committed = true;
                    // The delay is 25 ms per attempt plus 0 to 49 ms of jitter, since the upper
                    // bound of GetInt32 is exclusive. That gives 25 to 74 ms after the first try
                    // and 50 to 99 ms after the second.
                    TimeSpan retryDelay = TimeSpan.FromMilliseconds(25 * attempts) +
                        TimeSpan.FromMilliseconds(RandomNumberGenerator.GetInt32(0, 50));
                    await Task.Delay(retryDelay, cancellationToken);
                }
                finally
                {
                    if (!committed)
                    {
                        await transaction.DisposeAsync();
                    }
                }
            }
        }
        finally
        {
            // This runs on success, on failure and on cancellation alike.
            CryptographicOperations.ZeroMemory(connectorSeed);
        }
    }
}
