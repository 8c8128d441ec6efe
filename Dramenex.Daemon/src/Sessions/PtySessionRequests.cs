using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>Request to start a new PTY session.</summary>
/// <param name="Cwd">Working directory (optional).</param>
/// <param name="Shell">Shell executable (optional).</param>
/// <param name="Cols">Terminal columns (optional).</param>
/// <param name="Rows">Terminal rows (optional).</param>
/// <param name="SessionId">Desktop session identifier.</param>
/// <param name="WorkspaceId">Workspace identifier.</param>
/// <param name="MachineId">Machine identifier.</param>
/// <param name="WindowId">Desktop window identifier.</param>
public sealed record PtyStartRequest(
    [property: JsonPropertyName("cwd")] string? Cwd = null,
    [property: JsonPropertyName("shell")] string? Shell = null,
    [property: JsonPropertyName("cols")] int? Cols = null,
    [property: JsonPropertyName("rows")] int? Rows = null,
    [property: JsonPropertyName("sessionId")] string? SessionId = null,
    [property: JsonPropertyName("workspaceId")] string? WorkspaceId = null,
    [property: JsonPropertyName("machineId")] string? MachineId = null,
    [property: JsonPropertyName("windowId")] string? WindowId = null);

/// <summary>Response from starting a PTY session.</summary>
/// <param name="Success">True if session was started successfully.</param>
/// <param name="PtyId">Unique identifier for the PTY session (returned on success).</param>
/// <param name="Pid">Process ID of the shell process.</param>
/// <param name="Cwd">Resolved working directory.</param>
/// <param name="Shell">Resolved shell executable.</param>
/// <param name="Cols">Terminal columns.</param>
/// <param name="Rows">Terminal rows.</param>
/// <param name="Error">Error message if success is false.</param>
public sealed record PtyStartResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("ptyId")] string? PtyId = null,
    [property: JsonPropertyName("pid")] int? Pid = null,
    [property: JsonPropertyName("cwd")] string? Cwd = null,
    [property: JsonPropertyName("shell")] string? Shell = null,
    [property: JsonPropertyName("cols")] int? Cols = null,
    [property: JsonPropertyName("rows")] int? Rows = null,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>Request to write data to a PTY session.</summary>
/// <param name="PtyId">PTY session identifier.</param>
/// <param name="Data">Data to write to the terminal (including escape sequences for arrow keys).</param>
public sealed record PtyWriteRequest(
    [property: JsonPropertyName("ptyId")] string PtyId,
    [property: JsonPropertyName("data")] string Data);

/// <summary>Request to resize PTY terminal.</summary>
/// <param name="PtyId">PTY session identifier.</param>
/// <param name="Cols">New number of columns.</param>
/// <param name="Rows">New number of rows.</param>
public sealed record PtyResizeRequest(
    [property: JsonPropertyName("ptyId")] string PtyId,
    [property: JsonPropertyName("cols")] int Cols,
    [property: JsonPropertyName("rows")] int Rows);

/// <summary>Request to kill a PTY session.</summary>
/// <param name="PtyId">PTY session identifier.</param>
/// <param name="Signal">Signal to send (optional).</param>
public sealed record PtyKillRequest(
    [property: JsonPropertyName("ptyId")] string PtyId,
    [property: JsonPropertyName("signal")] string? Signal = null);
