/*
 * Defines the JSON shapes for PTY kill, event, cleanup and project-bootstrap messages, and the
 * in-memory record of a daemon PTY session. A cleanup body picks sessions by filtering on its
 * optional identifiers. A session stays fixed after construction apart from its terminal size, and
 * it belongs to an account-and-machine pair. The bootstrap body accepts the integration account id
 * in both snake_case and camelCase spellings.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Daemon;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record PtyKillBody(string PtyId, string Signal);

    private sealed record PtyEventBody(
        string Event,
        string PtyId,
        string Data,
        int? ExitCode,
        string Signal,
        long? Seq,
        string Stream,
        string SessionId,
        string WorkspaceId,
        string MachineId,
        string WindowId,
        long T);

    private sealed record PtyCleanupBody(
        string PtyId,
        string SessionId,
        string WorkspaceId,
        string MachineId,
        string WindowId,
        string Signal)
    {
        /// <summary>
        /// True when at least one identifier is non-blank. Signal is not counted, so a body
        /// carrying only Signal "TERM" yields false.
        /// </summary>
        public bool HasSelector =>
            !string.IsNullOrWhiteSpace(PtyId)
            || !string.IsNullOrWhiteSpace(SessionId)
            || !string.IsNullOrWhiteSpace(WorkspaceId)
            || !string.IsNullOrWhiteSpace(MachineId)
            || !string.IsNullOrWhiteSpace(WindowId);

        /// <summary>
        /// Each non-blank selector must equal the session's value by case-sensitive ordinal
        /// comparison, and blank selectors are ignored. With no selectors set, every session
        /// matches, so HasSelector tells "match all" apart from a real filter. Example: WorkspaceId
        /// "w1" and MachineId "m1" reject a session with w1/m2 at the MachineId check.
        /// </summary>
        public bool Matches(ActiveDaemonPtySession session)
        {
            if (!string.IsNullOrWhiteSpace(PtyId) &&
                !StringComparer.Ordinal.Equals(session.PtyId, PtyId))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(SessionId) &&
                !StringComparer.Ordinal.Equals(session.SessionId, SessionId))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(WorkspaceId) &&
                !StringComparer.Ordinal.Equals(session.WorkspaceId, WorkspaceId))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(MachineId) &&
                !StringComparer.Ordinal.Equals(session.MachineId, MachineId))
            {
                return false;
            }
            if (!string.IsNullOrWhiteSpace(WindowId) &&
                !StringComparer.Ordinal.Equals(session.WindowId, WindowId))
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Only Cols and Rows are settable, so the terminal size can change while the session's
    /// identity and location stay fixed.
    /// </summary>
    private sealed class ActiveDaemonPtySession
    {
        public ActiveDaemonPtySession(
            string accountId,
            string ptyId,
            string executionEnvironmentId,
            string workspaceRoot,
            string cwd,
            string shell,
            int cols,
            int rows,
            string machineId,
            string sessionId,
            string workspaceId,
            string windowId)
        {
            AccountId = accountId;
            PtyId = ptyId;
            ExecutionEnvironmentId = executionEnvironmentId;
            WorkspaceRoot = workspaceRoot;
            Cwd = cwd;
            Shell = shell;
            Cols = cols;
            Rows = rows;
            MachineId = machineId;
            SessionId = sessionId;
            WorkspaceId = workspaceId;
            WindowId = windowId;
        }

        public string AccountId { get; }
        public string PtyId { get; }
        public string ExecutionEnvironmentId { get; }
        public string WorkspaceRoot { get; }
        public string Cwd { get; }
        public string Shell { get; }
        public int Cols { get; set; }
        public int Rows { get; set; }
        public string MachineId { get; }
        public string SessionId { get; }
        public string WorkspaceId { get; }
        public string WindowId { get; }

        /// <summary>
        /// Both the account and the machine must match ordinally, so the same account on another
        /// machine is not the owner. Under string.Equals two nulls compare equal.
        /// </summary>
        public bool IsOwnedBy(string accountId, string machineId)
        {
            return string.Equals(AccountId, accountId, StringComparison.Ordinal)
                && string.Equals(MachineId, machineId, StringComparison.Ordinal);
        }
    }

    private sealed partial record BootstrapProjectBody(
        [property: JsonPropertyName("executionEnvironmentId")] string ExecutionEnvironmentId,
        [property: JsonPropertyName("cwd")] string Cwd,
        [property: JsonPropertyName("integration_account_id")] string IntegrationAccountId,
        [property: JsonPropertyName("integrationAccountId")] string IntegrationAccountIdCamel,
        [property: JsonPropertyName("model")] string Model)
    {
        /// <summary>
        /// The snake_case value wins whenever it is non-null, even if it is empty, because ?? only
        /// tests for null. The camelCase value is used only when the snake_case property is null.
        /// </summary>
        public string ResolvedIntegrationAccountId =>
            IntegrationAccountId ?? IntegrationAccountIdCamel;
    }

    internal sealed partial record CreateProjectBody;
}
