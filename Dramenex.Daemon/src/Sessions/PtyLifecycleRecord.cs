/*
 * Immutable record of one PTY's state, working directory, shell, size, process id, start and exit
 * details.
 */
using System;

namespace Dramenex.Daemon.Sessions;

public sealed record PtyLifecycleRecord(
    string PtyId,
    string State,
    string Cwd,
    string Shell,
    int? Pid,
    int Cols,
    int Rows,
    DateTimeOffset StartedAt,
    DateTimeOffset? ExitedAt,
    int? ExitCode);
