using System.Text.Json;

namespace Dramenex.Code.Server;

/// <summary>Persisted immutable WorkflowVNextVersion payload.</summary>
internal sealed record WorkflowVNextVersionRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string DefinitionId,
    int VersionNumber,
    string ContentHash,
    string Etag,
    bool Immutable,
    JsonElement Graph,
    JsonElement? Runtime,
    JsonElement? Permissions,
    long CreatedAt);

/// <summary>Persisted WorkflowVNextInstance payload.</summary>
internal sealed record WorkflowVNextInstanceRecord(
    string Contract,
    int ContractVersion,
    string RecordKind,
    string Id,
    string Slug,
    string DefinitionId,
    string VersionId,
    WorkflowVNextOwner Owner,
    string Etag,
    int Revision,
    JsonElement Trigger,
    JsonElement? InstanceInputs,
    JsonElement? Concurrency,
    string LifecycleStatus,
    string DesiredState,
    string ObservedState,
    string? LegacyWorkflowId,
    long CreatedAt,
    long UpdatedAt);
