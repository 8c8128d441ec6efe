/*
 * Immutable retry evaluation result; Exhausted defaults false, and Error and Output carry raw
 * System.Text.Json values.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record RetryEvalResult(
    string Outcome,
    int AttemptNumber,
    bool Reused,
    bool Released,
    bool Exhausted = false,
    string? Reason = null,
    string? IdempotencyKey = null,
    JsonElement? Error = null,
    JsonElement? Output = null,
    WorkflowFailureRouting? Routing = null);
