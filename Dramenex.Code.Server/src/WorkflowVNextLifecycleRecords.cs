/*
 * Immutable records describing lifecycle state changes of a workflow instance, plus two
 * InvalidOperationException subtypes that each expose a Code string.
 */
namespace Dramenex.Code.Server;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Pairs the desired and observed state before and after one command; CommandId may be null.
/// </summary>
internal sealed record WorkflowVNextLifecycleTransitionRecord(
    string Id,
    string InstanceId,
    string Command,
    string? CommandId,
    string FromDesired,
    string ToDesired,
    string FromObserved,
    string ToObserved,
    bool Idempotent,
    long CreatedAt);

/// <summary>
/// Bundles the instance with its holds and audit entries; Run is optional and defaults to null.
/// </summary>
internal sealed record WorkflowVNextLifecycleSnapshot(
    WorkflowVNextInstanceRecord Instance,
    string? Command,
    bool Idempotent,
    string FromDesired,
    string ToDesired,
    string FromObserved,
    string ToObserved,
    IReadOnlyList<WorkflowVNextLifecycleHoldRecord> Holds,
    IReadOnlyList<WorkflowVNextLifecycleTransitionRecord> Audit,
    WorkflowVNextRunRecord? Run = null);

/// <summary>
/// Only Command is required; every other parameter defaults to null.
/// </summary>
internal sealed record WorkflowVNextLifecycleWrite(
    string Command,
    string? CommandId = null,
    string? IfMatch = null,
    IReadOnlyList<string>? UnsafeTargets = null,
    string? RunId = null,
    JsonNode? RunInputs = null,
    string? Cause = null,
    string? Actor = null);

internal sealed class WorkflowVNextRateLimitedException : InvalidOperationException
{
    /// <summary>
    /// The message and Code are the same fixed string, so either can be matched.
    /// </summary>
    public WorkflowVNextRateLimitedException() : base("log_rate_limited")
    {
    }

    public string Code => "log_rate_limited";
}

/// <summary>
/// The code and message are passed in separately, unlike the rate-limit exception's single fixed
/// string.
/// </summary>
internal sealed class WorkflowVNextLogRejectedException(string code, string message) : InvalidOperationException(message)
{
    public string Code { get; } = code;
}
