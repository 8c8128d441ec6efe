using System.Text.Json.Nodes;

namespace Dramenex.Code.Server;

/// <summary>Durable Wait/input envelope supplied by a runtime parked-node transaction.</summary>
internal sealed record WorkflowVNextWaitWrite(
    string NodeId,
    string AttemptId,
    JsonNode Wait,
    string ContinuationNodeId,
    JsonNode ContinuationInput,
    string? Id = null,
    string? ResumeToken = null,
    string? DueBindingProvenance = null,
    bool DeferRunSuspension = false);

/// <summary>Typed continuation authority stored only after the caller has validated its idempotency key.</summary>
internal sealed record WorkflowVNextWaitContinuation(
    string WaitId,
    string WaitNodeId,
    string ContinuationNodeId,
    string ContinuationInputJson,
    int ContinuationRunRevision,
    long ResumedAt);

/// <summary>Typed marker used after the projected vNext Wait registration has been synchronized.</summary>
internal sealed record WorkflowVNextGraphWaitRegistration(
    string WaitId,
    string Status,
    string? GraphWaitSetId);

/// <summary>Execution source and instance/version identity of the run that owns a vNext Wait.</summary>
internal sealed record WorkflowVNextWaitRunIdentity(
    string ExecutionSourceKind,
    string ExecutionSourceId,
    string InstanceId,
    string VersionId);
