using Dramenex.Cell.Db;
using Dramenex.Cell.Db.Snapshot;

namespace Dramenex.Code.Server;

/// <summary>
/// A session's transcript: encrypted messages appended in sequence (a repeated local id answers
/// the stored message), read back in pages, and the queued message that a claim moves into it.
/// </summary>
internal sealed partial class BundledLocalDataStore
{
    /// <summary>
    /// Appends the messages to the account's session; null when the session is not the account's.
    /// One row per input, in input order.
    /// </summary>
    public IReadOnlyList<CellMessageRow>? AppendMessages(string accountId, string sessionId, IReadOnlyList<IncomingMessageInput> messages)
    {
        lock (_gate)
        {
            var appended = _snapshotStore.AppendSessionMessages(
                accountId,
                sessionId,
                messages.Select(message => new MessageAppendInput(message.LocalId!, message.Content)).ToArray(),
                () => NewId("msg"),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (appended is { Count: > 0 }) NotifyEntityChanged(accountId, "message", sessionId);
            return appended;
        }
    }

    /// <summary>The account's session messages after the sequence number, oldest first.</summary>
    public IReadOnlyList<CellMessageRow> ListMessages(string accountId, string sessionId, int afterSeq, int limit) =>
        _snapshotStore.QueryMessages(accountId, sessionId, afterSeq, limit);

    /// <summary>
    /// Moves a queued message (the named one, or the first in queue order when none is named) into
    /// the session as its next message. Status: "ok", "empty" (nothing queued) or "not_found".
    /// </summary>
    public QueueMessageClaimResult ClaimQueuedMessage(string accountId, string sessionId, string? queueId)
    {
        lock (_gate)
        {
            var db = Load();
            if (!db.Sessions.Any(row => string.Equals(row.AccountId, accountId, StringComparison.Ordinal) && string.Equals(row.Id, sessionId, StringComparison.Ordinal)))
                return new QueueMessageClaimResult("not_found", null, null);
            var queued = ReadQueuedMessages(db, accountId, sessionId);
            var claimed = queueId is null
                ? queued.FirstOrDefault()
                : queued.FirstOrDefault(item => string.Equals(item.Id, queueId, StringComparison.Ordinal));
            if (claimed is null)
                return new QueueMessageClaimResult(queueId is null ? "empty" : "not_found", null, null);
            var message = _snapshotStore.AppendSessionMessages(
                accountId,
                sessionId,
                [new MessageAppendInput(claimed.LocalId, claimed.Content)],
                () => NewId("msg"),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())?.FirstOrDefault();
            if (message is null) return new QueueMessageClaimResult("not_found", claimed, null);
            var key = QueuedMessageKey(sessionId, claimed.Id);
            db.KvEntries.RemoveAll(entry => string.Equals(entry.AccountId, accountId, StringComparison.Ordinal) && string.Equals(entry.Key, key, StringComparison.Ordinal));
            Save(db);
            NotifyEntityChanged(accountId, "message-queue", sessionId);
            NotifyEntityChanged(accountId, "message", sessionId);
            return new QueueMessageClaimResult("ok", claimed, message);
        }
    }
}
