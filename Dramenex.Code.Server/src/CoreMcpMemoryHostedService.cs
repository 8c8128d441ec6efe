using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dramenex.Daemon.Configuration;
using Dramenex.PlatformServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Code.Server;

/// <summary>
/// Spawns <c>dramenex server</c> as a separate process listening on
/// <c>http://127.0.0.1:13050</c> whenever the daemon is running in
/// bundled-local mode, then waits until its health endpoint answers.
///
/// Toggles:
///   * <c>LanvedorMcpMemoryEnabled=false</c> in the options disables the spawn entirely.
///   * <c>LANVEDOR_DISABLE_CORE_MCP_MEMORY=1</c> (or <c>true</c>) in the host env
///     disables the spawn; the child always gets it set to <c>1</c>.
/// </summary>
public sealed class CoreMcpMemoryHostedService : IHostedService
{
    /// <summary>
    /// The port must stay in step with ASPNETCORE_URLS and PORT handed to the child, or readiness
    /// can never be seen.
    /// </summary>
    private static readonly Uri HealthUri = new("http://127.0.0.1:13050/lanvedor-mcp-memory/health");
    /// <summary>
    /// Total readiness budget. With a 250 ms pause and probes of up to 2 s each, this allows at
    /// most about 40 polls, fewer if probes hang.
    /// </summary>
    private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Handed to the worker this cell starts (DRAMENEX_MODULE_SECRET); its calls to the cell carry it, so the
    /// daemon's per-call token they forward is taken without the daemon's DPoP proof (DeviceAuthServiceDpopPolicy).
    /// </summary>
    internal static readonly string WorkerSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private readonly DramenexPaths _paths;
    private readonly IOptions<DramenexOptions> _options;
    private readonly ILogger<CoreMcpMemoryHostedService> _logger;
    /// <summary>
    /// Null until Process.Start succeeds, and reset to null by StopAsync.
    /// </summary>
    private Process? _process;

    public CoreMcpMemoryHostedService(
        DramenexPaths paths,
        IOptions<DramenexOptions> options,
        ILogger<CoreMcpMemoryHostedService> logger)
    {
        _paths = paths;
        _options = options;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (!ShouldStart())
        {
            Console.WriteLine("[dramenex-cell] core memory MCP: not started (it runs in bundled local mode, Dramenex:BundledLocalMode)");
            return;
        }

        // If anything already answers on the health URI, a second worker is not spawned, since it
        // would need the same port.
        if (await IsHealthyAsync(cancellationToken).ConfigureAwait(false))
        {
            _logger.LogInformation(
                "Core memory MCP worker already healthy at {HealthUri}.",
                HealthUri);
            Console.WriteLine($"[dramenex-cell] core memory MCP: not started, another worker answers at {HealthUri}");
            return;
        }

        // Null means no usable executable or dll was found, so start is abandoned with only a
        // warning.
        var launch = ResolveLaunch();
        if (launch is null)
        {
            _logger.LogWarning(
                "Core memory MCP worker cannot start because the current dramenex executable could not be resolved.");
            return;
        }

        try
        {
            // UseShellExecute must be false for stream redirection and the Environment entries
            // below to take effect.
            var startInfo = new ProcessStartInfo
            {
                FileName = launch.Value.Command,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // ArgumentList passes each element as one argument, so a dll path with spaces stays
            // intact.
            foreach (var argument in launch.Value.Arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            startInfo.Environment["DRAMENEX_HOME_DIR"] = _paths.HomeDir;
            startInfo.Environment["DRAMENEX_MCP_TOOL_GROUP"] = "memory";
            startInfo.Environment["ASPNETCORE_URLS"] = "http://127.0.0.1:13050";
            startInfo.Environment["PORT"] = "13050";
            // If the child registers this same service, its ShouldStart returns false on this
            // value, which keeps the child from spawning another worker.
            startInfo.Environment["LANVEDOR_DISABLE_CORE_MCP_MEMORY"] = "1";
            // The child receives the per-process secret described on WorkerSecret.
            startInfo.Environment["DRAMENEX_MODULE_SECRET"] = WorkerSecret;
            // Honour the host's environment override if set; otherwise
            // leave child to read its own defaults.
            var aspNetCoreEnv = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            if (!string.IsNullOrWhiteSpace(aspNetCoreEnv))
            {
                startInfo.Environment["ASPNETCORE_ENVIRONMENT"] = aspNetCoreEnv;
            }

            // Process.Start can return null without throwing, hence the separate check.
            _process = Process.Start(startInfo);
            if (_process is null)
            {
                _logger.LogWarning(
                    "Core memory MCP worker did not start; Process.Start returned null.");
                return;
            }

            // Both pipes are read without awaiting, so the child cannot block on a full output
            // buffer. The drains stop when the streams close or the startup token is cancelled.
            _ = DrainAsync(_process.StandardOutput, LogLevel.Information, cancellationToken);
            _ = DrainAsync(_process.StandardError, LogLevel.Warning, cancellationToken);

            // Readiness, early exit and timeout all return normally. Cancellation throws
            // OperationCanceledException, which the catch below does not handle, so it reaches the
            // host.
            await WaitForReadyAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Covers failures to launch, such as a missing or non-executable file, and I/O errors.
            // The host keeps running without the worker.
            _logger.LogWarning(
                ex,
                "Core memory MCP worker could not be started.");
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        if (_process is null)
        {
            return;
        }

        try
        {
            // An already exited child is not killed, but it is still disposed below.
            if (!_process.HasExited)
            {
                _process.Kill(entireProcessTree: true);
                // Waiting is bounded by the host's stop token. Cancellation there is caught and
                // logged at debug level.
                await _process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or OperationCanceledException)
        {
            _logger.LogDebug(ex, "Core memory MCP worker shutdown was not clean.");
        }
        finally
        {
            // Disposal and reset happen on every path, so a second StopAsync returns at the null
            // check.
            _process.Dispose();
            _process = null;
        }
    }

    private bool ShouldStart()
    {
        // Both BundledLocalMode and LanvedorMcpMemoryEnabled must be true.
        if (!_options.Value.BundledLocalMode || !_options.Value.LanvedorMcpMemoryEnabled)
        {
            return false;
        }

        // This capability check only logs; the return value does not depend on it.
        if (!LanvedorCellCapabilities.HasPgVectorMemoryBackend(_paths.HomeDir))
        {
            _logger.LogDebug("Core memory MCP worker is waiting for PGlite capability before advertising memory tools.");
        }

        var disableEnv = Environment.GetEnvironmentVariable("LANVEDOR_DISABLE_CORE_MCP_MEMORY");
        // "1" must match exactly, while "true" matches in any case, so "TRUE" disables the spawn
        // but "yes" does not.
        if (string.Equals(disableEnv, "1", StringComparison.Ordinal) ||
            string.Equals(disableEnv, "true", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return true;
    }

    private async Task WaitForReadyAsync(CancellationToken ct)
    {
        var deadline = DateTimeOffset.UtcNow + ReadyTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            ct.ThrowIfCancellationRequested();
            // An early exit ends the wait at once instead of polling a dead process until the
            // deadline.
            if (_process is { HasExited: true })
            {
                _logger.LogWarning(
                    "Core memory MCP worker exited early with code {ExitCode}.",
                    _process.ExitCode);
                return;
            }
            if (await IsHealthyAsync(ct).ConfigureAwait(false))
            {
                _logger.LogInformation(
                    "Core memory MCP worker ready at {HealthUri} (pid={Pid}).",
                    HealthUri,
                    _process?.Id);
                Console.WriteLine($"[dramenex-cell] core memory MCP: supervised on http://127.0.0.1:13050/lanvedor-mcp-memory (pid {_process?.Id})");
                return;
            }
            // Waits 250 ms between probes. Cancellation during the pause throws.
            await Task.Delay(250, ct).ConfigureAwait(false);
        }

        // On timeout the child is left running in _process, and StopAsync still kills it.
        _logger.LogWarning(
            "Core memory MCP worker did not become healthy at {HealthUri} within {Seconds}s.",
            HealthUri,
            ReadyTimeout.TotalSeconds);
    }

    /// <summary>
    /// Each probe uses a new HttpClient with a 2 s timeout. Any exception, including cancellation,
    /// counts as unhealthy rather than propagating.
    /// </summary>
    private static async Task<bool> IsHealthyAsync(CancellationToken ct)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await http.GetAsync(HealthUri, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Under the dotnet host, this runs "dotnet dramenex.dll server" from the base directory and
    /// returns null if that dll is missing. Otherwise it reruns the current executable with
    /// "server".
    /// </summary>
    private static LaunchSpec? ResolveLaunch()
    {
        // ProcessPath can be null or blank, and then no launch is possible.
        var processPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return null;
        }

        // For example, "/usr/bin/dotnet" gives "dotnet", so the child runs as dotnet
        // BaseDirectory/dramenex.dll server, while "dramenex.exe" reruns itself with "server".
        var fileName = Path.GetFileNameWithoutExtension(processPath);
        if (string.Equals(fileName, "dotnet", StringComparison.OrdinalIgnoreCase))
        {
            var dllPath = Path.Combine(AppContext.BaseDirectory, "dramenex.dll");
            if (!string.IsNullOrWhiteSpace(dllPath) && File.Exists(dllPath))
            {
                return new LaunchSpec(processPath, [dllPath, "server"]);
            }
            return null;
        }

        return new LaunchSpec(processPath, ["server"]);
    }

    private async Task DrainAsync(
        StreamReader reader,
        LogLevel level,
        CancellationToken ct)
    {
        try
        {
            // The loop ends when ReadLineAsync returns null, which happens once the child closes
            // the stream, or on cancellation.
            while (!ct.IsCancellationRequested)
            {
                var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
                if (line is null)
                {
                    break;
                }
                _logger.Log(level, "[lanvedor-mcp-memory] {Line}", line);
            }
        }
        catch (OperationCanceledException)
        {
            // Shutting down; ignore.
        }
        catch (ObjectDisposedException)
        {
            // Host stopped while drain pending; ignore.
        }
    }

    /// <summary>
    /// Executable path plus the argument list copied into ProcessStartInfo.ArgumentList.
    /// </summary>
    private readonly record struct LaunchSpec(string Command, string[] Arguments);
}
