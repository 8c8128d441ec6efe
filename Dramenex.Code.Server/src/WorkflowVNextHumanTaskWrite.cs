/*
 * Immutable records for a human-task write, with optional continuation node and input, and a
 * notification candidate.
 */
namespace Dramenex.Code.Server;

using System.Text.Json.Nodes;

internal sealed record WorkflowVNextHumanTaskWrite(string NodeId, string AttemptId, JsonNode Node, string? Id = null, string? ContinuationNodeId = null, JsonNode? ContinuationInput = null, bool HasContinuationInput = false);

internal sealed record WorkflowVNextHumanTaskNotificationCandidate(string AccountId, string TaskId, long CreatedAt);
