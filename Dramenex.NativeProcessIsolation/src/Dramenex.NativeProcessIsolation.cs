/*
 * Declares an immutable positional record that bundles observed facts about one native Windows
 * process scope. It covers the job object and workload process identity, the AppContainer profile
 * and SID with token checks, filesystem access flags and digests, and the job's memory, process
 * and CPU limits.
 */
using System.Collections.Concurrent;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Contracts;
using Microsoft.Mxc.Sdk;
using Microsoft.Win32.SafeHandles;

namespace Dramenex.NativeProcessIsolation;

/// <summary>
/// As a positional record, two instances compare equal only when all thirty-four values match, with
/// strings compared by ordinal content. A ToString override also prints every member, digests and
/// SID included.
/// </summary>
internal sealed record NativeWindowsLpacScopeFacts(
    string ProcessScopeId,
    string JobObjectName,
    int WorkloadProcessId,
    ulong WorkloadProcessCreationTimeFileTime,
    string AppContainerProfileName,
    string AppContainerSid,
    bool AppContainerTokenVerified,
    bool LessPrivilegedAppContainerVerified,
    int CapabilityCount,
    string NetworkMode,
    string ExpectedSourceManifestDigest,
    string ExpectedGrantManifestDigest,
    string ObservedSourceRootIdentityDigest,
    string ObservedFilesystemAclDigest,
    bool SourceReadOnly,
    bool ToolchainsReadOnly,
    bool OperationOutputWritable,
    bool PrivateHomeWritable,
    bool PrivateTempWritable,
    bool OperationMetadataWriteDenied,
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
    string NativeConfigurationDigest);
