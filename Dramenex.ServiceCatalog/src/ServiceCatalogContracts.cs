/*
 * Declares the shared contracts of the service catalog: interfaces for syncing installed WASM
 * contributions, searching an MCP registry, probing module health, launching and watching module
 * processes, deploying packages to target machines, and checking native dependency approvals and
 * retirement. Alongside them sit enums and classes of string constants that name install phases,
 * runtime and deployment statuses, admission, staging and handle result codes, and IPC frame
 * kinds. Most vocabularies are plain strings rather than enums, so the exact spelling is the
 * contract. Renaming a value changes what every comparison against it must match.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Three entry points: rehydrate with no input, synchronize from a module's install state and its
/// install directory, and remove by module id alone.
/// </summary>
public interface IInstalledWasmContributionCoordinator
{
    Task RehydrateAsync(CancellationToken cancellationToken = default);
    Task SynchronizeAsync(ModuleInstallState state, string installDirectory, CancellationToken cancellationToken = default);
    Task RemovePackageAsync(string moduleId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Search pages by an opaque cursor string plus a limit. A server is then fetched by its name and
/// version pair.
/// </summary>
public interface IMcpRegistryClient
{
    Task<McpRegistryListResponse> SearchAsync(string search, int limit, string cursor, CancellationToken ct = default);
    Task<McpRegistryServerDetail> GetServerAsync(string name, string version, CancellationToken ct = default);
}

/// <summary>
/// The probe yields a string rather than a bool, so callers read the outcome from the returned
/// text.
/// </summary>
public interface IModuleHealthGate
{
    Task<string> ProbeAsync(ModuleInstallState state, string installDirectory, CancellationToken ct);
}

/// <summary>
/// Wraps a running module process so the catalog can read its output streams, wait on it and kill
/// it.
/// </summary>
public interface IModuleProcess
{
    int Id { get; }
    /// <summary>
    /// Start time and exit code are nullable, so callers must handle either being absent.
    /// </summary>
    long? StartTimeUtcTicks { get; }
    bool HasExited { get; }
    int? ExitCode { get; }
    TextReader StandardOutput { get; }
    TextReader StandardError { get; }
    Task WaitForExitAsync(CancellationToken ct);
    /// <summary>
    /// The flag selects whether only this process or its whole process tree is killed, as with
    /// System.Diagnostics.Process.Kill(bool).
    /// </summary>
    void Kill(bool entireProcessTree);
}

/// <summary>
/// Takes a standard ProcessStartInfo and returns the IModuleProcess abstraction rather than a
/// Process.
/// </summary>
public interface IModuleProcessLauncher
{
    IModuleProcess Start(ProcessStartInfo startInfo);
}

/// <summary>
/// Pushing a package returns a transport result. Every daemon lifecycle call after that (install,
/// start, stop, uninstall, health) names the deployed service by a descriptor path on the target
/// and returns a daemon result.
/// </summary>
public interface IModuleTargetDeploymentTransport
{
    Task<ModuleTargetDeploymentTransportResult> PushPackageAsync(ModuleTargetDeploymentPackage package, ModuleTargetMachineDeploymentTarget target, CancellationToken ct = default);
    Task<ModuleTargetDeploymentDaemonResult> InstallAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default);
    Task<ModuleTargetDeploymentDaemonResult> StartAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default);
    Task<ModuleTargetDeploymentDaemonResult> StopAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default);
    Task<ModuleTargetDeploymentDaemonResult> UninstallAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default);
    Task<ModuleTargetDeploymentDaemonResult> HealthAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, CancellationToken ct = default);
    /// <summary>
    /// Log fetching takes a separate log path besides the descriptor path.
    /// </summary>
    Task<ModuleTargetDeploymentLogs> FetchLogsAsync(ModuleTargetMachineDeploymentTarget target, string descriptorPath, string logPath, CancellationToken ct = default);
}

/// <summary>
/// Approval works at two levels: a publisher for a package, or one artifact pinned by version,
/// runtime identifier and digest. Revocation is checked by publisher alone or by digest alone,
/// independent of the package.
/// </summary>
public interface INativeDependencyApprovalRegistry
{
    bool IsPublisherApproved(string publisherId, string packageId);
    bool IsArtifactApproved(string publisherId, string packageId, string version, string rid, PackageDigest digest);
    bool IsPublisherRevoked(string publisherId);
    bool IsDigestRevoked(PackageDigest digest);
}

/// <summary>
/// Retirement is keyed only by the consumer package id and returns a ValueTask.
/// </summary>
public interface INativeDependencyConsumerLifecycleCoordinator
{
    ValueTask RetireConsumerAsync(string consumerPackageId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Internal handle on a native dependency session process. As an IDisposable, whoever holds it owns
/// its disposal.
/// </summary>
internal interface INativeDependencySessionProcess : IDisposable
{
    bool HasExited { get; }
    void Kill();
    void CloseJobForShutdownFallback();
    Task WaitForExitAsync(CancellationToken cancellationToken);
}

/// <summary>
/// JsonStringEnumConverter writes these members by name, so reordering them leaves the JSON
/// unchanged, but renaming one breaks values already written.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<ManifestAuthorityKind>))]
public enum ManifestAuthorityKind
{
    NotRequired,
    Bound,
    Unbound,
    Missing,
    Tampered,
    Invalid,
    Mismatch
}

/// <summary>
/// Records where a manifest came from, with a separate value for one produced by converting a v1
/// manifest.
/// </summary>
public static class ManifestOrigins
{
    public const string ShippedV2 = "shipped-v2";
    public const string CompatV1Conversion = "compat-v1-conversion";
    public const string Unknown = "unknown";
}

public static class ModuleComponentCells
{
    public const string Server = "server";
    public const string Client = "client";
    public const string Target = "target";
}

/// <summary>
/// The launch mode says where a component runs: in-process locally, on a target machine, or
/// declaratively.
/// </summary>
public static class ModuleComponentLaunchModes
{
    public const string Local = "local";
    public const string TargetMachine = "target-machine";
    public const string Declarative = "declarative";
}

/// <summary>
/// These use camelCase spellings such as "currentMachine", unlike the hyphenated launch modes
/// above, so the constants must be compared rather than retyped.
/// </summary>
public static class ModuleComponentPlacementKinds
{
    public const string Server = "server";
    public const string User = "user";
    public const string Workspace = "workspace";
    public const string Session = "session";
    public const string CurrentMachine = "currentMachine";
    public const string SelectedMachines = "selectedMachines";
    public const string AllMachines = "allMachines";
}

/// <summary>
/// Shares "running", "stopped", "failed" and "unhealthy" with ModuleRuntimeStatuses, but the two
/// sets are separate vocabularies.
/// </summary>
public static class ModuleComponentTargetDeploymentStatuses
{
    public const string Disabled = "disabled";
    public const string PendingDeployment = "pendingDeployment";
    public const string Staged = "staged";
    public const string Installed = "installed";
    public const string Enabled = "enabled";
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Stopped = "stopped";
    public const string Unhealthy = "unhealthy";
    public const string Failed = "failed";
    public const string UpdateAvailable = "updateAvailable";
}

public static class ModuleConfigFieldTypes
{
    public const string Text = "text";
    public const string Secret = "secret";
    public const string Number = "number";
    public const string Checkbox = "checkbox";
    public const string Select = "select";
    public const string Path = "path";
}

public static class ModuleInstallOperationKinds
{
    public const string Install = "install";
    public const string Update = "update";
    public const string Uninstall = "uninstall";
}

/// <summary>
/// Covers install, update and uninstall operations, so it adds uninstall steps such as export and
/// package-file removal to the install steps.
/// </summary>
public static class ModuleInstallOperationPhases
{
    public const string Created = "created";
    public const string SnapshotPrevious = "snapshotPrevious";
    public const string StagingArtifact = "stagingArtifact";
    public const string VerifyingArtifact = "verifyingArtifact";
    public const string Extracting = "extracting";
    public const string VerifyingComponents = "verifyingComponents";
    public const string CompilingCache = "compilingCache";
    public const string WritingState = "writingState";
    public const string Committing = "committing";
    public const string Committed = "committed";
    public const string CleaningUp = "cleaningUp";
    /// <summary>
    /// Paired with SnapshotPrevious: the snapshot taken early is what restoring brings back before
    /// RolledBack.
    /// </summary>
    public const string RestoringPrevious = "restoringPrevious";
    public const string RolledBack = "rolledBack";
    public const string Completed = "completed";
    public const string Failed = "failed";
    public const string Unregistering = "unregistering";
    public const string Exporting = "exporting";
    public const string ExportVerified = "exportVerified";
    public const string RemovingPackageFiles = "removingPackageFiles";
    public const string ApplyingScopedData = "applyingScopedData";
    public const string WritingAudit = "writingAudit";
}

public enum ModuleInstallStepStatus
{
    Pending,
    Completed,
    Failed,
    RolledBack
}

/// <summary>
/// Overlaps heavily with the operation phases ("committed", "failed" and others appear in both), so
/// a phase string alone does not show which set it came from.
/// </summary>
public static class ModuleInstallTransactionPhases
{
    public const string Created = "created";
    public const string StagingArtifact = "stagingArtifact";
    public const string VerifyingArtifact = "verifyingArtifact";
    public const string Extracting = "extracting";
    public const string VerifyingComponents = "verifyingComponents";
    public const string CompilingCache = "compilingCache";
    public const string WritingState = "writingState";
    public const string PreservingRetainedData = "preservingRetainedData";
    public const string Committing = "committing";
    public const string Committed = "committed";
    public const string RollingBack = "rollingBack";
    public const string RolledBack = "rolledBack";
    public const string Completed = "completed";
    public const string Failed = "failed";
}

/// <summary>
/// Uses hyphenated "not-started", unlike the camelCase deployment statuses.
/// </summary>
public static class ModuleRuntimeStatuses
{
    public const string NotStarted = "not-started";
    public const string Starting = "starting";
    public const string Running = "running";
    public const string Stopped = "stopped";
    public const string Failed = "failed";
    public const string Unhealthy = "unhealthy";
}

public static class ModuleScopedDataExportClassifications
{
    public const string HostManagedRedacted = "host-managed-redacted";
}

/// <summary>
/// Has a Warning level between Pending and Blocked that PackageInstallPreviewStepStatus lacks.
/// </summary>
public enum ModuleStartPlanStepStatus
{
    Ready,
    Pending,
    Warning,
    Blocked
}

public static class ModuleTargetDeploymentOperations
{
    public const string Push = "push";
    public const string Install = "install";
    public const string Start = "start";
    public const string Stop = "stop";
    public const string Uninstall = "uninstall";
    public const string Restart = "restart";
    public const string Health = "health";
    public const string Logs = "logs";
    public const string Transport = "transport";
}

public static class ModuleUninstallAuditResults
{
    public const string Succeeded = "succeeded";
    public const string Failed = "failed";
    public const string Partial = "partial";
}

/// <summary>
/// Snake_case result codes from admitting a native dependency. The revocation and approval codes
/// line up with the checks on INativeDependencyApprovalRegistry.
/// </summary>
public static class NativeDependencyAdmissionCodes
{
    public const string Allowed = "allowed";
    public const string NotApplicable = "not_applicable";
    public const string SignatureNotVerified = "signature_not_verified";
    public const string PublisherNotApproved = "publisher_not_approved";
    public const string ArtifactNotApproved = "artifact_not_approved";
    /// <summary>
    /// Same string as NativeServiceHandleCodes.PublisherRevoked, so a bare "publisher_revoked" does
    /// not show which check produced it.
    /// </summary>
    public const string PublisherRevoked = "publisher_revoked";
    public const string DigestRevoked = "digest_revoked";
    public const string UnsupportedRid = "unsupported_rid";
    public const string MutableVersionReference = "mutable_version_reference";
    public const string PackageIdMismatch = "package_id_mismatch";
    public const string InvalidDigestFormat = "invalid_digest_format";
    public const string DigestNotInSignedArtifacts = "digest_not_in_signed_artifacts";
}

public enum NativeDependencyArtifactContainerFormat
{
    Zip,
    TarGz
}

public static class NativeDependencyConsentCodes
{
    public const string Valid = "valid";
    public const string GraphDigestMismatch = "graph_digest_mismatch";
    public const string CapabilityDeltaChanged = "capability_delta_changed";
}

/// <summary>
/// Frame kinds for the host-owned local IPC protocol. Streams have their own request, pull, cancel,
/// chunk and complete frames, separate from the general Cancel and ResponseComplete.
/// </summary>
public enum NativeDependencyLocalIpcFrameKind
{
    HostBootstrapRequest,
    HostBootstrapResponse,
    StreamRequest,
    StreamPull,
    StreamCancel,
    StreamChunk,
    StreamComplete,
    ResponseComplete,
    Cancel,
    LaunchEvidenceRequest,
    LaunchEvidenceResponse,
    HealthRequest,
    HealthResponse
}

public enum NativeDependencyPackageClass
{
    WasmExtension,
    NativeDependency
}

public enum NativeDependencyProcessState
{
    Starting,
    Healthy,
    Restarting,
    Quarantined,
    Stopped,
    Unhealthy
}

/// <summary>
/// Fixed limits of the descriptor format: a frame may be at most 1048576 bytes (1024 × 1024, 1 MiB)
/// and the descriptor file at most 32768 bytes (32 KiB).
/// </summary>
public static class NativeDependencyServiceDescriptorContract
{
    public const int CurrentSchemaVersion = 1;
    public const string FileName = "native-service.json";
    /// <summary>
    /// Protocol name the descriptor is expected to declare for host-owned local IPC.
    /// </summary>
    public const string HostOwnedLocalIpcProtocol = "dramenex-native-ipc-v1";
    public const int MaximumFrameBytes = 1048576;
    public const string HealthOperation = "health.check";
    public const int MaximumDescriptorBytes = 32768;
}

/// <summary>
/// Staging outcomes are in two groups. Staged, StagedReused and Verified report success, and the
/// rest name the download, digest, archive or conflict check that stopped staging.
/// </summary>
public static class NativeDependencyStagingCodes
{
    public const string Staged = "staged";
    public const string StagedReused = "staged_reused";
    public const string Verified = "verified";
    /// <summary>
    /// Same string as NativeDependencyAdmissionCodes.InvalidDigestFormat.
    /// </summary>
    public const string InvalidDigestFormat = "invalid_digest_format";
    public const string InsecureSourceUrl = "insecure_source_url";
    public const string UnsupportedContainerFormat = "unsupported_container_format";
    public const string ContainerFormatRidMismatch = "container_format_rid_mismatch";
    public const string DownloadTooLarge = "download_too_large";
    public const string DownloadTimedOut = "download_timed_out";
    public const string DownloadFailed = "download_failed";
    public const string DigestMismatch = "digest_mismatch";
    public const string UnsafeArchive = "unsafe_archive";
    public const string MissingStagedDirectory = "missing_staged_directory";
    public const string ContentTampered = "content_tampered";
    public const string StagingConflict = "staging_conflict";
}

/// <summary>
/// Result codes for checking a native service handle. Apart from Authorized, each names the field
/// that failed to match, the graph or activation state found stale, a revocation, a size limit, or
/// the approval registry being unavailable.
/// </summary>
public static class NativeServiceHandleCodes
{
    public const string Authorized = "authorized";
    public const string ReservedHandle = "reserved_handle";
    public const string NotFound = "not_found";
    public const string Expired = "expired";
    public const string AccountMismatch = "account_mismatch";
    public const string ApplicationMismatch = "application_mismatch";
    public const string PrincipalKindMismatch = "principal_kind_mismatch";
    public const string PrincipalMismatch = "principal_mismatch";
    public const string PackageMismatch = "package_mismatch";
    public const string ArtifactDigestMismatch = "artifact_digest_mismatch";
    public const string ConsumerPackageMismatch = "consumer_package_mismatch";
    public const string ConsumerPackageDigestMismatch = "consumer_package_digest_mismatch";
    public const string ConsumerContributionMismatch = "consumer_contribution_mismatch";
    public const string CredentialBindingMismatch = "credential_binding_mismatch";
    public const string MachineMismatch = "machine_mismatch";
    public const string InvalidOperationId = "invalid_operation_id";
    public const string OperationNotAllowed = "operation_not_allowed";
    public const string RequestBodyTooLarge = "request_body_too_large";
    public const string GraphGenerationStale = "graph_generation_stale";
    public const string GraphDigestStale = "graph_digest_stale";
    public const string GraphActivationStale = "graph_activation_stale";
    public const string ConsumerActivationStale = "consumer_activation_stale";
    public const string ArtifactDigestRevoked = "artifact_digest_revoked";
    public const string PublisherRevoked = "publisher_revoked";
    public const string ApprovalRegistryUnavailable = "approval_registry_unavailable";
}

public enum PackageInstallPreviewStepStatus
{
    Ready,
    Pending,
    Blocked
}

/// <summary>
/// Publisher trust levels run from a verified signature through unsigned and untrusted to bad.
/// </summary>
public static class PublisherTrustStatuses
{
    public const string Verified = "verified";
    public const string Unsigned = "unsigned";
    public const string Untrusted = "untrusted";
    public const string Bad = "bad";
}

/// <summary>
/// Source kinds for modules synthesized from an MCP registry entry or an APM source.
/// </summary>
public static class SyntheticModuleSourceKinds
{
    public const string McpRegistry = "mcp-registry";
    public const string Apm = "apm";
}
