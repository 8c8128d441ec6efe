using Dramenex.Contracts.Workflow;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Durable SQLite ledger of workflow agent-event deliveries, one row per delivery id, so a
/// redelivered event is answered from the ledger instead of running its turn twice, and status
/// polls survive a daemon restart. Deliveries still in flight when the daemon stopped read back as
/// outcome-unknown.
/// </summary>
internal sealed class WorkflowAgentEventTurnLedger : IDisposable
{
    private const string DeliveryPrefix = "wfev_";
    private readonly Lock _gate = new();
    private readonly SqliteConnection _connection;
    private readonly ILogger _logger;

    public WorkflowAgentEventTurnLedger(string homeDirectory, ILogger logger)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(homeDirectory);
        _logger = logger;
        Directory.CreateDirectory(homeDirectory);
        _connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(homeDirectory, "workflow-agent-event-turns.db"),
            Pooling = false,
        }.ToString());
        _connection.Open();
        Execute("""
            CREATE TABLE IF NOT EXISTS deliveries (
                delivery_id TEXT PRIMARY KEY, account_id TEXT NOT NULL, machine_id TEXT NOT NULL,
                subscription_id TEXT NOT NULL, event_id TEXT NOT NULL, session_id TEXT NOT NULL,
                turn_id TEXT NOT NULL, local_id TEXT NOT NULL, request_fingerprint TEXT NOT NULL,
                turn_fingerprint TEXT NOT NULL, state TEXT NOT NULL, turn_outcome TEXT NOT NULL,
                message_id TEXT NOT NULL, sequence INTEGER NULL, queued_generation TEXT NOT NULL,
                created_at INTEGER NOT NULL, updated_at INTEGER NOT NULL)
            """);
        // A turn that was queued or running in an earlier process can no longer report its end.
        var fenced = Execute(
            "UPDATE deliveries SET state = 'outcome-unknown', updated_at = $now WHERE state IN ('pending', 'accepted', 'started')",
            ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        if (fenced > 0)
        {
            _logger.LogWarning("Workflow agent-event ledger: {Count} interrupted deliveries marked outcome-unknown.", fenced);
        }
    }

    /// <summary>A canonical delivery id is "wfev_" followed by 64 lowercase hex digits.</summary>
    public static bool IsCanonicalDeliveryId(string? deliveryId) =>
        deliveryId is { Length: 69 }
        && deliveryId.StartsWith(DeliveryPrefix, StringComparison.Ordinal)
        && deliveryId.AsSpan(DeliveryPrefix.Length).ContainsAnyExcept("0123456789abcdef") is false;

    public WorkflowAgentEventTurnLedgerEntry? Find(string deliveryId)
    {
        lock (_gate)
        {
            using var command = _connection.CreateCommand();
            command.CommandText = "SELECT * FROM deliveries WHERE delivery_id = $id";
            command.Parameters.AddWithValue("$id", deliveryId);
            using var reader = command.ExecuteReader();
            return reader.Read() ? Read(reader) : null;
        }
    }

    /// <summary>Adds the delivery, or replaces the stored row of the same delivery id.</summary>
    public void Save(WorkflowAgentEventTurnLedgerEntry entry)
    {
        lock (_gate)
        {
            Execute("""
                INSERT OR REPLACE INTO deliveries VALUES ($delivery, $account, $machine, $subscription,
                    $event, $session, $turn, $local, $request, $turnFingerprint, $state, $outcome,
                    $message, $sequence, $generation, $created, $updated)
                """,
                ("$delivery", entry.DeliveryId), ("$account", entry.AccountId), ("$machine", entry.MachineId),
                ("$subscription", entry.SubscriptionId), ("$event", entry.EventId), ("$session", entry.SessionId),
                ("$turn", entry.TurnId), ("$local", entry.LocalId), ("$request", entry.RequestFingerprint),
                ("$turnFingerprint", entry.TurnFingerprint), ("$state", entry.State), ("$outcome", entry.TurnOutcome),
                ("$message", entry.MessageId), ("$sequence", entry.Sequence), ("$generation", entry.QueuedGeneration),
                ("$created", entry.CreatedAt), ("$updated", entry.UpdatedAt));
        }
    }

    /// <summary>Moves a stored delivery to a new state; false when the delivery is unknown.</summary>
    public bool UpdateState(string deliveryId, string state, string? turnOutcome = null, string? messageId = null, long? sequence = null)
    {
        lock (_gate)
        {
            return Execute("""
                UPDATE deliveries SET state = $state, turn_outcome = COALESCE($outcome, turn_outcome),
                    message_id = COALESCE($message, message_id), sequence = COALESCE($sequence, sequence),
                    updated_at = $now
                WHERE delivery_id = $id
                """,
                ("$state", state), ("$outcome", turnOutcome), ("$message", messageId), ("$sequence", sequence),
                ("$now", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()), ("$id", deliveryId)) > 0;
        }
    }

    /// <summary>
    /// Answers a status poll. The caller must be the workflow principal of the delivery's
    /// subscription, and account, machine, session and turn must match the stored delivery;
    /// anything else reads as not-found, so a poll learns nothing about other deliveries.
    /// </summary>
    public WorkflowAgentEventDeliveryResponse GetStatus(WorkflowAgentEventStatusRequest request, string machineId)
    {
        var deliveryId = request.DeliveryId ?? string.Empty;
        var entry = Find(deliveryId);
        if (entry is null
            || !string.Equals(request.MachineId, machineId, StringComparison.Ordinal)
            || !WorkflowAgentEventTurnAdapter.TryValidateStatusCaller(request.Caller, request.AccountId, out var subscriptionId)
            || !string.Equals(entry.SubscriptionId, subscriptionId, StringComparison.Ordinal)
            || !string.Equals(entry.AccountId, request.AccountId, StringComparison.Ordinal)
            || !string.Equals(entry.MachineId, machineId, StringComparison.Ordinal)
            || !string.Equals(entry.SessionId, request.SessionId, StringComparison.Ordinal)
            || (request.TurnId is not null && !string.Equals(entry.TurnId, request.TurnId, StringComparison.Ordinal)))
        {
            return new WorkflowAgentEventDeliveryResponse("not-found", deliveryId);
        }
        return ToResponse(entry);
    }

    public static WorkflowAgentEventDeliveryResponse ToResponse(WorkflowAgentEventTurnLedgerEntry entry, string? error = null) =>
        new(entry.State, entry.DeliveryId,
            new WorkflowAgentEventReceipt(entry.DeliveryId, entry.AccountId, entry.SessionId, entry.LocalId,
                entry.MessageId.Length > 0 ? entry.MessageId : null, entry.Sequence, entry.TurnId,
                entry.TurnOutcome.Length > 0 ? entry.TurnOutcome : entry.State),
            error);

    public void Dispose()
    {
        lock (_gate)
        {
            _connection.Dispose();
        }
    }

    private int Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command.ExecuteNonQuery();
    }

    private static WorkflowAgentEventTurnLedgerEntry Read(SqliteDataReader reader) => new(
        reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3),
        reader.GetString(4), reader.GetString(5), reader.GetString(6), reader.GetString(7),
        reader.GetString(8), reader.GetString(9), reader.GetString(10), reader.GetString(11),
        reader.GetString(12), reader.IsDBNull(13) ? null : reader.GetInt64(13), reader.GetString(14),
        reader.GetInt64(15), reader.GetInt64(16));
}
