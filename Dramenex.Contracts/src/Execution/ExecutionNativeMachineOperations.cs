/*
 * Defines the fixed string names of machine operations and machine authorization operations, each
 * with an ordinal set of every name for membership checks, plus a record of the identifiers that
 * address a machine-level call. Names are compared case-sensitively, so "Get" is not a known
 * operation.
 */
using System;
using System.Collections.Generic;

namespace Dramenex.Contracts.Execution;

public static class ExecutionNativeMachineOperations
{
    public const string Binding = "binding";
    public const string BindingMaintenance = "binding-maintenance";
    public const string Get = "get";
    public const string Reconcile = "reconcile";
    public const string Claim = "claim";
    public const string StartIntent = "start-intent";
    public const string Renew = "renew";
    public const string Append = "append";
    public const string Complete = "complete";
    public const string Cancel = "cancel";
    public const string CancelFromController = "cancel-from-controller";
    public const string Output = "output";
    public const string Authorize = "authorize";
    public const string AuthorizeProcess = "authorize-process";
    public const string StartedIsolationProof = "started-isolation-proof";
    public const string ColdCleanupRecovery = "cold-cleanup-recovery";

    /// <summary>
    /// Must list every constant above; an operation added without an entry here makes IsKnown
    /// return false for it.
    /// </summary>
    internal static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Binding, BindingMaintenance, Get, Reconcile, Claim, StartIntent, Renew, Append, Complete, Cancel,
        CancelFromController, Output, Authorize, AuthorizeProcess, StartedIsolationProof, ColdCleanupRecovery
    };

    /// <summary>
    /// Null yields false instead of throwing.
    /// </summary>
    public static bool IsKnown(string? operation)
        => operation is not null && All.Contains(operation);
}

public static class ExecutionNativeMachineAuthorizationOperations
{
    public const string Read = "read";
    public const string Start = "start";
    public const string Output = "output";
    public const string Continue = "continue";
    public const string Cancel = "cancel";
    public const string Complete = "complete";

    /// <summary>
    /// Likewise holds all six authorization names, matched ordinally.
    /// </summary>
    internal static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
    {
        Read, Start, Output, Continue, Cancel, Complete
    };
}

/// <summary>
/// Every property is required, so an object initializer that omits any of them does not compile.
/// </summary>
public sealed record ExecutionNativeMachineIdentity
{
    public required string ContractVersion { get; init; }

    public required string AccountId { get; init; }

    public required string MachineId { get; init; }

    public required string TargetId { get; init; }

    public required string RunId { get; init; }

    public required string AttemptId { get; init; }

    public required string OperationId { get; init; }

    public required string ExecutionId { get; init; }

    public required string Fence { get; init; }
}
