/*
 * Defines an immutable positional record carrying one service activation's identity, owner,
 * desired and observed state, health, checkpoint and cursor JSON, retry and event counters, etag,
 * revision, timestamps and optional lease details.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Dramenex.Cell.Db;
using Npgsql;

namespace Dramenex.Code.Server;

/// <summary>
/// The four lease parameters come last with defaults, so omitting them gives null owner, id and
/// expiry and generation zero.
/// </summary>
internal sealed record WorkflowVNextServiceActivationRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string InstanceId,
    string VersionId,
    WorkflowVNextOwner Owner,
    string DesiredState,
    string ObservedState,
    string Health,
    System.Text.Json.JsonElement? Checkpoint,
    System.Text.Json.JsonElement? Cursor,
    int ReconnectAttempt,
    long? NextRetryAt,
    string ProcessOwner,
    string SessionId,
    string LastEventId,
    long? LastEventAt,
    int EmittedEventCount,
    System.Text.Json.JsonElement? LastError,
    string Etag,
    int Revision,
    long CreatedAt,
    long UpdatedAt,
    string? LeaseOwner = null,
    string? LeaseId = null,
    long LeaseGeneration = 0,
    long? LeaseExpiresAt = null);
