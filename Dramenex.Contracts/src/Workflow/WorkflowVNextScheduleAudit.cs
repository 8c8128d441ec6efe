/*
 * Immutable positional records that carry schedule audit entries, misfire outcomes with their
 * fires, and tzdata reconcile outcomes.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowVNextScheduleAudit(long At, string Kind, string ScheduleId, string? Detail = null);

public sealed record WorkflowVNextScheduleMisfireResult(
    bool Ok,
    string Reason,
    IReadOnlyList<WorkflowVNextScheduleFire> Fires,
    long? NextFireAt = null);

/// <summary>
/// Schedule stays an untyped JsonElement, so callers must parse its shape themselves.
/// </summary>
public sealed record WorkflowVNextTzdataReconcile(
    bool Ok,
    string Reason,
    JsonElement Schedule,
    string? From = null,
    string? To = null);
