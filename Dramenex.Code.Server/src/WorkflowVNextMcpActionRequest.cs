/*
 * Immutable record describing one MCP tool call for a machine, with the caller's authorization and
 * an idempotency key.
 */
namespace Dramenex.Code.Server;

using System.Text.Json;
using Dramenex.Auth;

internal sealed record WorkflowVNextMcpActionRequest(
    string AccountId,
    string WorkspaceId,
    string MachineId,
    string Tool,
    JsonElement Arguments,
    AuthorizedAccountContext Caller,
    string IdempotencyKey,
    string WorkflowId);
