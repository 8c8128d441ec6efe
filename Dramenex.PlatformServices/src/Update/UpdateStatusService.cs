/*
 * Tracks and reports the application's update state by combining a cached feed probe, an in-memory
 * download phase and the guardian ledger state read through an IUpdateInstallation. Check,
 * download and apply each record their outcome and check time under one lock and then raise
 * StatusChanged. GetStatus builds the same kind of snapshot on demand without contacting the feed.
 * A finished download keeps its guardian and UpdateInfo, so a later apply installs that package
 * instead of checking again. Installation and feed failures are logged and turned into
 * unsupported, last-known or "error" results rather than thrown.
 */
using Dramenex.PlatformServices.AutoUpdate;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dramenex.PlatformServices.Update;

public sealed class UpdateStatusService
{
    private readonly IUpdateInstallation _installation;
    private readonly ILogger _log;
    /// <summary>
    /// Guards the probe and timestamp, the in-flight check task, and all download and pending
    /// fields.
    /// </summary>
    private readonly object _gate = new();

    /// <summary>
    /// Null until the first successful check, download or apply, so Compose reports no update
    /// available and a null LatestVersion.
    /// </summary>
    private volatile UpdateProbeResult? _lastProbe;
    private DateTime? _lastCheckedUtc;
    /// <summary>
    /// Lets concurrent callers share a single feed request while it is still running.
    /// </summary>
    private Task<UpdateStatus>? _activeCheck;

    /// <summary>
    /// Set together when a download finishes and cleared together when one starts or fails.
    /// ApplyUpdateAsync uses them only when both are non-null.
    /// </summary>
    private UpdateGuardian? _pendingGuardian;
    private UpdateInfo? _pendingUpdate;
    /// <summary>
    /// In Compose, a non-None phase overrides the guardian and probe when choosing State.
    /// </summary>
    private DownloadPhase _downloadPhase = DownloadPhase.None;
    private int _downloadPercent;
    private string? _downloadVersion;

    /// <summary>
    /// Subscribers may run on a thread-pool thread, because the awaits use ConfigureAwait(false).
    /// An exception from one subscriber is caught and logged.
    /// </summary>
    public event Action<UpdateStatus>? StatusChanged;

    public UpdateStatusService(
        IUpdateInstallation? installation = null,
        ILogger<UpdateStatusService>? logger = null)
    {
        // Without an injected installation, the service talks to Velopack directly.
        _installation = installation ?? new VelopackUpdateInstallation();
        _log = logger ?? NullLogger<UpdateStatusService>.Instance;
    }

    public UpdateStatus GetStatus()
    {
        try
        {
            // Unpackaged builds never expose a cached probe, even one recorded earlier.
            if (!_installation.Packaged)
            {
                return UpdateStatus.Unsupported(_installation.CurrentVersion);
            }

            UpdateProbeResult? probe;
            DateTime? checkedUtc;
            // Probe and timestamp are read together, so the snapshot never pairs one check's
            // result with another check's time.
            lock (_gate)
            {
                probe = _lastProbe;
                checkedUtc = _lastCheckedUtc;
            }

            return Compose(probe, checkedUtc);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "GetStatus failed; reporting unsupported.");
            // Any failure, including one from the Packaged probe, is reported as unsupported.
            return UpdateStatus.Unsupported(SafeCurrentVersion());
        }
    }

    public Task<UpdateStatus> CheckForUpdatesAsync()
    {
        if (!SafePackaged())
        {
            return Task.FromResult(UpdateStatus.Unsupported(SafeCurrentVersion()));
        }

        lock (_gate)
        {
            // While a check is pending, every caller gets the same task; once it completes, the
            // next call starts a new feed request.
            if (_activeCheck is { IsCompleted: false } inFlight)
            {
                return inFlight;
            }

            // The core method runs synchronously up to its first await, so the Packaged probe and
            // feed creation happen while _gate is held. Monitor locks are reentrant, so a feed
            // that completes synchronously can take _gate again without deadlocking.
            _activeCheck = CheckForUpdatesCoreAsync();
            return _activeCheck;
        }
    }

    private async Task<UpdateStatus> CheckForUpdatesCoreAsync()
    {
        // Checked again because the packaging probe can throw and is re-evaluated on every call.
        if (!SafePackaged())
        {
            return UpdateStatus.Unsupported(SafeCurrentVersion());
        }

        UpdateProbeResult probe;
        try
        {
            var feed = _installation.CreateFeed();
            if (feed is null)
            {
                // A null feed means no Velopack manager could be built.
                return UpdateStatus.Unsupported(SafeCurrentVersion());
            }

            var current = await feed.CheckForUpdatesAsync().ConfigureAwait(false);
            // A null result from the feed means nothing newer is published.
            probe = current is null
                ? UpdateProbeResult.UpToDate
                : UpdateProbeResult.Available(current.Version);
        }
        catch (Exception ex)
        {
            // A failed check leaves the cached probe and timestamp as they were, so status shows
            // the last known result rather than an error until the next check.
            _log.LogWarning(ex, "Feed check failed; keeping last known status.");
            return GetStatus();
        }

        // The timestamp advances only on a successful check.
        var checkedUtc = DateTime.UtcNow;
        lock (_gate)
        {
            _lastProbe = probe;
            _lastCheckedUtc = checkedUtc;
        }

        var status = Compose(probe, checkedUtc);
        // The composed status is passed in, so subscribers receive exactly the snapshot that is
        // returned.
        RaiseStatusChanged(status);
        return status;
    }

    public async Task<UpdateApplyResult> DownloadUpdateAsync()
    {
        if (!SafePackaged())
        {
            return UpdateApplyResult.NotAvailable(
                "not-packaged",
                "Auto-update is not available on this build (no Velopack install).",
                GetStatus());
        }

        try
        {
            // Each download builds a fresh guardian; the one that finishes is kept for
            // ApplyUpdateAsync.
            var guardian = _installation.CreateGuardian();
            if (guardian is null)
            {
                return UpdateApplyResult.NotAvailable(
                    "unsupported", "Auto-update is not available on this build.", GetStatus());
            }

            // Any earlier pending download is forgotten before the new attempt, even if that
            // attempt later fails.
            lock (_gate)
            {
                _downloadPhase = DownloadPhase.Downloading;
                _downloadPercent = 0;
                _downloadVersion = null;
                _pendingGuardian = null;
                _pendingUpdate = null;
            }
            RaiseStatusChanged();

            // Reports are clamped and raise an event only when the value changes. For example, 120
            // becomes 100, and two reports of 40 raise once. Reports arriving after the phase has
            // left Downloading are ignored.
            var progress = new Progress<int>(p =>
            {
                var changed = false;
                lock (_gate)
                {
                    if (_downloadPhase == DownloadPhase.Downloading)
                    {
                        var clamped = Math.Clamp(p, 0, 100);
                        changed = clamped != _downloadPercent;
                        _downloadPercent = clamped;
                    }
                }
                if (changed)
                {
                    RaiseStatusChanged();
                }
            });

            var pending = await guardian.CheckAndDownloadAsync(progress).ConfigureAwait(false);

            // Nothing to download counts as a successful check that found no update, so the probe
            // and check time are updated.
            if (pending is null)
            {
                lock (_gate)
                {
                    _downloadPhase = DownloadPhase.None;
                    _downloadPercent = 0;
                    _downloadVersion = null;
                    _pendingGuardian = null;
                    _pendingUpdate = null;
                    _lastProbe = UpdateProbeResult.UpToDate;
                    _lastCheckedUtc = DateTime.UtcNow;
                }
                RaiseStatusChanged();
                return UpdateApplyResult.NotAvailable(
                    "no-update", "No update is available to download.", GetStatus());
            }

            // The guardian and update are kept so ApplyUpdateAsync can install this exact package.
            // The probe is marked Available, so LatestVersion shows the downloaded version.
            lock (_gate)
            {
                _pendingGuardian = guardian;
                _pendingUpdate = pending;
                _downloadPhase = DownloadPhase.Downloaded;
                _downloadPercent = 100;
                _downloadVersion = pending.Version;
                _lastProbe = UpdateProbeResult.Available(pending.Version);
                _lastCheckedUtc = DateTime.UtcNow;
            }
            RaiseStatusChanged();
            return UpdateApplyResult.Downloaded(pending.Version, GetStatus());
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "DownloadUpdate failed.");
            // Only the download state is reset; the cached probe and timestamp from before the
            // failure remain.
            lock (_gate)
            {
                _downloadPhase = DownloadPhase.None;
                _downloadPercent = 0;
                _downloadVersion = null;
                _pendingGuardian = null;
                _pendingUpdate = null;
            }
            RaiseStatusChanged();
            return UpdateApplyResult.NotAvailable("error", "Update could not be downloaded.", GetStatus());
        }
    }

    public async Task<UpdateApplyResult> ApplyUpdateAsync()
    {
        if (!SafePackaged())
        {
            return UpdateApplyResult.NotAvailable(
                "not-packaged",
                "Auto-update is not available on this build (no Velopack install).",
                GetStatus());
        }

        try
        {
            UpdateGuardian? pending;
            UpdateInfo? pendingUpdate;
            lock (_gate)
            {
                pending = _pendingGuardian;
                pendingUpdate = _pendingUpdate;
            }
            // A completed download takes priority over a new check-and-apply.
            if (pending is not null && pendingUpdate is not null)
            {
                await pending.ApplyDownloadedAsync(pendingUpdate).ConfigureAwait(false);
                lock (_gate)
                {
                    _lastProbe = UpdateProbeResult.Available(pendingUpdate.Version);
                    _lastCheckedUtc = DateTime.UtcNow;
                }
                RaiseStatusChanged();
                return UpdateApplyResult.Applied(pendingUpdate.Version, Compose(_lastProbe, _lastCheckedUtc));
            }

            // With nothing downloaded, a fresh guardian checks and applies in one step.
            var guardian = _installation.CreateGuardian();
            if (guardian is null)
            {
                return UpdateApplyResult.NotAvailable(
                    "unsupported", "Auto-update is not available on this build.", GetStatus());
            }

            var applied = await guardian.CheckAndApplyAsync().ConfigureAwait(false);
            // A null result means the feed had nothing to apply, which is recorded as an
            // up-to-date check.
            if (applied is null)
            {
                lock (_gate)
                {
                    _lastProbe = UpdateProbeResult.UpToDate;
                    _lastCheckedUtc = DateTime.UtcNow;
                }
                RaiseStatusChanged();
                return UpdateApplyResult.NotAvailable(
                    "no-update", "No update is available to apply.", GetStatus());
            }

            lock (_gate)
            {
                _lastProbe = UpdateProbeResult.Available(applied.Version);
                _lastCheckedUtc = DateTime.UtcNow;
            }
            RaiseStatusChanged();
            return UpdateApplyResult.Applied(applied.Version, Compose(_lastProbe, _lastCheckedUtc));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "ApplyUpdate failed.");
            return UpdateApplyResult.NotAvailable("error", "Update could not be applied.", GetStatus());
        }
    }

    /// <summary>
    /// State precedence: download phase first, then guardian ledger state, then probe. For example,
    /// with phase None and guardian PendingHealthGate, the result is "ready" even when the probe
    /// says up to date. A Reverting guardian is shown as "downloading". LatestVersion falls back to
    /// the downloaded version when the probe has none.
    /// </summary>
    private UpdateStatus Compose(UpdateProbeResult? probe, DateTime? checkedUtc)
    {
        var current = SafeCurrentVersion();
        // The guardian ledger is keyed by the current version read just above.
        var guardian = SafeGuardianState(current);
        var available = probe?.UpdateAvailable ?? false;
        var latest = probe?.LatestVersion;

        DownloadPhase phase;
        int percent;
        string? downloadVersion;
        lock (_gate)
        {
            phase = _downloadPhase;
            percent = _downloadPercent;
            downloadVersion = _downloadVersion;
        }

        var state = phase switch
        {
            DownloadPhase.Downloading => "downloading",
            DownloadPhase.Downloaded => "downloaded",
            _ => guardian switch
            {
                GuardianState.PendingHealthGate => "ready",
                GuardianState.Reverting => "downloading",
                _ => available ? "update-available" : "up-to-date",
            },
        };

        // Downloaded always reports 100, whatever the last progress value was.
        int? downloadPercent = phase switch
        {
            DownloadPhase.Downloading => percent,
            DownloadPhase.Downloaded => 100,
            _ => null,
        };

        return new UpdateStatus
        {
            CurrentVersion = current,
            Packaged = true,
            UpdateAvailable = available,
            LatestVersion = latest ?? downloadVersion,
            State = state,
            DownloadPercent = downloadPercent,
            LastCheckedUtc = checkedUtc,
            GuardianState = guardian,
        };
    }

    /// <summary>
    /// A throwing probe counts as not packaged, so the public methods return unsupported results
    /// instead of failing.
    /// </summary>
    private bool SafePackaged()
    {
        try
        {
            return _installation.Packaged;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Packaged probe threw; treating as not packaged.");
            return false;
        }
    }

    private string SafeCurrentVersion()
    {
        try
        {
            return _installation.CurrentVersion;
        }
        catch
        {
            // Falls back to the build's own version without logging.
            return VersionProvider.Current;
        }
    }

    private GuardianState SafeGuardianState(string version)
    {
        try
        {
            return _installation.GetGuardianState(version);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Reading guardian ledger state failed; defaulting to Idle.");
            // A ledger read failure is logged at debug level only and reported as Idle, so State
            // then depends on the probe.
            return GuardianState.Idle;
        }
    }

    /// <summary>
    /// The handler is read once. With no status given, a snapshot is composed through GetStatus.
    /// Each subscriber is called separately, so one that throws does not stop the others.
    /// </summary>
    private void RaiseStatusChanged(UpdateStatus? status = null)
    {
        var handler = StatusChanged;
        if (handler is null)
        {
            return;
        }

        var effective = status ?? GetStatus();
        foreach (var subscriber in handler.GetInvocationList().Cast<Action<UpdateStatus>>())
        {
            try
            {
                subscriber(effective);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "An update-status observer failed.");
            }
        }
    }

    /// <summary>
    /// Held only in memory, so a new service instance starts at None even if an update was
    /// downloaded earlier.
    /// </summary>
    private enum DownloadPhase
    {
        None,
        Downloading,
        Downloaded,
    }
}
