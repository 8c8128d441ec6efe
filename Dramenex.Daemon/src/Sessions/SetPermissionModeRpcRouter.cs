using Dramenex.Daemon.Rpc;
using Microsoft.Extensions.Logging;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// RPC dispatcher for <c>setPermissionMode</c>: validates the mode, logs, and delegates
/// to <see cref="DaemonCodeAgentSession.SetTurnPermissionModeAndResolve"/>.
/// </summary>
public static class SetPermissionModeRpcRouter
{
    public const string Method = "setPermissionMode";

    /// <summary>
    /// Installs the handler on the given per-session RPC dispatcher.
    /// </summary>
    public static void Install(
        RpcHandlerManager rpc,
        DaemonCodeAgentSession session,
        ILogger logger)
    {
        // Null arguments fail here, at install time, not on the first RPC call.
        ArgumentNullException.ThrowIfNull(rpc);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(logger);

        // The handler finishes synchronously and returns completed tasks. The second callback
        // argument is ignored.
        rpc.RegisterHandler<SetPermissionModeRpcMessage, SetPermissionModeRpcAck>(
            Method,
            (msg, _) =>
            {
                // A null or unrecognised mode is rejected before the session is touched, so
                // neither the mode nor any pending request changes.
                if (!CodeAgentTurnRouter.TryNormalizePermissionMode(msg.Mode, out var normalized))
                {
                    logger.LogWarning("setPermissionMode RPC rejected an invalid mode.");
                    return Task.FromResult(new SetPermissionModeRpcAck(Ok: false));
                }

                logger.LogInformation(
                    "setPermissionMode RPC: {Mode} request={RequestId}",
                    normalized,
                    msg.RequestId ?? "<none>");

                // A null RequestId is passed on as is. The ack's RequestResolved mirrors whatever
                // the session reports.
                var requestResolved = session.SetTurnPermissionModeAndResolve(
                    normalized,
                    msg.RequestId);
                return Task.FromResult(new SetPermissionModeRpcAck(Ok: true, RequestResolved: requestResolved));
            });
    }
}

/// <summary>
/// Request body for <c>setPermissionMode</c>: a mode string plus an optional pending
/// request id that is passed along for resolution.
/// </summary>
public sealed record SetPermissionModeRpcMessage
{
    [System.Text.Json.Serialization.JsonPropertyName("mode")]
    public string? Mode { get; init; }

    [System.Text.Json.Serialization.JsonPropertyName("requestId")]
    public string? RequestId { get; init; }
}

/// <summary>
/// Ack for <c>setPermissionMode</c>: whether the mode applied and whether the carried
/// request was also resolved.
/// </summary>
public sealed record SetPermissionModeRpcAck(
    [property: System.Text.Json.Serialization.JsonPropertyName("ok")] bool Ok,
    [property: System.Text.Json.Serialization.JsonPropertyName("requestResolved")] bool RequestResolved = false);
