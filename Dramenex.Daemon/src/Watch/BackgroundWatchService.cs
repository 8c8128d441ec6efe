// Daemon-side background watch service.
//
// This service implements IBackgroundWatchRegistrar so the tool layer can
// register watches without depending on it.

using System.Collections.Concurrent;
using System.Net.Http.Headers;
using Dramenex.CodeAgent;
using Dramenex.CodeAgent.Tools;
using Dramenex.CodeAgent.Watch;
using Dramenex.Daemon.Api;
using Dramenex.Daemon.BackgroundTasks;
using Dramenex.Daemon.Configuration;
using Dramenex.Daemon.Persistence;
using Dramenex.Daemon.Transport;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Dramenex.Wire;

namespace Dramenex.Daemon.Watch;

/// <summary>
/// Daemon-resident background watch registry and polling loop. Registered as
/// a hosted service; one loop drives every active watch, so registering a
/// second watch never starts another thread.
/// </summary>
public sealed class BackgroundWatchService(
    IHttpClientFactory httpFactory,
    ILogger<BackgroundWatchService> logger,
    DaemonBackgroundTaskJournal? backgroundTasks = null,
    DramenexPaths? paths = null,
    IOptions<DramenexOptions>? options = null,
    ServerAuthTokenSource? serverAuthTokens = null,
    ILoggerFactory? loggerFactory = null) : IBackgroundWatchRegistrar, IHostedService, IAsyncDisposable
{
    /// <summary>
    /// Keeps background watches registered by the tool layer and polls them from one shared
    /// periodic loop until each reaches a terminal state, is cancelled, or passes its deadline.
    /// RegisterAsync records the watch in the background-task journal and, for scheduled reminder
    /// and command probes, in a JSON watch journal on disk so StartAsync can rebuild it after a
    /// daemon restart. Every two seconds the loop starts a fire-and-forget PollOnceAsync for each
    /// watch that is due and not already polling. Finishing paths first claim the watch through
    /// TryRemove, then update the task, drop the persisted entry, and send a notification.
    /// </summary>
    private static readonly TimeSpan TickInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Each poll is cut off after this long. A cut-off that is not caused by the service stopping
    /// or by the watch being cancelled lands in the general failure path and is retried at the next
    /// interval.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(30);
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    private readonly IHttpClientFactory _httpFactory = httpFactory;
    private readonly ILogger<BackgroundWatchService> _logger = logger;
    private readonly DaemonBackgroundTaskJournal? _backgroundTasks = backgroundTasks;
    private readonly IOptions<DramenexOptions>? _options = options;
    private readonly ServerAuthTokenSource? _serverAuthTokens = serverAuthTokens;
    private readonly ILoggerFactory? _loggerFactory = loggerFactory;
    /// <summary>
    /// Stays null when no paths object is injected. In that case CreatePersistedWatch returns null
    /// and nothing is persisted or restored.
    /// </summary>
    private readonly string? _watchJournalPath = paths is null ? null : Path.Combine(paths.HomeDir, "background-watches.journal.json");
    /// <summary>
    /// Live watches keyed by watch id. The loop enumerates this dictionary while registration,
    /// cancellation and finishing paths add and remove entries concurrently.
    /// </summary>
    private readonly ConcurrentDictionary<string, ActiveWatch> _watches = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializable copies of the resumable watches only. Every write of the journal file snapshots
    /// this dictionary in full.
    /// </summary>
    private readonly ConcurrentDictionary<string, PersistedWatch> _persistedWatches = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes journal writes, so concurrent finishes and registrations never interleave writes
    /// to the temporary file.
    /// </summary>
    private readonly SemaphoreSlim _fileGate = new(1, 1);
    private readonly Lock _startLock = new();

    private CancellationTokenSource? _loopCts;
    private Task? _loop;
    /// <summary>
    /// Set to 1 by the first StartAsync. Any later call sees a nonzero value from
    /// Interlocked.Exchange and skips restoring a second time.
    /// </summary>
    private int _hostStarted;

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.Exchange(ref _hostStarted, 1) != 0)
        {
            return;
        }

        // Restoring first fills _watches from the journal. The loop is then started only if a
        // watch survived; otherwise the first RegisterAsync starts it.
        await RestoreAsync(cancellationToken).ConfigureAwait(false);
        if (!_watches.IsEmpty)
        {
            EnsureLoop();
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        var cts = _loopCts;
        var loop = _loop;
        // A null source means EnsureLoop never ran, so there is no loop to stop.
        if (cts is null)
        {
            return;
        }

        await cts.CancelAsync().ConfigureAwait(false);
        if (loop is not null)
        {
            try
            {
                // The wait is bounded by the caller's token. If host shutdown gives up first, the
                // OperationCanceledException is swallowed and the loop may still be finishing.
                await loop.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Loop observed cancellation. Expected.
            }
        }
    }

    /// <summary>
    /// Synchronous convenience over <see cref="RegisterAsync"/>.
    /// </summary>
    public WatchHandle Register(WatchRequest request)
    {
        return RegisterAsync(request, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Register a watch and start (or keep) the polling loop.
    /// </summary>
    public async Task<WatchHandle> RegisterAsync(WatchRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // The N format gives 32 hex digits with no dashes. The task id is built from the watch id,
        // so the task id of any watch can be derived from the watch id.
        var id = $"watch_{Guid.NewGuid():N}";
        var taskId = "task_watch_" + id;
        var now = DateTimeOffset.UtcNow;
        // Intervals below five seconds are raised to five. For example, 2s becomes 5s and 10s
        // stays 10s. Because the loop ticks every two seconds, actual spacing is rounded up to the
        // next tick.
        var interval = ClampInterval(request.Interval);
        var deadline = now + request.Timeout;
        // Null for probes other than scheduled reminders and commands, or when there is no journal
        // path. Those watches live only in memory and are not resumed after a restart.
        var persisted = CreatePersistedWatch(id, taskId, request, interval, deadline);
        if (_backgroundTasks is not null)
        {
            // The task is created before the journal entry is written, and resumeAfterRestart
            // tells it whether a journal entry will back it. RestoreAsync relies on that flag to
            // pair tasks with journal entries.
            await _backgroundTasks.StartAsync(
                kind: "watch",
                sourceId: id,
                title: request.Probe.Title,
                summary: "Watching background work.",
                notifyRequesterOnCompletion: true,
                sessionId: request.SessionId,
                deepLink: SessionNotificationSupport.BuildCodeSessionDeepLink(request.SessionId, "latest"),
                resumeAfterRestart: persisted is not null,
                id: taskId,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }

        if (persisted is not null)
        {
            _persistedWatches[id] = persisted;
            try
            {
                // If the journal cannot be written, the in-memory entry is rolled back and the
                // already-started task is marked interrupted. The exception is then rethrown, so
                // the caller gets no handle and no live watch exists.
                await WriteWatchJournalAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                _persistedWatches.TryRemove(id, out _);
                if (_backgroundTasks is not null)
                {
                    await _backgroundTasks.UpdateAsync(
                        taskId,
                        "interrupted",
                        "The schedule could not be saved for restart recovery.",
                        errorCode: "schedule_persistence_failed",
                        cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }
                throw;
            }
        }

        // NextPoll starts at now, so the first poll happens on the first loop tick after
        // registration.
        var watch = new ActiveWatch(id, taskId, request, interval, now, deadline);
        _watches[id] = watch;
        AttachCancellation(watch);
        // Idempotent. An already running loop just picks up the new dictionary entry on its next
        // pass.
        EnsureLoop();

        _logger.LogInformation(
            "watch registered: id={Id} kind={Kind} title={Title} interval={Interval}s resumable={Resumable}.",
            id,
            request.Probe.Kind,
            request.Probe.Title,
            interval.TotalSeconds,
            persisted is not null);

        return new WatchHandle(id, request.Probe.Kind, request.Probe.Title);
    }

    private async Task RestoreAsync(CancellationToken cancellationToken)
    {
        // An unreadable journal is only logged, which leaves _persistedWatches empty rather than
        // failing host start.
        await LoadWatchJournalAsync(cancellationToken).ConfigureAwait(false);
        // Without a task journal there is no task state to validate entries against. Loaded
        // entries stay in memory but no live watch is rebuilt.
        if (_backgroundTasks is null)
        {
            return;
        }

        var tasks = _backgroundTasks.Snapshot().ToDictionary(task => task.Id, StringComparer.Ordinal);
        var restoredTaskIds = new HashSet<string>(StringComparer.Ordinal);
        var changed = false;
        foreach (var persisted in _persistedWatches.Values.ToArray())
        {
            // An entry is kept only if its task still exists, was marked resumable, and is in an
            // active state. Anything else is stale and is dropped from the journal.
            if (!tasks.TryGetValue(persisted.TaskId, out var task)
                || !task.ResumeAfterRestart
                || !DaemonBackgroundTaskStates.Active.Contains(task.State))
            {
                _persistedWatches.TryRemove(persisted.Id, out _);
                changed = true;
                continue;
            }

            // A cancel requested before the restart is completed here, since no live watch exists
            // yet to receive the cancellation callback.
            if (task.State == "cancelling")
            {
                await _backgroundTasks.UpdateAsync(
                    persisted.TaskId,
                    "cancelled",
                    "Background watch cancelled.",
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                _persistedWatches.TryRemove(persisted.Id, out _);
                changed = true;
                continue;
            }

            // ExecutionStarted is written before a scheduled command runs. If it is still set
            // after a restart, the command may have run partly, so it is reported as interrupted
            // rather than run again.
            if (persisted.ExecutionStarted)
            {
                await _backgroundTasks.UpdateAsync(
                    persisted.TaskId,
                    "interrupted",
                    "The daemon restarted while the scheduled command was running.",
                    errorCode: "scheduled_command_interrupted",
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                _persistedWatches.TryRemove(persisted.Id, out _);
                changed = true;
                continue;
            }

            // Returns null when the saved probe kind is unknown or its required fields are blank.
            var request = RestoreRequest(persisted);
            if (request is null)
            {
                await _backgroundTasks.UpdateAsync(
                    persisted.TaskId,
                    "interrupted",
                    "The saved schedule could not be restored.",
                    errorCode: "schedule_restore_failed",
                    cancellationToken: cancellationToken).ConfigureAwait(false);
                _persistedWatches.TryRemove(persisted.Id, out _);
                changed = true;
                continue;
            }

            var restoredWatch = new ActiveWatch(
                persisted.Id,
                persisted.TaskId,
                request,
                TimeSpan.FromMilliseconds(persisted.IntervalMs),
                DateTimeOffset.UtcNow,
                DateTimeOffset.FromUnixTimeMilliseconds(persisted.DeadlineAt));
            _watches[persisted.Id] = restoredWatch;
            AttachCancellation(restoredWatch);
            restoredTaskIds.Add(persisted.TaskId);
            _logger.LogInformation(
                "restored watch after daemon restart: id={Id} kind={Kind} title={Title}.",
                persisted.Id,
                request.Probe.Kind,
                request.Probe.Title);
        }

        // Every resumable task that the snapshot lists as active and whose id was not rebuilt into
        // a live watch above is marked interrupted.
        foreach (var task in tasks.Values)
        {
            if (task.ResumeAfterRestart
                && DaemonBackgroundTaskStates.Active.Contains(task.State)
                && !restoredTaskIds.Contains(task.Id))
            {
                await _backgroundTasks.UpdateAsync(
                    task.Id,
                    "interrupted",
                    "The saved schedule state is missing.",
                    errorCode: "schedule_resume_state_missing",
                    cancellationToken: cancellationToken).ConfigureAwait(false);
            }
        }

        // The journal is rewritten only if entries were dropped, which keeps the file in step with
        // _persistedWatches.
        if (changed)
        {
            await WriteWatchJournalAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private void AttachCancellation(ActiveWatch watch)
    {
        if (_backgroundTasks is null)
        {
            return;
        }

        // The callback discards its task, so CancelWatchAsync runs fire-and-forget. The returned
        // registration is disposed by whichever path finishes the watch.
        watch.CancellationRegistration = _backgroundTasks.RegisterCancellation(
            watch.TaskId,
            () => _ = CancelWatchAsync(watch));
    }

    private async Task CancelWatchAsync(ActiveWatch watch)
    {
        // TryRemove arbitrates between cancellation and the poll's own finishing paths. Only the
        // caller that removes this exact instance updates the task and notifies.
        if (!TryRemove(watch))
        {
            return;
        }

        // Cancelling this source also cancels the linked token of any poll in flight. That poll
        // then takes its early-return path without touching the task again.
        await watch.PollCancellation.CancelAsync().ConfigureAwait(false);
        watch.CancellationRegistration?.Dispose();
        if (_backgroundTasks is not null)
        {
            await _backgroundTasks.UpdateAsync(
                watch.TaskId,
                "cancelled",
                "Background watch cancelled.",
                cancellationToken: CancellationToken.None).ConfigureAwait(false);
        }
        await RemovePersistedWatchAsync(watch.Id).ConfigureAwait(false);
        watch.PollCancellation.Dispose();
    }

    /// <summary>
    /// The read outside the lock is a fast path. The second check inside the lock ensures that two
    /// concurrent first registrations create only one loop.
    /// </summary>
    private void EnsureLoop()
    {
        if (_loop is not null)
        {
            return;
        }

        using (_startLock.EnterScope())
        {
            if (_loop is not null)
            {
                return;
            }

            _loopCts = new CancellationTokenSource();
            _loop = Task.Run(() => RunLoopAsync(_loopCts.Token));
        }
    }

    private async Task RunLoopAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TickInterval);
        try
        {
            // WaitForNextTickAsync throws when the token is cancelled. That exception is caught
            // below and ends the loop quietly.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                var now = DateTimeOffset.UtcNow;
                // Enumerating a ConcurrentDictionary does not throw when other threads change it,
                // so watches added or removed mid-pass are simply seen or missed.
                foreach (var watch in _watches.Values)
                {
                    if (now < watch.NextPoll)
                    {
                        continue;
                    }

                    // Claims the watch by moving InFlight from 0 to 1. A watch whose previous poll
                    // is still running is skipped on this tick and checked again on the next.
                    if (Interlocked.CompareExchange(ref watch.InFlight, 1, 0) != 0)
                    {
                        continue;
                    }

                    // Not awaited, so a slow probe does not delay other watches. PollOnceAsync
                    // handles its own exceptions and always resets InFlight.
                    _ = PollOnceAsync(watch, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Service stopping.
        }
        catch (Exception ex)
        {
            // Any other exception ends the loop for good after being logged, because nothing
            // restarts it while _loop is set.
            _logger.LogError(ex, "watch loop crashed.");
        }
    }

    private async Task PollOnceAsync(ActiveWatch watch, CancellationToken serviceCancellationToken)
    {
        try
        {
            // The poll stops on service shutdown, on watch cancellation, or after PollTimeout,
            // whichever comes first.
            using var pollCts = CancellationTokenSource.CreateLinkedTokenSource(
                serviceCancellationToken,
                watch.PollCancellation.Token);
            pollCts.CancelAfter(PollTimeout);

            WatchPoll poll;
            try
            {
                // Once a scheduled command is due, the execution flag is persisted before the
                // probe gets to run it. If that write fails, the exception lands in the general
                // catch below and the probe is not polled this time.
                if (watch.Request.Probe is ScheduledCommandProbe scheduledCommand
                    && DateTimeOffset.UtcNow >= scheduledCommand.DueAt)
                {
                    await MarkCommandExecutionStartedAsync(watch.Id, pollCts.Token).ConfigureAwait(false);
                }

                poll = await watch.Request.Probe.PollAsync(pollCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (serviceCancellationToken.IsCancellationRequested
                                                     || watch.PollCancellation.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // A failed poll is not a watch failure: the probed endpoint
                // may come back. Keep polling until the deadline.
                _logger.LogDebug(ex, "watch poll failed: id={Id}.", watch.Id);
                // Errors count toward the deadline. For example, with a deadline ten minutes after
                // registration, an endpoint that keeps failing is retried every interval until
                // then and is then reported as unreachable.
                if (DateTimeOffset.UtcNow >= watch.Deadline)
                {
                    // Losing the race means cancellation already removed the watch, so this path
                    // does nothing more.
                    if (!TryRemove(watch))
                    {
                        return;
                    }

                    watch.CancellationRegistration?.Dispose();
                    if (_backgroundTasks is not null)
                    {
                        await _backgroundTasks.UpdateAsync(
                            watch.TaskId,
                            "failed",
                            "The watch endpoint could not be reached.",
                            errorCode: "watch_unreachable",
                            cancellationToken: CancellationToken.None).ConfigureAwait(false);
                    }

                    await RemovePersistedWatchAsync(watch.Id).ConfigureAwait(false);
                    watch.PollCancellation.Dispose();
                    await NotifyAsync(watch, "Watch stopped: " + watch.Request.Probe.Title, "Stopped watching because the status endpoint could not be reached.", "session.failed").ConfigureAwait(false);
                    return;
                }

                // A failure before the deadline just reschedules the watch. Nothing is reported to
                // the task journal.
                watch.NextPoll = DateTimeOffset.UtcNow + watch.Interval;
                return;
            }

            // Terminal states end the watch regardless of the deadline. A non-terminal poll falls
            // through to the deadline check below.
            if (poll.IsTerminal)
            {
                if (!TryRemove(watch))
                {
                    return;
                }
                watch.CancellationRegistration?.Dispose();
                if (_backgroundTasks is not null)
                {
                    await _backgroundTasks.UpdateAsync(
                        watch.TaskId,
                        poll.State switch
                        {
                            WatchState.Succeeded => "succeeded",
                            WatchState.Canceled => "cancelled",
                            _ => "failed"
                        },
                        poll.State == WatchState.Succeeded
                            ? "Background watch completed."
                            : poll.State == WatchState.Canceled
                                ? "Background watch cancelled."
                                : "Background watch failed.",
                        errorCode: poll.State == WatchState.Failed ? "watch_failed" : null,
                        cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }

                await RemovePersistedWatchAsync(watch.Id).ConfigureAwait(false);
                watch.PollCancellation.Dispose();

                // Labels the notification title, for example "Failed: " followed by the probe
                // title.
                var prefix = poll.State switch
                {
                    WatchState.Succeeded => "Succeeded: ",
                    WatchState.Failed => "Failed: ",
                    WatchState.Canceled => "Canceled: ",
                    _ => ""
                };
                var category = poll.State == WatchState.Succeeded
                    ? "session.completed"
                    : "session.failed";
                // Failures are always notified. Success is notified only with NotifyOnSuccess, and
                // cancellation only with NotifyOnCanceled. For example, a cancelled poll with
                // NotifyOnCanceled false updates the task but sends nothing.
                if (poll.State != WatchState.Succeeded || watch.Request.NotifyOnSuccess)
                {
                    if (poll.State != WatchState.Canceled || watch.Request.NotifyOnCanceled)
                    {
                        await NotifyAsync(watch, prefix + watch.Request.Probe.Title, poll.Summary, category).ConfigureAwait(false);
                    }
                }
                return;
            }

            // Reached only after a successful, non-terminal poll. The work is still running, so
            // the task is interrupted rather than failed.
            if (DateTimeOffset.UtcNow >= watch.Deadline)
            {
                if (!TryRemove(watch))
                {
                    return;
                }
                watch.CancellationRegistration?.Dispose();
                if (_backgroundTasks is not null)
                {
                    await _backgroundTasks.UpdateAsync(
                        watch.TaskId,
                        "interrupted",
                        "The watch window ended while work was still running.",
                        errorCode: "watch_timeout",
                        cancellationToken: CancellationToken.None).ConfigureAwait(false);
                }

                await RemovePersistedWatchAsync(watch.Id).ConfigureAwait(false);
                watch.PollCancellation.Dispose();
                var stopped = "Still running after the watch window. Last status: " + poll.Summary;
                await NotifyAsync(watch, "Still running: " + watch.Request.Probe.Title, stopped, "session.failed").ConfigureAwait(false);
                return;
            }

            // Schedules the next poll relative to when this poll finished, not when it started, so
            // a slow probe stretches the spacing.
            watch.NextPoll = DateTimeOffset.UtcNow + watch.Interval;
        }
        finally
        {
            // Runs on every exit, including early returns, so the watch becomes eligible for the
            // next loop tick.
            Interlocked.Exchange(ref watch.InFlight, 0);
        }
    }

    private async Task MarkCommandExecutionStartedAsync(string watchId, CancellationToken cancellationToken)
    {
        // Watches without a journal entry, and those already marked, need no write. Later due
        // polls for the same command therefore skip the disk write.
        if (!_persistedWatches.TryGetValue(watchId, out var persisted) || persisted.ExecutionStarted)
        {
            return;
        }

        var updated = persisted with { ExecutionStarted = true };
        // The updated record replaces the old one in memory before the write. If the write fails,
        // the catch restores the old record so memory and disk stay in step.
        _persistedWatches[watchId] = updated;
        try
        {
            await WriteWatchJournalAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _persistedWatches[watchId] = persisted;
            throw;
        }
    }

    private async Task NotifyAsync(ActiveWatch watch, string title, string body, string category)
    {
        var deepLink = SessionNotificationSupport.BuildCodeSessionDeepLink(watch.Request.SessionId, "latest");
        var collapseId = SessionNotificationSupport.CollapseId(category, watch.Request.SessionId, watch.Id);
        var threadId = SessionNotificationSupport.ThreadId(watch.Request.SessionId);
        var notification = new SessionNotificationEvent(
            category,
            title,
            body,
            "info",
            "high",
            DeepLink: deepLink,
            CollapseId: collapseId,
            ThreadId: threadId);

        // A request-supplied emitter gets the notification first. When the HTTP target below
        // resolves to both a URL and a token, the HTTP send still happens afterwards.
        watch.Request.NotificationEmitter?.EmitNotification(Guid.NewGuid().ToString("N"), notification);

        // The account notification route is tried only when the request has no emitter and all
        // three daemon services are present. A true result ends delivery, while false or missing
        // credentials fall through to HTTP.
        if (watch.Request.NotificationEmitter is null
            && _serverAuthTokens is not null
            && _options is not null
            && _loggerFactory is not null)
        {
            var credentials = await _serverAuthTokens.GetCredentialsAsync(CancellationToken.None).ConfigureAwait(false);
            if (credentials is not null)
            {
                var emitter = new AccountNotificationEmitter(
                    credentials,
                    _options,
                    _httpFactory,
                    _loggerFactory.CreateLogger<AccountNotificationEmitter>());
                if (await emitter.EmitAccountNotificationAsync(notification, cancellationToken: CancellationToken.None).ConfigureAwait(false))
                {
                    return;
                }
            }
        }

        // The URL and token from the request win. Blank values fall back to the configured server
        // URL and to a token from the token source.
        var url = watch.Request.NotifyServerUrl;
        if (string.IsNullOrWhiteSpace(url))
        {
            url = _options?.Value.EffectiveServerUrl;
        }

        var token = watch.Request.NotifyBearerToken;
        if (string.IsNullOrWhiteSpace(token) && _serverAuthTokens is not null)
        {
            token = await _serverAuthTokens.GetTokenAsync(CancellationToken.None).ConfigureAwait(false);
        }

        // Both a URL and a token are required for the HTTP send. The warning is skipped when an
        // emitter already received the notification.
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(token))
        {
            if (watch.Request.NotificationEmitter is null)
            {
                _logger.LogWarning(
                    "watch {Id} completed but has no notify target configured.",
                    watch.Id);
            }
            return;
        }

        // Notifications use CancellationToken.None because they run after the watch has been
        // removed. Shutdown should not drop a final result that is already recorded.
        var ok = await NotifySender.SendAsync(
            _httpFactory.CreateClient(nameof(BackgroundWatchService)),
            url,
            token,
            title,
            body,
            "high",
            watch.Request.SessionId,
            CancellationToken.None,
            new NotifySenderMetadata(
                DeepLink: deepLink,
                Category: category,
                CollapseId: collapseId,
                ThreadId: threadId)).ConfigureAwait(false);

        _logger.LogInformation(
            "watch {Id} notified: ok={Ok} title={Title}.",
            watch.Id,
            ok,
            title);
    }

    private PersistedWatch? CreatePersistedWatch(
        string id,
        string taskId,
        WatchRequest request,
        TimeSpan interval,
        DateTimeOffset deadline)
    {
        if (_watchJournalPath is null)
        {
            return null;
        }

        // Only the two scheduled probe types can be rebuilt from plain saved fields. A reminder
        // saves its summary, and a command saves its directory, command text and timeout.
        return request.Probe switch
        {
            ScheduledReminderProbe reminder => new PersistedWatch(
                id,
                taskId,
                reminder.Kind,
                reminder.Title,
                reminder.Summary,
                reminder.DueAt.ToUnixTimeMilliseconds(),
                null,
                null,
                null,
                (long)interval.TotalMilliseconds,
                deadline.ToUnixTimeMilliseconds(),
                request.SessionId,
                false),
            ScheduledCommandProbe command => new PersistedWatch(
                id,
                taskId,
                command.Kind,
                command.Title,
                null,
                command.DueAt.ToUnixTimeMilliseconds(),
                command.WorkingDirectory,
                command.Command,
                command.TimeoutMs,
                (long)interval.TotalMilliseconds,
                deadline.ToUnixTimeMilliseconds(),
                request.SessionId,
                false),
            _ => null
        };
    }

    private WatchRequest? RestoreRequest(PersistedWatch persisted)
    {
        var dueAt = DateTimeOffset.FromUnixTimeMilliseconds(persisted.DueAt);
        IWatchProbe? probe = persisted.ProbeKind switch
        {
            "scheduled-reminder" when persisted.Summary is not null
                => new ScheduledReminderProbe(dueAt, persisted.Title, persisted.Summary),
            "scheduled-command" when !string.IsNullOrWhiteSpace(persisted.WorkingDirectory)
                                      && !string.IsNullOrWhiteSpace(persisted.Command)
                => new ScheduledCommandProbe(
                    dueAt,
                    persisted.WorkingDirectory,
                    persisted.Command,
                    persisted.CommandTimeoutMs ?? 60000),
            _ => null
        };
        if (probe is null)
        {
            return null;
        }

        var deadline = DateTimeOffset.FromUnixTimeMilliseconds(persisted.DeadlineAt);
        return new WatchRequest
        {
            Probe = probe,
            Interval = TimeSpan.FromMilliseconds(persisted.IntervalMs),
            Timeout = deadline > DateTimeOffset.UtcNow ? deadline - DateTimeOffset.UtcNow : TimeSpan.Zero,
            NotifyServerUrl = _options?.Value.EffectiveServerUrl,
            SessionId = persisted.SessionId
        };
    }

    private async Task LoadWatchJournalAsync(CancellationToken cancellationToken)
    {
        if (_watchJournalPath is null || !File.Exists(_watchJournalPath))
        {
            return;
        }

        try
        {
            await using var stream = File.OpenRead(_watchJournalPath);
            var document = await System.Text.Json.JsonSerializer.DeserializeAsync<PersistedWatchDocument>(
                stream,
                JsonOptions,
                cancellationToken).ConfigureAwait(false);
            // Entries are merged by id into the dictionary, so a duplicated id keeps the last one
            // read.
            foreach (var watch in document?.Watches ?? [])
            {
                _persistedWatches[watch.Id] = watch;
            }
        }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            _logger.LogWarning(ex, "Ignoring unreadable background-watch journal at {Path}.", _watchJournalPath);
        }
    }

    private async Task RemovePersistedWatchAsync(string watchId)
    {
        // Skips the disk write when the watch was never persisted or was already removed.
        if (!_persistedWatches.TryRemove(watchId, out _))
        {
            return;
        }

        await WriteWatchJournalAsync(CancellationToken.None).ConfigureAwait(false);
    }

    private async Task WriteWatchJournalAsync(CancellationToken cancellationToken)
    {
        if (_watchJournalPath is null)
        {
            return;
        }

        // Cancellation is honoured only while waiting for the gate. Once inside, the caller's
        // token still governs the file write itself.
        await _fileGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var document = new PersistedWatchDocument(
                1,
                [.. _persistedWatches.Values.OrderBy(watch => watch.Id, StringComparer.Ordinal)]);
            var temporaryPath = _watchJournalPath + ".tmp";
            await File.WriteAllTextAsync(
                temporaryPath,
                System.Text.Json.JsonSerializer.Serialize(document, JsonOptions),
                cancellationToken).ConfigureAwait(false);
            // Writing to a temporary file and then moving it over the journal means a reader sees
            // either the old or the new file, never a partial one.
            File.Move(temporaryPath, _watchJournalPath, overwrite: true);
        }
        finally
        {
            _fileGate.Release();
        }
    }

    private bool TryRemove(ActiveWatch watch)
    {
        // The removed value must be this same instance, not just an entry with the same id. The
        // caller that wins this call is the only one allowed to finish the watch.
        return _watches.TryRemove(watch.Id, out var removed) && ReferenceEquals(removed, watch);
    }

    private static TimeSpan ClampInterval(TimeSpan interval) =>
        interval < TimeSpan.FromSeconds(5) ? TimeSpan.FromSeconds(5) : interval;

    public async ValueTask DisposeAsync()
    {
        // The loop is stopped before its token source and the file gate are disposed.
        await StopAsync(CancellationToken.None).ConfigureAwait(false);
        _loopCts?.Dispose();
        _fileGate.Dispose();
    }

    private sealed record PersistedWatchDocument(
        int Version,
        IReadOnlyList<PersistedWatch> Watches);

    /// <summary>
    /// Times are Unix milliseconds. Summary is set only for reminders, while WorkingDirectory,
    /// Command and CommandTimeoutMs are set only for commands.
    /// </summary>
    private sealed record PersistedWatch(
        string Id,
        string TaskId,
        string ProbeKind,
        string Title,
        string? Summary,
        long DueAt,
        string? WorkingDirectory,
        string? Command,
        int? CommandTimeoutMs,
        long IntervalMs,
        long DeadlineAt,
        string? SessionId,
        bool ExecutionStarted);

    /// <summary>
    /// Mutable per-watch state shared between the loop thread and that watch's poll task.
    /// </summary>
    private sealed class ActiveWatch(
        string id,
        string taskId,
        WatchRequest request,
        TimeSpan interval,
        DateTimeOffset nextPoll,
        DateTimeOffset deadline)
    {
        /// <summary>
        /// Stored as UTC ticks in a long so reads and writes can go through Interlocked and stay
        /// atomic across threads.
        /// </summary>
        private long _nextPollTicks = nextPoll.UtcTicks;

        public string Id { get; } = id;
        public string TaskId { get; } = taskId;
        public WatchRequest Request { get; } = request;
        public IDisposable? CancellationRegistration { get; set; }
        /// <summary>
        /// Owned by the watch. Cancelling it stops any poll in flight, and the finishing path that
        /// removes the watch disposes it.
        /// </summary>
        public CancellationTokenSource PollCancellation { get; } = new();
        public TimeSpan Interval { get; } = interval;

        public DateTimeOffset NextPoll
        {
            // Rebuilt with a zero offset, which matches the UTC ticks that the setter stores.
            get => new(Interlocked.Read(ref _nextPollTicks), TimeSpan.Zero);
            set => Interlocked.Exchange(ref _nextPollTicks, value.UtcTicks);
        }

        public DateTimeOffset Deadline { get; } = deadline;

        /// <summary>
        /// 0 idle, 1 poll in flight. Guarantees at most one probe request per
        /// watch runs at a time; polls launch fire-and-forget so the loop
        /// never stalls on a slow probe.
        /// </summary>
        public int InFlight;
    }
}
