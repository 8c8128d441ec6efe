using Dramenex.Cell.Db.Snapshot;

namespace Dramenex.Code.Server;

internal sealed partial class BundledLocalDataStore
{
    /// <summary>
    /// The highest message Seq stored for the account's session, 0 when it has none (or is
    /// another account's): the cursor a resumed daemon session continues after.
    /// </summary>
    public int GetLastMessageSeq(string accountId, string sessionId)
    {
        lock (_gate)
        {
            var db = Load();
            return db.Messages
                .Where(message => string.Equals(message.AccountId, accountId, StringComparison.Ordinal)
                    && string.Equals(message.SessionId, sessionId, StringComparison.Ordinal))
                .Select(message => message.Seq)
                .DefaultIfEmpty(0)
                .Max();
        }
    }
}
