/*
 * Immutable record of a started container's identity, user, privilege, network and resource-limit
 * settings, carried as positional properties for System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

/// <summary>
/// Deserialization throws a JsonException when the JSON has any property that matches none of these
/// parameters.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record ExecutionNativeStartedContainerScopeEvidence(
    string ContainerId,
    string ImageDigest,
    string RuntimeId,
    string ProcessIdNamespace,
    int UserId,
    int GroupId,
    bool RootReadOnly,
    bool NoNewPrivileges,
    bool AllCapabilitiesDropped,
    string NetworkMode,
    long MemoryLimitBytes,
    int ProcessLimit,
    int CpuLimitMillicores,
    string ConfigurationDigest);
