/*
 * Reconciles the execution environments the server wants on this machine and serves requests
 * against them. A reconcile pass fetches the desired rows, adopts leftover sandbox storage the
 * server does not list yet, reports host and sandbox state back, and starts a background operation
 * for sandboxes in transitional states. It records each result in a shared in-memory map that the
 * RPC entry points read through RequireRunnable. A separate drain pass pulls queued daemon-control
 * requests from the server and either forwards them to the local loopback API or hands them to an
 * in-process dispatcher. Event sinks, the git authority, the loopback API and the dispatcher must
 * be configured before the calls that depend on them.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Rpc;
using Dramenex.Daemon.Transport;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Dramenex.Daemon.Sessions.Isolation;

/// <summary>
/// Event-driven daemon reconciler for account-owned execution environments.
/// Normal worker operations never attach to or execute a workspace in the
/// server host; they only report validated daemon-local state.
/// </summary>
public sealed class ManagedExecutionEnvironmentService : BackgroundService
{
    private readonly System.Net.Http.IHttpClientFactory _httpFactory;
    private readonly IOptions<DramenexOptions> _options;
    private readonly DramenexPaths _paths;
    private readonly DaemonBackgroundTaskJournal _tasks;
    private readonly WindowsSandboxSetupService _windowsSetup;
    private readonly LinuxSandboxSetupService _linuxSetup;
    private readonly ISessionIsolationProvider _isolation;
    private readonly MachineControlEventBus _controlEvents;
    private readonly ILogger<ManagedExecutionEnvironmentService> _logger;
    private readonly string _root;
    /// <summary>
    /// Last mapped view of every environment id seen in reconciliation, including unhealthy ones.
    /// Reconcile passes and background operations write it, RPC entry points read it, and
    /// ReleaseEnvironmentResources removes entries the server stops listing.
    /// </summary>
    private readonly ConcurrentDictionary<string, ManagedExecutionEnvironment> _known = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids with a provisioning, stop, destroy or startup-recovery task currently running.
    /// ReconcileAsync adds the id with TryAdd before starting a task, and each task removes it in
    /// its finally block, so one id never has two such tasks at once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Unix-millisecond time of the last "running" report sent for each host environment, used to
    /// throttle those reports to one per 30 seconds.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _hostReportedAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids whose session reconcile call has been sent. An entry is removed when that call fails, so
    /// the next pass retries it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _sessionsReconciled = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids for which a failed sandbox has already been given its single startup recovery attempt.
    /// ReleaseEnvironmentResources clears the entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _startupRecoveryAttempted = new(StringComparer.Ordinal);
    /// <summary>
    /// RPC handler sets keyed by environment id, a newline and the canonical workspace root. Each
    /// value owns a disposable lifetime that must be disposed when the entry is removed.
    /// </summary>
    private readonly ConcurrentDictionary<string, EnvironmentRpcHandlers> _rpcManagers = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises reconcile passes. An event that arrives during a pass waits for the gate instead
    /// of running a second pass in parallel.
    /// </summary>
    private readonly SemaphoreSlim _reconcileGate = new(1, 1);
    /// <summary>
    /// Serialises daemon-control drains in the same way, so queued requests are pulled by one loop
    /// at a time.
    /// </summary>
    private readonly SemaphoreSlim _remoteControlGate = new(1, 1);
    /// <summary>
    /// Zero until ConfigureLoopbackApi runs. While it is zero, a drain returns without contacting
    /// the server.
    /// </summary>
    private int _loopbackPort;
    private string? _loopbackBearerToken;
    private Action<FileSystemChangeEvent>? _fileSystemEventSink;
    private Action<PtyEvent>? _ptyEventSink;
    private GitOperationAuthority? _gitOperationAuthority;
    /// <summary>
    /// Set at most once, through ConfigureServerOnlyControlDispatcher. It is read with
    /// Volatile.Read when a server-only control request arrives.
    /// </summary>
    private Func<string, string, string, string, JsonElement, CancellationToken, Task<ServerOnlyControlDispatchResult>>? _serverOnlyControlDispatcher;
    private const string SandboxOwnershipMarkerFileName = ".dramenex-sandbox-owner.json";
    /// <summary>
    /// Caps the compressed zip size, before base64 encoding, on both export and import.
    /// </summary>
    private const long MaxProjectTransferBytes = 5L * 1024 * 1024;
    private const int MaxProjectArchiveEntries = 20000;
    /// <summary>
    /// Caps the sum of the uncompressed lengths that archive entries declare on import.
    /// </summary>
    private const long MaxProjectExtractedBytes = 256L * 1024 * 1024;

    /// <summary>Configures the account-owned native proof handler before the daemon transport starts.</summary>
    internal void ConfigureServerOnlyControlDispatcher(Func<string, string, string, string, JsonElement, CancellationToken, Task<ServerOnlyControlDispatchResult>> dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        // CompareExchange stores the dispatcher only when the field is still null, so a later call
        // throws and cannot replace the dispatcher already in use.
        if (Interlocked.CompareExchange(ref _serverOnlyControlDispatcher, dispatcher, null) is not null)
            throw new InvalidOperationException("server_only_control_dispatcher_already_configured");
    }

    /// <summary>
    /// Constructs the daemon's managed execution environment reconciler. When the
    /// selected sandbox runtime is the Windows WSL2 Podman backend, environment
    /// storage lives under its host-visible storage root; otherwise it lives
    /// under the daemon home.
    /// </summary>
    public ManagedExecutionEnvironmentService(
        System.Net.Http.IHttpClientFactory httpFactory,
        IOptions<DramenexOptions> options,
        DramenexPaths paths,
        DaemonBackgroundTaskJournal tasks,
        WindowsSandboxSetupService windowsSetup,
        LinuxSandboxSetupService linuxSetup,
        ISessionIsolationProvider isolation,
        MachineControlEventBus controlEvents,
        ILogger<ManagedExecutionEnvironmentService> logger)
    {
        _httpFactory = httpFactory;
        _options = options;
        _paths = paths;
        _tasks = tasks;
        _windowsSetup = windowsSetup;
        _linuxSetup = linuxSetup;
        _isolation = isolation;
        _controlEvents = controlEvents;
        _logger = logger;
        // The daemon owns the environment filesystem layout; the selected sandbox
        // runtime decides where that storage is visible on the host.
        ISessionIsolationRuntime isolationRuntime = OsSessionIsolationProvider.SelectSandboxRuntime();
        // With the WSL2 Podman runtime, environment storage must sit where that runtime can see it
        // from the host. Every other runtime uses an "execution-environments" folder under the
        // daemon home. DestroyRoot and recovery scanning both rely on this root.
        _root = isolationRuntime is Wsl2PodmanSandboxRuntime podman
            ? Path.GetFullPath(podman.HostVisibleEnvironmentStorageRoot)
            : Path.GetFullPath(Path.Combine(paths.HomeDir, "execution-environments"));
    }
    /// <summary>
    /// Returns whatever was last reconciled, even if it is stopped or unhealthy. Callers that will
    /// run work should use RequireRunnable.
    /// </summary>
    public bool TryGet(string executionEnvironmentId, out ManagedExecutionEnvironment environment)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executionEnvironmentId);
        return _known.TryGetValue(executionEnvironmentId, out environment!);
    }
    /// <summary>
    /// Takes a point-in-time copy of the map, keeps only host rows, sorts them by id with ordinal
    /// comparison and returns a new record instance for each one through "with { }".
    /// </summary>
    public IReadOnlyList<ManagedExecutionEnvironment> GetRegisteredHostEnvironments() =>
        Array.AsReadOnly(_known.ToArray()
            .Select(pair => pair.Value)
            .Where(environment => string.Equals(environment.Kind, "host", StringComparison.Ordinal))
            .OrderBy(environment => environment.Id, StringComparer.Ordinal)
            .Select(environment => environment with { })
            .ToArray());
    /// <summary>
    /// Requires both "running" and "healthy". A sandbox the server calls running stays marked
    /// unhealthy here until its container is verified, so it is refused during that window.
    /// </summary>
    public ManagedExecutionEnvironment RequireRunnable(string executionEnvironmentId)
    {
        if (!_known.TryGetValue(executionEnvironmentId, out var value)) throw new InvalidOperationException("execution_environment_not_reconciled");
        if (!string.Equals(value.LifecycleState, "running", StringComparison.Ordinal) ||
            !string.Equals(value.HealthStatus, "healthy", StringComparison.Ordinal))
            throw new InvalidOperationException("execution_environment_not_running");
        return value;
    }

    /// <summary>Returns the environment-owned filesystem root for a validated server path.</summary>
    public string RequireWorkspaceRoot(string executionEnvironmentId, string workspaceRoot)
    {
        // A sandbox workspace must sit under that environment's WorkspacesRoot, and a host
        // workspace may be any full path. For example, with WorkspacesRoot /s/env_x/workspaces,
        // /s/env_x/workspaces/app passes but /s/env_x/cache resolves to "../cache" and is refused.
        var environment = RequireRunnable(executionEnvironmentId);
        if (string.IsNullOrWhiteSpace(workspaceRoot)) throw new InvalidOperationException("workspace_root_required");
        var full = Path.GetFullPath(workspaceRoot);
        if (environment.Kind == "sandbox") EnsureContainedPath(environment.WorkspacesRoot, full);
        else if (environment.Kind != "host") throw new InvalidOperationException("unsupported_execution_environment_kind");
        return full;
    }

    /// <summary>
    /// Materialise the environment-owned directory for a selected workspace
    /// without invoking a user command. New appliance-managed sandbox projects
    /// are created lazily (after their environment is validated), so the
    /// execution trust boundary owns directory creation while the server never
    /// touches the workspace itself. Only the managed host or sandbox trees are
    /// accepted; any other kind and any path outside the environment is
    /// refused. Returns the canonical, containment-checked full path.
    /// </summary>
    internal static string EnsureWorkspaceDirectory(ManagedExecutionEnvironment environment, string workspaceRoot)
    {
        // Does not check that the environment is runnable; HandleRpcAsync calls RequireRunnable
        // before it gets here. CreateDirectory does nothing when the directory already exists, so
        // repeated ensure calls succeed.
        if (string.IsNullOrWhiteSpace(workspaceRoot)) throw new InvalidOperationException("workspace_root_required");
        var full = Path.GetFullPath(workspaceRoot);
        if (environment.Kind == "sandbox")
            EnsureContainedPath(environment.WorkspacesRoot, full);
        else if (environment.Kind != "host")
            throw new InvalidOperationException("unsupported_execution_environment_kind");
        Directory.CreateDirectory(full);
        return full;
    }

    /// <summary>
    /// Handlers created later wrap these sinks in lambdas that read the fields each time an event
    /// fires, so replacing a sink also affects handler sets created earlier.
    /// </summary>
    public void ConfigureEventSinks(Action<FileSystemChangeEvent> fileSystemEventSink, Action<PtyEvent> ptyEventSink)
    {
        _fileSystemEventSink = fileSystemEventSink ?? throw new ArgumentNullException(nameof(fileSystemEventSink));
        _ptyEventSink = ptyEventSink ?? throw new ArgumentNullException(nameof(ptyEventSink));
    }

    /// <summary>
    /// The authority is captured when a handler set is first created for a key, so handler sets
    /// created before this call keep no git authority.
    /// </summary>
    public void ConfigureGitOperationAuthority(GitOperationAuthority authority)
    {
        _gitOperationAuthority = authority ?? throw new ArgumentNullException(nameof(authority));
    }

    /// <summary>
    /// Writes the token before the port, using a volatile write for the port. A drain that reads a
    /// non-zero port through Volatile.Read therefore also sees the token.
    /// </summary>
    public void ConfigureLoopbackApi(int port, string bearerToken)
    {
        if (port <= 0 || port > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        ArgumentException.ThrowIfNullOrWhiteSpace(bearerToken);
        _loopbackBearerToken = bearerToken;
        Volatile.Write(ref _loopbackPort, port);
    }

    /// <summary>
    /// Routes a request in this order: filesystem roots, then project materialise and export, which
    /// need no workspace root, then workspace.ensure, and finally every other method through a
    /// per-workspace handler set. Every path first requires a runnable environment.
    /// </summary>
    public Task<JsonElement> HandleRpcAsync(
        string executionEnvironmentId,
        string workspaceRoot,
        string method,
        JsonElement parameters,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(method);
        var environment = RequireRunnable(executionEnvironmentId);

        if (string.Equals(method, "filesystem.roots", StringComparison.Ordinal))
        {
            if (environment.Kind != "host") throw new InvalidOperationException("host_environment_required");
            // Selectable filesystem roots. A non-Windows host has the single
            // POSIX root "/"; Windows exposes every present drive. Scoped to the
            // host trust boundary only — a sandbox environment reports no
            // arbitrary host disk roots.
            var roots = OperatingSystem.IsWindows()
                ? Directory.GetLogicalDrives()
                : new[] { Path.DirectorySeparatorChar.ToString() };
            // The display name drops trailing separators: "C:\" shows as "C:", while "/" trims to
            // an empty string and so keeps "/" as its display name.
            return Task.FromResult(JsonSerializer.SerializeToElement(new
            {
                ok = true,
                roots = roots.Select(root =>
                {
                    var display = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    return new { displayName = display.Length == 0 ? root : display, root, kind = "directory" };
                }).ToArray()
            }, Json));
        }

        if (string.Equals(method, "project.materialize", StringComparison.Ordinal))
            return MaterializeProjectAsync(environment, parameters, cancellationToken);
        if (string.Equals(method, "project.export", StringComparison.Ordinal))
            return ExportProjectAsync(environment, parameters, cancellationToken);

        // Every remaining method acts on a specific workspace, so a blank root is refused before
        // any path work is done.
        if (string.IsNullOrWhiteSpace(workspaceRoot)) throw new InvalidOperationException("workspace_root_required");
        var canonicalWorkspaceRoot = Path.GetFullPath(workspaceRoot);
        // Materialise the environment-owned directory before validating it.
        // New sandbox projects are created lazily, so the environment owns the
        // materialisation step. The path is still validated to stay inside the
        // environment before any command or file access.
        if (string.Equals(method, "workspace.ensure", StringComparison.Ordinal))
        {
            canonicalWorkspaceRoot = EnsureWorkspaceDirectory(environment, canonicalWorkspaceRoot);
            return Task.FromResult(JsonSerializer.SerializeToElement(new { ok = true, workspaceRoot = canonicalWorkspaceRoot }, Json));
        }
        // Other methods need an existing directory, so a new sandbox project must go through
        // workspace.ensure first.
        if (!Directory.Exists(canonicalWorkspaceRoot)) throw new InvalidOperationException("workspace_root_not_found");
        // Stays null for host environments. Handlers then run directly on the host, and only host
        // handler sets receive the git authority.
        Dramenex.CodeAgent.ISandboxCommandExecutor? sandbox = null;
        if (environment.Kind == "sandbox")
        {
            EnsureContainedPath(environment.WorkspacesRoot, canonicalWorkspaceRoot);
            // Environment-level sandbox commands use the same sandbox runtime
            // selection as session sandboxes.
            var sandboxRuntime = OsSessionIsolationProvider.SelectSandboxRuntime();
            // The runtime is checked on every sandbox call, before any handler runs. When it is
            // unavailable, the call fails with its reason.
            if (!sandboxRuntime.IsAvailable(out var runtimeReason))
                throw new SandboxRuntimeUnavailableException(runtimeReason ?? "The sandbox runtime is unavailable.");
            // When a handler set already exists for this key, the factory below does not run and
            // this executor is not used.
            sandbox = new SandboxShellExecutor(
                sandboxRuntime,
                environment.Image ?? SandboxImageRef.ResolveCodeImage(),
                environment.Id,
                environment.LocalRoot,
                canonicalWorkspaceRoot,
                Path.Combine(environment.LocalRoot, "cache"));
        }
        else if (environment.Kind != "host")
        {
            throw new InvalidOperationException("unsupported_execution_environment_kind");
        }

        // The newline separator lets ReleaseEnvironmentResources find every workspace of one
        // environment by prefix without also matching a longer id such as "env_ab" for "env_a".
        var key = environment.Id + "\n" + canonicalWorkspaceRoot;
        var handlers = _rpcManagers.GetOrAdd(key, _ => {
            var manager = new RpcHandlerManager("environment:" + environment.Id + ":" + Guid.NewGuid().ToString("N"), new byte[32], _logger);
            var installed = CommonRpcHandlers.Install(
                manager,
                canonicalWorkspaceRoot,
                allowOutsideWorkingDirectory: false,
                _logger,
                change => _fileSystemEventSink?.Invoke(change),
                ptyEvent => _ptyEventSink?.Invoke(ptyEvent),
                // Sandbox environments pass their sandbox executor into the shared
                // handler surface, so file and command operations run in the
                // container; the git bridge is only offered to host environments.
                sandbox,
                gitOperationAuthority: sandbox is null ? _gitOperationAuthority : null);
            return new EnvironmentRpcHandlers(manager, installed);
        });
        // The environment can be released between RequireRunnable and GetOrAdd. This re-check
        // removes the entry only if it still holds this same value, disposes it, and refuses the
        // call, so no handler set outlives its environment.
        if (!_known.ContainsKey(environment.Id))
        {
            var removeHandlers = new KeyValuePair<string, EnvironmentRpcHandlers>(key, handlers);
            if (_rpcManagers.TryRemove(removeHandlers))
                handlers.Lifetime.Dispose();
            throw new InvalidOperationException("execution_environment_not_reconciled");
        }
        // Handler sets are reused across calls, so handler state for one environment and workspace
        // persists until release or shutdown.
        return handlers.Manager.HandlePlainRequestAsync(method, parameters, cancellationToken);
    }

    private async Task<JsonElement> MaterializeProjectAsync(
        ManagedExecutionEnvironment environment,
        JsonElement parameters,
        CancellationToken cancellationToken)
    {
        // Fills a target directory from a base64 zip archive, from a copy of another environment's
        // directory, or leaves it empty. It then writes .dramenex/project.json recording which
        // project, workspace, machine and environment own it.
        var request = JsonSerializer.Deserialize<MaterializeProjectRequest>(parameters, Json)
            ?? throw new InvalidOperationException("materialization_request_required");
        var workspaceId = RequiredSegment(request.WorkspaceId, "workspace_id_required");
        var projectId = RequiredSegment(request.ProjectId, "project_id_required");
        var machineId = RequiredSegment(request.MachineId, "machine_id_required");
        if (string.IsNullOrWhiteSpace(request.TargetPath)) throw new InvalidOperationException("target_path_required");
        var target = Path.GetFullPath(request.TargetPath);
        // Applies the kind rules and also refuses a bare filesystem root as the target.
        ValidateMaterializationPath(environment, target);
        var markerPath = Path.Combine(target, ".dramenex", "project.json");
        // A non-empty target is accepted only if it already carries a marker naming the same
        // project id. Repeating a materialisation into the same folder therefore succeeds, while
        // any other populated folder is a path_conflict. A missing or empty target is always
        // acceptable.
        if (Directory.Exists(target) && Directory.EnumerateFileSystemEntries(target).Any())
        {
            if (!File.Exists(markerPath) || !MarkerMatchesProject(markerPath, projectId))
                throw new InvalidOperationException("path_conflict");
        }

        // When both an archive and a source path are supplied, the archive wins and the source
        // path is ignored.
        if (!string.IsNullOrWhiteSpace(request.ArchiveBase64))
        {
            Directory.CreateDirectory(target);
            await ImportProjectArchiveAsync(request.ArchiveBase64, target, cancellationToken).ConfigureAwait(false);
        }
        else if (!string.IsNullOrWhiteSpace(request.SourcePath))
        {
            // The source must belong to a runnable environment and is validated against that
            // environment's own kind. A sandbox source must therefore sit inside that sandbox's
            // workspaces.
            var sourceEnvironment = RequireRunnable(RequiredSegment(request.SourceExecutionEnvironmentId, "source_execution_environment_id_required"));
            var source = Path.GetFullPath(request.SourcePath);
            ValidateMaterializationPath(sourceEnvironment, source);
            if (!Directory.Exists(source)) throw new InvalidOperationException("source_materialization_unavailable");
            // Equality is case-insensitive on Windows. An identical path, or a target inside the source, is refused here.
            if (string.Equals(source, target, PathComparison())) throw new InvalidOperationException("source_and_target_match");
            // For source /p/app, target /p/app/sub gives "sub" and is refused, while target
            // /p/other gives "../other" and is allowed.
            var targetRelative = Path.GetRelativePath(source, target);
            if (!targetRelative.StartsWith("..", StringComparison.Ordinal) && !Path.IsPathRooted(targetRelative))
                throw new InvalidOperationException("invalid_materialization_path");
            Directory.CreateDirectory(target);
            await CopyDirectoryAsync(source, target, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            Directory.CreateDirectory(target);
        }

        // The marker is written last, so a failed import or copy leaves no marker. A later retry
        // into that now non-empty folder then fails with path_conflict.
        Directory.CreateDirectory(Path.GetDirectoryName(markerPath)!);
        var marker = JsonSerializer.Serialize(new
        {
            projectId,
            workspaceId,
            machineId,
            executionEnvironmentId = environment.Id,
            materializedAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, Json);
        // Writing to a uniquely named temporary file and then moving it over the marker means a
        // reader sees either the old marker or the complete new one.
        var temporaryMarker = markerPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporaryMarker, marker, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        File.Move(temporaryMarker, markerPath, overwrite: true);
        return JsonSerializer.SerializeToElement(new { ok = true, workspaceRoot = target }, Json);
    }

    private async Task<JsonElement> ExportProjectAsync(
        ManagedExecutionEnvironment environment,
        JsonElement parameters,
        CancellationToken cancellationToken)
    {
        // Packs every file under the source into an in-memory zip with forward-slash entry names
        // and returns it as base64. Only files are enumerated, so empty directories are not
        // included.
        var request = JsonSerializer.Deserialize<ExportProjectRequest>(parameters, Json)
            ?? throw new InvalidOperationException("project_export_request_required");
        if (string.IsNullOrWhiteSpace(request.SourcePath)) throw new InvalidOperationException("source_path_required");
        var source = Path.GetFullPath(request.SourcePath);
        ValidateMaterializationPath(environment, source);
        if (!Directory.Exists(source)) throw new InvalidOperationException("source_materialization_unavailable");
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var filePath in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = new FileInfo(filePath);
                // A file that is a link stops the whole export rather than being skipped.
                if (file.LinkTarget is not null) throw new InvalidOperationException("materialization_symlink_not_supported");
                var relative = Path.GetRelativePath(source, filePath).Replace('\\', '/');
                var entry = archive.CreateEntry(relative, CompressionLevel.Fastest);
                await using var input = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
                await using var output = entry.Open();
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                // Checked after each file so an oversized project stops early. It is checked again
                // after the archive is disposed, because the zip's central directory is only
                // written then.
                if (buffer.Length > MaxProjectTransferBytes) throw new InvalidOperationException("project_transfer_too_large");
            }
        }
        if (buffer.Length > MaxProjectTransferBytes) throw new InvalidOperationException("project_transfer_too_large");
        var archiveBase64 = Convert.ToBase64String(buffer.ToArray());
        return JsonSerializer.SerializeToElement(new { ok = true, archiveBase64 }, Json);
    }

    private static async Task ImportProjectArchiveAsync(string archiveBase64, string target, CancellationToken cancellationToken)
    {
        byte[] bytes;
        // Malformed base64 is reported as invalid_project_archive instead of a raw
        // FormatException.
        try { bytes = Convert.FromBase64String(archiveBase64); }
        catch (FormatException) { throw new InvalidOperationException("invalid_project_archive"); }
        // Checks the decoded archive size before the zip is parsed.
        if (bytes.Length > MaxProjectTransferBytes) throw new InvalidOperationException("project_transfer_too_large");
        using var buffer = new MemoryStream(bytes, writable: false);
        using var archive = new ZipArchive(buffer, ZipArchiveMode.Read);
        // Checked before any entry is written, so an archive with too many entries leaves the
        // target untouched.
        if (archive.Entries.Count > MaxProjectArchiveEntries) throw new InvalidOperationException("project_archive_too_many_entries");
        var totalBytes = 0L;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Sums the uncompressed lengths that entries declare, before each entry is written.
            // "checked" turns an overflowing sum into an OverflowException instead of wrapping.
            // Because the limit is checked as the sum grows, entries before the one that crosses
            // it have already been extracted.
            totalBytes = checked(totalBytes + entry.Length);
            if (totalBytes > MaxProjectExtractedBytes) throw new InvalidOperationException("project_archive_expanded_too_large");
            // The upper 16 bits of a zip entry's external attributes hold a Unix file mode; 0xA000
            // in its file-type bits marks a symbolic link.
            if (((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidOperationException("materialization_symlink_not_supported");
            var relative = entry.FullName.Replace('/', Path.DirectorySeparatorChar);
            if (string.IsNullOrWhiteSpace(relative)) continue;
            // Resolving the combined path before the containment check catches names such as
            // "../x" or rooted names that would leave the target.
            var destination = Path.GetFullPath(Path.Combine(target, relative));
            EnsureContainedPath(target, destination);
            // Zip directory entries end with "/", so they only create a directory and have no
            // content to copy.
            if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
            {
                Directory.CreateDirectory(destination);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                await using var input = entry.Open();
                await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous | FileOptions.SequentialScan);
                await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Refuses a filesystem root itself, such as "/" or "C:\", comparing with or without a trailing
    /// separator and case-insensitively on Windows. It then applies the same kind rules as
    /// workspace roots.
    /// </summary>
    private static void ValidateMaterializationPath(ManagedExecutionEnvironment environment, string path)
    {
        var root = Path.GetPathRoot(path) ?? string.Empty;
        if (string.Equals(Path.TrimEndingDirectorySeparator(path), Path.TrimEndingDirectorySeparator(root), PathComparison()))
            throw new InvalidOperationException("invalid_materialization_path");
        if (environment.Kind == "sandbox")
            EnsureContainedPath(environment.WorkspacesRoot, path);
        else if (environment.Kind != "host")
            throw new InvalidOperationException("unsupported_execution_environment_kind");
    }

    /// <summary>
    /// Creates directories first so that empty ones are reproduced too, then copies files. Any
    /// directory or file that is a link stops the copy.
    /// </summary>
    private static async Task CopyDirectoryAsync(string source, string target, CancellationToken cancellationToken)
    {
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directoryInfo = new DirectoryInfo(directory);
            if (directoryInfo.LinkTarget is not null) throw new InvalidOperationException("materialization_symlink_not_supported");
            Directory.CreateDirectory(Path.Combine(target, Path.GetRelativePath(source, directory)));
        }
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var sourceFile = new FileInfo(file);
            if (sourceFile.LinkTarget is not null) throw new InvalidOperationException("materialization_symlink_not_supported");
            var destination = Path.Combine(target, Path.GetRelativePath(source, file));
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, useAsync: true);
            await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 131072, useAsync: true);
            await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Any failure, including an unreadable file, invalid JSON or a non-string projectId, counts as
    /// a mismatch, so the caller reports path_conflict.
    /// </summary>
    private static bool MarkerMatchesProject(string markerPath, string projectId)
    {
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllText(markerPath));
            return document.RootElement.TryGetProperty("projectId", out var existing)
                && string.Equals(existing.GetString(), projectId, StringComparison.Ordinal);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trims the value and accepts 1 to 300 characters. Blank, null or longer values throw with the
    /// given error code.
    /// </summary>
    private static string RequiredSegment(string? value, string code)
    {
        var trimmed = value?.Trim() ?? string.Empty;
        if (trimmed.Length == 0 || trimmed.Length > 300) throw new InvalidOperationException(code);
        return trimmed;
    }

    /// <summary>
    /// Windows paths compare case-insensitively; other systems compare them exactly.
    /// </summary>
    private static StringComparison PathComparison() =>
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Both paths are normalised first. A candidate equal to the root gives "." and is accepted;
    /// anything that climbs out gives a relative path starting with ".." and is refused, as does
    /// anything on another drive, which gives a rooted path.
    /// </summary>
    private static void EnsureContainedPath(string allowedRoot, string candidate)
    {
        var root = Path.GetFullPath(allowedRoot);
        var full = Path.GetFullPath(candidate);
        var relative = Path.GetRelativePath(root, full);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
            throw new InvalidOperationException("workspace_root_outside_execution_environment");
    }
    /// <summary>
    /// Two control events trigger a reconcile or a drain, and one reconcile runs at startup. The
    /// service then idles until shutdown. Both registrations are disposed on exit, and every cached
    /// handler set is released.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using var environmentRegistration = _controlEvents.RegisterHandler(
            "execution-environment.changed",
            _ => ReconcileOnceSerializedAsync(stoppingToken));
        using var remoteControlRegistration = _controlEvents.RegisterHandler(
            "daemon-control.requested",
            _ => DrainRemoteControlOnceSerializedAsync(stoppingToken));
        try { await ReconcileOnceSerializedAsync(stoppingToken).ConfigureAwait(false); await Task.Delay(Timeout.InfiniteTimeSpan, stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        finally { ReleaseAllRpcHandlers(); }
    }

    /// <summary>
    /// Failures are logged and swallowed so the event bus handler never faults. Cancellation is
    /// only silent when the service is stopping.
    /// </summary>
    private async Task ReconcileOnceSerializedAsync(CancellationToken stoppingToken)
    {
        await _reconcileGate.WaitAsync(stoppingToken).ConfigureAwait(false);
        try { await ReconcileAsync(stoppingToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex) { _logger.LogWarning(ex, "SignalR-triggered execution-environment reconciliation failed."); }
        finally { _reconcileGate.Release(); }
    }

    /// <summary>
    /// WaitAsync runs before the try block, so cancellation while waiting never releases a gate it
    /// did not acquire. An early return inside the try still releases it through finally.
    /// </summary>
    private async Task DrainRemoteControlOnceSerializedAsync(CancellationToken stoppingToken)
    {
        await _remoteControlGate.WaitAsync(stoppingToken).ConfigureAwait(false);
        var server = _options.Value.EffectiveServerUrl.TrimEnd('/');
        var http = _httpFactory.CreateClient(nameof(ManagedExecutionEnvironmentService));
        try
        {
            var port = Volatile.Read(ref _loopbackPort);
            var bearerToken = _loopbackBearerToken;
            // Without a configured loopback API, nothing is pulled and the requests stay queued on
            // the server.
            if (port <= 0 || string.IsNullOrWhiteSpace(bearerToken)) return;
            // Pulls and completes requests one at a time until the server answers 204 No Content.
            // Any error ends this drain; the remaining requests wait for the next control event.
            while (!stoppingToken.IsCancellationRequested)
            {
                using var next = await http.GetAsync(server + "/v1/daemon-control/requests/next", stoppingToken).ConfigureAwait(false);
                if (next.StatusCode == System.Net.HttpStatusCode.NoContent) return;
                next.EnsureSuccessStatusCode();
                var request = await next.Content.ReadFromJsonAsync<DaemonControlRequest>(Json, stoppingToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException("daemon_control_request_empty");
                var result = await ForwardControlRequestAsync(request, port, bearerToken, stoppingToken).ConfigureAwait(false);
                using var completed = await http.PostAsJsonAsync(server + "/v1/daemon-control/requests/" + Uri.EscapeDataString(request.Id) + "/complete", result, Json, stoppingToken).ConfigureAwait(false);
                completed.EnsureSuccessStatusCode();
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
        catch (Exception ex) { _logger.LogWarning(ex, "SignalR-triggered daemon-control drain failed."); }
        finally { _remoteControlGate.Release(); }
    }

    /// <summary>
    /// Returns a status code and text for the server to record. Validation problems and forwarding
    /// failures become JSON error bodies instead of exceptions. Only cancellation during service
    /// shutdown propagates.
    /// </summary>
    private async Task<DaemonControlResult> ForwardControlRequestAsync(
        DaemonControlRequest request,
        int port,
        string bearerToken,
        CancellationToken stoppingToken)
    {
        // The proof and acknowledgement paths never reach the loopback API. They are handled by
        // the in-process dispatcher, scoped to the request's account and machine.
        if (IsServerOnlyControlPath(request.Path))
        {
            if (!string.Equals(request.Method, "POST", StringComparison.OrdinalIgnoreCase)) return new DaemonControlResult(405, "{\"error\":\"daemon_control_method_not_allowed\"}");
            if (request.Body is not { } serverBody) return new DaemonControlResult(400, "{\"error\":\"daemon_control_body_required\"}");
            if (string.IsNullOrWhiteSpace(request.AccountId) || string.IsNullOrWhiteSpace(request.MachineId))
                return new DaemonControlResult(403, "{\"error\":\"authenticated_machine_scope_required\"}");
            var dispatcher = Volatile.Read(ref _serverOnlyControlDispatcher);
            if (dispatcher is null) return new DaemonControlResult(503, "{\"error\":\"server_only_control_unavailable\"}");
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                // The requested timeout is clamped to 1–15 seconds: 0 becomes 1000 ms and 60000
                // becomes 15000 ms.
                timeout.CancelAfter(Math.Clamp(request.TimeoutMs, 1000, 15000));
                var outcome = await dispatcher(request.AccountId, request.MachineId, request.Method, request.Path, serverBody, timeout.Token).ConfigureAwait(false);
                return new DaemonControlResult(outcome.StatusCode, outcome.Text);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
            catch (OperationCanceledException)
            {
                // Reached only when the linked timeout fired and the service is not stopping, so
                // the result is reported as a gateway timeout.
                return new DaemonControlResult(504, "{\"error\":\"server_only_control_timed_out\"}");
            }
            catch (Exception ex)
            {
                // Never serialize raw dispatcher exceptions: their messages may
                // contain worker-private details. Only the failure type is logged.
                _logger.LogWarning(
                    "Server-only daemon-control request {RequestId} failed in its in-process dispatcher ({FailureType}).",
                    request.Id,
                    ex.GetType().Name);
                return new DaemonControlResult(502, "{\"error\":\"server_only_control_dispatch_failed\"}");
            }
        }
        // Forwarded paths must be absolute on the loopback host, may not climb with "..", and may
        // not embed a scheme. This keeps the request on 127.0.0.1.
        if (string.IsNullOrWhiteSpace(request.Id) || !request.Path.StartsWith("/", StringComparison.Ordinal) ||
            request.Path.Contains("..", StringComparison.Ordinal) || request.Path.Contains("://", StringComparison.Ordinal))
            return new DaemonControlResult(400, "{\"error\":\"invalid_daemon_control_request\"}");
        // The method name is matched case-insensitively. Any verb outside these five gets 405.
        var method = request.Method.ToUpperInvariant() switch {
            "GET" => HttpMethod.Get, "POST" => HttpMethod.Post, "PUT" => HttpMethod.Put, "PATCH" => HttpMethod.Patch, "DELETE" => HttpMethod.Delete, _ => null
        };
        if (method is null) return new DaemonControlResult(405, "{\"error\":\"daemon_control_method_not_allowed\"}");
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            // Ordinary requests may run up to 16 minutes, and at least 1 second.
            timeout.CancelAfter(Math.Clamp(request.TimeoutMs, 1000, 16 * 60 * 1000));
            using var forwarded = new HttpRequestMessage(method, "http://127.0.0.1:" + port + request.Path);
            forwarded.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", bearerToken);
            // A body is attached only for methods other than GET, and is sent as its raw JSON
            // text.
            if (request.Body is { } body && method != HttpMethod.Get)
                forwarded.Content = new StringContent(body.GetRawText(), Encoding.UTF8, "application/json");
            using var client = _httpFactory.CreateClient();
            using var response = await client.SendAsync(forwarded, timeout.Token).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false);
            // The loopback API's status and body are passed back unchanged, including error
            // statuses.
            return new DaemonControlResult((int)response.StatusCode, text);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Daemon-control request {RequestId} failed before the local loopback API returned.", request.Id);
            return new DaemonControlResult(502, "{\"error\":\"daemon_control_forward_failed\"}");
        }
    }

    /// <summary>
    /// Exact string matches only. A trailing slash or query string sends the request down the
    /// loopback path instead.
    /// </summary>
    private static bool IsServerOnlyControlPath(string path)
    {
        return path is "/_control/native-process-termination/proof"
            or "/_control/native-process-termination/acknowledgement"
            or "/_control/native-at-start-cleanup/proof"
            or "/_control/native-at-start-cleanup/acknowledgement"
            or "/_control/native-live-scope/proof";
    }
    /// <summary>
    /// A non-success desired-state response throws, and the caller logs it. A null body is treated
    /// as an empty list, which releases every known environment at the end of the pass.
    /// </summary>
    private async Task ReconcileAsync(CancellationToken cancellationToken)
    {
        var http = _httpFactory.CreateClient(nameof(ManagedExecutionEnvironmentService));
        var server = _options.Value.EffectiveServerUrl.TrimEnd('/');
        using var response = await http.GetAsync(server + "/v1/execution-environments/daemon/desired", cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Execution-environment desired-state request failed with HTTP {(int)response.StatusCode}.");
        var desired = await response.Content.ReadFromJsonAsync<DesiredResponse>(Json, cancellationToken).ConfigureAwait(false)
            ?? new DesiredResponse(Array.Empty<DesiredEnvironment>(), string.Empty);
        // Recovered storage is registered with the server first, so adopted sandboxes are already
        // included in the rows processed below.
        desired = await AdoptRecoveredSandboxesAsync(http, server, desired, cancellationToken).ConfigureAwait(false);
        var retained = new HashSet<string>(StringComparer.Ordinal);
        foreach (var row in desired.ExecutionEnvironments)
        {
            retained.Add(row.Id);
            // Sends one session reconcile per environment with no desired sessions. On failure the
            // marker is removed and the exception ends the whole pass, so later rows wait for the
            // next pass.
            if (_sessionsReconciled.TryAdd(row.Id, 0))
            {
                try
                {
                    using var sessionsResponse = await http.PostAsJsonAsync(server + "/v1/execution-environments/" + Uri.EscapeDataString(row.Id) + "/sessions/reconcile", new { machineId = row.MachineId, desiredSessionIds = Array.Empty<string>() }, Json, cancellationToken).ConfigureAwait(false);
                    sessionsResponse.EnsureSuccessStatusCode();
                }
                catch { _sessionsReconciled.TryRemove(row.Id, out _); throw; }
            }
            // The mapped value always uses the freshly resolved image and local roots. The row's
            // own image and persistent root are only compared further down.
            var value = Map(row);
            // A running sandbox is not treated as healthy merely because the
            // server state names it; it stays unhealthy until its container is
            // verified below.
            _known[row.Id] = row.Kind == "sandbox" && row.LifecycleState == "running"
                ? value with { HealthStatus = "unhealthy" }
                : value;

            // A stopping host is reported as stopped with its operation task id. An already
            // stopped host needs no report.
            if (row.Kind == "host" && row.LifecycleState is ("stopping" or "stopped"))
            {
                // A host runs no container: its stop completes at once, and a stopped host runs nothing
                // until it is started.
                if (row.LifecycleState == "stopping")
                    await ReportStateAsync(http, server, row.Id, "stopped", "healthy", null, value.LocalRoot, null, new { features = Array.Empty<string>() }, row.OperationTaskId, cancellationToken).ConfigureAwait(false);
                _known[row.Id] = value with { LifecycleState = "stopped", HealthStatus = "healthy" };
            }
            else if (row.Kind == "host")
            {
                var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Reports whenever an operation waits, the server's state is not healthy, there is
                // no earlier report, or at least 30 000 ms have passed. For example, a last report
                // at 100 000 skips a pass at 125 000 and reports at 131 000.
                if (row.OperationTaskId is not null || row.HealthStatus != "healthy" || !_hostReportedAt.TryGetValue(row.Id, out var previousReportMs) || (nowMs - previousReportMs) >= 30_000)
                {
                    // A host environment is healthy as long as the daemon process
                    // is alive. Re-report only when a start or repair waits, the persisted
                    // state is not already healthy or every 30 s, with the platform features
                    // and sandbox prerequisites.
                    var prerequisites = InspectSandboxPrerequisites();
                    await ReportStateAsync(http, server, row.Id, "running", "healthy", null, value.LocalRoot, null, new { features = HostFeatures(AndroidTarget.IsEnabled, NativePtyBackend.IsAvailable()), sandboxPrerequisites = prerequisites }, row.OperationTaskId, cancellationToken).ConfigureAwait(false);
                    _hostReportedAt[row.Id] = nowMs;
                }
                _known[row.Id] = value with { LifecycleState = "running", HealthStatus = "healthy" };
            }
            else if (row.Kind == "sandbox" && row.LifecycleState == "running")
            {
                // Re-creates the workspaces and cache folders and re-marks the storage as active
                // on every pass. If the storage is unusable, "unhealthy" is reported only when the
                // server does not already say so, which avoids a post every pass.
                if (!TryEnsureSandboxStorage(value, desired.RecoveryOwnerFingerprint, out var storageProblem))
                {
                    _logger.LogWarning(storageProblem, "Execution-environment storage is unavailable for {EnvironmentId}.", row.Id);
                    if (!string.Equals(row.HealthStatus, "unhealthy", StringComparison.Ordinal))
                        await ReportStateAsync(http, server, row.Id, "running", "unhealthy", SafeDetail(storageProblem!), value.LocalRoot, value.Image, new { features = Array.Empty<string>() }, null, cancellationToken).ConfigureAwait(false);
                    _known[row.Id] = value with { LifecycleState = "running", HealthStatus = "unhealthy" };
                    continue;
                }
                // If the container is missing while persistent storage is intact,
                // restore it before the environment is reported healthy.
                try
                {
                    // Unlike the storage case, a container failure is reported as unhealthy on
                    // every pass.
                    await PersistentContainer(value).EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Persistent sandbox container is unavailable for {EnvironmentId}.", row.Id);
                    await ReportStateAsync(http, server, row.Id, "running", "unhealthy", SafeDetail(ex), value.LocalRoot, value.Image, new { features = Array.Empty<string>() }, null, cancellationToken).ConfigureAwait(false);
                    _known[row.Id] = value with { LifecycleState = "running", HealthStatus = "unhealthy" };
                    continue;
                }
                // A healthy report is sent only when the server's health, persistent root or image
                // differs from what this daemon now has.
                if (!string.Equals(row.HealthStatus, "healthy", StringComparison.Ordinal) ||
                    !string.Equals(row.PersistentRoot, value.LocalRoot, PathComparison()) ||
                    !string.Equals(row.Image, value.Image, StringComparison.Ordinal))
                    await ReportStateAsync(http, server, row.Id, "running", "healthy", null, value.LocalRoot, value.Image, new { features = new[] { "filesystem", "pty", "preview" } }, null, cancellationToken).ConfigureAwait(false);
                _known[row.Id] = value with { LifecycleState = "running", HealthStatus = "healthy" };
            }
            else if (ShouldRecoverFailedSandboxAtStartup(row.Kind, row.LifecycleState)
                && _startupRecoveryAttempted.TryAdd(row.Id, 0) && _inFlight.TryAdd(row.Id, 0))
            {
                // Runs without being awaited. The recovery task catches its own exceptions and
                // clears the in-flight marker.
                _ = RecoverFailedSandboxAtStartupAsync(row, desired.RecoveryOwnerFingerprint, http, server, cancellationToken);
            }
            else if (row.Kind == "sandbox" && _inFlight.TryAdd(row.Id, 0))
            {
                // Also runs without being awaited. RunOperationAsync returns at once for states it
                // does not handle, such as a stopped sandbox, and clears the marker.
                _ = RunOperationAsync(row, desired.RecoveryOwnerFingerprint, http, server, cancellationToken);
            }
        }

        // Releases local state and handler sets for every id the server no longer listed in this
        // pass.
        foreach (var existing in _known.Keys)
            if (!retained.Contains(existing)) ReleaseEnvironmentResources(existing);
    }

    internal static bool ShouldRecoverFailedSandboxAtStartup(string kind, string lifecycleState) =>
        string.Equals(kind, "sandbox", StringComparison.Ordinal)
        && string.Equals(lifecycleState, "failed", StringComparison.Ordinal);

    /// <summary>
    /// Provisions the sandbox again and reports it running and healthy with no operation task id. A
    /// failure only marks the local entry unhealthy and is not reported to the server.
    /// </summary>
    private async Task RecoverFailedSandboxAtStartupAsync(
        DesiredEnvironment row,
        string recoveryOwnerFingerprint,
        HttpClient http,
        string server,
        CancellationToken stoppingToken)
    {
        try
        {
            var provisioned = await ProvisionAsync(row, recoveryOwnerFingerprint, stoppingToken).ConfigureAwait(false);
            await ReportStateAsync(http, server, row.Id, "running", "healthy", null,
                provisioned.LocalRoot, provisioned.Image,
                new { features = new[] { "filesystem", "pty", "preview" } }, null,
                stoppingToken).ConfigureAwait(false);
            _known[row.Id] = provisioned with { LifecycleState = "running", HealthStatus = "healthy" };
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Startup verification could not recover failed sandbox {EnvironmentId}.", row.Id);
            _known[row.Id] = Map(row) with { HealthStatus = "unhealthy" };
        }
        finally
        {
            _inFlight.TryRemove(row.Id, out _);
        }
    }

    /// <summary>
    /// Scans the storage root for sandbox folders left by this owner. A folder qualifies only if
    /// its name is a managed storage id and its marker is version 1, "active", names the same id
    /// and carries the expected owner fingerprint. Results are sorted by creation time, then by id.
    /// I/O and access errors yield an empty list.
    /// </summary>
    internal static IReadOnlyList<RecoveredSandboxRoot> ListRecoverableSandboxRoots(string storageRoot, string expectedOwnerFingerprint)
    {
        if (string.IsNullOrWhiteSpace(storageRoot) ||
            string.IsNullOrWhiteSpace(expectedOwnerFingerprint) || !Directory.Exists(storageRoot))
            return Array.Empty<RecoveredSandboxRoot>();
        try
        {
            return Directory.EnumerateDirectories(storageRoot)
                .Select(path =>
                {
                    var name = Path.GetFileName(path);
                    // Only exact opaque storage keys ("env_" plus 32 lowercase hex
                    // digits) are considered before the ownership marker is trusted.
                    if (!IsManagedSandboxStorageId(name) ||
                        !TryReadSandboxOwnershipMarker(path, out var marker) ||
                        marker.Version != 1 || marker.State != "active" ||
                        !string.Equals(marker.ExecutionEnvironmentId, name, StringComparison.Ordinal) ||
                        !string.Equals(marker.OwnerFingerprint, expectedOwnerFingerprint, StringComparison.Ordinal))
                        return (RecoveredSandboxRoot?)null;
                    return new RecoveredSandboxRoot(name, Path.GetFullPath(path),
                        new DateTimeOffset(Directory.GetCreationTimeUtc(path), TimeSpan.Zero).ToUnixTimeMilliseconds(), marker.OwnerFingerprint);
                })
                .Where(candidate => candidate.HasValue)
                .Select(candidate => candidate!.Value)
                .OrderBy(candidate => candidate.CreatedAtMs)
                .ThenBy(candidate => candidate.Id, StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<RecoveredSandboxRoot>();
        }
    }

    /// <summary>
    /// Accepts exactly "env_" followed by 32 lowercase hex digits, 36 characters in total.
    /// Uppercase hex or any other prefix is rejected.
    /// </summary>
    internal static bool IsManagedSandboxStorageId(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length == 36
        && value.StartsWith("env_", StringComparison.Ordinal)
        && value.Skip(4).All(character =>
            character is ((>= '0' and <= '9') or (>= 'a' and <= 'f')));

    /// <summary>
    /// A missing, unreadable or malformed marker, or one whose JSON is "null", reports false. The
    /// scan then treats that folder as not recoverable.
    /// </summary>
    private static bool TryReadSandboxOwnershipMarker(string root, out SandboxOwnershipMarker marker)
    {
        marker = null!;
        try
        {
            var path = Path.Combine(root, SandboxOwnershipMarkerFileName);
            if (!File.Exists(path)) return false;
            marker = JsonSerializer.Deserialize<SandboxOwnershipMarker>(File.ReadAllText(path), Json)!;
            return marker is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only I/O, access and not-supported failures become a false result with the error. Other
    /// exceptions propagate to the caller.
    /// </summary>
    internal static bool TryEnsureSandboxStorage(
        ManagedExecutionEnvironment environment,
        string ownerFingerprint,
        out Exception? error)
    {
        try
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(ownerFingerprint);
            // Create only the environment-controlled workspaces container and the
            // cache directory, then mark the storage as actively owned.
            Directory.CreateDirectory(environment.WorkspacesRoot);
            Directory.CreateDirectory(Path.Combine(environment.LocalRoot, "cache"));
            WriteSandboxOwnershipMarker(environment.LocalRoot, environment.Id, ownerFingerprint, "active");
            error = null;
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            error = ex;
            return false;
        }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file and moves it into place, so a reader never sees a
    /// partial marker. Once the move succeeds, the cleanup in finally finds no file.
    /// </summary>
    private static void WriteSandboxOwnershipMarker(string root, string environmentId, string ownerFingerprint, string state)
    {
        Directory.CreateDirectory(root);
        var path = Path.Combine(root, SandboxOwnershipMarkerFileName);
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(
                temporaryPath,
                JsonSerializer.Serialize(new SandboxOwnershipMarker(1, environmentId, ownerFingerprint, state), Json),
                Encoding.UTF8);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            try { File.Delete(temporaryPath); }
            catch { /* best-effort orphan cleanup */ }
        }
    }

    /// <summary>
    /// Missing storage needs no marker. Otherwise the marker becomes "destroyed", so the recovery
    /// scan will not adopt whatever remains if deletion later fails.
    /// </summary>
    internal static void MarkSandboxStorageDestroyed(ManagedExecutionEnvironment environment, string ownerFingerprint)
    {
        if (!Directory.Exists(environment.LocalRoot)) return;
        WriteSandboxOwnershipMarker(environment.LocalRoot, environment.Id, ownerFingerprint, "destroyed");
    }
    /// <summary>
    /// Handles provisioning, starting, repairing, stopping and destroying; every other state
    /// returns immediately. Each outcome is reported to the server with the row's operation task
    /// id, and the matching background task is marked succeeded or failed.
    /// </summary>
    private async Task RunOperationAsync(
        DesiredEnvironment row,
        string recoveryOwnerFingerprint,
        HttpClient http,
        string server,
        CancellationToken stoppingToken)
    {
        try
        {
            if (row.LifecycleState is not ("provisioning" or "starting" or "repairing" or "stopping" or "destroying")) return;
            var task = await EnsureOperationTaskAsync(row, stoppingToken).ConfigureAwait(false);
            try
            {
                // The order matters: remove the container, mark the storage destroyed, delete the
                // folder, tell the server, then drop local state. If deletion fails partway, the
                // "destroyed" marker keeps the remains from being adopted.
                if (row.LifecycleState == "destroying")
                {
                    var environment = Map(row);
                    await PersistentContainer(environment).RemoveAsync(stoppingToken).ConfigureAwait(false);
                    MarkSandboxStorageDestroyed(environment, recoveryOwnerFingerprint);
                    DestroyRoot(row.Id);
                    using var deleteRequest = new HttpRequestMessage(HttpMethod.Delete, server + "/v1/execution-environments/daemon/" + Uri.EscapeDataString(row.Id) + "?operationTaskId=" + Uri.EscapeDataString(row.OperationTaskId ?? string.Empty));
                    using var deleteResponse = await http.SendAsync(deleteRequest, stoppingToken).ConfigureAwait(false);
                    deleteResponse.EnsureSuccessStatusCode();
                    ReleaseEnvironmentResources(row.Id);
                }
                else if (row.LifecycleState == "stopping")
                {
                    var environment = Map(row);
                    await PersistentContainer(environment).StopAsync(stoppingToken).ConfigureAwait(false);
                    await ReportStateAsync(http, server, row.Id, "stopped", "healthy", null, environment.LocalRoot, environment.Image, new { features = new[] { "filesystem", "pty", "preview" } }, row.OperationTaskId, stoppingToken).ConfigureAwait(false);
                    _known[row.Id] = Map(row) with { LifecycleState = "stopped", HealthStatus = "healthy" };
                }
                else
                {
                    // Provisioning, starting and repairing all use the same provisioning path,
                    // which reuses existing storage and container where present.
                    var environment = await ProvisionAsync(row, recoveryOwnerFingerprint, stoppingToken).ConfigureAwait(false);
                    await ReportStateAsync(http, server, row.Id, "running", "healthy", null, environment.LocalRoot, environment.Image, new { features = new[] { "filesystem", "pty", "preview" } }, row.OperationTaskId, stoppingToken).ConfigureAwait(false);
                    _known[row.Id] = environment with { LifecycleState = "running", HealthStatus = "healthy" };
                }
                // CancellationToken.None makes sure the completion is recorded even if shutdown
                // begins right after the work finished.
                if (task is not null) await _tasks.UpdateAsync(task.Id, "succeeded", "Environment operation completed.", cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Worker shutdown must not write a "failed" environment state or mark the
                // user's background operation as failed. Leave the server-owned
                // transitional state intact: the next daemon process resumes the same
                // idempotent start/stop/provision operation during reconciliation.
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Execution-environment operation failed for {EnvironmentId}.", row.Id);
                // The failure detail is the exception message on one line, cut to 500 characters.
                // The report and the task update use CancellationToken.None so the outcome is
                // still written.
                await ReportStateAsync(http, server, row.Id, "failed", "unhealthy", SafeDetail(ex), Map(row).LocalRoot, Map(row).Image, new { features = Array.Empty<string>() }, row.OperationTaskId, CancellationToken.None).ConfigureAwait(false);
                if (task is not null) await _tasks.UpdateAsync(task.Id, "failed", "Environment operation failed.", errorCode: "environment_operation_failed", cancellationToken: CancellationToken.None).ConfigureAwait(false);
            }
        }
        finally
        {
            _inFlight.TryRemove(row.Id, out _);
        }
    }

    /// <summary>
    /// Does not touch the in-flight markers; those belong to the running task, which removes its
    /// own marker.
    /// </summary>
    private void ReleaseEnvironmentResources(string executionEnvironmentId)
    {
        _known.TryRemove(executionEnvironmentId, out _);
        _sessionsReconciled.TryRemove(executionEnvironmentId, out _);
        _hostReportedAt.TryRemove(executionEnvironmentId, out _);
        _startupRecoveryAttempted.TryRemove(executionEnvironmentId, out _);
        var prefix = executionEnvironmentId + "\n";
        foreach (var pair in _rpcManagers)
        {
            // The value-matching TryRemove ensures only the caller that actually removed an entry
            // disposes its lifetime.
            if (pair.Key.StartsWith(prefix, StringComparison.Ordinal) && _rpcManagers.TryRemove(pair))
                pair.Value.Lifetime.Dispose();
        }
    }

    /// <summary>
    /// Called during shutdown, after the event registrations are gone.
    /// </summary>
    private void ReleaseAllRpcHandlers()
    {
        foreach (var pair in _rpcManagers)
            if (_rpcManagers.TryRemove(pair))
                pair.Value.Lifetime.Dispose();
    }
    /// <summary>
    /// Returns null when the row carries no operation task id. An active journal task with that id
    /// is reused; otherwise a non-cancellable task is started under the same id, so the server's id
    /// and the journal's id stay aligned.
    /// </summary>
    private async Task<DaemonBackgroundTask?> EnsureOperationTaskAsync(DesiredEnvironment row, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(row.OperationTaskId)) return null;
        var existing = _tasks.Snapshot().FirstOrDefault(task => task.Id == row.OperationTaskId);
        if (existing is not null && DaemonBackgroundTaskStates.Active.Contains(existing.State)) return existing;
        var verb = row.LifecycleState switch {
            "provisioning" => "Set up",
            "starting" => "Start",
            "repairing" => "Repair",
            "stopping" => "Stop",
            "destroying" => "Destroy",
            _ => "Update"
        };
        return await _tasks.StartAsync("environment." + row.LifecycleState, row.Id, verb + " sandbox", verb + " " + row.Name + " on this machine.", row.Id, deepLink: "/machines/" + row.MachineId + "/overview", resumeAfterRestart: false, id: row.OperationTaskId, canCancel: false, cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Writes a "provisioning" marker before the platform setup and marks the storage "active" only
    /// after the container runs. A failure in between leaves a marker that the recovery scan
    /// ignores.
    /// </summary>
    private async Task<ManagedExecutionEnvironment> ProvisionAsync(
        DesiredEnvironment row,
        string recoveryOwnerFingerprint,
        CancellationToken cancellationToken)
    {
        var environment = Map(row);
        Directory.CreateDirectory(environment.WorkspacesRoot);
        Directory.CreateDirectory(Path.Combine(environment.LocalRoot, "cache"));
        WriteSandboxOwnershipMarker(environment.LocalRoot, environment.Id, recoveryOwnerFingerprint, "provisioning");
        if (OperatingSystem.IsWindows())
        {
            // Windows and Linux setup report failure through a result, which becomes
            // SandboxRuntimeUnavailableException with its detail. On macOS the Lima machine is
            // ensured instead, and other systems skip setup.
            var setup = await _windowsSetup.PrepareAsync(cancellationToken).ConfigureAwait(false);
            if (!setup.Success) throw new SandboxRuntimeUnavailableException(setup.Detail);
        }
        else if (OperatingSystem.IsLinux())
        {
            var setup = await _linuxSetup.PrepareAsync(cancellationToken).ConfigureAwait(false);
            if (!setup.Success) throw new SandboxRuntimeUnavailableException(setup.Detail);
        }
        else if (OperatingSystem.IsMacOS())
        {
            await EnsureLimaMachineAsync(cancellationToken).ConfigureAwait(false);
        }
        // Resolve the image only at the moment work starts.
        var image = SandboxImageRef.ResolveCodeImage();
        environment = environment with { Image = image };

        // Create or start the one persistent container for this environment so
        // the first terminal open can reuse it.
        await PersistentContainer(environment).EnsureRunningAsync(cancellationToken).ConfigureAwait(false);
        WriteSandboxOwnershipMarker(environment.LocalRoot, environment.Id, recoveryOwnerFingerprint, "active");
        return environment;
    }

    /// <summary>
    /// The environment's persistent sandbox container, backed by the resolved
    /// sandbox runtime. Throws when that runtime does not support persistent
    /// containers.
    /// </summary>
    private PersistentSandboxContainer PersistentContainer(ManagedExecutionEnvironment environment)
    {
        // The runtime must support containers, or the call throws before anything is created. The
        // cache folder is created here as well, so the container spec can mount it.
        var runtime = _isolation.ResolveSandbox();
        if (runtime is not IContainerSessionIsolationRuntime container)
            throw new SandboxRuntimeUnavailableException("Sandbox runtime '" + runtime.Id + "' does not support persistent containers.");
        var image = environment.Image ?? SandboxImageRef.ResolveCodeImage();
        var cacheRoot = Path.Combine(environment.LocalRoot, "cache");
        Directory.CreateDirectory(cacheRoot);
        var spec = SandboxShellExecutor.CreatePersistentContainerSpec(
            image, environment.Id, environment.LocalRoot, cacheRoot);
        return new PersistentSandboxContainer(container, spec, null);
    }

    /// <summary>
    /// The id goes through EnvironmentRoot's character check. The path must then sit strictly
    /// inside the storage root and may not be the root itself before anything is deleted
    /// recursively.
    /// </summary>
    private void DestroyRoot(string environmentId)
    {
        var path = EnvironmentRoot(environmentId);
        var relative = Path.GetRelativePath(_root, path);
        if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative) || string.Equals(path, _root, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("invalid_environment_storage_root");
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }
    /// <summary>
    /// A host uses the daemon home with a "projects" folder. A sandbox uses its own folder under
    /// the storage root with a "workspaces" folder and always takes a freshly resolved image; the
    /// row's image is not used here.
    /// </summary>
    private ManagedExecutionEnvironment Map(DesiredEnvironment row)
    {
        // Host environments use the resolved daemon home; sandbox environments use
        // their persistent storage root. Root policy is keyed on the environment
        // row's kind, never on the daemon OS.
        var local = row.Kind == "host"
            ? Path.GetFullPath(_paths.HomeDir)
            : EnvironmentRoot(row.Id);
        return new ManagedExecutionEnvironment(
            row.Id,
            row.Kind,
            row.Name,
            row.Backend,
            row.Kind == "sandbox" ? SandboxImageRef.ResolveCodeImage() : null,
            row.LifecycleState,
            row.HealthStatus,
            row.OperationTaskId,
            local,
            row.Kind == "host" ? Path.Combine(local, "projects") : Path.Combine(local, "workspaces"));
    }

    /// <summary>
    /// Only sandbox ids count as already known. Recovered roots are posted to the server, and on
    /// success the desired state is fetched again so it includes them. Any HTTP failure returns the
    /// original desired state and the pass continues.
    /// </summary>
    private async Task<DesiredResponse> AdoptRecoveredSandboxesAsync(
        HttpClient http,
        string server,
        DesiredResponse desired,
        CancellationToken cancellationToken)
    {
        var knownIds = desired.ExecutionEnvironments
            .Where(row => row.Kind == "sandbox")
            .Select(row => row.Id)
            .ToHashSet(StringComparer.Ordinal);
        var recovered = ListRecoverableSandboxRoots(_root, desired.RecoveryOwnerFingerprint)
            .Where(root => !knownIds.Contains(root.Id))
            .ToArray();
        if (recovered.Length == 0) return desired;
        using var adopted = await http.PostAsJsonAsync(
            server + "/v1/execution-environments/daemon/recovered",
            new { roots = recovered.Select(root => new { id = root.Id, persistentRoot = root.PersistentRoot, createdAtMs = root.CreatedAtMs, ownerFingerprint = root.OwnerFingerprint }) },
            Json,
            cancellationToken).ConfigureAwait(false);
        if (!adopted.IsSuccessStatusCode)
        {
            _logger.LogWarning(
                "Recovered sandbox storage was found but the account ledger could not be updated (HTTP {StatusCode}).",
                (int)adopted.StatusCode);
            return desired;
        }
        _logger.LogInformation("Recovered {Count} sandbox environment(s) from leftover persistent storage.", recovered.Length);
        using var refreshed = await http.GetAsync(server + "/v1/execution-environments/daemon/desired", cancellationToken).ConfigureAwait(false);
        if (!refreshed.IsSuccessStatusCode) return desired;
        return await refreshed.Content.ReadFromJsonAsync<DesiredResponse>(Json, cancellationToken).ConfigureAwait(false) ?? desired;
    }

    /// <summary>
    /// Allows only letters, digits, '-' and '_', so an id cannot contain separators or dots.
    /// "env_ab" maps under the storage root, while "../x" is rejected.
    /// </summary>
    private string EnvironmentRoot(string environmentId)
    {
        if (string.IsNullOrWhiteSpace(environmentId) || environmentId.Any(character => !char.IsLetterOrDigit(character) && character is not '-' and not '_'))
            throw new InvalidOperationException("invalid_execution_environment_id");
        return Path.GetFullPath(Path.Combine(_root, environmentId));
    }
    /// <summary>
    /// Posts the lifecycle, health, storage, image, capabilities and operation task id, with an
    /// empty network object. A non-success response throws to the caller.
    /// </summary>
    private static async Task ReportStateAsync(HttpClient http, string server, string environmentId, string lifecycleState, string healthStatus, string? healthDetail, string persistentRoot, string? image, object capabilities, string? operationTaskId, CancellationToken cancellationToken)
    {
        using var response = await http.PostAsJsonAsync(server + "/v1/execution-environments/daemon/" + Uri.EscapeDataString(environmentId) + "/state", new { lifecycleState, healthStatus, healthDetail, persistentRoot, image, network = new { }, capabilities, operationTaskId }, Json, cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
    }

    // Host environments have no container: PTY availability depends on the
    // platform, and the Android target offers no preview.
    internal static string[] HostFeatures(bool nativeAndroid, bool ptyAvailable) =>
        nativeAndroid
            ? (ptyAvailable ? ["filesystem", "pty"] : ["filesystem"])
            : (ptyAvailable ? ["filesystem", "pty", "preview"] : ["filesystem", "preview"]);
    /// <summary>
    /// Builds the prerequisite report sent with host state. Android is unsupported. The WSL2 Podman
    /// runtime reports WSL, distro and Podman checks. macOS reports Lima readiness, Linux reports
    /// Podman, gVisor and PolicyKit setup, and other systems give one generic check. On Linux the
    /// ready flag requires both an available runtime and a ready setup.
    /// </summary>
    public static SandboxPrerequisiteSnapshot InspectSandboxPrerequisites()
    {
        if (AndroidTarget.IsEnabled)
            return new SandboxPrerequisiteSnapshot("android", "unsupported", false, false, [new("managed-sandbox", "Managed sandbox", false, "Android target runs trusted work in its app environment only; managed containers are unavailable.", null)]);
        var runtime = OsSessionIsolationProvider.SelectSandboxRuntime();
        if (runtime is Wsl2PodmanSandboxRuntime podman)
        {
            var preflight = podman.Probe();
            var status = new WindowsSandboxSetupService().Inspect(preflight);
            return new SandboxPrerequisiteSnapshot("win32", runtime.Id, preflight.Ready, status.CanSetUp, [
                new("wsl-command", "Windows sandbox setup", preflight.WslPresent, preflight.WslPresent ? "Windows includes the WSL setup command; Dramenex will verify and enable WSL2 when needed." : "The Windows WSL setup command is unavailable.", preflight.WslPresent ? null : "Update Windows, then run Set up sandbox again."),
                new("podman-machine", "Dramenex Podman machine", preflight.DistroPresent, preflight.DistroPresent ? preflight.Distro + " is registered." : "The managed Podman machine is missing.", preflight.DistroPresent ? null : "Run Set up sandbox to create the managed Podman machine."),
                new("podman", "Podman responds", preflight.PodmanResponds, preflight.PodmanResponds ? "Podman is healthy." : preflight.Detail, preflight.PodmanResponds ? null : status.Detail ?? "Run Repair sandbox after WSL2 is ready.")
            ]);
        }
        var available = runtime.IsAvailable(out var reason);
        if (OperatingSystem.IsMacOS())
            return new SandboxPrerequisiteSnapshot("darwin", runtime.Id, available, true, [new("podman-lima", "Podman through Lima", available, available ? "The Dramenex Lima sandbox backend is ready." : reason, available ? null : "Install Lima; Set up sandbox will create Dramenex's Podman VM.")]);
        if (OperatingSystem.IsLinux())
        {
            var status = new LinuxSandboxSetupService().Inspect();
            return new SandboxPrerequisiteSnapshot("linux", runtime.Id, available && status.Ready, status.CanSetUp, [
                new("podman", "Rootless Podman", status.PodmanPresent, status.PodmanPresent ? "Podman is installed." : "Podman is not installed.", status.PodmanPresent ? null : status.CanSetUp ? "Create a sandbox and approve the PolicyKit prompt; Dramenex will install Podman." : status.Detail),
                new("gvisor", "gVisor runtime", status.RunscPresent, status.RunscPresent ? "The runsc isolation runtime is installed." : "The gVisor runsc runtime is missing.", status.RunscPresent ? null : status.CanSetUp ? "Create a sandbox and approve the PolicyKit prompt; Dramenex will install and verify gVisor." : status.Detail),
                new("policykit", "One-click setup", status.Ready || status.CanSetUp, status.Ready ? "No setup is needed." : status.CanSetUp ? "Dramenex can perform the required setup from this screen." : status.Detail, status.Ready || status.CanSetUp ? null : "Install a graphical PolicyKit agent or reinstall Dramenex Code if its setup script is missing.")
            ]);
        }
        return new SandboxPrerequisiteSnapshot("unknown", runtime.Id, available, false, [new("sandbox-runtime", "Sandbox runtime", available, available ? "The sandbox runtime is ready." : reason, available ? null : "Sandbox setup is not supported on this operating system.")]);
    }
    /// <summary>
    /// Reads stdout and stderr while waiting, so a full output pipe cannot stall the process. The
    /// timeout and the caller's token share one source, so a timeout surfaces as cancellation. A
    /// non-zero exit throws with stderr collapsed to one line.
    /// </summary>
    private static async Task RunAsync(System.Diagnostics.ProcessStartInfo startInfo, TimeSpan timeout, CancellationToken cancellationToken)
    {
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start " + startInfo.FileName + ".");
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); timeoutSource.CancelAfter(timeout);
        var stdout = process.StandardOutput.ReadToEndAsync(timeoutSource.Token);
        var stderr = process.StandardError.ReadToEndAsync(timeoutSource.Token);
        await process.WaitForExitAsync(timeoutSource.Token).ConfigureAwait(false);
        var error = await stderr.ConfigureAwait(false); await stdout.ConfigureAwait(false);
        if (process.ExitCode != 0) throw new InvalidOperationException($"Sandbox smoke test failed with exit code {process.ExitCode}: {SingleLine(error)}");
    }
    private static async Task EnsureLimaMachineAsync(CancellationToken cancellationToken)
    {
        // A zero exit from "limactl list" with the machine name means the machine already exists.
        // Any other exit creates it from the Podman template, allowing up to 10 minutes.
        var startInfo = new System.Diagnostics.ProcessStartInfo { FileName = "limactl", UseShellExecute = false, CreateNoWindow = true }; startInfo.ArgumentList.Add("list"); startInfo.ArgumentList.Add("dramenex-sandbox"); startInfo.ArgumentList.Add("--json"); startInfo.RedirectStandardOutput = true; startInfo.RedirectStandardError = true;
        using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException("Could not start limactl.");
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        if (process.ExitCode == 0) return;
        await RunAsync(new System.Diagnostics.ProcessStartInfo { FileName="limactl", UseShellExecute=false, CreateNoWindow=true, ArgumentList={"start","--name","dramenex-sandbox","template://podman"}, RedirectStandardOutput=true, RedirectStandardError=true }, TimeSpan.FromMinutes(10), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Collapses the exception message to one line and cuts it to 500 characters before it is sent
    /// as a health detail.
    /// </summary>
    private static string SafeDetail(Exception exception)
    {
        var value = SingleLine(exception.Message);
        return value.Length <= 500 ? value : value[..500];
    }
    private static string SingleLine(string value) => value.Replace('\r', ' ').Replace('\n', ' ').Trim();
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading for all of the server
    /// payloads and markers handled here.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Disposing Lifetime tears down the handlers that were installed on Manager. Every removal
    /// from the handler map disposes it.
    /// </summary>
    private sealed record EnvironmentRpcHandlers(RpcHandlerManager Manager, IDisposable Lifetime);
    private sealed record DesiredResponse(
        [property: JsonPropertyName("executionEnvironments")] IReadOnlyList<DesiredEnvironment> ExecutionEnvironments,
        [property: JsonPropertyName("recoveryOwnerFingerprint")] string RecoveryOwnerFingerprint);
    private sealed record DesiredEnvironment(string Id, string Kind, string Name, string MachineId, string Backend, string? Image, string LifecycleState, string HealthStatus, string? OperationTaskId, string? PersistentRoot);
    private sealed record SandboxOwnershipMarker(int Version, string ExecutionEnvironmentId, string OwnerFingerprint, string State);
    /// <summary>
    /// TimeoutMs is clamped differently for the two routes: 1–15 s for server-only paths and 1 s–16
    /// min for loopback forwarding.
    /// </summary>
    private sealed record DaemonControlRequest(string AccountId, string MachineId, string Id, string Method, string Path, JsonElement? Body, int TimeoutMs);
    private sealed record DaemonControlResult(int StatusCode, string Text);
    private sealed record MaterializeProjectRequest(string WorkspaceId, string ProjectId, string MachineId, string TargetPath, string? SourceExecutionEnvironmentId, string? SourcePath, string? ArchiveBase64);
    private sealed record ExportProjectRequest(string SourcePath);
}
