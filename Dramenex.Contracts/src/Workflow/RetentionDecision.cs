/*
 * Immutable result of a retention action: an Ok flag and action name, plus optional reason, raw
 * JSON error or artifact, a job or record view, and lists of affected ids.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Outcome defaults to "success" whatever Ok holds, and any list left unset stays null rather than
/// empty.
/// </summary>
public sealed record RetentionDecision(
    bool Ok,
    string Action,
    string? Reason = null,
    string? Outcome = "success",
    JsonElement? Error = null,
    string? HoldId = null,
    RetentionJobView? Job = null,
    JsonElement? Artifact = null,
    RetentionRecordView? Record = null,
    IReadOnlyList<string>? Deleted = null,
    IReadOnlyList<string>? Archived = null,
    IReadOnlyList<string>? Compacted = null,
    IReadOnlyList<string>? Orphans = null,
    IReadOnlyList<string>? Repaired = null,
    bool Reused = false);
