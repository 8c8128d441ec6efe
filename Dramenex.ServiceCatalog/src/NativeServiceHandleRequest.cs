namespace Dramenex.ServiceCatalog;

/// <summary>
/// Everything needed to mint a principal-bound native service handle: the binding
/// tuple (account, application, principal, package/digest, consumer, graph,
/// machine, credential).
/// </summary>
public sealed class NativeServiceHandleRequest
{
    /// <summary>
    /// The binding fields must be set at initialisation. The required modifier does not reject null
    /// or empty strings.
    /// </summary>
    public required string AccountId { get; init; }
    public required string ApplicationId { get; init; }
    public required string PrincipalKind { get; init; }
    public required string PrincipalId { get; init; }
    public required string PackageId { get; init; }
    public required string ArtifactDigest { get; init; }
    public required string ConsumerPackageId { get; init; }
    public required string ConsumerPackageDigest { get; init; }
    public required long ConsumerActivationRevision { get; init; }
    public required string ConsumerContributionId { get; init; }
    public required string GraphDigest { get; init; }
    public required string GraphGenerationId { get; init; }
    public required int GraphActivationRevision { get; init; }
    public required string MachineId { get; init; }
    /// <summary>
    /// This is the only optional member of the binding tuple.
    /// </summary>
    public string? CredentialBindingId { get; init; }

    /// <summary>
    /// The exact operationIds this handle may invoke.
    /// </summary>
    public required IReadOnlyList<string> AllowedOperations { get; init; }

    /// <summary>
    /// Publisher that owns the native package.
    /// </summary>
    public string? PublisherId { get; init; }

    /// <summary>
    /// Optional transport request bound. Null uses the default.
    /// </summary>
    public TimeSpan? RequestTimeout { get; init; }

    /// <summary>
    /// Optional per-handle authority lifetime. Null uses the default.
    /// </summary>
    public TimeSpan? Lifetime { get; init; }

    /// <summary>
    /// Per-handle request body byte ceiling.
    /// </summary>
    public int MaxRequestBodyBytes { get; init; } = 128 * 1024;
}
