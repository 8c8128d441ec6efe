/*
 * Gives memory reconciliation database work a one-second command timeout when the provider is
 * SQLite, and recognises SQLite busy or locked errors.
 */
using Dramenex.Cell.Db;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace Dramenex.Code.Server;

internal static class MemoryReconciliationDbPolicy
{
    internal const int SqliteCommandTimeoutSeconds = 1;

    internal static void Apply(CellDbContext context)
    {
        // Other providers keep their own timeout.
        if (context.Database.IsSqlite())
        {
            context.Database.SetCommandTimeout(SqliteCommandTimeoutSeconds);
        }
    }

    // SQLITE_BUSY (5) or SQLITE_LOCKED (6).
    internal static bool IsBusy(SqliteException error)
        => error.SqliteErrorCode is 5 or 6;
}
