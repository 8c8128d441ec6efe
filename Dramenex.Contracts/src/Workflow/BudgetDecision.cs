/*
 * Immutable budget decision result, optionally carrying a JSON error, an audit entry and per-key
 * remaining amounts.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only Ok and Action are required; Outcome defaults to "success", and Used and Limit default to
/// zero.
/// </summary>
public sealed record BudgetDecision(
    bool Ok,
    string Action,
    string? Reason = null,
    string Outcome = "success",
    string? State = null,
    string? Dimension = null,
    string? Scope = null,
    long Used = 0,
    long Limit = 0,
    bool Warning = false,
    bool Reused = false,
    int? WarningPercent = null,
    JsonElement? Error = null,
    BudgetAuditEntry? Audit = null,
    IReadOnlyDictionary<string, long>? Remaining = null,
    string? InvokeKind = null);
