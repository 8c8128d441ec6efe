/*
 * Gives each SQLite database file one process-wide SemaphoreSlim(1, 1), so only one write lease
 * for that file is held at a time. The sync and async entry points share the same gates, and
 * disposing the returned lease releases the gate. Non-SQLite connections get a shared lease that
 * does nothing. The exclusion holds only within this process.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace Dramenex.Cell.Db;

/// <summary>
/// Serializes writes through one in-process gate per normalized database file. Connections that are
/// not SQLite connections receive a no-op lease.
/// </summary>
public static class SqliteDatabaseWriteCoordinator
{
    /// <summary>
    /// Keys are compared case-insensitively only on Windows, so paths that differ only in letter
    /// case share one gate there. Entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public static IDisposable Enter(DbConnection connection)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return connection is SqliteConnection sqlite ? Enter(sqlite.DataSource) : NoopLease.Instance;
    }

    public static IDisposable Enter(string databasePath)
    {
        var gate = GetGate(databasePath);
        // Blocks with no timeout or cancellation; only EnterAsync can be cancelled while waiting.
        gate.Wait();
        return new GateLease(gate);
    }

    public static async ValueTask<IDisposable> EnterAsync(
        string databasePath,
        CancellationToken cancellationToken = default)
    {
        var gate = GetGate(databasePath);
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        return new GateLease(gate);
    }

    public static ValueTask<IDisposable> EnterAsync(
        DbConnection connection,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        return connection is SqliteConnection sqlite
            ? EnterAsync(sqlite.DataSource, cancellationToken)
            : ValueTask.FromResult<IDisposable>(NoopLease.Instance);
    }

    private static SemaphoreSlim GetGate(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        // ":memory:" is kept as given, not expanded by GetFullPath into a file path. Other paths
        // normalize, so "data/a.db" and "./data/a.db" share a gate.
        var key = string.Equals(databasePath, ":memory:", StringComparison.OrdinalIgnoreCase)
            ? databasePath
            : Path.GetFullPath(databasePath);
        return Gates.GetOrAdd(key, static _ => new SemaphoreSlim(1, 1));
    }

    private sealed class GateLease(SemaphoreSlim gate) : IDisposable
    {
        /// <summary>
        /// Exchanging the gate for null makes a second Dispose a no-op; releasing a
        /// SemaphoreSlim(1, 1) twice would otherwise throw SemaphoreFullException.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref gate, null)?.Release();
    }

    private sealed class NoopLease : IDisposable
    {
        public static NoopLease Instance { get; } = new();
        public void Dispose()
        {
        }
    }
}
