/*
 * Immutable result record where only Ok and HttpStatus are required; Body and Error stay raw JSON
 * elements, and Storage defaults to "brokered-memory".
 */
using System.Text.Json;

namespace Dramenex.Contracts.Workflow;

public sealed record WorkflowClientPackageResult(
    bool Ok,
    int HttpStatus,
    string? Reason = null,
    JsonElement? Body = null,
    JsonElement? Error = null,
    string? Etag = null,
    string? RequestId = null,
    string? Command = null,
    string? IdempotencyKey = null,
    bool IdempotentReplay = false,
    string Storage = "brokered-memory");
