using System;
using System.Runtime.CompilerServices;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Append-only audit row.
/// </summary>
public sealed record WorkflowVNextHumanTaskAudit(
    long At,
    string Kind,
    string TaskId,
    int Version,
    string? Detail = null
);
