/*
 * Record of a worker's isolation profile and capability digest, with optional container and
 * resource limits.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Contracts.Execution;

public sealed record ExecutionWorkerIsolationCapability(
    string IsolationProfile,
    string IsolationCapabilityDigest,
    string? ContainerImageDigest = null,
    string? ContainerRuntimeId = null,
    int? ProcessLimit = null,
    int? CpuLimitMillicores = null);
