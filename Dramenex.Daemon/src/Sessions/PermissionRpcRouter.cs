using System.Text.Json.Serialization;
using Dramenex.CodeAgent;
using Dramenex.Daemon.Rpc;
using Microsoft.Extensions.Logging;
namespace Dramenex.Daemon.Sessions;
/// <summary>
/// Registers <see cref="Method"/> on the daemon's <see cref="RpcHandlerManager"/>. An incoming
/// <see cref="PermissionRpcMessage"/> resolves the matching pending entry in <see cref="PendingPermissionRegistry"/>.
/// </summary>
public static class PermissionRpcRouter
{
    /// <summary>The RPC handler method name the client calls back on.</summary>
    public const string Method = "permission";

    /// <summary>Wires <see cref="Method"/> to a <see cref="PendingPermissionRegistry"/> inside the supplied RPC handler manager.</summary>
    public static void Install(RpcHandlerManager rpc, PendingPermissionRegistry registry, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(logger);

        // The handler does no asynchronous work, so each ack is returned as an already-completed
        // task.
        rpc.RegisterHandler<PermissionRpcMessage, PermissionRpcAck>(Method, (msg, _) =>
        {
            // The required modifier only makes "id" appear in the JSON. A null or empty value can
            // still arrive, so it is acknowledged with ok:false instead of reaching the registry.
            if (string.IsNullOrEmpty(msg.Id))
            {
                logger.LogWarning("permission RPC: missing id; ignoring.");
                return Task.FromResult(new PermissionRpcAck(Ok: false, Reason: "missing-id"));
            }

            var answer = MapAnswer(msg);
            // When Resolve returns false, the answer is dropped and the client gets ok:false with
            // "not-pending", not an exception.
            if (!registry.Resolve(msg.Id, answer))
            {
                logger.LogDebug("permission RPC: id {Id} not pending.", msg.Id);
                return Task.FromResult(new PermissionRpcAck(Ok: false, Reason: "not-pending"));
            }
            return Task.FromResult(new PermissionRpcAck(Ok: true));
        });
    }

    /// <summary>
    /// Decodes a wire message into a <see cref="PermissionAnswer"/>, checked in this order:
    /// <c>decision = abort</c>, <c>decision = approved_for_session</c>, <c>mode = acceptEdits</c>, <c>approved = true</c>.
    /// Anything else is a flat reject carrying the optional <c>reason</c>, so unknown wire data
    /// never silently approves a tool call.
    /// </summary>
    public static PermissionAnswer MapAnswer(PermissionRpcMessage message)
    {
        if (string.Equals(message.Decision, "abort", StringComparison.OrdinalIgnoreCase))
            return new PermissionAnswer(PermissionDecision.Abort, Reason: null);
        if (string.Equals(message.Decision, "approved_for_session", StringComparison.OrdinalIgnoreCase))
            return new PermissionAnswer(PermissionDecision.AllowForSession, Reason: null);
        if (string.Equals(message.Mode, "acceptEdits", StringComparison.OrdinalIgnoreCase))
            return new PermissionAnswer(PermissionDecision.AllowAllEdits, Reason: null);
        // Approved is nullable, so a missing or false flag falls through to a reject rather than
        // an approval.
        if (message.Approved == true)
            return new PermissionAnswer(PermissionDecision.Allow, Reason: null);
        // Only the reject path forwards the client's reason; the approve and abort answers always
        // carry a null reason.
        return new PermissionAnswer(PermissionDecision.Deny, message.Reason);
    }
}

public sealed record PermissionRpcMessage
{
    [JsonPropertyName("id")] public required string Id { get; init; }
    [JsonPropertyName("approved")] public bool? Approved { get; init; }
    [JsonPropertyName("mode")] public string? Mode { get; init; }
    /// <summary>Wire decision; <c>abort</c> and <c>approved_for_session</c> are acted on.</summary>
    [JsonPropertyName("decision")] public string? Decision { get; init; }
    [JsonPropertyName("allowTools")] public IReadOnlyList<string>? AllowTools { get; init; }
    [JsonPropertyName("reason")] public string? Reason { get; init; }
}

public sealed record PermissionRpcAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("reason")] string? Reason = null);
