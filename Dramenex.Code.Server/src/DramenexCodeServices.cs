/*
 * Declares immutable record shapes for a native execution work plan: what a worker must provide,
 * how its process is launched and limited, and which workflow attempt it belongs to. As records,
 * instances compare by value, and altered copies are made with with-expressions.
 */
using Dramenex.Cell.Db;
using Dramenex.ControlPlane;
using Dramenex.CodeAgent;
using Dramenex.Contracts;
using Dramenex.Contracts.Execution;
using Dramenex.Daemon;
using Dramenex.ExtensionHost;
using Dramenex.Extensions.Abstractions;
using Dramenex.Extensions.Broker;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Claims;
using System.Text.Json;

using System.Threading.Channels;
using System.Net.Sockets;

namespace Dramenex.Code.Server;

/// <summary>
/// ToolchainDigest is the only nullable member here; Capabilities is a non-nullable array.
/// </summary>
internal sealed record ExecutionNativeWorkPlanWorkerRequirementsDocument(
    string OperatingSystem,
    string Architecture,
    string? ToolchainDigest,
    string[] Capabilities);

/// <summary>
/// Positional members must be given at construction, with LogicalExecutable left null when omitted;
/// isolation, container and limit settings are optional init-only properties set in an object
/// initializer.
/// </summary>
internal sealed record ExecutionNativeWorkPlanProcessDocument(
    string Executable,
    string WorkingDirectory,
    int TimeoutMs,
    string[] ToolchainDirectories,
    string ArgumentDigest,
    string? LogicalExecutable = null)
{
    public ExecutionNativeIsolationBinding? IsolationBinding { get; init; }

    public string? ContainerImageDigest { get; init; }

    public string? ContainerRuntimeId { get; init; }

    public int? ProcessLimit { get; init; }

    public int? CpuLimitMillicores { get; init; }

    /// <summary>
    /// Unlike the nullable limits above, this is a plain long, so it reads as 0 rather than null
    /// when left unset.
    /// </summary>
    public long ProcessMemoryLimitBytes { get; init; }
}

/// <summary>
/// Ties a plan to its principal, definition, instance, workspace, node and attempt, and carries the
/// writer fencing token and the allowed native operations.
/// </summary>
internal sealed record ExecutionNativeWorkPlanWorkflowDocument(
    string PrincipalId,
    string DefinitionId,
    string InstanceId,
    string VersionId,
    string DraftSourceId,
    string ProjectId,
    string WorkspaceId,
    string WorkspaceRoot,
    string DeclaredWorkspaceRoot,
    string ExecutionEnvironmentId,
    string NodeId,
    string AttemptId,
    int AttemptNumber,
    string OperationKey,
    string OriginalExecutionOwner,
    long WriterFencingToken,
    string[] AllowedNativeOperations);
