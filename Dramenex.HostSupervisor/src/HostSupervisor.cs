/*
 * Controls the local daemon from outside its process. It starts the daemon as a hidden `dramenex
 * daemon start` child. It finds the daemon again through the JSON state file, whose httpPort and
 * controlServerBearerToken give a loopback control endpoint, and it pings or stops the daemon over
 * HTTP. It also launches the desktop and Dramenex Code hosts, starts and kills platform service
 * processes from their state records, opens logs and links, writes a diagnostics zip with bearer
 * tokens redacted, and checks a per-channel update manifest. Process launch, file opening and HTTP
 * are injected so tests can replace them, and most failures are returned as result objects rather
 * than thrown.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Dramenex.ControlPlane;
using Dramenex.PlatformServices;
using ZipFile = System.IO.Compression.ZipFile;

namespace Dramenex.HostSupervisor;

/// <summary>
/// Host orchestration: daemon lifecycle, platform services, control-server HTTP, and diagnostics.
/// No desktop UI dependencies.
/// </summary>
public sealed class HostSupervisor
{
    /// <summary>
    /// CheckForUpdatesAsync accepts a manifest only if it omits manifestVersion or sets it to this
    /// number.
    /// </summary>
    private const int UpdateManifestVersion = 1;
    /// <summary>
    /// Pause between the stop request and the new start in RestartDaemonAsync. The stop is only
    /// requested over HTTP, so without the pause the old daemon could still answer the ping and the
    /// start would just report it as already running.
    /// </summary>
    private static readonly TimeSpan DaemonStopDelay = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Upper bound on how long StartDaemonAsync polls for a ping answer after launching the daemon.
    /// </summary>
    private static readonly TimeSpan DefaultDaemonStartPollTimeout = TimeSpan.FromSeconds(30);

    private readonly DramenexHostPaths _paths;
    private readonly BinaryLocator _binaryLocator;
    private readonly IProcessLauncher _processLauncher;
    private readonly IFileOpener _fileOpener;
    private readonly HttpClient _http;
    /// <summary>
    /// Zero or negative turns the post-launch poll off, so StartDaemonAsync reports "starting"
    /// right after the launch.
    /// </summary>
    private readonly TimeSpan _daemonStartPollTimeout;

    /// <summary>
    /// Production wiring: resolved host paths, real process and file launchers, a new HttpClient,
    /// and the default 30-second poll.
    /// </summary>
    public HostSupervisor()
        : this(
            DramenexHostPaths.Resolve(),
            new BinaryLocator(),
            new DefaultProcessLauncher(),
            new DefaultFileOpener(),
            new HttpClient(),
            null)
    {
    }

    /// <summary>
    /// Injection point for tests. A null daemonStartPollTimeout falls back to 30 seconds, while
    /// TimeSpan.Zero disables polling.
    /// </summary>
    public HostSupervisor(
        DramenexHostPaths paths,
        BinaryLocator binaryLocator,
        IProcessLauncher processLauncher,
        IFileOpener fileOpener,
        HttpClient http,
        TimeSpan? daemonStartPollTimeout = null)
    {
        _paths = paths;
        _binaryLocator = binaryLocator;
        _processLauncher = processLauncher;
        _fileOpener = fileOpener;
        _http = http;
        _daemonStartPollTimeout = daemonStartPollTimeout ?? DefaultDaemonStartPollTimeout;
    }

    public string HomeDir => _paths.HomeDir;

    /// <summary>
    /// A daemon that already answers ping is left alone, so repeated calls do not launch a second
    /// one. Otherwise the binary is launched and polled every 500 ms until ping succeeds or the
    /// deadline passes. With the 30-second default that is at most about 60 polls, each capped at 2
    /// seconds by IsDaemonResponsiveAsync.
    /// </summary>
    public async Task<HostOperationResult> StartDaemonAsync(CancellationToken ct = default)
    {
        if (await IsDaemonResponsiveAsync(ct).ConfigureAwait(false))
            return HostOperationResult.Ok("Dramenex is already running.");

        var binary = _binaryLocator.LocateDramenexBinary();
        if (binary is null)
        {
            return HostOperationResult.Fail(
                "dramenex was not found.",
                "Build or install dramenex before starting the daemon.");
        }

        try
        {
            var psi = HiddenProcess(binary);
            psi.ArgumentList.Add("daemon");
            psi.ArgumentList.Add("start");
            // Set in the child's environment only, so this process's own environment is untouched.
            psi.Environment["DRAMENEX_STACK_MANAGED_SPAWN"] = "1";
            ApplyFreshWindowsPath(psi);
            _processLauncher.Start(psi);

            if (_daemonStartPollTimeout <= TimeSpan.Zero)
                return HostOperationResult.Ok("Dramenex is starting.");

            // Wall-clock deadline. A hanging ping is cut at 2 seconds, so the loop can overrun the
            // deadline by at most one delay plus one ping.
            var deadline = DateTime.UtcNow + _daemonStartPollTimeout;
            while (DateTime.UtcNow < deadline)
            {
                // Cancellation thrown here lands in the catch below and is returned as a failed
                // start, not rethrown.
                ct.ThrowIfCancellationRequested();
                await Task.Delay(500, ct).ConfigureAwait(false);
                if (await IsDaemonResponsiveAsync(ct).ConfigureAwait(false))
                    return HostOperationResult.Ok("Dramenex is running.");
            }

            // Timed out without a ping answer. The failure kind and messages come from inspecting
            // the home directory, not from the launched process.
            var diagnosis = DaemonStartFailureDiagnoser.Diagnose(_paths.HomeDir);
            return HostOperationResult.Fail(
                diagnosis.UserMessage,
                diagnosis.Detail,
                diagnosis.Kind);
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not start Dramenex.", ex.Message);
        }
    }

    /// <summary>
    /// Without a readable state file the daemon is treated as stopped and success is returned. A
    /// 2xx from /stop only means the request was accepted; this method does not wait for the
    /// process to exit.
    /// </summary>
    public async Task<HostOperationResult> StopDaemonAsync(CancellationToken ct = default)
    {
        var control = ReadDaemonControlEndpoint();
        if (control is null)
            return HostOperationResult.Ok("Daemon is not running.");

        try
        {
            // Loopback only; the port comes from the state file's httpPort.
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{control.Port}/stop");
            // No Authorization header is sent when the state file holds no token.
            AddControlServerBearer(request, control.BearerToken);
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            return response.IsSuccessStatusCode
                ? HostOperationResult.Ok("Daemon stop requested.")
                : HostOperationResult.Fail("Daemon rejected the stop request.", $"HTTP {(int)response.StatusCode}");
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not reach the daemon.", ex.Message);
        }
    }

    /// <summary>
    /// The stop result is ignored: even "Could not reach the daemon." goes on to the start. On
    /// success the detail joins both messages, for example "Daemon stop requested. Dramenex is
    /// running."; on failure only the start's detail, or its message when the detail is null, is
    /// kept. Cancellation during the fixed delay throws instead of being returned as a result.
    /// </summary>
    public async Task<HostOperationResult> RestartDaemonAsync(CancellationToken ct = default)
    {
        var stop = await StopDaemonAsync(ct).ConfigureAwait(false);
        await Task.Delay(DaemonStopDelay, ct).ConfigureAwait(false);
        var start = await StartDaemonAsync(ct).ConfigureAwait(false);
        return start.Success
            ? HostOperationResult.Ok("Daemon restart requested.", stop.UserMessage + " " + start.UserMessage)
            : HostOperationResult.Fail("Daemon restart failed.", start.Detail ?? start.UserMessage);
    }

    /// <summary>
    /// Launches `dramenex cell` through the shell without waiting for it; success only means the
    /// launch call returned.
    /// </summary>
    public HostOperationResult OpenDesktopHost()
    {
        var binary = _binaryLocator.LocateDramenexBinary();
        if (binary is null)
        {
            return HostOperationResult.Fail(
                "dramenex binary was not found.",
                "Build or install Dramenex first (src/Dramenex.Code.Server -> 'dramenex').");
        }

        try
        {
            // Interactive desktop host — `dramenex cell`.
            var psi = new ProcessStartInfo
            {
                FileName = binary,
                UseShellExecute = true,
            };
            psi.ArgumentList.Add("cell");
            _processLauncher.Start(psi);
            return HostOperationResult.Ok("Dramenex cell host started.", null, binary);
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not start the Dramenex cell host.", ex.Message);
        }
    }

    /// <summary>
    /// The locator decides the executable, working directory and arguments for the given devMode.
    /// This method forwards them unchanged and launches without the shell.
    /// </summary>
    public HostOperationResult OpenDramenexCode(bool devMode = false)
    {
        var locator = new DramenexCodeDesktopLocator(_binaryLocator);
        var spec = locator.Resolve(devMode);
        if (spec is null)
        {
            return HostOperationResult.Fail(
                "Dramenex Code desktop was not found.",
                "Set DRAMENEX_CODE_REPO to the dramenex-code repo, build Tauri (yarn tauri:build in standalone/), or run with --dev.");
        }

        try
        {
            var psi = new ProcessStartInfo
            {
                FileName = spec.FileName,
                WorkingDirectory = spec.WorkingDirectory,
                UseShellExecute = false,
            };
            // ArgumentList passes each item as a separate argument, so items containing spaces
            // need no manual quoting.
            foreach (var arg in spec.Arguments)
                psi.ArgumentList.Add(arg);
            _processLauncher.Start(psi);
            return HostOperationResult.Ok("Dramenex Code opened.", null, spec.FileName);
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not open Dramenex Code.", ex.Message);
        }
    }

    /// <summary>
    /// Same operation under a second name; both reach OpenDramenexCode.
    /// </summary>
    public HostOperationResult OpenDramenexCodeDesktop(bool devMode = false) => OpenDramenexCode(devMode);

    /// <summary>
    /// Opens the newest *.log by last write time, or the logs folder itself when there is no log or
    /// enumeration fails. Creating the directory first means the folder fallback exists; that call
    /// sits outside the try, so an error there throws.
    /// </summary>
    public HostOperationResult OpenLogs()
    {
        Directory.CreateDirectory(_paths.LogsDir);
        var latest = LatestLogFile();
        var target = latest ?? _paths.LogsDir;
        try
        {
            _fileOpener.Open(target);
            return HostOperationResult.Ok("Opened logs.");
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not open daemon logs.", ex.Message);
        }
    }

    /// <summary>
    /// A null or blank url throws ArgumentException before anything is opened; errors from the
    /// opener become a failed result.
    /// </summary>
    public HostOperationResult OpenUrl(string url)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(url);
        try
        {
            _fileOpener.Open(url);
            return HostOperationResult.Ok("Opened link.", null, url);
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not open link.", ex.Message);
        }
    }

    /// <summary>
    /// Unknown ids are rejected before any state is read, and a live recorded process returns
    /// early, so a second instance is not started. The success message says "is starting" because
    /// this method does not wait for the service.
    /// </summary>
    public HostOperationResult StartPlatformService(string moduleId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        if (!PlatformServiceDeployment.IsSupportedModule(moduleId))
        {
            return HostOperationResult.Fail(
                "Unknown platform service.",
                moduleId);
        }

        var state = PlatformServiceStateReader.TryRead(_paths.HomeDir, moduleId);
        if (PlatformServiceStateReader.IsProcessAlive(state))
            return HostOperationResult.Ok(moduleId + " is already running.");

        if (!PlatformServiceAutoStarter.EnsureModule(_paths.HomeDir, moduleId))
        {
            return HostOperationResult.Fail(
                "Could not start platform service.",
                "Build dramenex-platform-service or install it next to dramenex.");
        }

        return HostOperationResult.Ok(moduleId + " is starting.");
    }

    /// <summary>
    /// A missing or dead state record is deleted and reported as success. A live process is killed
    /// along with its whole process tree, and the record is deleted only after the kill returns, so
    /// a failed kill leaves the record in place.
    /// </summary>
    public HostOperationResult StopPlatformService(string moduleId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(moduleId);
        if (!PlatformServiceDeployment.IsSupportedModule(moduleId))
        {
            return HostOperationResult.Fail(
                "Unknown platform service.",
                moduleId);
        }

        var state = PlatformServiceStateReader.TryRead(_paths.HomeDir, moduleId);
        if (!PlatformServiceStateReader.IsProcessAlive(state))
        {
            PlatformServiceStateWriter.Delete(_paths.HomeDir, moduleId);
            return HostOperationResult.Ok(moduleId + " is not running.");
        }

        try
        {
            using var process = Process.GetProcessById(state!.ProcessId);
            process.Kill(entireProcessTree: true);
            PlatformServiceStateWriter.Delete(_paths.HomeDir, moduleId);
            return HostOperationResult.Ok(moduleId + " stopped.");
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not stop " + moduleId + ".", ex.Message);
        }
    }

    /// <summary>
    /// Builds a timestamped zip under DiagnosticsDir. It holds the redacted daemon state,
    /// update-channel.json and settings.json when present, up to 12 newest logs under logs/, and a
    /// summary.json with paths and runtime details.
    /// </summary>
    public async Task<HostOperationResult> ExportDiagnosticsAsync(CancellationToken ct = default)
    {
        try
        {
            Directory.CreateDirectory(_paths.DiagnosticsDir);
            var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
            var destination = Path.Combine(_paths.DiagnosticsDir, $"dramenex-diagnostics-{stamp}.zip");
            // Disposal order matters: the ZipArchive, declared second, is disposed first and
            // writes its central directory before the file stream closes.
            await using var file = File.Create(destination);
            using var zip = new ZipArchive(file, ZipArchiveMode.Create);
            AddRedactedDaemonStateIfExists(zip, _paths.DaemonStateFile);
            AddFileIfExists(zip, _paths.UpdateChannelFile, "update-channel.json");
            var settingsPath = Path.Combine(_paths.HomeDir, "settings.json");
            AddFileIfExists(zip, settingsPath, "settings.json");
            if (Directory.Exists(_paths.LogsDir))
            {
                // Newest first by last write time, capped at 12 so the bundle size stays bounded.
                foreach (var log in Directory.EnumerateFiles(_paths.LogsDir, "*.log")
                             .OrderByDescending(File.GetLastWriteTimeUtc)
                             .Take(12))
                {
                    AddFileIfExists(zip, log, "logs/" + Path.GetFileName(log));
                }
            }

            // Opened in its own block so the entry stream closes before the archive is finalized;
            // a ZipArchive in Create mode allows only one open entry at a time.
            var summary = zip.CreateEntry("summary.json");
            await using (var stream = summary.Open())
            {
                await JsonSerializer.SerializeAsync(stream, new
                {
                    createdAt = DateTimeOffset.UtcNow,
                    homeDir = _paths.HomeDir,
                    logsDir = _paths.LogsDir,
                    os = RuntimeInformation.OSDescription,
                    runtime = RuntimeInformation.FrameworkDescription,
                    arch = RuntimeInformation.ProcessArchitecture.ToString(),
                }, ControlPlaneJson.Options, ct).ConfigureAwait(false);
            }

            return HostOperationResult.Ok("Diagnostics bundle exported.", null, destination);
        }
        catch (Exception ex)
        {
            return HostOperationResult.Fail("Could not export diagnostics.", ex.Message);
        }
    }

    /// <summary>
    /// Fetches base/slug/manifest.json and tests the version strings for exact ordinal inequality,
    /// not ordering: current 1.4.0 against manifest 1.3.9 still reports an update. HTTP errors, bad
    /// JSON and exceptions all come back as results; only a successful read with a version sets the
    /// first flag to true.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(
        string currentVersion,
        UpdateChannel channel,
        CancellationToken ct = default)
    {
        var slug = Slug(channel);
        // DRAMENEX_UPDATE_BASE_URL overrides the built-in default, and trailing slashes are
        // trimmed, so a base with or without a final '/' gives the same URL.
        var url = UpdateBaseUrl().TrimEnd('/') + "/" + slug + "/manifest.json";
        try
        {
            using var response = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return new UpdateCheckResult(
                    false,
                    false,
                    currentVersion,
                    null,
                    slug,
                    "Update check failed.",
                    $"HTTP {(int)response.StatusCode} from {url}");
            }

            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: ct).ConfigureAwait(false);
            if (!IsSupportedUpdateManifestVersion(doc.RootElement))
            {
                return new UpdateCheckResult(
                    false,
                    false,
                    currentVersion,
                    null,
                    slug,
                    "Update manifest was unreadable.",
                    $"Unsupported update manifest version. Expected {UpdateManifestVersion}.");
            }

            // A non-string version, such as a number, counts as missing and falls into the
            // unreadable case below.
            string? latest = doc.RootElement.TryGetProperty("version", out var ver) && ver.ValueKind == JsonValueKind.String
                ? ver.GetString()
                : null;

            if (string.IsNullOrWhiteSpace(latest))
            {
                return new UpdateCheckResult(
                    false,
                    false,
                    currentVersion,
                    null,
                    slug,
                    "Update manifest was unreadable.",
                    null);
            }

            // Example: current "2.0.0+local" against latest "2.1.0" gives false because of the
            // suffix, and "2.0.0" against "2.0.0" gives false because they are equal.
            bool available = !string.Equals(currentVersion, latest, StringComparison.Ordinal)
                             && !currentVersion.EndsWith("+local", StringComparison.OrdinalIgnoreCase);

            return new UpdateCheckResult(
                true,
                available,
                currentVersion,
                latest,
                slug,
                available ? "Update available: " + latest + "." : "You're up to date on " + slug + ".",
                null);
        }
        catch (Exception ex)
        {
            return new UpdateCheckResult(
                false,
                false,
                currentVersion,
                null,
                slug,
                "Update check failed.",
                ex.Message);
        }
    }

    /// <summary>
    /// A manifest without manifestVersion is accepted. A present value must be a JSON number that
    /// fits an int and equals UpdateManifestVersion, so the string "1" or the number 2 is rejected.
    /// </summary>
    private static bool IsSupportedUpdateManifestVersion(JsonElement root)
    {
        if (!root.TryGetProperty("manifestVersion", out var manifestVersion))
            return true;

        return manifestVersion.ValueKind == JsonValueKind.Number
               && manifestVersion.TryGetInt32(out var version)
               && version == UpdateManifestVersion;
    }

    /// <summary>
    /// Responsive means a 2xx answer to POST /ping within 2 seconds on the port from the state
    /// file. A missing state file, a timeout or any exception yields false; the caller's token is
    /// linked, so its cancellation also ends in false rather than a throw.
    /// </summary>
    public async Task<bool> IsDaemonResponsiveAsync(CancellationToken ct = default)
    {
        var control = ReadDaemonControlEndpoint();
        if (control is null)
            return false;

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(2));
            using var request = new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{control.Port}/ping");
            AddControlServerBearer(request, control.BearerToken);
            using var response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false);
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Null when the state file is missing, unreadable or has no integer httpPort.
    /// </summary>
    public int? ReadDaemonHttpPort() => ReadDaemonControlEndpoint()?.Port;

    /// <summary>
    /// Reads the state file again on every call with no caching, so a restarted daemon's new port
    /// and token are picked up. Only an integer httpPort is required; a missing or non-string
    /// controlServerBearerToken yields null, and requests then go out without auth.
    /// </summary>
    private DaemonControlEndpoint? ReadDaemonControlEndpoint()
    {
        try
        {
            var path = _paths.DaemonStateFile;
            if (!File.Exists(path))
                return null;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("httpPort", out var port) || !port.TryGetInt32(out var value))
                return null;

            string? bearerToken = doc.RootElement.TryGetProperty("controlServerBearerToken", out var tokenProp)
                ? tokenProp.ValueKind == JsonValueKind.String ? tokenProp.GetString() : null
                : null;

            return new DaemonControlEndpoint(value, bearerToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Newest *.log in LogsDir by last write time; null when the folder is missing, holds no logs
    /// or cannot be read.
    /// </summary>
    private string? LatestLogFile()
    {
        try
        {
            if (!Directory.Exists(_paths.LogsDir))
                return null;
            return Directory.EnumerateFiles(_paths.LogsDir, "*.log")
                .OrderByDescending(File.GetLastWriteTimeUtc)
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Missing files are skipped, so the bundle holds whatever exists.
    /// </summary>
    private static void AddFileIfExists(ZipArchive zip, string path, string entryName)
    {
        if (!File.Exists(path))
            return;
        zip.CreateEntryFromFile(path, entryName, CompressionLevel.Fastest);
    }

    /// <summary>
    /// Copies the daemon state with both bearer-token properties replaced by "&lt;redacted&gt;";
    /// every other value passes through as parsed JSON. If parsing fails, the entry holds an error
    /// note instead of the raw text.
    /// </summary>
    private static void AddRedactedDaemonStateIfExists(ZipArchive zip, string path)
    {
        const string entryName = "daemon.state.json";
        if (!File.Exists(path))
            return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var values = new Dictionary<string, object?>(StringComparer.Ordinal);
            // EnumerateObject throws when the root is not an object, which lands in the error
            // branch.
            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Deserializing to object? yields JsonElement values, which serialize back to the
                // same JSON.
                values[prop.Name] = prop.NameEquals("daemonLoopbackApiBearerToken")
                    ? "<redacted>"
                    : prop.NameEquals("controlServerBearerToken")
                        ? "<redacted>"
                        : JsonSerializer.Deserialize<object?>(prop.Value.GetRawText());
            }

            var redacted = zip.CreateEntry(entryName, CompressionLevel.Fastest);
            using var stream = redacted.Open();
            JsonSerializer.Serialize(stream, values, ControlPlaneJson.Options);
        }
        catch
        {
            var entry = zip.CreateEntry(entryName, CompressionLevel.Fastest);
            using var stream = entry.Open();
            JsonSerializer.Serialize(stream, new { error = $"{entryName} could not be parsed" }, ControlPlaneJson.Options);
        }
    }

    /// <summary>
    /// No window and no redirected streams, so nothing in this process has to drain the child's
    /// output.
    /// </summary>
    private static ProcessStartInfo HiddenProcess(string fileName)
        => new()
        {
            FileName = fileName,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = false,
            RedirectStandardError = false,
        };

    /// <summary>
    /// Blank tokens are skipped instead of being sent as an empty Bearer value.
    /// </summary>
    private static void AddControlServerBearer(HttpRequestMessage request, string? bearerToken)
    {
        if (string.IsNullOrWhiteSpace(bearerToken))
            return;

        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
    }

    /// <summary>
    /// Windows: merge the machine and user PATH from the registry into the child's PATH,
    /// so tools installed after this process started are visible to the daemon.
    /// </summary>
    private static void ApplyFreshWindowsPath(ProcessStartInfo psi)
    {
        // On other platforms the inherited PATH is left as it is.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        try
        {
            var machine = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.Machine) ?? string.Empty;
            var user = Environment.GetEnvironmentVariable("Path", EnvironmentVariableTarget.User) ?? string.Empty;
            // Example: machine "C:\A;" and user "C:\B" give "C:\A;C:\B". If either one is empty
            // the other is used alone, with no stray separator.
            var combined = machine.Length > 0 && user.Length > 0
                ? machine.TrimEnd(';') + ";" + user.TrimEnd(';')
                : machine.TrimEnd(';') + user.TrimEnd(';');
            // Expands any %NAME% references left in the combined value before it is split.
            var expanded = Environment.ExpandEnvironmentVariables(combined);
            if (expanded.Length == 0)
                return;

            // When no PATH is present, existing stays null, which AppendPathList skips.
            psi.Environment.TryGetValue("PATH", out var existing);

            // Keep the current PATH entries first, then add registry entries, skipping dupes.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var merged = new List<string>();

            AppendPathList(existing, seen, merged);
            AppendPathList(expanded, seen, merged);

            psi.Environment["PATH"] = string.Join(";", merged);
        }
        catch
        {
            // Best effort; an inherited PATH is still better than no PATH.
        }
    }

    /// <summary>
    /// Splits on ';', drops blank entries and removes duplicates case-insensitively while ignoring
    /// trailing slashes. For example, "C:\Tools\" and "c:\tools" count as one entry, and the first
    /// spelling seen is kept.
    /// </summary>
    private static void AppendPathList(string? raw, HashSet<string> seen, List<string> merged)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return;
        foreach (var part in raw.Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (seen.Add(part.TrimEnd('\\', '/')))
                merged.Add(part);
        }
    }

    /// <summary>
    /// Any channel other than the three listed falls back to stable.
    /// </summary>
    private static string Slug(UpdateChannel channel) => channel switch
    {
        UpdateChannel.Beta => "beta",
        UpdateChannel.Canary => "canary",
        UpdateChannel.Dev => "dev",
        _ => "stable",
    };

    private static string UpdateBaseUrl()
    {
        return Environment.GetEnvironmentVariable("DRAMENEX_UPDATE_BASE_URL") ?? "https://updates.packages.example";
    }

    /// <summary>
    /// Port and optional bearer token read from the daemon state file.
    /// </summary>
    private sealed record DaemonControlEndpoint(int Port, string? BearerToken);
}
