/*
 * Defines immutable records with no behaviour of their own: a request to begin one attempt of a
 * workflow node, the decision made on it, an observed status for it, and whether a provider
 * supports idempotency keys.
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

/// <summary>
/// Only Ok and Decision are required; Outcome defaults to "success" and every flag defaults to
/// false.
/// </summary>
public sealed record ReceiptDecision(
    bool Ok,
    string Decision,
    string? Reason = null,
    string Outcome = "success",
    bool WouldSend = false,
    bool Reused = false,
    bool Visible = false,
    bool Unknown = false,
    JsonElement? Receipt = null,
    JsonElement? Error = null,
    string? ExternalRef = null,
    string? OperationKey = null,
    string? ReconcileKind = null);

/// <summary>
/// When omitted, the attempt is numbered 1, the phase is "effect" and Now is zero.
/// </summary>
public sealed record ReceiptBeginRequest(
    string AccountId,
    string RunId,
    string NodeId,
    string? Kind = null,
    JsonElement? Node = null,
    JsonElement? Payload = null,
    int AttemptNumber = 1,
    string Phase = "effect",
    string? OperationKey = null,
    string? ProviderIdempotencyKey = null,
    string? FencingToken = null,
    int? FencingGeneration = null,
    long? ExpiresAt = null,
    long Now = 0L);

public sealed record ReceiptObservation(bool Found, string Status, string? ExternalRef = null);

public sealed record ProviderIdempotencySupport(
    bool Supported,
    string Reason,
    string? Header = null);
