/*
 * Immutable positional record holding identity digests, a control group's path and numeric
 * identity, namespace identifiers, boolean hardening checks and resource limits for a started
 * workload, for serialization with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Deserializing JSON that has any property not matching a record member throws a JsonException
/// rather than silently ignoring it.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionNativeStartedMxcScopeEvidence(
    string RuntimeId,
    string SdkVersion,
    string RuntimeDigest,
    string BridgeDigest,
    string UnitName,
    string UnitInvocationId,
    string ControlGroupPath,
    ulong CgroupDeviceMajor,
    ulong CgroupDeviceMinor,
    ulong CgroupInode,
    int WorkloadHostProcessId,
    ulong MountNamespaceId,
    ulong PidNamespaceId,
    ulong UserNamespaceId,
    ulong NetworkNamespaceId,
    bool UserNamespaceVerified,
    bool ReadOnlyHostBaseline,
    bool FilesystemGrantsVerified,
    bool NoNewPrivileges,
    bool AllCapabilitiesDropped,
    bool NetworkIsolated,
    long MemoryLimitBytes,
    int ProcessLimit,
    int CpuLimitMillicores,
    string ConfigurationDigest);
