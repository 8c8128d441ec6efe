/*
 * Builds the "stack" command with start, stop and status subcommands. start reads product.json
 * from the install folder and works out the server URL from options, environment and manifest. It
 * then prepares the home directory, picks the backend binary after a hash check and builds the
 * cell's environment. Next it probes the URL: it adopts a healthy cell that is already running,
 * refuses a foreign listener, and otherwise starts the cell through the OS supervisor or as a
 * direct child process and polls until it is healthy. A directly launched cell is killed together
 * with its process tree when startup fails. Afterwards start may register autostart and open the
 * desktop app; status prints a JSON summary.
 */
using System.CommandLine;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Dramenex.Installation.Products;
using Dramenex.HostSupervisor;
using Dramenex.ServiceCatalog;

namespace Dramenex.Cmd.Commands;

internal static class StackCommand
{
    public static Command Build()
    {
        var command = new Command("stack", "Manage the bundled Dramenex Code local cell.");

        // These option instances are shared: the install-dir option is added to both start and
        // status, and the home-dir option to both start and stop.
        var installDirOption = new Option<string?>("--install-dir")
        {
            Description = "Install folder containing product.json (defaults to directory of this binary).",
        };
        var homeDirOption = new Option<string?>("--home-dir")
        {
            Description = "Override DRAMENEX_HOME_DIR (defaults to product.json home path).",
        };
        var dramenexPathOption = new Option<string?>("--dramenex-path")
        {
            Description = "Use the selected signed backend executable when it byte-matches the product install root artifact.",
        };
        var launchDesktopOption = new Option<bool>("--launch-desktop")
        {
            Description = "Open Dramenex Code desktop after the stack is healthy.",
        };
        // When both flags are given, this one wins, and it also overrides the manifest's
        // LaunchDesktopApp setting (see the launchDesktop calculation below).
        var noLaunchDesktopOption = new Option<bool>("--no-launch-desktop")
        {
            Description = "Do not open Dramenex Code desktop even when product.json requests it.",
        };
        // Autostart happens only when this flag is set and the manifest's
        // PostInstall.ConfigureAutostart is also true.
        var configureAutostartOption = new Option<bool>("--configure-autostart")
        {
            Description = "Register the background Dramenex cell with the OS supervisor before starting it.",
        };
        var serverUrlOption = new Option<string?>("--server-url")
        {
            Description = "Override the runtime server URL from product.json for this launch.",
        };
        // An omitted option reads as 0, and only positive values count as an override.
        var serverPortOption = new Option<int>("--server-port")
        {
            Description = "Override the runtime server port on 127.0.0.1 when --server-url is not supplied.",
        };

        var start = new Command("start", "Start the bundled supervised Dramenex cell.");
        start.Options.Add(installDirOption);
        start.Options.Add(dramenexPathOption);
        start.Options.Add(homeDirOption);
        start.Options.Add(launchDesktopOption);
        start.Options.Add(noLaunchDesktopOption);
        start.Options.Add(configureAutostartOption);
        start.Options.Add(serverUrlOption);
        start.Options.Add(serverPortOption);
        start.SetAction(async (ParseResult parseResult, CancellationToken ct) =>
        {
            var installDir = ResolveInstallDirectory(parseResult.GetValue(installDirOption));
            // A missing product.json throws here, so nothing is created or launched.
            var manifest = ProductInstallManifestReader.TryReadFromDirectory(installDir)
                ?? throw new InvalidOperationException($"Missing product.json under: {installDir}");
            var runtime = ResolveRuntime(
                manifest.Runtime,
                parseResult.GetValue(serverUrlOption),
                parseResult.GetValue(serverPortOption));

            var homeDir = parseResult.GetValue(homeDirOption)
                          ?? ProductArtifactResolver.ResolveDefaultHomeDirectory(manifest.Home);

            // The home directory is created before the bootstrap writes into it; CreateDirectory
            // does nothing when the directory already exists.
            Directory.CreateDirectory(homeDir);
            DramenexHomeBootstrap.EnsureBundledLocalHome(
                homeDir,
                runtime.ServerUrl,
                runtime.BundledLocalMode);

            var dramenexBinary = ResolveDramenexExecutable(
                installDir,
                manifest,
                parseResult.GetValue(dramenexPathOption));

            // This environment reaches the cell only when LaunchBinary starts it directly: a
            // non-empty map switches off shell execute so the variables can be applied. The
            // supervisor path gets only the install dir, binary, display name, home dir and URL,
            // not this map.
            var cellEnv = new Dictionary<string, string>
            {
                ["DRAMENEX_CELL"] = "1",
                ["ASPNETCORE_URLS"] = runtime.ServerUrl,
                ["DRAMENEX_HOME_DIR"] = homeDir,
                ["DRAMENEX_INSTALL_DIR"] = installDir,
                ["LANVEDOR_PGLITE_PACKAGE_DIR"] = Path.Combine(installDir, "packages", "lanvedor-pglite"),
                ["DRAMENEX_NODE_PATH"] = Path.Combine(
                    installDir,
                    "runtime",
                    "node",
                    OperatingSystem.IsWindows() ? "node.exe" : "node"),
                ["ASPNETCORE_ENVIRONMENT"] = "Production",
                ["DRAMENEX_STACK_MANAGED_SPAWN"] = "1",
            };
            // Returns true after adding three acceptance keys to cellEnv; it throws when
            // acceptance mode is on but its paths are invalid.
            var acceptanceTraceEnabled = TryAddAcceptanceProviderTraceEnvironment(cellEnv);

            var preflightTimer = Stopwatch.StartNew();
            CellHealthProbeResult initialHealth;
            try
            {
                // This probe runs before anything is launched so that an existing listener on the
                // URL is found first. On cancellation the stage is logged and the exception is
                // rethrown.
                initialHealth = await BundledProductStackStarter
                    .ProbeHealthyAsync(runtime.ServerUrl, BundledProductStackStarter.DefaultProbeTimeout, ct)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                Console.WriteLine(
                    $"[dramenex-stack-start] stage=existing-cell-probe outcome=cancelled elapsedMs={preflightTimer.ElapsedMilliseconds}");
                throw;
            }
            Console.WriteLine(
                $"[dramenex-stack-start] stage=existing-cell-probe outcome={initialHealth.ToString().ToLowerInvariant()} elapsedMs={preflightTimer.ElapsedMilliseconds}");

            var configureAutostart = parseResult.GetValue(configureAutostartOption)
                && manifest.PostInstall.ConfigureAutostart;
            var startedBySupervisor = false;
            Process? launchedCell = null;

            // DramenexHealthy adopts the running cell and Foreign aborts the command. Every other
            // probe result falls through to default and starts a new cell.
            switch (initialHealth)
            {
                case CellHealthProbeResult.DramenexHealthy:
                    // An adopted cell never received the acceptance variables built above, so
                    // tracing is refused when a cell is already running.
                    if (acceptanceTraceEnabled)
                    {
                        throw new InvalidOperationException(
                            "Acceptance provider wire tracing requires a newly launched isolated cell.");
                    }
                    Console.WriteLine($"Dramenex cell already running on {runtime.ServerUrl}; adopting");
                    break;

                case CellHealthProbeResult.Foreign:
                    throw new InvalidOperationException(
                        $"Cannot start the Dramenex cell: another process is already listening on {runtime.ServerUrl} and is not a Dramenex cell. Stop that process (or free the port) and retry.");

                default:
                    // Only Linux and macOS try to start the cell through the supervisor now.
                    // Elsewhere, or when registration returns false, the cell is launched
                    // directly.
                    if ((OperatingSystem.IsLinux() || OperatingSystem.IsMacOS()) && configureAutostart)
                    {
                        startedBySupervisor = ConfigureDurableAutostart(
                            installDir,
                            dramenexBinary,
                            manifest,
                            homeDir,
                            runtime.ServerUrl,
                            startNow: true);
                    }

                    if (!startedBySupervisor)
                    {
                        launchedCell = LaunchBinary(dramenexBinary, "cell", installDir, cellEnv)
                            ?? throw new InvalidOperationException("The newly launched Dramenex cell process handle is unavailable.");
                    }

                    // A null launchedCell means the supervisor started the cell, so there is no
                    // process handle and only the URL is polled. The supervisor gets 30 s and a
                    // direct launch gets 2 min. WaitForLaunchedCellHealthAsync always disposes the
                    // process, which is why the handle is cleared straight after.
                    var healthy = launchedCell is null
                        ? await WaitForCellHealthAsync(
                                runtime.ServerUrl,
                                startedBySupervisor ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(2),
                                ct)
                            .ConfigureAwait(false)
                        : await WaitForLaunchedCellHealthAsync(
                                launchedCell,
                                runtime.ServerUrl,
                                startedBySupervisor ? TimeSpan.FromSeconds(30) : TimeSpan.FromMinutes(2),
                                ct)
                            .ConfigureAwait(false);
                    launchedCell = null;

                    // When the supervisor-started cell is not healthy within 30 s, the
                    // registration is removed first so that the supervisor cannot start a second
                    // cell on the same port. Only then is the cell launched directly, with a 2 min
                    // wait. If unregistering fails, the command throws without launching anything.
                    if (!healthy && startedBySupervisor)
                    {
                        var unregister = DurableAutostartRegistrarFactory.ForCurrentOs()
                            .Unregister(manifest.DisplayName);
                        if (!unregister.Success)
                        {
                            throw new InvalidOperationException(
                                "The cell supervisor could not be stopped safely; no duplicate cell was started.");
                        }
                        startedBySupervisor = false;
                        launchedCell = LaunchBinary(dramenexBinary, "cell", installDir, cellEnv)
                            ?? throw new InvalidOperationException("The newly launched Dramenex cell process handle is unavailable.");
                        healthy = await WaitForLaunchedCellHealthAsync(
                                launchedCell,
                                runtime.ServerUrl,
                                TimeSpan.FromMinutes(2),
                                ct)
                            .ConfigureAwait(false);
                        launchedCell = null;
                    }

                    // By the time this throws, any directly launched cell has already been killed
                    // by WaitForLaunchedCellHealthAsync.
                    if (!healthy)
                    {
                        throw new InvalidOperationException(
                            $"Dramenex cell did not become healthy at {runtime.ServerUrl}.");
                    }

                    Console.WriteLine($"Cell healthy. server={runtime.ServerUrl} home={homeDir}");
                    break;
            }

            // This runs when autostart was wanted but the supervisor did not start the running
            // cell, including after the fallback above reset startedBySupervisor. On Linux and
            // macOS, startNow is false here because a cell is already up. On other platforms
            // startNow is true.
            if (configureAutostart && !startedBySupervisor)
            {
                ConfigureDurableAutostart(
                    installDir,
                    dramenexBinary,
                    manifest,
                    homeDir,
                    runtime.ServerUrl,
                    startNow: !OperatingSystem.IsLinux() && !OperatingSystem.IsMacOS());
            }

            // "is false" on the bool reads the --no-launch-desktop flag, which overrides both
            // --launch-desktop and the manifest.
            var launchDesktop = parseResult.GetValue(noLaunchDesktopOption) is false
                                && (parseResult.GetValue(launchDesktopOption) || manifest.PostInstall.LaunchDesktopApp);
            if (launchDesktop)
            {
                var desktopExe = ResolveDesktopExecutable(installDir);
                if (desktopExe is not null)
                {
                    // With no environment, LaunchBinary uses shell execute. The using statement
                    // disposes only the local handle; the desktop process keeps running. A null
                    // result is tolerated by using.
                    using var _ = LaunchBinary(desktopExe, arguments: null, installDir);
                }
                else
                {
                    Console.WriteLine("Desktop app binary not found in install folder.");
                }
            }

            // Returns 0 even when the desktop binary could not be found; that case is only
            // reported.
            return 0;
        });

        command.Subcommands.Add(start);

        var stop = new Command("stop", "Stop the daemon (server process may still be running).");
        stop.Options.Add(homeDirOption);
        stop.SetAction(async (_, ct) => await ByeCommand.StopDaemonAsync(ct).ConfigureAwait(false));
        command.Subcommands.Add(stop);

        var status = new Command("status", "Print install folder + product manifest summary.");
        status.Options.Add(installDirOption);
        // status never fails when product.json is missing. It prints the install directory with
        // every other field null.
        status.SetAction((ParseResult parseResult, CancellationToken _) =>
        {
            var installDir = ResolveInstallDirectory(parseResult.GetValue(installDirOption));
            var manifest = ProductInstallManifestReader.TryReadFromDirectory(installDir);
            var resolvedHome = manifest is null
                ? null
                : ProductArtifactResolver.ResolveDefaultHomeDirectory(manifest.Home);

            var payload = new
            {
                installDirectory = installDir,
                productId = manifest?.Id,
                version = manifest?.Version,
                serverUrl = manifest?.Runtime.ServerUrl,
                suggestedHomeDirectory = resolvedHome,
            };

            Console.WriteLine(JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
            return Task.FromResult(0);
        });
        command.Subcommands.Add(status);

        return command;
    }

    /// <summary>
    /// Returns true only when the registrar reports success. It returns false when the manifest
    /// disallows autostart, the OS is unsupported, registration throws, or the registrar reports
    /// failure. The exception is macOS with startNow, where a reported failure throws, so the
    /// caller never falls back silently there.
    /// </summary>
    private static bool ConfigureDurableAutostart(
        string installDir,
        string dramenexBinary,
        ProductInstallManifest manifest,
        string homeDir,
        string serverUrl,
        bool startNow)
    {
        if (!manifest.PostInstall.ConfigureAutostart)
        {
            return false;
        }

        var registrar = DurableAutostartRegistrarFactory.ForCurrentOs();
        if (!registrar.IsSupported)
        {
            Console.WriteLine("Durable autostart is not supported on this OS.");
            return false;
        }

        DurableAutostartResult autostart;
        try
        {
            autostart = registrar.RegisterWithStartMode(
                installDir,
                dramenexBinary,
                manifest.DisplayName,
                homeDir,
                serverUrl,
                startNow);
        }
        catch (Exception ex)
        {
            // Exceptions from the registrar are logged and swallowed, so the caller continues with
            // a direct launch instead of failing.
            Console.WriteLine($"Durable autostart registration failed (non-fatal): {ex.Message}");
            return false;
        }

        if (!autostart.Success)
        {
            if (OperatingSystem.IsMacOS() && startNow)
            {
                throw new InvalidOperationException(
                    $"Cell LaunchAgent registration failed: {autostart.Message}");
            }

            Console.WriteLine(
                autostart.Detail is null
                    ? $"Durable autostart not registered (non-fatal): {autostart.Message}"
                    : $"Durable autostart not registered (non-fatal): {autostart.Message} {autostart.Detail}");
            return false;
        }
        Console.WriteLine(autostart.Message);
        return true;
    }

    /// <summary>
    /// Polls the URL with a 750 ms pause between probes until the deadline passes. A foreign
    /// listener throws at once instead of waiting out the timeout. With a 30 s timeout and
    /// fast-failing probes this gives at most about 40 attempts, and fewer when the probes
    /// themselves take time. The deadline is checked before each attempt, so the last probe can
    /// finish after it.
    /// </summary>
    private static async Task<bool> WaitForCellHealthAsync(
        string serverUrl,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + timeout;
        var timer = Stopwatch.StartNew();
        var attempts = 0;
        try
        {
            while (DateTimeOffset.UtcNow < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                attempts++;
                var health = await BundledProductStackStarter
                    .ProbeHealthyAsync(serverUrl, BundledProductStackStarter.DefaultProbeTimeout, cancellationToken)
                    .ConfigureAwait(false);
                if (health == CellHealthProbeResult.DramenexHealthy)
                {
                    Console.WriteLine(
                        $"[dramenex-stack-start] stage=cell-health outcome=healthy attempts={attempts} elapsedMs={timer.ElapsedMilliseconds}");
                    return true;
                }

                if (health == CellHealthProbeResult.Foreign)
                {
                    Console.WriteLine(
                        $"[dramenex-stack-start] stage=cell-health outcome=foreign-listener attempts={attempts} elapsedMs={timer.ElapsedMilliseconds}");
                    throw new InvalidOperationException(
                        $"Another process is listening on {serverUrl} and is not a Dramenex cell.");
                }

                await Task.Delay(TimeSpan.FromMilliseconds(750), cancellationToken).ConfigureAwait(false);
            }

            Console.WriteLine(
                $"[dramenex-stack-start] stage=cell-health outcome=timeout attempts={attempts} elapsedMs={timer.ElapsedMilliseconds}");
            return false;
        }
        catch (OperationCanceledException)
        {
            Console.WriteLine(
                $"[dramenex-stack-start] stage=cell-health outcome=cancelled attempts={attempts} elapsedMs={timer.ElapsedMilliseconds}");
            throw;
        }
    }

    /// <summary>
    /// Takes ownership of launchedCell and disposes it in every case. On a timeout it kills the
    /// process tree and returns false. On any exception, including a foreign listener or
    /// cancellation, it kills the tree and rethrows the original error. If the kill itself fails,
    /// both errors are wrapped in an AggregateException.
    /// </summary>
    private static async Task<bool> WaitForLaunchedCellHealthAsync(
        Process launchedCell,
        string serverUrl,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(launchedCell);
        var cleanupAttempted = false;

        try
        {
            Console.WriteLine($"[dramenex-stack-start] stage=cell-process-launched pid={launchedCell.Id}");
            var healthy = await WaitForCellHealthAsync(serverUrl, timeout, cancellationToken)
                .ConfigureAwait(false);
            if (!healthy)
            {
                // The flag is set before the cleanup call, so if cleanup throws here the catch
                // block does not try it a second time and rethrows the cleanup failure.
                cleanupAttempted = true;
                await StopLaunchedCellOnStartupFailureAsync(launchedCell).ConfigureAwait(false);
            }
            return healthy;
        }
        catch (Exception startupFailure)
        {
            if (!cleanupAttempted)
            {
                try
                {
                    cleanupAttempted = true;
                    await StopLaunchedCellOnStartupFailureAsync(launchedCell).ConfigureAwait(false);
                }
                catch (Exception cleanupFailure)
                {
                    throw new AggregateException(
                        "Dramenex cell startup failed and the exact newly launched process tree could not be confirmed stopped.",
                        startupFailure,
                        cleanupFailure);
                }
            }
            throw;
        }
        finally
        {
            launchedCell.Dispose();
        }
    }

    /// <summary>
    /// Kills the whole process tree of a still-running process, then waits up to 10 s for it to
    /// exit and throws if it has not. It logs "stopped" or "already-exited" on success. Any failure
    /// is logged with its exception type and rethrown.
    /// </summary>
    internal static async Task StopLaunchedCellOnStartupFailureAsync(Process launchedCell)
    {
        ArgumentNullException.ThrowIfNull(launchedCell);
        var timer = Stopwatch.StartNew();
        var wasRunning = false;

        try
        {
            wasRunning = !launchedCell.HasExited;
            if (wasRunning)
            {
                try
                {
                    launchedCell.Kill(entireProcessTree: true);
                }
                catch (InvalidOperationException) when (launchedCell.HasExited)
                {
                    wasRunning = false;
                }
            }

            using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await launchedCell.WaitForExitAsync(cleanupTimeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!launchedCell.HasExited)
            {
                throw new InvalidOperationException(
                    "The exact newly launched Dramenex cell process did not exit after its bounded startup cleanup.");
            }

            if (!launchedCell.HasExited)
            {
                throw new InvalidOperationException(
                    "The exact newly launched Dramenex cell process did not exit after its bounded startup cleanup.");
            }

            var outcome = wasRunning ? "stopped" : "already-exited";
            Console.WriteLine(
                $"[dramenex-stack-start] stage=cell-cleanup outcome={outcome} pid={launchedCell.Id} elapsedMs={timer.ElapsedMilliseconds}");
        }
        catch (Exception ex)
        {
            Console.WriteLine(
                $"[dramenex-stack-start] stage=cell-cleanup outcome=failed exceptionType={ex.GetType().Name} elapsedMs={timer.ElapsedMilliseconds}");
            throw;
        }
    }

    /// <summary>
    /// An explicit path is made absolute. Otherwise the install root is resolved from the
    /// environment, starting at the app's base directory.
    /// </summary>
    private static string ResolveInstallDirectory(string? overridePath)
    {
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.GetFullPath(overridePath);
        }

        return ProductRuntimePaths.ResolveInstallRootFromEnvironment(AppContext.BaseDirectory);
    }

    /// <summary>
    /// Uses the canonical product artifact only through its matched signed backend candidate.
    /// </summary>
    internal static string ResolveDramenexExecutable(
        string installDir,
        ProductInstallManifest manifest,
        string? verifiedBackendPath)
    {
        // The product binary must be a regular file even when another path is chosen. A chosen
        // path is returned only when its SHA-256 equals the product binary's and the manifest
        // declares a required bundled "dramenex" executable.
        var defaultBinary = Path.GetFullPath(Path.Combine(
            installDir,
            ProductArtifactResolver.ResolveBinaryFileName("dramenex")));
        // The product binary is checked first, so a missing or linked product binary fails even
        // when no other path is chosen.
        RequireRegularFile(defaultBinary, "product install dramenex artifact");

        if (string.IsNullOrWhiteSpace(verifiedBackendPath))
        {
            return defaultBinary;
        }

        var candidate = Path.GetFullPath(verifiedBackendPath);
        RequireRegularFile(candidate, "selected signed backend executable");
        // Both files are fully hashed before the manifest is checked. A byte mismatch therefore
        // reports the hash error even when the manifest also lacks the artifact.
        var candidateHash = HashFile(candidate);
        var productHash = HashFile(defaultBinary);
        // Both arrays are 32-byte SHA-256 digests, so FixedTimeEquals compares equal-length
        // buffers.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(candidateHash, productHash))
        {
            throw new InvalidDataException(
                "selected signed backend executable differs from the canonical product install artifact");
        }

        var declaresDramenex = manifest.Artifacts.Any(artifact =>
            string.Equals(artifact.Id, "dramenex", StringComparison.Ordinal)
            && artifact.Kind == ProductArtifactKind.Binary
            && artifact.Required);
        if (!declaresDramenex)
        {
            throw new InvalidDataException("product manifest does not declare the required dramenex artifact");
        }

        return candidate;
    }

    /// <summary>
    /// Rejects anything that is missing, that carries the ReparsePoint attribute, or that has a
    /// link target. File.Exists returns false for directories, so a directory also fails.
    /// </summary>
    private static void RequireRegularFile(string path, string label)
    {
        if (!File.Exists(path)
            || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0
            || new FileInfo(path).LinkTarget is not null)
        {
            throw new InvalidDataException($"{label} is missing or is not a regular file: {path}");
        }
    }

    /// <summary>
    /// The file is streamed into SHA-256 instead of being read into memory first.
    /// </summary>
    private static byte[] HashFile(string path)
    {
        using var stream = File.OpenRead(path);
        return System.Security.Cryptography.SHA256.HashData(stream);
    }

    private static ProductRuntimeManifest ResolveRuntime(
        ProductRuntimeManifest runtime,
        string? serverUrlOverride,
        int serverPortOverride)
    {
        var envUrl = Environment.GetEnvironmentVariable("DRAMENEX_PRODUCT_SERVER_URL");
        var serverUrl = FirstNonBlank(serverUrlOverride, envUrl);

        if (string.IsNullOrWhiteSpace(serverUrl) && serverPortOverride > 0)
        {
            serverUrl = $"http://127.0.0.1:{serverPortOverride}";
        }

        serverUrl = string.IsNullOrWhiteSpace(serverUrl)
            ? runtime.ServerUrl
            : serverUrl!.Trim().TrimEnd('/');

        var port = serverPortOverride > 0
            ? serverPortOverride
            : TryExtractPort(serverUrl, runtime.ServerPort);

        // "with" copies the manifest record and keeps every field except the two replaced.
        return runtime with
        {
            ServerUrl = serverUrl,
            ServerPort = port,
        };
    }

    /// <summary>
    /// Returns the first non-blank value exactly as given, without trimming, or null when all are
    /// blank.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return null;
    }

    private static int TryExtractPort(string serverUrl, int fallback)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri))
        {
            return fallback;
        }

        return uri.IsDefaultPort ? fallback : uri.Port;
    }

    /// <summary>
    /// The fixed names are tried first, in order. After that, the first top-level file whose name
    /// contains "Dramenex Code" or "dramenex-code" (ignoring case) is returned; which file comes
    /// first depends on the file-system enumeration order. Returns null when nothing matches.
    /// </summary>
    private static string? ResolveDesktopExecutable(string installDir)
    {
        var candidates = new[]
        {
            "Dramenex Code.exe",
            "dramenex-code.exe",
            "Dramenex Code",
            "dramenex-code",
        };

        foreach (var candidate in candidates)
        {
            var path = Path.Combine(installDir, candidate);
            if (File.Exists(path))
            {
                return path;
            }
        }

        return Directory.EnumerateFiles(installDir, "*", SearchOption.TopDirectoryOnly)
            .FirstOrDefault(path =>
                Path.GetFileName(path).Contains("Dramenex Code", StringComparison.OrdinalIgnoreCase)
                || Path.GetFileName(path).Contains("dramenex-code", StringComparison.OrdinalIgnoreCase));
    }

    private static Process? LaunchBinary(
        string executablePath,
        string? arguments,
        string? workingDirectory,
        IReadOnlyDictionary<string, string>? environment = null)
    {
        // ProcessStartInfo.Environment can only be applied with UseShellExecute false, so a
        // non-empty map forces a direct launch. With no map, shell execute is used. Process.Start
        // can return null, which the cell launch sites turn into an exception.
        var useShellExecute = environment is null || environment.Count == 0;
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            Arguments = arguments ?? string.Empty,
            WorkingDirectory = workingDirectory,
            UseShellExecute = useShellExecute,
        };

        if (!useShellExecute && environment is not null)
        {
            foreach (var pair in environment)
            {
                startInfo.Environment[pair.Key] = pair.Value;
            }
        }

        return Process.Start(startInfo);
    }

    private static bool TryAddAcceptanceProviderTraceEnvironment(
        IDictionary<string, string> cellEnvironment)
    {
        // Returns false and leaves the map untouched unless DRAMENEX_ACCEPTANCE_CELL is exactly
        // "1". Otherwise both paths must be fully qualified, and the output root must exist and
        // have an "outputs" segment. The trace must be a not-yet-existing file with the fixed name
        // directly inside that root, for example root /run/a/outputs with trace
        // /run/a/outputs/native-session-controls-provider-wire.ndjson.
        if (!string.Equals(
                Environment.GetEnvironmentVariable("DRAMENEX_ACCEPTANCE_CELL"),
                "1",
                StringComparison.Ordinal))
        {
            return false;
        }

        var outputRootValue = Environment.GetEnvironmentVariable("DRAMENEX_ACCEPTANCE_OUTPUT_ROOT");
        var traceValue = Environment.GetEnvironmentVariable(
            "DRAMENEX_ACCEPTANCE_PROVIDER_WIRE_TRACE_PATH");
        if (string.IsNullOrWhiteSpace(outputRootValue)
            || string.IsNullOrWhiteSpace(traceValue)
            || !Path.IsPathFullyQualified(outputRootValue)
            || !Path.IsPathFullyQualified(traceValue))
        {
            throw new InvalidOperationException(
                "Acceptance provider wire trace configuration is invalid.");
        }

        string outputRoot;
        string trace;
        try
        {
            // Trimming the trailing separator makes the later parent comparison work:
            // "/run/a/outputs/" becomes "/run/a/outputs", which matches Path.GetDirectoryName of
            // the trace path.
            outputRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(outputRootValue));
            trace = Path.GetFullPath(traceValue);
        }
        catch
        {
            throw new InvalidOperationException(
                "Acceptance provider wire trace configuration is invalid.");
        }

        // "outputs" must be a whole path component. For example, "/run/outputs-old" has no such
        // component and is rejected.
        var outputRootComponents = outputRoot.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries);
        // The parent-directory comparison ignores case, while the file name must match exactly. An
        // existing trace file fails the check, so every run needs a new file.
        if (!outputRootComponents.Contains("outputs", StringComparer.OrdinalIgnoreCase)
            || !Directory.Exists(outputRoot)
            || !string.Equals(
                Path.GetDirectoryName(trace),
                outputRoot,
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetFileName(trace),
                "native-session-controls-provider-wire.ndjson",
                StringComparison.Ordinal)
            || File.Exists(trace))
        {
            throw new InvalidOperationException(
                "Acceptance provider wire trace path must be a new designated file under its isolated outputs directory.");
        }

        // The normalised full paths, not the raw environment values, are passed to the cell.
        cellEnvironment["DRAMENEX_ACCEPTANCE_CELL"] = "1";
        cellEnvironment["DRAMENEX_ACCEPTANCE_OUTPUT_ROOT"] = outputRoot;
        cellEnvironment["DRAMENEX_ACCEPTANCE_PROVIDER_WIRE_TRACE_PATH"] = trace;
        return true;
    }
}
