/*
 * Declares the records that carry the result of an event causation check. These are a decision
 * with a suppress flag, code and depth, the chain of ancestor events, and optional parent run,
 * version, instance and correlation ids.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal readonly record struct WorkflowVNextEventCausationDecision(
    bool Suppress,
    string Code,
    int Depth);

internal sealed record WorkflowVNextEventCausationAncestor(
    string EventId,
    string Type,
    string ExtensionPackageId,
    string WorkflowVersionId);

internal sealed record WorkflowVNextEventCausationResolution(
    WorkflowVNextEventCausationDecision Decision,
    IReadOnlyList<WorkflowVNextEventCausationAncestor> Ancestors,
    string? ParentRunId = null,
    string? ParentVersionId = null,
    string? ParentInstanceId = null,
    string? CorrelationId = null);
