/*
 * Registers the abort RPC. Each call asks the session to cancel its current turn and replies with
 * whether one was cancelled. Having no active turn is logged at debug level and is not an error.
 */
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Dramenex.Daemon.Rpc;

namespace Dramenex.Daemon.Sessions;

public static class AbortRpcRouter
{
    public const string Method = "abort";

    public static void Install(RpcHandlerManager rpc, DaemonCodeAgentSession session, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);

        rpc.RegisterHandler<AbortRpcMessage, AbortRpcAck>(Method, (msg, _) =>
        {
            var hit = session.AbortCurrentTurn(msg.Reason);
            if (!hit)
            {
                logger.LogDebug("abort RPC: no active turn to cancel.");
            }
            return Task.FromResult(new AbortRpcAck(hit));
        });
    }
}

public sealed record AbortRpcMessage
{
    [JsonPropertyName("reason")]
    public string? Reason { get; init; }
}

/// <summary>
/// Serialized as an "ok" flag. False means no turn was running when the abort arrived.
/// </summary>
public sealed record AbortRpcAck(
    [property: JsonPropertyName("ok")] bool Ok);
