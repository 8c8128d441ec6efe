using System.Text;
using Dramenex.Auth;

namespace Dramenex.Code.Server;

// Left out of the build: this map of BundledLocalRuntime.2 (moved here unchanged) stands over
// another version's terminal model (GetPtyProcess/RemovePtyProcess over local PTY processes,
// DevBypassActor, AuthorizedExecutionEnvironmentContext, SendWebSocketDataAsync), found nowhere;
// this version's terminals are the daemon's (PtySessions, BundledLocalRuntime.27).
internal static partial class BundledLocalRuntime
{
    private static void MapAccountAndMachinePtyRoutes(WebApplication app, string homeDir)
    {
        app.MapGet("/v1/machines/{machineId}/pty-input", async (
            HttpContext context,
            MachineExecutionGrantAuthorizer executionGrantAuthorizer,
            string machineId) =>
        {
            AuthorizedExecutionEnvironmentContext? authorizedRequest = null;
            AccountActor actor = null!;
            if (!TryValidatePtyInputTicket(context.Request.Query["ticket"].ToString(), machineId.Trim(), out var normalizedTerminalId, out var ticketAccountId))
            {
                var authorizationHeader = context.Request.Headers["Authorization"].ToString();
                if (string.IsNullOrWhiteSpace(authorizationHeader))
                    throw DeviceAuthException.Unauthorized("PTY input ticket is missing or expired.", "pty_input_ticket_invalid");

                authorizedRequest = await executionGrantAuthorizer.RequireExecutionGrantContextAsync(
                    authorizationHeader,
                    machineId,
                    TerminalExecGrantMachineOperationCategory.ExecArbitrary);
                actor = authorizedRequest.Account;
                normalizedTerminalId = string.IsNullOrWhiteSpace(context.Request.Query["terminalId"].ToString())
                    ? throw DeviceAuthException.Validation("terminalId is required.")
                    : context.Request.Query["terminalId"].ToString().Trim();
                ticketAccountId = actor.AccountId;
            }
            else
            {
                actor = new DevBypassActor(ticketAccountId);
            }

            var process = GetPtyProcess(normalizedTerminalId);
            if (process is null || !string.Equals(process.TerminalId, normalizedTerminalId, StringComparison.Ordinal))
            {
                await Results.Problem(detail: $"PTY process does not exist: {normalizedTerminalId}", statusCode: StatusCodes.Status404NotFound).ExecuteAsync(context);
                return;
            }

            await context.Response.SendWebSocketDataAsync(
                async (payload, ct) => await process.WriteInputAsync(Encoding.UTF8.GetString(payload.Span), ct),
                context.RequestAborted);
        });
    }
}
