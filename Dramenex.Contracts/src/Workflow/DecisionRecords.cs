using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Closed evaluation-only result of a workflow test run. <see cref="WouldSend"/> defaults to <c>false</c> and
/// <see cref="Environment"/> to <c>test</c>.
/// </summary>
public sealed record TestDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    bool WouldSend = false,
    bool Production = false,
    string Environment = "test",
    string? Banner = null,
    string? Surface = null,
    string? Fingerprint = null,
    bool Required = true,
    string? TestId = null,
    string? WorkflowVersionId = null,
    JsonElement? Report = null,
    JsonElement? Diffs = null,
    JsonElement? Publish = null,
    JsonElement? Error = null);

/// <summary>
/// Closed result from the version-aware publish gate, listing the required and optional checks that failed.
/// <see cref="WouldSend"/> defaults to <c>false</c>.
/// </summary>
public sealed record PublishGateDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    bool WouldSend = false,
    bool Production = false,
    JsonElement? FailedRequired = null,
    JsonElement? FailedOptional = null,
    JsonElement? Error = null);
