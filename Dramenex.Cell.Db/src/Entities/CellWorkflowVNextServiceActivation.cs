namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of workflow_vnext_service_activations.</summary>
public sealed class CellWorkflowVNextServiceActivation
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// LeaseOwner, LeaseId and LeaseExpiresAt are nullable, but LeaseGeneration is a required long.
    /// </summary>
    public string? LeaseOwner { get; set; }
    public string? LeaseId { get; set; }
    public long LeaseGeneration { get; set; }
    public long? LeaseExpiresAt { get; set; }
    public string? CursorJson { get; set; }
    /// <summary>
    /// LastEventId and LastEventAt may both be null, so an activation may have no event recorded.
    /// </summary>
    public string? LastEventId { get; set; }
    public long? LastEventAt { get; set; }
    public long Revision { get; set; }
    public string? LastErrorJson { get; set; }
    public string ProjectId { get; set; } = string.Empty;
    /// <summary>
    /// NextRetryAt may be null, while Revision is a required long.
    /// </summary>
    public long? NextRetryAt { get; set; }
    public string InstanceId { get; set; } = string.Empty;
    public string? ProcessOwner { get; set; }
    /// <summary>
    /// ObservedState, DesiredState and Health are required strings here, unlike the nullable
    /// ObservedState on instances.
    /// </summary>
    public string ObservedState { get; set; } = string.Empty;
    public string? CheckpointJson { get; set; }
    public long UpdatedAt { get; set; }
    public string Health { get; set; } = string.Empty;
    public string VersionId { get; set; } = string.Empty;
    public string WorkspaceId { get; set; } = string.Empty;
    public string DesiredState { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public long CreatedAt { get; set; }

    /// <summary>
    /// The navigations are null unless assigned, and Events starts as an empty collection.
    /// </summary>
    public CellWorkflowVNextInstance? Instance { get; set; }
    public CellWorkflowVNextPublishedVersion? Version { get; set; }
    public ICollection<CellWorkflowVNextServiceEvent> Events { get; set; } = [];
    /// <summary>
    /// ReconnectAttempt is an int and EmittedEventCount a long, and both default to zero.
    /// </summary>
    public int ReconnectAttempt { get; set; }
    public long EmittedEventCount { get; set; }
}
