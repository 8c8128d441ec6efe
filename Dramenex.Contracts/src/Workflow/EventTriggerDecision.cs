/*
 * Carries the outcome of an event-trigger decision as an immutable record, with a success flag,
 * decision text, optional identifiers, outcome flags, counters and raw JSON payloads.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only Ok and Decision are required; every other parameter defaults to null, false or zero, so
/// callers name just the fields that apply.
/// </summary>
public sealed record EventTriggerDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string? Status = null,
    string? SubscriptionId = null,
    string? InstanceId = null,
    string? DeliveryKey = null,
    string? RunId = null,
    bool RunStarted = false,
    bool Redelivered = false,
    bool Reused = false,
    bool Acked = false,
    bool Parked = false,
    bool PinnedUnchanged = false,
    int NackCount = 0,
    int RunCount = 0,
    JsonElement? Guest = null,
    JsonElement? Error = null,
    JsonElement? Audit = null,
    bool Persisted = false);
