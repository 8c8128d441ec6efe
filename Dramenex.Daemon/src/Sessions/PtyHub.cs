using System.Collections.Concurrent;
using System.Text;
using Dramenex.CodeAgent;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// The terminals of one RPC handler set (pty.start, pty.write, pty.resize, pty.kill,
/// pty.cleanup). Each terminal runs on the native PTY backend in a working directory that passes
/// the same path check as the file handlers; its output and exit go out as "pty" events
/// ("output" with a sequence number, then one "exit").
/// </summary>
internal sealed class PtyHub : IDisposable
{
    /// <summary>
    /// Used when the request gives no size or a size of zero or less.
    /// </summary>
    private const int DefaultCols = 80;
    private const int DefaultRows = 24;

    private readonly ILogger _logger;
    private readonly Action<PtyEvent> _onEvent;
    /// <summary>
    /// Keyed by the generated "pty_" id. An entry lives from a successful start until its pump's
    /// finally removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Terminal> _terminals = new(StringComparer.Ordinal);
    private int _disposed;

    public PtyHub(ILogger logger, Action<PtyEvent> onEvent)
    {
        _logger = logger;
        _onEvent = onEvent;
    }

    public Task<PtyStartResponse> StartAsync(
        PtyStartRequest req,
        string workingDirectory,
        bool enforceBoundary,
        CancellationToken ct,
        ISandboxCommandExecutor? sandbox = null)
    {
        ct.ThrowIfCancellationRequested();
        // Only refuses new terminals after Dispose. Calls already past this check can still start
        // one.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return Task.FromResult(new PtyStartResponse(false, Error: "pty_hub_disposed"));
        }

        // The native backend starts host processes only, so a sandboxed handler set has no terminal.
        if (sandbox is not null)
        {
            return Task.FromResult(new PtyStartResponse(false, Error: "pty_unavailable_in_sandbox"));
        }

        // A blank Cwd falls back to the handler's working directory. Either way the path must
        // validate and exist as a directory.
        var cwd = PathSecurity.Validate(string.IsNullOrWhiteSpace(req.Cwd) ? workingDirectory : req.Cwd, workingDirectory, enforceBoundary);
        if (!cwd.IsValid || string.IsNullOrWhiteSpace(cwd.ResolvedPath) || !Directory.Exists(cwd.ResolvedPath))
        {
            return Task.FromResult(new PtyStartResponse(false, Error: cwd.Error ?? "cwd_not_found"));
        }

        var shell = string.IsNullOrWhiteSpace(req.Shell) ? DefaultShell() : req.Shell;
        // Null, zero or negative sizes fall back to 80x24.
        var cols = req.Cols is > 0 ? req.Cols.Value : DefaultCols;
        var rows = req.Rows is > 0 ? req.Rows.Value : DefaultRows;
        IPtyBackend backend;
        try
        {
            // The shell is started with no arguments.
            backend = NativePtyBackend.Start(shell, [], cwd.ResolvedPath, cols, rows, _logger);
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or InvalidOperationException or System.ComponentModel.Win32Exception or IOException)
        {
            _logger.LogWarning(ex, "PTY start failed in {Cwd}.", cwd.ResolvedPath);
            return Task.FromResult(new PtyStartResponse(false, Error: ex.Message));
        }

        var terminal = new Terminal("pty_" + Guid.NewGuid().ToString("N"), backend, req);
        // Registered before the pump starts. The pump's finally removes the entry, so registering
        // later could leave a dead terminal behind after a fast exit.
        _terminals[terminal.Id] = terminal;
        terminal.Pump = Task.Run(() => PumpAsync(terminal));
        return Task.FromResult(new PtyStartResponse(true, terminal.Id, backend.Pid, cwd.ResolvedPath, shell, cols, rows));
    }

    public async Task<PtyAckResponse> WriteAsync(PtyWriteRequest req, CancellationToken ct)
    {
        if (!_terminals.TryGetValue(req.PtyId, out var terminal))
        {
            return PtyAckResponse.Fail("pty_not_found", req.PtyId);
        }

        await terminal.Backend.WriteAsync(req.Data ?? "", ct).ConfigureAwait(false);
        return PtyAckResponse.Ok(req.PtyId);
    }

    public Task<PtyAckResponse> ResizeAsync(PtyResizeRequest req, CancellationToken ct)
    {
        if (!_terminals.TryGetValue(req.PtyId, out var terminal))
        {
            return Task.FromResult(PtyAckResponse.Fail("pty_not_found", req.PtyId));
        }

        if (req.Cols <= 0 || req.Rows <= 0)
        {
            return Task.FromResult(PtyAckResponse.Fail("invalid_size", req.PtyId));
        }

        terminal.Backend.Resize(req.Cols, req.Rows);
        return Task.FromResult(PtyAckResponse.Ok(req.PtyId));
    }

    public async Task<PtyAckResponse> KillAsync(PtyKillRequest req, CancellationToken ct)
    {
        if (!_terminals.TryGetValue(req.PtyId, out var terminal))
        {
            return PtyAckResponse.Fail("pty_not_found", req.PtyId);
        }

        // Recorded before the kill so the pump's exit event reports the signal. A missing signal
        // means SIGTERM.
        terminal.Signal = req.Signal ?? "SIGTERM";
        await terminal.Backend.KillAsync(terminal.Signal, ct).ConfigureAwait(false);
        return PtyAckResponse.Ok(req.PtyId);
    }

    /// <summary>
    /// Kills every terminal the selector matches (all given selector fields must match). A request
    /// without any selector is refused rather than killing every terminal.
    /// </summary>
    public async Task<PtyCleanupResponse> CleanupAsync(PtyCleanupRequest req, CancellationToken ct)
    {
        if (!req.HasSelector)
        {
            return PtyCleanupResponse.Fail("pty_selector_required");
        }

        // Snapshot first, because pumps remove entries while terminals exit during the kills.
        var matched = _terminals.Values.Where(terminal => terminal.Matches(req)).ToArray();
        foreach (var terminal in matched)
        {
            terminal.Signal = req.Signal ?? "SIGTERM";
            await terminal.Backend.KillAsync(terminal.Signal, ct).ConfigureAwait(false);
        }

        return new PtyCleanupResponse(true, matched.Length, matched.Select(terminal => terminal.Id).ToArray());
    }

    public void Dispose()
    {
        // Interlocked exchange makes the teardown run at most once, even from concurrent callers.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        foreach (var terminal in _terminals.Values)
        {
            terminal.Backend.Dispose();
        }

        _terminals.Clear();
    }

    /// <summary>
    /// One pump per terminal. It forwards output until end of stream, then always sends exactly one
    /// "exit" event and releases the backend.
    /// </summary>
    private async Task PumpAsync(Terminal terminal)
    {
        var buffer = new byte[8192];
        // The decoder keeps state across reads, so a UTF-8 sequence split at the 8192-byte
        // boundary waits for the next read. That is why count can be 0. chars is sized by
        // GetMaxCharCount (8193 for 8192 bytes), so one read always fits.
        var decoder = Encoding.UTF8.GetDecoder();
        var chars = new char[Encoding.UTF8.GetMaxCharCount(buffer.Length)];
        long seq = 0;
        try
        {
            int read;
            while ((read = await terminal.Backend.Output.ReadAsync(buffer).ConfigureAwait(false)) > 0)
            {
                var count = decoder.GetChars(buffer, 0, read, chars, 0);
                if (count > 0)
                {
                    // seq is per terminal and starts at 1, letting a receiver order and gap-check
                    // output events.
                    Emit(terminal, "output", new string(chars, 0, count), seq: ++seq);
                }
            }

            // Waits after end of output so ExitCode is set when the exit event is built.
            await terminal.Backend.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogDebug(ex, "PTY {PtyId} output ended.", terminal.Id);
        }
        finally
        {
            // Removed before the exit event, so write, resize and kill calls for this id already
            // answer pty_not_found when listeners see the exit.
            _terminals.TryRemove(terminal.Id, out _);
            Emit(terminal, "exit", null, exitCode: terminal.Backend.ExitCode, signal: terminal.Signal);
            terminal.Backend.Dispose();
        }
    }

    /// <summary>
    /// Swallows sink failures so a throwing listener can't stop the pump or skip its cleanup.
    /// Events with data carry stream "stdout"; the exit event carries none.
    /// </summary>
    private void Emit(Terminal terminal, string evt, string? data, long? seq = null, int? exitCode = null, string? signal = null)
    {
        try
        {
            _onEvent(new PtyEvent(
                "pty",
                evt,
                terminal.Id,
                data,
                exitCode,
                signal,
                seq,
                data is null ? null : "stdout",
                terminal.Request.SessionId,
                terminal.Request.WorkspaceId,
                terminal.Request.MachineId,
                terminal.Request.WindowId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PTY {PtyId} {Event} event could not be delivered.", terminal.Id, evt);
        }
    }

    /// <summary>
    /// COMSPEC on Windows, SHELL elsewhere, with a fixed fallback when the variable is unset.
    /// </summary>
    private static string DefaultShell() =>
        OperatingSystem.IsWindows()
            ? Environment.GetEnvironmentVariable("COMSPEC") ?? "cmd.exe"
            : Environment.GetEnvironmentVariable("SHELL") ?? "/bin/sh";

    private sealed class Terminal(string id, IPtyBackend backend, PtyStartRequest request)
    {
        public string Id { get; } = id;
        public IPtyBackend Backend { get; } = backend;
        public PtyStartRequest Request { get; } = request;
        public Task? Pump { get; set; }
        public string? Signal { get; set; }

        /// <summary>
        /// A blank selector field matches anything. Set fields must equal the terminal's values
        /// ordinally, case included.
        /// </summary>
        public bool Matches(PtyCleanupRequest selector) =>
            Same(selector.PtyId, Id)
            && Same(selector.SessionId, Request.SessionId)
            && Same(selector.WorkspaceId, Request.WorkspaceId)
            && Same(selector.MachineId, Request.MachineId)
            && Same(selector.WindowId, Request.WindowId);

        private static bool Same(string? wanted, string? actual) =>
            string.IsNullOrWhiteSpace(wanted) || string.Equals(wanted, actual, StringComparison.Ordinal);
    }
}
