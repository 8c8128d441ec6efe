using System.Collections.Concurrent;
using System.Text.Json;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;

namespace Dramenex.Daemon.BackgroundTasks;

/// <summary>
/// The daemon's record of its long-running work (scans, distillation, shell commands, watches,
/// environment operations). Tasks are kept in memory and written to
/// &lt;home&gt;/background-tasks.journal.json; on start, a task that was still active when the
/// previous process ended becomes "interrupted" unless it resumes after a restart. Cancellation
/// requests reach the work through the callbacks it registers.
/// </summary>
public sealed class DaemonBackgroundTaskJournal : IHostedService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly string _journalPath;
    private readonly SettingsStore _settings;
    private readonly ILogger<DaemonBackgroundTaskJournal> _logger;
    /// <summary>
    /// Tasks are keyed by id. A restart under the same id replaces the previous entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DaemonBackgroundTask> _tasks = new(StringComparer.Ordinal);
    /// <summary>
    /// Callbacks are keyed per task by registration key, so one task can hold several callbacks and
    /// each can be removed alone.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<long, Action>> _cancellations =
        new(StringComparer.Ordinal);
    private readonly SemaphoreSlim _fileGate = new(1, 1);
    /// <summary>
    /// Registration keys are unique across all tasks, not per task.
    /// </summary>
    private long _nextRegistration;
    /// <summary>
    /// Versions rise with every change; Load resumes from the highest saved version, so they keep
    /// rising after a restart.
    /// </summary>
    private long _producerVersion;

    public DaemonBackgroundTaskJournal(DramenexPaths paths, SettingsStore settings, ILogger<DaemonBackgroundTaskJournal> logger)
    {
        _journalPath = Path.Combine(paths.HomeDir, "background-tasks.journal.json");
        _settings = settings;
        _logger = logger;
        // The journal is read synchronously in the constructor, before StartAsync marks
        // interrupted tasks.
        Load();
    }

    /// <summary>
    /// The snapshot is ordered by CreatedAt and is also what SaveAsync writes.
    /// </summary>
    public IReadOnlyList<DaemonBackgroundTask> Snapshot() =>
        _tasks.Values.OrderBy(task => task.CreatedAt).ToArray();

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var task in _tasks.Values)
        {
            // Active tasks not flagged to resume become "interrupted" and can no longer be
            // cancelled; a resuming task keeps its state.
            if (DaemonBackgroundTaskStates.Active.Contains(task.State) && !task.ResumeAfterRestart)
            {
                _tasks[task.Id] = task with
                {
                    State = DaemonBackgroundTaskStates.Interrupted,
                    Summary = "The daemon restarted while this task was running.",
                    CanCancel = false,
                    UpdatedAt = now,
                    FinishedAt = now,
                    ProducerVersion = Interlocked.Increment(ref _producerVersion),
                };
            }
        }

        // The journal is saved even when no task changed.
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Stopping only saves the journal; running tasks are not cancelled or marked.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => SaveAsync(cancellationToken);

    /// <summary>
    /// Starts (or restarts) a task in state "running". Without an id, one is made from the kind
    /// and source id.
    /// </summary>
    public async Task<DaemonBackgroundTask> StartAsync(
        string kind,
        string sourceId,
        string title,
        string? summary = null,
        string? executionEnvironmentId = null,
        string? projectId = null,
        string? workspaceId = null,
        string? sessionId = null,
        string? deepLink = null,
        bool canCancel = false,
        string? id = null,
        bool resumeAfterRestart = false,
        CancellationToken cancellationToken = default,
        bool notifyRequesterOnCompletion = false,
        string? parentTaskId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(kind);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        var settings = await _settings.ReadAsync(cancellationToken).ConfigureAwait(false);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // For example, kind "scan.repo" and source "abc" give "task_scan_repo_abc", so the same
        // kind and source restart one task. A blank source gets a random id.
        var taskId = string.IsNullOrWhiteSpace(id) ? "task_" + kind.Replace('.', '_') + "_" + (string.IsNullOrWhiteSpace(sourceId) ? Guid.NewGuid().ToString("N") : sourceId) : id;
        var task = new DaemonBackgroundTask(
            taskId,
            kind,
            sourceId,
            parentTaskId!,
            settings.MachineId ?? "",
            executionEnvironmentId!,
            projectId!,
            workspaceId!,
            sessionId!,
            DaemonBackgroundTaskStates.Running,
            title,
            summary!,
            null,
            null,
            null!,
            deepLink!,
            canCancel,
            null!,
            null!,
            now,
            now,
            now,
            null,
            Interlocked.Increment(ref _producerVersion),
            resumeAfterRestart);
        // Cancellation callbacks already registered under this id are kept across a restart of the
        // task.
        _tasks[taskId] = task;

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        return task;
    }

    /// <summary>
    /// Moves a task to <paramref name="state"/>. A terminal state sets FinishedAt and drops the
    /// task's cancellation callbacks. An unknown task id is logged and ignored.
    /// </summary>
    public async Task<DaemonBackgroundTask?> UpdateAsync(
        string taskId,
        string state,
        string? summary = null,
        double? progressCurrent = null,
        double? progressTotal = null,
        string? progressUnit = null,
        string? errorCode = null,
        CancellationToken cancellationToken = default)
    {
        // An unknown id returns null and nothing is saved.
        if (!_tasks.TryGetValue(taskId, out var current))
        {
            _logger.LogDebug("Background task {TaskId} is not in the journal; update to {State} dropped.", taskId, state);
            return null;
        }

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Whether the task is active is judged from the new state, not the old one.
        var active = DaemonBackgroundTaskStates.Active.Contains(state);
        var updated = current with
        {
            State = state,
            Summary = summary ?? current.Summary,
            ProgressCurrent = progressCurrent ?? current.ProgressCurrent,
            ProgressTotal = progressTotal ?? current.ProgressTotal,
            ProgressUnit = progressUnit ?? current.ProgressUnit,
            ErrorCode = errorCode ?? current.ErrorCode,
            CanCancel = active && current.CanCancel,
            UpdatedAt = now,
            FinishedAt = active ? null : now,
            ProducerVersion = Interlocked.Increment(ref _producerVersion),
        };
        _tasks[taskId] = updated;
        if (!active)
        {
            // A later Dispose of a dropped registration removes from the detached dictionary and
            // has no effect. A callback registered after this stays until the next terminal
            // update.
            _cancellations.TryRemove(taskId, out _);
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// Runs <paramref name="cancel"/> when cancellation of the task is requested, until the result
    /// is disposed.
    /// </summary>
    public IDisposable RegisterCancellation(string taskId, Action cancel)
    {
        ArgumentNullException.ThrowIfNull(cancel);
        var key = Interlocked.Increment(ref _nextRegistration);
        // Registration does not check that the task exists.
        var callbacks = _cancellations.GetOrAdd(taskId, _ => new ConcurrentDictionary<long, Action>());
        callbacks[key] = cancel;
        return new Registration(() => callbacks.TryRemove(key, out _));
    }

    /// <summary>
    /// False when the task is unknown, finished or not cancellable. Otherwise the task becomes
    /// "cancelling" and its registered callbacks run; the work reports the final state.
    /// </summary>
    public async Task<bool> RequestCancellationAsync(string taskId, CancellationToken cancellationToken = default)
    {
        if (!_tasks.TryGetValue(taskId, out var task)
            || !task.CanCancel
            || !DaemonBackgroundTaskStates.Active.Contains(task.State))
        {
            return false;
        }

        // The "cancelling" state is saved before any callback runs.
        await UpdateAsync(taskId, DaemonBackgroundTaskStates.Cancelling, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (_cancellations.TryGetValue(taskId, out var callbacks))
        {
            foreach (var cancel in callbacks.Values)
            {
                // Callbacks run synchronously on the caller; one that throws is logged and the
                // rest still run.
                try
                {
                    cancel();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Cancellation callback of background task {TaskId} failed.", taskId);
                }
            }
        }

        return true;
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_journalPath))
            {
                return;
            }

            // An unreadable journal leaves the daemon with no tasks, and the next save replaces
            // the file. Other exception types propagate from the constructor.
            var tasks = JsonSerializer.Deserialize<List<DaemonBackgroundTask>>(File.ReadAllText(_journalPath), JsonOptions);
            foreach (var task in tasks ?? [])
            {
                _tasks[task.Id] = task;
                // Load runs before any other access, so the plain assignment does not race.
                _producerVersion = Math.Max(_producerVersion, task.ProducerVersion);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Background task journal {Path} could not be read; starting empty.", _journalPath);
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // One writer at a time. The snapshot is taken inside the gate, so each save writes the
        // state at that moment.
        await _fileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_journalPath)!);
            // The journal is written to a temporary file and then moved over the old one, so a
            // failed write leaves the previous journal intact.
            var temporary = _journalPath + ".tmp";
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(Snapshot(), JsonOptions), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, _journalPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Background task journal {Path} could not be written.", _journalPath);
        }
        finally
        {
            _fileGate.Release();
        }
    }

    private sealed class Registration(Action remove) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Dispose removes the callback once; later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                remove();
            }
        }
    }
}
