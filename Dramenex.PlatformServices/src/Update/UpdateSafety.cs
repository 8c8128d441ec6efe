/*
 * Drives the update lifecycle for one installed product: check the feed, snapshot the current good
 * package, download, apply, then gate each launch of the new version on health until it is
 * committed or rolled back. All per-version state lives in the ledger. Each state change is a
 * compare-and-set via TryTransitionState, and when that fails, the method reports the ledger's
 * current state instead of acting. Callers run CheckAndDownloadAsync, then ApplyDownloadedAsync.
 * On each launch they use either OnLaunchAsync, which probes in-process, or BeginLaunchAsync
 * followed by ConfirmHealthyAsync or AbandonLaunchAsync with the returned attempt id. Both launch
 * paths share RevertAsync for crash-loop rollback.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices.Update;

public sealed record UpdateInfo
{
    public required string Version { get; init; }
    public string? FullPackagePath { get; init; }

    /// <summary>
    /// Only Version appears in formatted output; FullPackagePath is left out.
    /// </summary>
    public override string ToString() => "UpdateInfo(" + Version + ")";
}

/// <summary>
/// Version is the version the outcome describes. After a successful rollback this is the
/// retained-good version, and RevertedFromVersion holds the bad one.
/// </summary>
public sealed record LaunchOutcome
{
    public required GuardianState State { get; init; }
    public required string Version { get; init; }
    public required bool Healthy { get; init; }
    public required bool RelaunchRequested { get; init; }
    public string? AttemptId { get; init; }
    public string? RevertedFromVersion { get; init; }
}

public sealed record GuardianOptions
{
    public static GuardianOptions Default { get; } = new();
    /// <summary>
    /// With the defaults, three consecutive unhealthy launches trigger a revert and two consecutive
    /// healthy launches commit.
    /// </summary>
    public int CrashLoopThreshold { get; init; } = 3;
    public int CommitThreshold { get; init; } = 2;
    public TimeSpan ProbeTimeout { get; init; } = TimeSpan.FromSeconds(30);
}

public sealed class UpdateGuardian
{
    private readonly IUpdateFeed _feed;
    private readonly IPackageStore _packages;
    private readonly IUpdateApplier _applier;
    private readonly IHealthProbe _health;
    private readonly ILaunchLedger _ledger;
    private readonly GuardianOptions _options;
    private readonly ILogger _log;

    public UpdateGuardian(IUpdateFeed feed, IPackageStore packages, IUpdateApplier applier,
        IHealthProbe health, ILaunchLedger ledger, GuardianOptions? options = null, ILogger<UpdateGuardian>? logger = null)
    {
        _feed = feed ?? throw new ArgumentNullException(nameof(feed));
        _packages = packages ?? throw new ArgumentNullException(nameof(packages));
        _applier = applier ?? throw new ArgumentNullException(nameof(applier));
        _health = health ?? throw new ArgumentNullException(nameof(health));
        _ledger = ledger ?? throw new ArgumentNullException(nameof(ledger));
        _options = options ?? GuardianOptions.Default;
        // A null logger is replaced by NullLogger, so logging calls below need no null checks.
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<UpdateGuardian>.Instance;
    }

    /// <summary>
    /// Exceptions from applying propagate to the caller. The ledger has already been reset to Idle
    /// by ApplyDownloadedAsync at that point.
    /// </summary>
    public async Task<UpdateInfo?> CheckAndApplyAsync()
    {
        var update = await CheckAndDownloadAsync().ConfigureAwait(false);
        if (update is null) return null;
        await ApplyDownloadedAsync(update).ConfigureAwait(false);
        return update;
    }

    public async Task<UpdateInfo?> CheckAndDownloadAsync(IProgress<int>? progress = null)
    {
        var update = await _feed.CheckForUpdatesAsync().ConfigureAwait(false);
        if (update is null) return null;

        // A version rolled back earlier is refused if either the package store or the ledger lists
        // it.
        if (IsBlacklisted(update.Version))
        {
            _log.LogWarning("Update {Version} is blacklisted; refusing to apply (honoring prior rollback).", update.Version);
            return null;
        }
        // Only equality is tested, so any feed version that differs from the current one continues
        // to download.
        if (string.Equals(update.Version, _packages.CurrentVersion, StringComparison.Ordinal))
            return null; // nothing newer

        await _feed.PrepareInstalledPackageAsync().ConfigureAwait(false);

        // Snapshot the current known-good package before it can be replaced.
        if (_packages.TrySnapshotCurrentGood())
            _log.LogInformation("Snapshotted retained-good package {Good} before downloading {New}.",
                _packages.RetainedGoodVersion, update.Version);
        else
            _log.LogWarning(
                "No local full package is available to snapshot before downloading {New}; automatic rollback will be unavailable for this update.",
                update.Version);

        // The download goes ahead even when the snapshot failed; only the warning above records
        // that rollback will have nothing to restore.
        await _feed.DownloadAsync(update, progress).ConfigureAwait(false);
        _log.LogInformation("Downloaded {Version}; staged and ready to apply.", update.Version);
        return update;
    }

    public async Task ApplyDownloadedAsync(UpdateInfo update)
    {
        ArgumentNullException.ThrowIfNull(update);
        // Applying is allowed only from Idle. A version that is already pending, committed or
        // reverting throws, and the message reports its current ledger state.
        if (!_ledger.TryTransitionState(update.Version, GuardianState.Idle,
                GuardianState.PendingHealthGate))
            throw new InvalidOperationException(
                $"Update {update.Version} cannot enter the health gate from {_ledger.Get(update.Version).State}.");
        try
        {
            await _applier.ApplyAsync(update).ConfigureAwait(false);
            _log.LogInformation("Applied {Version}; entering PendingHealthGate.", update.Version);
        }
        catch
        {
            // If the apply throws, the version is returned to Idle so a later attempt can pass the
            // gate again, and the exception is rethrown.
            _ledger.TryTransitionState(update.Version, GuardianState.PendingHealthGate,
                GuardianState.Idle);
            throw;
        }
    }

    /// <summary>
    /// Launch path with an in-process probe: each call probes once and records the result in the
    /// ledger. For example, with the defaults, a third consecutive unhealthy launch reaches
    /// ConsecutiveUnhealthy = 3 and reverts, while a second healthy one reaches ConsecutiveHealthy
    /// = 2 and commits.
    /// </summary>
    public async Task<LaunchOutcome> OnLaunchAsync()
    {
        var version = _packages.CurrentVersion;

        // Already committed — nothing to gate.
        if (_ledger.Get(version).State == GuardianState.Committed)
            return new LaunchOutcome { State = GuardianState.Committed, Version = version, Healthy = true, RelaunchRequested = false };

        var healthy = await ProbeAsync().ConfigureAwait(false);
        var record = _ledger.RecordLaunch(version, healthy);
        _log.LogInformation("Launch of {Version}: healthy={Healthy} (streak healthy={H}, unhealthy={U}).",
            version, healthy, record.ConsecutiveHealthy, record.ConsecutiveUnhealthy);

        // The unhealthy threshold is checked before the healthy one, so a revert takes precedence.
        if (record.ConsecutiveUnhealthy >= _options.CrashLoopThreshold)
            return await RevertAsync(version).ConfigureAwait(false);

        if (record.ConsecutiveHealthy >= _options.CommitThreshold)
        {
            // Commits only if the record is still pending. When another caller has already moved
            // it, the outcome reports that state, and Healthy is true only if the state is
            // Committed.
            if (!_ledger.TryTransitionState(version, GuardianState.PendingHealthGate,
                    GuardianState.Committed))
            {
                var current = _ledger.Get(version);
                return new LaunchOutcome
                {
                    State = current.State,
                    Version = version,
                    Healthy = current.State == GuardianState.Committed,
                    RelaunchRequested = false,
                };
            }
            _log.LogInformation("Committed {Version} after {Count} healthy launches.", version, record.ConsecutiveHealthy);
            return new LaunchOutcome { State = GuardianState.Committed, Version = version, Healthy = true, RelaunchRequested = false };
        }

        // A pending-to-pending transition acts as a check that the record is still
        // PendingHealthGate. If it has moved on, the outcome reports the new state.
        if (!_ledger.TryTransitionState(version, GuardianState.PendingHealthGate,
                GuardianState.PendingHealthGate))
        {
            var current = _ledger.Get(version);
            return new LaunchOutcome
            {
                State = current.State,
                Version = version,
                Healthy = false,
                RelaunchRequested = false,
            };
        }

        return new LaunchOutcome { State = GuardianState.PendingHealthGate, Version = version, Healthy = healthy, RelaunchRequested = false };
    }

    /// <summary>
    /// First half of the two-phase launch path. It runs no probe and, when gating, returns an
    /// AttemptId that the caller later passes to ConfirmHealthyAsync or AbandonLaunchAsync. The
    /// checks run in order: explicit external install, Committed, Reverting or Reverted, Idle, and
    /// finally the attempt gate.
    /// </summary>
    public async Task<LaunchOutcome> BeginLaunchAsync()
    {
        var version = _packages.CurrentVersion;
        if (_ledger.AcceptExternalInstall(version))
        {
            _log.LogInformation("Accepted explicit external Setup/Repair for {Version}; cleared stale guardian recovery state.", version);
            return new LaunchOutcome
            {
                State = GuardianState.Committed,
                Version = version,
                Healthy = true,
                RelaunchRequested = false,
            };
        }

        var current = _ledger.Get(version);
        if (current.State == GuardianState.Committed)
            return new LaunchOutcome
            {
                State = GuardianState.Committed,
                Version = version,
                Healthy = true,
                RelaunchRequested = false,
            };

        if (current.State is GuardianState.Reverting or GuardianState.Reverted)
        {
            // Outstanding attempts for a reverting or reverted version are invalidated, and no new
            // attempt id is issued.
            _ledger.InvalidateAttempts(version);
            return new LaunchOutcome
            {
                State = current.State,
                Version = version,
                Healthy = false,
                RelaunchRequested = false,
            };
        }

        // An idle version was installed outside the guardian; commit it and
        // do not manufacture failures from rollback/recovery records that
        // existed before this version was accepted.
        if (current.State == GuardianState.Idle)
        {
            _ledger.InvalidateAttempts(version);
            // The version comes off the ledger blacklist before it is committed, because it was
            // accepted as installed.
            _ledger.RemoveFromBlacklist(version);
            if (!_ledger.TryTransitionState(version, GuardianState.Idle,
                    GuardianState.Committed))
            {
                var reconciled = _ledger.Get(version);
                return new LaunchOutcome
                {
                    State = reconciled.State,
                    Version = version,
                    Healthy = reconciled.State == GuardianState.Committed,
                    RelaunchRequested = false,
                };
            }
            _log.LogInformation("Committed externally installed {Version}; no guardian-owned retained-good snapshot exists.", version);
            return new LaunchOutcome
            {
                State = GuardianState.Committed,
                Version = version,
                Healthy = true,
                RelaunchRequested = false,
            };
        }

        // A single ledger call either starts a new attempt or, once the unhealthy streak reaches
        // CrashLoopThreshold, claims recovery ownership for this caller.
        var gate = _ledger.BeginAttemptOrClaimRecovery(
            version, _options.CrashLoopThreshold);
        var record = gate.Record;
        _log.LogInformation("Begin launch of {Version} (streak healthy={H}, unhealthy={U}).", version, record.ConsecutiveHealthy, record.ConsecutiveUnhealthy);

        // Recovery is already owned here, so RevertAsync skips its own pending-to-Reverting claim.
        if (gate.Disposition == LaunchGateDisposition.RecoveryClaimed)
            return await RevertAsync(version, recoveryAlreadyClaimed: true).ConfigureAwait(false);
        if (gate.Disposition == LaunchGateDisposition.Terminal)
            return new LaunchOutcome
            {
                State = record.State,
                Version = version,
                Healthy = record.State == GuardianState.Committed,
                RelaunchRequested = false,
            };

        // Healthy stays false until ConfirmHealthyAsync reports success for this AttemptId.
        return new LaunchOutcome
        {
            State = GuardianState.PendingHealthGate,
            Version = version,
            Healthy = false,
            RelaunchRequested = false,
            AttemptId = gate.AttemptId,
        };
    }

    /// <summary>
    /// The attempt is matched against the current version, and the commit decision against
    /// CommitThreshold is made inside the single ledger call. The method runs synchronously and
    /// returns a completed task.
    /// </summary>
    public Task ConfirmHealthyAsync(string attemptId)
    {
        var version = _packages.CurrentVersion;
        var confirmation = _ledger.ConfirmHealthyAndMaybeCommit(
            version, attemptId, _options.CommitThreshold);
        if (!confirmation.Confirmed)
        {
            _log.LogWarning(
                "Ignored stale launch confirmation for {Version} attempt {AttemptId}.",
                version, attemptId);
            return Task.CompletedTask;
        }
        var record = confirmation.Record;
        _log.LogInformation("Confirmed healthy launch of {Version} (consecutive healthy={H}).", version, record.ConsecutiveHealthy);
        if (record.State == GuardianState.Committed)
        {
            _log.LogInformation(
                "Committed {Version} after {Count} healthy launches.",
                version, record.ConsecutiveHealthy);
        }
        return Task.CompletedTask;
    }

    public Task AbandonLaunchAsync(string? attemptId)
    {
        var version = _packages.CurrentVersion;
        // A null or unknown attempt id just makes the ledger return false, and nothing is logged.
        if (_ledger.AbandonAttempt(version, attemptId))
            _log.LogWarning("Abandoned launch attempt of {Version} without changing health streaks.", version);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rolls back a crash-looping version to the retained-good package. It claims ownership,
    /// invalidates attempts, blacklists and evicts the bad version, then hands the good package to
    /// the applier. Every exit returns an outcome rather than throwing.
    /// </summary>
    private async Task<LaunchOutcome> RevertAsync(string badVersion, string? attemptId = null,
        bool recoveryAlreadyClaimed = false)
    {
        _log.LogWarning("{Version} crash-looped ({N} consecutive unhealthy launches); reverting.",
            badVersion, _options.CrashLoopThreshold);

        // One authority may execute recovery. Whoever loses the durable
        // Pending→Reverting ownership race reports the durable state
        // rather than independently rolling back.
        if (!recoveryAlreadyClaimed && !_ledger.TryTransitionState(badVersion,
                GuardianState.PendingHealthGate, GuardianState.Reverting))
        {
            // The caller that loses the claim still abandons its own attempt, so that attempt does
            // not stay open.
            if (!string.IsNullOrEmpty(attemptId))
                _ledger.AbandonAttempt(badVersion, attemptId);
            var current = _ledger.Get(badVersion);
            return new LaunchOutcome
            {
                State = current.State,
                Version = badVersion,
                Healthy = false,
                RelaunchRequested = false,
            };
        }

        try
        {
            if (!string.IsNullOrEmpty(attemptId))
                _ledger.AbandonAttempt(badVersion, attemptId);
            _ledger.InvalidateAttempts(badVersion);

            var retainedPath = _packages.RetainedGoodPackagePath;
            var goodVersion = _packages.RetainedGoodVersion;
            // Without a distinct retained-good package, the bad version is marked Reverted and
            // nothing is applied. The ordinal equality check stops a version from rolling back
            // onto itself.
            if (string.IsNullOrEmpty(retainedPath) || string.IsNullOrEmpty(goodVersion) ||
                string.Equals(goodVersion, badVersion, StringComparison.Ordinal))
            {
                _log.LogError(
                    "No distinct retained-good package exists for {Version}; refusing a self-rollback loop.",
                    badVersion);
                _ledger.SetState(badVersion, GuardianState.Reverted);
                return new LaunchOutcome
                {
                    State = GuardianState.Reverted,
                    Version = badVersion,
                    Healthy = false,
                    RelaunchRequested = false,
                };
            }

            // The bad version is blacklisted in both stores before the apply, so later checks in
            // CheckAndDownloadAsync refuse it.
            _packages.EvictPackage(badVersion);
            _packages.Blacklist(badVersion);
            _ledger.Blacklist(badVersion);

            // A false result means the applier did not accept the hand-off. The bad version ends
            // as Reverted, and no relaunch is requested.
            if (!await _applier.ApplyPackageAsync(retainedPath, goodVersion).ConfigureAwait(false))
            {
                _ledger.SetState(badVersion, GuardianState.Reverted);
                _log.LogError(
                    "Rollback apply for {Bad} to {Good} could not be handed to the detached apply authority.",
                    badVersion, goodVersion);
                return new LaunchOutcome
                {
                    State = GuardianState.Reverted,
                    Version = badVersion,
                    Healthy = false,
                    RelaunchRequested = false,
                    RevertedFromVersion = badVersion,
                };
            }
            _log.LogWarning("Rollback {Bad} → {Good} handed to the detached apply authority; relaunch requested.", badVersion, goodVersion);
            // The good version's attempts and blacklist entry are cleared, so it starts gating
            // with no leftover records.
            _ledger.InvalidateAttempts(goodVersion);
            _ledger.RemoveFromBlacklist(goodVersion);

            // The bad version's ledger record is left in Reverting here, while the outcome
            // describes the good version that the relaunch should start.
            return new LaunchOutcome
            {
                State = GuardianState.Reverting,
                Version = goodVersion,
                Healthy = false,
                RelaunchRequested = true,
                RevertedFromVersion = badVersion,
            };
        }
        catch (Exception ex)
        {
            // Never leave the recovery record permanently owned after a
            // failed recovery.
            try { _ledger.TryTransitionState(badVersion, GuardianState.Reverting,
                GuardianState.Reverted); } catch { }
            // The caller gets a Reverted outcome instead of the exception, and no relaunch is
            // requested.
            _log.LogError(ex, "Rollback recovery for {Version} failed after it was claimed.", badVersion);
            return new LaunchOutcome
            {
                State = GuardianState.Reverted,
                Version = badVersion,
                Healthy = false,
                RelaunchRequested = false,
                RevertedFromVersion = badVersion,
            };
        }
    }

    private async Task<bool> ProbeAsync()
    {
        try
        {
            // A probe that throws counts as one unhealthy launch in the streak instead of escaping
            // OnLaunchAsync.
            return await _health.ProbeReadyAsync(_options.ProbeTimeout).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Health probe threw; treating launch as unhealthy.");
            return false;
        }
    }

    /// <summary>
    /// A version listed in either the package store or the ledger counts as blacklisted.
    /// </summary>
    private bool IsBlacklisted(string version) =>
        _packages.IsBlacklisted(version) || _ledger.IsBlacklisted(version);
}
