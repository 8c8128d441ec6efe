/*
 * Declares the private records that carry request data for running commands and for deleting,
 * renaming, copying and inspecting paths, plus one that holds the state of an active file system
 * watch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using Dramenex.LiteRt;

namespace Dramenex.Code.Server;

internal static partial class BundledLocalRuntime
{
    private sealed partial record FileUnwatchBody;

    private sealed record ActiveFileSystemWatch(
        string AccountId,
        string MachineId,
        string SessionId,
        string WatchId,
        string ExecutionEnvironmentId,
        string WorkspaceRoot,
        string Root,
        int MaxDepth)
    {
        /// <summary>
        /// Ownership holds only when both the account and machine IDs match exactly, compared
        /// case-sensitively by ordinal value.
        /// </summary>
        public bool IsOwnedBy(string accountId, string machineId)
            => string.Equals(AccountId, accountId, StringComparison.Ordinal)
               && string.Equals(MachineId, machineId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Argv and ShellDialect default to null when omitted, and TimeoutMs is nullable as well.
    /// </summary>
    private sealed record RunCommandBody(
        string Command,
        string Cwd,
        int? TimeoutMs,
        string SessionId,
        IReadOnlyList<string>? Argv = null,
        string? ShellDialect = null);

    private sealed record DeletePathBody(string Path, string SessionId);

    private sealed record RenamePathBody(string FromPath, string ToPath, string SessionId);

    private sealed record CopyPathBody(string FromPath, string ToPath, string SessionId);

    private sealed record StatPathBody(string Path, string SessionId);

    private sealed partial record GitStatusBody;
}
