using System.Net.WebSockets;
using Dramenex.Auth;
using Dramenex.Daemon.Sessions;

namespace Dramenex.Code.Server;

/// <summary>
/// What the terminal input socket (GET /v1/machines/{machineId}/pty-input, BundledLocalRuntime.AccountAndMachineRoutes)
/// calls: a ticket from pty-input-ticket (.GitAndPtyHandlers) or a bearer allowed to execute on the machine opens
/// it, and each message goes to the daemon's terminal as pty.write.
/// </summary>
internal static partial class BundledLocalRuntime
{
    /// <summary>
    /// Takes a live ticket for this machine (once: a ticket opens one socket) and names its terminal
    /// and account.
    /// </summary>
    private static bool TryValidatePtyInputTicket(string? ticket, string machineId, out string terminalId, out string accountId)
    {
        terminalId = "";
        accountId = "";
        if (string.IsNullOrWhiteSpace(ticket) || !PtyInputTickets.TryRemove(ticket.Trim(), out var pending))
            return false;
        if (pending.ExpiresAt <= DateTimeOffset.UtcNow || !string.Equals(pending.MachineId, machineId, StringComparison.Ordinal))
            return false;
        terminalId = pending.Session.PtyId;
        accountId = pending.Client.AccountId;
        return true;
    }

    /// <summary>The account's terminal with this id, as a target for input; null when the account has none.</summary>
    private static PtyInputTarget? GetPtyProcess(string accountId, string terminalId) =>
        PtySessions.TryGetValue((accountId, terminalId), out var session) ? new PtyInputTarget(session) : null;

    /// <summary>A daemon terminal that takes input: each write is the pty.write machine call.</summary>
    private sealed class PtyInputTarget(ActiveDaemonPtySession session)
    {
        public string TerminalId => session.PtyId;

        public async Task WriteInputAsync(string data, CancellationToken cancellationToken)
        {
            var router = RouteServices.GetRequiredService<DaemonControlRouter>();
            var result = await InvokeDaemonMachineRpcAsync(router, RouteHomeDir, session.AccountId, session.MachineId,
                session.ExecutionEnvironmentId, session.WorkspaceRoot, "pty.write", new PtyWriteRequest(session.PtyId, data),
                cancellationToken).ConfigureAwait(false);
            if (!DaemonMachineRpcSucceeded(result))
                throw new InvalidOperationException(result.Text ?? "The terminal did not take the input.");
        }
    }
}

/// <summary>The actor a terminal input ticket stands for: the account that asked for the ticket.</summary>
internal sealed record DevBypassActor(string TicketAccountId) : AccountActor(TicketAccountId, "", null, false);

/// <summary>A bearer's account context authorized for one operation category on one of its machines.</summary>
internal sealed record AuthorizedExecutionEnvironmentContext(AccountActor Account, AuthorizedAccountContext Context, string MachineId);

internal static class MachineExecutionGrantContextChecks
{
    extension(MachineExecutionGrantAuthorizer authorizer)
    {
        /// <summary>The machine request of RequireProjectDesignerContextAsync, with the grant of RequireExecutionGrantAsync.</summary>
        public async Task<AuthorizedExecutionEnvironmentContext> RequireExecutionGrantContextAsync(
            string authorizationHeader,
            string machineId,
            TerminalExecGrantMachineOperationCategory category)
        {
            var request = await BundledLocalRuntime.RouteServices.GetRequiredService<AccountAuthorizationPolicy>()
                .RequireProjectDesignerContextAsync(authorizationHeader, machineId).ConfigureAwait(false);
            await authorizer.RequireExecutionGrantAsync(request, category, machineId).ConfigureAwait(false);
            return new AuthorizedExecutionEnvironmentContext(request.Account, request.Context, request.MachineId);
        }
    }
}

/// <summary>Receives a WebSocket's messages and hands each whole message to a handler, until the client closes.</summary>
internal static class WebSocketDataReceiver
{
    extension(HttpResponse response)
    {
        public async Task SendWebSocketDataAsync(Func<ReadOnlyMemory<byte>, CancellationToken, Task> onData, CancellationToken cancellationToken)
        {
            var http = response.HttpContext;
            if (!http.WebSockets.IsWebSocketRequest)
            {
                await Results.Json(new { error = "websocket_required" }, statusCode: StatusCodes.Status400BadRequest).ExecuteAsync(http).ConfigureAwait(false);
                return;
            }
            using var socket = await http.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);
            var buffer = new byte[16 * 1024];
            using var message = new MemoryStream();
            while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
            {
                WebSocketReceiveResult received;
                try
                {
                    received = await socket.ReceiveAsync(buffer, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException or WebSocketException)
                {
                    return;
                }
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage)
                    continue;
                try
                {
                    await onData(message.ToArray(), cancellationToken).ConfigureAwait(false);
                }
                catch (InvalidOperationException)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.InternalServerError, "pty_write_failed", CancellationToken.None).ConfigureAwait(false);
                    return;
                }
                message.SetLength(0);
            }
        }
    }
}
