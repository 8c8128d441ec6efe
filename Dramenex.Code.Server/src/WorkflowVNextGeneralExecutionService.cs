/*
 * Defines the parts of leased run execution: owners are prefixed unique strings, a claim ties an
 * owner to one run, and losing the lease raises a dedicated exception.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Roaming;
using Dramenex.LiteRt;

namespace Dramenex.Code.Server;

internal static class WorkflowVNextExecutionLease
{
    public const long DurationMilliseconds = 60_000L;
    public const string GeneralOwnerPrefix = "workflow-vnext-general:";
    /// <summary>
    /// Guid format N gives 32 hex digits with no hyphens, appended directly after the prefix.
    /// </summary>
    public static string NewGeneralOwner() => $"{GeneralOwnerPrefix}{Guid.NewGuid():N}";
}

internal sealed record WorkflowVNextExecutionClaim(
    string AccountId,
    string RunId,
    string Kind,
    string SourceId,
    string VersionId,
    string InstanceId,
    string Owner);

internal sealed record WorkflowVNextOwnedRunFailureBoundary(
    string NodeId,
    string NodeKind,
    int AttemptNumber);

/// <summary>
/// Handlers that catch InvalidOperationException also catch lease loss, whose message is always
/// execution_lease_lost.
/// </summary>
internal sealed class WorkflowVNextExecutionLeaseLostException : InvalidOperationException
{
    public WorkflowVNextExecutionLeaseLostException() : base("execution_lease_lost")
    {
    }
}
