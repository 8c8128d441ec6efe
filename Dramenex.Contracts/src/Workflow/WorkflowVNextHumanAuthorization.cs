using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Resolved visibility group. Identities are opaque strings so static contracts stay data-model agnostic.
/// </summary>
public sealed record WorkflowVNextHumanAuthorization(
    string AccountId,
    IReadOnlyList<string> UserIds,
    IReadOnlyList<string> RoleIds,
    IReadOnlyList<string> AppIds
);

/// <summary>
/// Caller principal used by BFF/host APIs.
/// </summary>
public sealed record WorkflowVNextHumanPrincipal(
    string AccountId,
    string? UserId = null,
    IReadOnlyList<string>? RoleIds = null,
    string? AppId = null
);

/// <summary>
/// Reminder cadence.
/// </summary>
public sealed record WorkflowVNextHumanReminders(
    long IntervalMs,
    int MaxCount,
    string? Channel
);

/// <summary>
/// Single escalation edge, applied AfterMs milliseconds past the due time.
/// </summary>
public sealed record WorkflowVNextHumanEscalation(
    long AfterMs,
    IReadOnlyList<string> UserIds,
    IReadOnlyList<string> RoleIds,
    IReadOnlyList<string> AppIds
);
