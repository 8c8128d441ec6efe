using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>Non-secret evidence of the exact AppContainer and Job Object scopes active around a suspended workload.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionNativeStartedWindowsLpacScopeEvidence(
    string JobObjectName,
    int WorkloadProcessId,
    ulong WorkloadProcessCreationTimeFileTime,
    string AppContainerProfileName,
    string AppContainerSid,
    bool AppContainerTokenVerified,
    bool LessPrivilegedAppContainerVerified,
    int CapabilityCount,
    string NetworkMode,
    string SourceRootIdentityDigest,
    string FilesystemGrantDigest,
    bool SourceReadOnly,
    bool ToolchainsReadOnly,
    bool PerOperationWritableGrantVerified,
    string PerOperationWritableScopeId,
    bool PrimaryThreadSuspended,
    bool IsInExactJob,
    bool MemoryLimitEnabled,
    bool ActiveProcessLimitEnabled,
    bool CpuHardCapEnabled,
    bool KillOnJobCloseEnabled,
    bool BreakawayAllowed,
    long MemoryLimitBytes,
    int ProcessLimit,
    int CpuLimitMillicores,
    int LogicalProcessorCount,
    int JobCpuRateBasisPoints,
    string ConfigurationDigest);
