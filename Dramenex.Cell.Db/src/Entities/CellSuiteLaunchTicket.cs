namespace Dramenex.Cell.Db.Entities;

/// <summary>A row of suite_launch_tickets.</summary>
public sealed class CellSuiteLaunchTicket
{
    public string Id { get; set; } = string.Empty;
    public string AccountId { get; set; } = string.Empty;
    /// <summary>
    /// RejectedAt, SupersededAt and RedeemedAt are separate nullable times, and null means that
    /// event is not recorded. This class does not stop more than one of them being set.
    /// </summary>
    public long? RejectedAt { get; set; }
    public string? RejectionCode { get; set; }
    public long? SupersededAt { get; set; }
    /// <summary>
    /// The Target fields here are optional, while TargetApplicationId below is required text that
    /// defaults to empty.
    /// </summary>
    public string? TargetArtifactDigest { get; set; }
    public string? TargetHandoffProtocol { get; set; }
    public string? TargetIdentityDigest { get; set; }
    public string? TargetLaunchEntryPointId { get; set; }
    public string? TargetOrigin { get; set; }
    public string? TargetPackageId { get; set; }
    public string? TargetProductVersion { get; set; }
    public string Action { get; set; } = string.Empty;
    public string TargetApplicationId { get; set; } = string.Empty;
    public string Nonce { get; set; } = string.Empty;
    public string PrincipalId { get; set; } = string.Empty;
    public string Route { get; set; } = string.Empty;
    public string HostInstanceId { get; set; } = string.Empty;
    public string CallerApplicationId { get; set; } = string.Empty;
    public long CreatedAt { get; set; }
    /// <summary>
    /// ResourcesJson is raw JSON text and is not parsed or checked here.
    /// </summary>
    public string ResourcesJson { get; set; } = string.Empty;
    /// <summary>
    /// Nothing here requires ExpiresAt to be later than CreatedAt.
    /// </summary>
    public long ExpiresAt { get; set; }
    public long? RedeemedAt { get; set; }
    /// <summary>
    /// LifecycleGeneration starts at 0.
    /// </summary>
    public long LifecycleGeneration { get; set; }
}
