/*
 * Opens a serializable transaction on a DbContext and returns a scope that must be disposed. On
 * SQLite the scope opens the connection itself, begins a deferred provider transaction and
 * attaches it to EF Core. Other providers go through EF Core's own BeginTransactionAsync. Disposal
 * releases the EF transaction, then the owned SQLite transaction, then closes the connection the
 * scope opened.
 */
namespace Dramenex.Cell.Db;

using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using System.Data;
using System.Data.Common;

public sealed class CellDbReadTransactionScope : IAsyncDisposable
{
    private readonly DatabaseFacade _database;
    private readonly IDbContextTransaction _efTransaction;
    /// <summary>
    /// Set only on the SQLite path; null when EF Core created the transaction itself.
    /// </summary>
    private readonly DbTransaction? _ownedSqliteTransaction;
    /// <summary>
    /// True only on the SQLite path, where this scope opened the connection and so must close it.
    /// </summary>
    private readonly bool _closeOpenedConnection;
    /// <summary>
    /// 0 until DisposeAsync first runs, then 1.
    /// </summary>
    private int _disposed;

    private CellDbReadTransactionScope(
        DatabaseFacade database,
        IDbContextTransaction efTransaction,
        DbTransaction? ownedSqliteTransaction,
        bool closeOpenedConnection)
    {
        _database = database;
        _efTransaction = efTransaction;
        _ownedSqliteTransaction = ownedSqliteTransaction;
        _closeOpenedConnection = closeOpenedConnection;
    }

    public static async Task<CellDbReadTransactionScope> BeginSerializableAsync(
        DbContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        var database = context.Database;
        // One transaction per context: an existing one makes this throw instead of nesting.
        if (database.CurrentTransaction is not null)
        {
            throw new InvalidOperationException("cell_db_read_transaction_already_active");
        }

        DbConnection connection = database.GetDbConnection();
        // The provider-specific setup below only runs for SQLite; other connections leave
        // connection handling to EF Core.
        if (connection is not SqliteConnection sqliteConnection)
        {
            IDbContextTransaction externalTransaction = await database
                .BeginTransactionAsync(IsolationLevel.Serializable, cancellationToken)
                .ConfigureAwait(false);
            return new CellDbReadTransactionScope(
                database,
                externalTransaction,
                null,
                false);
        }

        var connectionOpened = false;
        DbTransaction? providerTransaction = null;
        IDbContextTransaction? attachedTransaction = null;
        try
        {
            await database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            connectionOpened = true;
            cancellationToken.ThrowIfCancellationRequested();

            // Deferred means SQLite takes no lock at BEGIN; locks are acquired at the first read.
            providerTransaction = sqliteConnection.BeginTransaction(
                IsolationLevel.Serializable,
                deferred: true);
            // Attaching lets EF queries on this context run inside the provider transaction.
            attachedTransaction = await database
                .UseTransactionAsync(providerTransaction, cancellationToken)
                .ConfigureAwait(false);
            if (attachedTransaction is null)
            {
                throw new InvalidOperationException("cell_db_read_transaction_attach_failed");
            }

            return new CellDbReadTransactionScope(
                database,
                attachedTransaction,
                providerTransaction,
                true);
        }
        catch
        {
            // Undoes setup in reverse order; the nested finally blocks make each later step run
            // even if an earlier dispose throws.
            try
            {
                if (attachedTransaction is not null)
                {
                    await attachedTransaction.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                try
                {
                    if (providerTransaction is not null)
                    {
                        await providerTransaction.DisposeAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    if (connectionOpened)
                    {
                        await database.CloseConnectionAsync().ConfigureAwait(false);
                    }
                }
            }
            // Rethrows the original failure after cleanup.
            throw;
        }
    }

    /// <summary>
    /// Commit and rollback leave the connection open; DisposeAsync is still needed to close it.
    /// </summary>
    public Task CommitAsync(CancellationToken cancellationToken = default) =>
        _efTransaction.CommitAsync(cancellationToken);

    public Task RollbackAsync(CancellationToken cancellationToken = default) =>
        _efTransaction.RollbackAsync(cancellationToken);

    public async ValueTask DisposeAsync()
    {
        // Makes a second or concurrent call a no-op, so resources are released once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Same reverse-order release as the failure path in BeginSerializableAsync.
        try
        {
            await _efTransaction.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            try
            {
                if (_ownedSqliteTransaction is not null)
                {
                    await _ownedSqliteTransaction.DisposeAsync().ConfigureAwait(false);
                }
            }
            finally
            {
                if (_closeOpenedConnection)
                {
                    await _database.CloseConnectionAsync().ConfigureAwait(false);
                }
            }
        }
    }
}
