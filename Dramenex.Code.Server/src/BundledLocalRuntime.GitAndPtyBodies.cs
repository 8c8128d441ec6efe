/*
 * Declares the request-body records for git status and diff, ripgrep searches and pseudo-terminal
 * start, write, input-ticket, resize and kill calls, plus a pending input-ticket record; CA1812,
 * the analyzer warning about internal classes that are never instantiated, is switched off for
 * them.
 */
#pragma warning disable CA1812
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text.Json;
using Dramenex.Auth;
using Dramenex.Roaming;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR;
using Sodium;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record GitStatusBody(string? Cwd, string? SessionId);
    private sealed record GitDiffBody(string Path, string? Cwd, string? SessionId);
    private sealed record RipgrepBody(IReadOnlyList<string> Args, string Cwd, int? TimeoutMs, string? SessionId);
    private sealed record PtyStartBody(string? Cwd, string? Shell, int? Cols, int? Rows, string? SessionId, string WorkspaceId, string WindowId);
    private sealed record PtyWriteBody(string PtyId, string Data);
    private sealed record PtyInputTicketBody(string PtyId);
    /// <summary>
    /// Binds a ticket to the authorized client, the machine id and the active session, with an
    /// absolute expiry time.
    /// </summary>
    private sealed record PendingPtyInputTicket(AuthorizedAccountContext Client, string MachineId, ActiveDaemonPtySession Session, DateTimeOffset ExpiresAt);
    private sealed record PtyResizeBody(string PtyId, int? Cols, int? Rows);
    private sealed partial record PtyKillBody;
}
