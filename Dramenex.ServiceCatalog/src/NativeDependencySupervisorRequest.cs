using System.Text.Json.Serialization;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// The default body limit is 1 MiB minus 4 KiB (1,044,480 bytes). HostBootstrap is excluded from
/// JSON, so the secret payload is never serialized.
/// </summary>
public sealed record NativeDependencySupervisorRequest(
    string AccountId,
    string ApplicationId,
    string OwnerId,
    string PackageId,
    string GenerationId,
    string MachineId,
    string Rid,
    string Version,
    string ArtifactDigest,
    string ServiceAbi,
    string StagingRoot,
    ModuleManifest ArtifactManifest,
    IReadOnlySet<string> AllowedOperations,
    int MaximumRequestBodyBytes = 1024 * 1024 - 4 * 1024,
    TimeSpan? RequestTimeout = null,
    long MemoryLimitBytes = 256L * 1024 * 1024,
    int CpuRatePercent = 20,
    int MaximumProcesses = 16,
    string CredentialBindingId = "none",
    [property: JsonIgnore] NativeDependencyHostBootstrap? HostBootstrap = null)
{
    /// <summary>Settable: the supervisor hands the bootstrap to its launch bundle and clears it here.</summary>
    [JsonIgnore]
    public NativeDependencyHostBootstrap? HostBootstrap { get; set; } = HostBootstrap;

    public IReadOnlyList<string> StartCommandArguments { get; init; } = [];
    [JsonIgnore]
    public IReadOnlyDictionary<string, string> EnvironmentVariables { get; init; } = new Dictionary<string, string>();
    public string? PublicDataRoot { get; init; }
    public string? PrivateDataRoot { get; init; }
    public string? PrivateTemporaryRoot { get; init; }
    public string? PublicCacheRoot { get; init; }
    /// <summary>When set, the launch runs the client identity proof ceremony for this binding.</summary>
    public string? ClientIdentityProofBinding { get; init; }
    /// <summary>A credential grant an executor issued for this launch; dropped after a failed start when it owns it.</summary>
    [JsonIgnore]
    public string? RuntimeCredentialGrant { get; set; }
    public bool CredentialGrantOwnedByExecutor { get; init; }
}
