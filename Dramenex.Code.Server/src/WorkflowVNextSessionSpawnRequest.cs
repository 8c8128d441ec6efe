/*
 * Declares two immutable positional records for a workflow session spawn: one carries the
 * requested placement, caller, idempotency key, and run, node and attempt identity; the other
 * repeats the placement fields and adds session, model, provider account, grant token, credential
 * leases and a fencing token.
 */
using System.Collections.Generic;
using Dramenex.Auth;
using Dramenex.Contracts.Workflow;

namespace Dramenex.Code.Server;

/// <summary>
/// The trailing optional members default to null, so callers may omit them.
/// </summary>
internal sealed record WorkflowVNextSessionSpawnRequest(
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string MachineId,
    string TargetId,
    string ExecutionEnvironmentId,
    string WorkspaceRoot,
    AuthorizedAccountContext Caller,
    string IdempotencyKey,
    string RunId,
    string NodeId,
    int AttemptNumber,
    string ExecutionOwner,
    string? Prompt = null,
    string? WorkflowId = null,
    string? InstanceId = null,
    string? PublishedVersionId = null,
    WorkflowVNextSessionPurpose? Purpose = null);

/// <summary>
/// Record equality compares ProviderCredentialLeases by reference, not by the dictionary's
/// contents.
/// </summary>
internal sealed record WorkflowVNextAdmittedSessionSpawn(
    string AccountId,
    string ProjectId,
    string WorkspaceId,
    string MachineId,
    string TargetId,
    string ExecutionEnvironmentId,
    string WorkspaceRoot,
    AuthorizedAccountContext Caller,
    string IdempotencyKey,
    string SessionId,
    string PendingSessionTag,
    string Model,
    string ProviderAccountId,
    string ExecutionGrantToken,
    IReadOnlyDictionary<string, string> ProviderCredentialLeases,
    long WriterFencingToken,
    WorkflowVNextSessionTurnBinding? SessionTurnBinding = null);
