/*
 * Holds one ledger row as an immutable positional record: identifiers linking an event delivery to
 * a session turn, two fingerprints, state and outcome text, an optional sequence number and
 * creation and update stamps.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.CodeAgent;
using Dramenex.Contracts.Workflow;
using Microsoft.Data.Sqlite;

namespace Dramenex.Daemon.Sessions;

internal sealed record WorkflowAgentEventTurnLedgerEntry(
    string DeliveryId,
    string AccountId,
    string MachineId,
    string SubscriptionId,
    string EventId,
    string SessionId,
    string TurnId,
    string LocalId,
    string RequestFingerprint,
    string TurnFingerprint,
    string State,
    string TurnOutcome,
    string MessageId,
    long? Sequence,
    string QueuedGeneration,
    long CreatedAt,
    long UpdatedAt);
