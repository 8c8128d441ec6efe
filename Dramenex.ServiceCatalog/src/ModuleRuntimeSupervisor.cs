using System.Diagnostics;
using Dramenex.Extensions.Broker;

namespace Dramenex.ServiceCatalog;

/// <summary>
/// Starts, stops and reports the local runtime of an installed module. Process runtimes run as a
/// child process whose output goes to &lt;install&gt;/logs/runtime.log; wasm-component runtimes run
/// in the extension host through the wasm component host. The process id and start time are kept
/// in the install state, so a later supervisor (one is made per request) finds the same process.
/// </summary>
public sealed class ModuleRuntimeSupervisor(
    string modulesRoot,
    ModuleLifecycleManager lifecycleManager,
    IExtensionCapabilityBroker? capabilityBroker = null,
    IWasmComponentHost? wasmComponentHost = null)
{
    /// <summary>
    /// Bounds the wait for exit after the kill. The caller's token can still end the wait sooner.
    /// </summary>
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(10);
    private const int LogTailLines = 200;

    public string ModulesRoot { get; } = modulesRoot;

    public async Task<ModuleRuntimeOperationResult> StartAsync(
        string moduleId, string? version = null, CancellationToken ct = default)
    {
        var details = await lifecycleManager.GetDetailsAsync(moduleId, version, ct).ConfigureAwait(false);
        if (details is null) return Failed(moduleId, version, "module_not_installed", null);
        var state = details.State;
        // IsAlive also compares start times, so a reused process id is not taken for a running
        // module.
        if (IsAlive(state.RuntimeState))
            return Result(details, ModuleRuntimeStatuses.Running, "The module is already running.", []);
        // The plan uses the installed state's version, which is what a null version argument
        // resolves to.
        var plan = await lifecycleManager.CreateStartPlanAsync(moduleId, state.Version, ct).ConfigureAwait(false);
        if (!plan.CanStart) return Result(details, ModuleRuntimeStatuses.Failed, plan.FriendlyStatus, plan.Errors);
        var runtime = ModuleRuntimeKinds.ParseKind(plan.Runtime);
        // These kinds have nothing to start locally. They are reported as NotStarted, not as a
        // failure.
        if (ModuleRuntimeKinds.IsRuntimeFree(runtime) || runtime == ModuleRuntimeKinds.SandboxedWeb)
            return Result(details, ModuleRuntimeStatuses.NotStarted, "This package has no local process runtime.", []);
        if (ModuleRuntimeKinds.IsWasmComponent(runtime))
            return await StartWasmAsync(details, ct).ConfigureAwait(false);

        var logPath = LogPath(details);
        // The log directory must exist before the append stream below is opened.
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // Output redirection and ArgumentList both require UseShellExecute to be false.
        var startInfo = new ProcessStartInfo(plan.Command)
        {
            WorkingDirectory = plan.WorkingDirectory,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // Each argument goes in separately, so no quoting of a single command line is needed.
        foreach (var argument in plan.Args) startInfo.ArgumentList.Add(argument);
        // The policy clears the environment to its allowlist first; the injector then adds the
        // module's configuration, secrets and port.
        ModuleRuntimeEnvironmentPolicy.Apply(startInfo);
        await ModuleRuntimeEnvironmentInjector.ApplyAsync(
            startInfo, details.InstallDirectory, plan, plan.RequiredPermissions, state.Config, ct).ConfigureAwait(false);
        Process process;
        try
        {
            // Process.Start can return null. Turning that into an exception sends it through the
            // same failure path below.
            process = Process.Start(startInfo) ?? throw new InvalidOperationException("process_not_started");
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The failure is recorded with the process id and start time cleared, so no stale
            // process is tracked.
            var failed = await SaveAsync(details, state.RuntimeState with
            {
                Status = ModuleRuntimeStatuses.Failed, ProcessId = null, ProcessStartTimeUtcTicks = null,
                LogPath = logPath, Message = ex.Message
            }, ct).ConfigureAwait(false);
            return Result(failed, ModuleRuntimeStatuses.Failed, ex.Message, ["runtime_start_failed"]);
        }
        // Append keeps the output of earlier runs. FileShare.ReadWrite lets GetLogsAsync read the
        // file while it is being written.
        var log = new StreamWriter(new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
        process.OutputDataReceived += (_, line) => Write(log, line.Data);
        process.ErrorDataReceived += (_, line) => Write(log, line.Data);
        // Without this, Exited is never raised and the writer and process are never disposed.
        process.EnableRaisingEvents = true;
        // The lock is the same one Write takes, so a line is never half written when the writer is
        // disposed.
        process.Exited += (_, _) => { lock (log) log.Dispose(); process.Dispose(); };
        // Reading starts only after the handlers are attached, so no early output is lost.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // The start time is stored with the id, so IsAlive can later tell this process from a
        // reused id.
        var saved = await SaveAsync(details, state.RuntimeState with
        {
            Status = ModuleRuntimeStatuses.Running,
            ProcessId = process.Id,
            ProcessStartTimeUtcTicks = process.StartTime.ToUniversalTime().Ticks,
            LogPath = logPath,
            Message = "Started " + plan.CommandLine
        }, ct).ConfigureAwait(false);
        return Result(saved, ModuleRuntimeStatuses.Running, "The module was started.", []);
    }

    public async Task<ModuleRuntimeOperationResult> StopAsync(
        string moduleId, string? version = null, CancellationToken ct = default)
    {
        var details = await lifecycleManager.GetDetailsAsync(moduleId, version, ct).ConfigureAwait(false);
        if (details is null) return Failed(moduleId, version, "module_not_installed", null);
        var state = details.State;
        var runtime = state.RuntimeState;
        // When a wasm host is present and any component is wasm, the components' sessions are
        // stopped instead of a single process.
        if (wasmComponentHost is not null &&
            state.Components.Any(component => ModuleRuntimeKinds.IsWasmComponent(ModuleRuntimeKinds.ParseKind(component.Runtime))))
        {
            foreach (var component in state.Components.Where(component => component.RuntimeState.ProcessId is not null))
            {
                await wasmComponentHost.StopAsync(new WasmComponentSession(
                    state.ModuleId, state.PackageDigest, component.ComponentId,
                    component.RuntimeState.ProcessId, component.RuntimeState.ProcessStartTimeUtcTicks,
                    component.RuntimeState.LogPath), ct).ConfigureAwait(false);
            }
        }
        else if (runtime.ProcessId is { } processId && IsAlive(runtime))
        {
            try
            {
                using var process = Process.GetProcessById(processId);
                // entireProcessTree also kills child processes the module spawned.
                process.Kill(entireProcessTree: true);
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeout.CancelAfter(StopTimeout);
                await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or OperationCanceledException or System.ComponentModel.Win32Exception)
            {
                // Still alive: nothing is written, so the recorded process stays known.
                if (IsAlive(runtime))
                    return Result(details, runtime.Status, "The module process could not be stopped.", ["runtime_stop_failed"]);
            }
        }
        // A fresh state drops the process id and start time but keeps LogPath, so GetLogsAsync
        // still finds the last log.
        var stopped = new ModuleRuntimeState
        {
            Status = ModuleRuntimeStatuses.Stopped, LogPath = runtime.LogPath, Message = "Stopped."
        };
        var saved = await SaveAsync(details, stopped, ct, clearComponents: true).ConfigureAwait(false);
        return Result(saved, ModuleRuntimeStatuses.Stopped, "The module was stopped.", []);
    }

    public async Task<ModuleRuntimeOperationResult> RestartAsync(
        string moduleId, string? version = null, CancellationToken ct = default)
    {
        var stop = await StopAsync(moduleId, version, ct).ConfigureAwait(false);
        // Start runs only after a successful stop. Otherwise the stop result is returned
        // unchanged.
        return stop.Succeeded ? await StartAsync(moduleId, version, ct).ConfigureAwait(false) : stop;
    }

    /// <summary>The last lines of the runtime log, in Message.</summary>
    public async Task<ModuleRuntimeOperationResult> GetLogsAsync(
        string moduleId, string? version = null, CancellationToken ct = default)
    {
        var details = await lifecycleManager.GetDetailsAsync(moduleId, version, ct).ConfigureAwait(false);
        if (details is null) return Failed(moduleId, version, "module_not_installed", null);
        // When no log path was recorded, the default location under the install directory is used.
        var logPath = details.State.RuntimeState.LogPath ?? LogPath(details);
        if (!File.Exists(logPath)) return Result(details, Status(details.State.RuntimeState), "", []);
        string[] lines;
        using (var reader = new StreamReader(new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            lines = (await reader.ReadToEndAsync(ct).ConfigureAwait(false)).Split('\n');
        // Example: 250 split pieces are reduced to Skip(50), keeping the last 200. A trailing
        // newline leaves an empty last piece that counts toward the 200.
        var tail = string.Join('\n', lines.Skip(Math.Max(0, lines.Length - LogTailLines)));
        return Result(details, Status(details.State.RuntimeState), tail, []);
    }

    private async Task<ModuleRuntimeOperationResult> StartWasmAsync(ModuleInstallDetails details, CancellationToken ct)
    {
        if (wasmComponentHost is null)
            return Result(details, ModuleRuntimeStatuses.Failed, "No wasm-component host is available.", ["wasm_host_unavailable"]);
        var state = details.State;
        var components = new List<ModuleComponentInstallState>();
        WasmComponentSession? first = null;
        foreach (var component in state.Components)
        {
            // Disabled components, non-wasm components and components without an artifact are kept
            // unchanged.
            if (!component.Enabled || !ModuleRuntimeKinds.IsWasmComponent(ModuleRuntimeKinds.ParseKind(component.Runtime)) ||
                string.IsNullOrWhiteSpace(component.ArtifactRelativePath))
            {
                components.Add(component);
                continue;
            }
            WasmComponentSession session;
            try
            {
                // Each module gets its own cache under <ModulesRoot>/.wasm-cache/<moduleId>.
                session = await wasmComponentHost.StartAsync(new WasmComponentStartRequest(
                    state.ModuleId, state.Version, state.PackageDigest, component.ComponentId,
                    Path.GetFullPath(Path.Combine(details.InstallDirectory, component.ArtifactRelativePath)),
                    component.Digest,
                    Path.Combine(ModulesRoot, ".wasm-cache", state.ModuleId),
                    component.World, capabilityBroker), ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is InvalidOperationException or IOException)
            {
                return Result(details, ModuleRuntimeStatuses.Failed, ex.Message, ["runtime_start_failed"]);
            }
            // The module-level process id and start time come from the first started component.
            // They stay null if none was started.
            first ??= session;
            components.Add(component with
            {
                RuntimeState = component.RuntimeState with
                {
                    Status = ModuleRuntimeStatuses.Running, ProcessId = session.ProcessId,
                    ProcessStartTimeUtcTicks = session.StartTimeUtcTicks, LogPath = session.Endpoint
                }
            });
        }
        var updated = state with
        {
            Components = components,
            RuntimeState = state.RuntimeState with
            {
                Status = ModuleRuntimeStatuses.Running, ProcessId = first?.ProcessId,
                ProcessStartTimeUtcTicks = first?.StartTimeUtcTicks, Message = "Started in the extension host."
            }
        };
        // The state is written here directly rather than through SaveAsync because Components
        // changes too.
        await ModuleInstallStateFile.WriteAsync(details.StatePath, updated, ct).ConfigureAwait(false);
        var saved = details with { State = updated };
        return Result(saved, ModuleRuntimeStatuses.Running, "The module was started.", []);
    }

    private static async Task<ModuleInstallDetails> SaveAsync(
        ModuleInstallDetails details, ModuleRuntimeState runtime, CancellationToken ct, bool clearComponents = false)
    {
        // With clearComponents, every component is marked Stopped and its process id and start
        // time are cleared.
        var updated = details.State with
        {
            RuntimeState = runtime,
            Components = clearComponents
                ? details.State.Components.Select(component => component with
                {
                    RuntimeState = component.RuntimeState with
                    {
                        Status = ModuleRuntimeStatuses.Stopped, ProcessId = null, ProcessStartTimeUtcTicks = null
                    }
                }).ToArray()
                : details.State.Components
        };
        await ModuleInstallStateFile.WriteAsync(details.StatePath, updated, ct).ConfigureAwait(false);
        return details with { State = updated };
    }

    /// <summary>A recorded process counts only while its id still names the process started then.</summary>
    private static bool IsAlive(ModuleRuntimeState runtime)
    {
        if (runtime.ProcessId is not { } processId) return false;
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited &&
                   (runtime.ProcessStartTimeUtcTicks is not { } ticks || process.StartTime.ToUniversalTime().Ticks == ticks);
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // GetProcessById throws ArgumentException when no process has that id.
            return false;
        }
    }

    private static string Status(ModuleRuntimeState runtime) =>
        runtime.ProcessId is null || IsAlive(runtime) ? runtime.Status : ModuleRuntimeStatuses.Stopped;

    private static string LogPath(ModuleInstallDetails details) =>
        Path.Combine(details.InstallDirectory, "logs", "runtime.log");

    private static void Write(StreamWriter log, string? line)
    {
        // Data is null once the stream has ended.
        if (line is null) return;
        lock (log)
        {
            try { log.WriteLine(line); }
            catch (ObjectDisposedException) { }
        }
    }

    private static ModuleRuntimeOperationResult Result(
        ModuleInstallDetails details, string status, string message, IReadOnlyList<string> errors) =>
        new(details.State.ModuleId, details.State.Version, status, message, details.State.RuntimeState.ProcessId,
            details.State.RuntimeState.LogPath ?? LogPath(details), details.StatePath, details.InstallDirectory, errors);

    private ModuleRuntimeOperationResult Failed(string moduleId, string? version, string error, string? message) =>
        new(moduleId, version ?? "", ModuleRuntimeStatuses.Failed, message ?? "The module is not installed.", null,
            "", "", Path.Combine(ModulesRoot, moduleId), [error]);
}
