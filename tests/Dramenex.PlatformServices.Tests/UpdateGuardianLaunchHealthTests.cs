using Dramenex.PlatformServices.Update;
using Xunit;

namespace Dramenex.PlatformServices.Tests;

/// <summary>
/// UpdateGuardian's launch-health gate over a real JsonLaunchLedger file; feed, package store,
/// applier and health probe are test doubles.
/// </summary>
public sealed class UpdateGuardianLaunchHealthTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dramenex-ledger-").FullName;
    private string LedgerPath => Path.Combine(_dir, "launch-ledger.json");
    /// <summary>
    /// 1.0.0 is the installed version before any update is applied.
    /// </summary>
    private readonly Packages _packages = new() { CurrentVersion = "1.0.0" };
    private readonly Applier _applier;
    private readonly Probe _probe = new();

    public UpdateGuardianLaunchHealthTests() => _applier = new Applier(_packages);

    /// <summary>
    /// A fresh guardian and ledger per call stand in for separate launches. State survives only
    /// through the ledger file.
    /// </summary>
    private UpdateGuardian Guardian() =>
        new(new Feed(), _packages, _applier, _probe, new JsonLaunchLedger(LedgerPath));

    /// <summary>
    /// Reads a new ledger instance so the assertion sees what is on disk, not cached state.
    /// </summary>
    private GuardianState StateOnDisk(string version) => new JsonLaunchLedger(LedgerPath).Get(version).State;

    [Fact]
    public async Task Applied_update_is_pending_until_two_confirmed_launches_commit_it()
    {
        await Guardian().ApplyDownloadedAsync(new UpdateInfo { Version = "2.0.0" });
        Assert.Equal("2.0.0", _packages.CurrentVersion);
        Assert.Equal(GuardianState.PendingHealthGate, StateOnDisk("2.0.0"));

        // The first launch after applying is still gated: it is not healthy and it gets an attempt
        // id to confirm.
        var first = await Guardian().BeginLaunchAsync();
        Assert.Equal(GuardianState.PendingHealthGate, first.State);
        Assert.False(first.Healthy);
        await Guardian().ConfirmHealthyAsync(first.AttemptId!);
        // One confirmed launch is not enough to commit.
        Assert.Equal(GuardianState.PendingHealthGate, StateOnDisk("2.0.0"));

        var second = await Guardian().BeginLaunchAsync();
        // The second consecutive confirmation commits 2.0.0.
        await Guardian().ConfirmHealthyAsync(second.AttemptId!);
        Assert.Equal(GuardianState.Committed, StateOnDisk("2.0.0"));

        var third = await Guardian().BeginLaunchAsync();
        Assert.Equal(GuardianState.Committed, third.State);
        Assert.True(third.Healthy);
        // Once committed, launches are healthy with no attempt to confirm.
        Assert.Null(third.AttemptId);
    }

    [Fact]
    public async Task A_stale_confirmation_is_ignored_and_an_update_cannot_enter_the_gate_twice()
    {
        var guardian = Guardian();
        await guardian.ApplyDownloadedAsync(new UpdateInfo { Version = "2.0.0" });
        // An unknown attempt id leaves the healthy count at 0.
        await guardian.ConfirmHealthyAsync("not-an-attempt");
        Assert.Equal(0, new JsonLaunchLedger(LedgerPath).Get("2.0.0").ConsecutiveHealthy);
        // Applying a version that is already in the health gate throws.
        await Assert.ThrowsAsync<InvalidOperationException>(
            () => guardian.ApplyDownloadedAsync(new UpdateInfo { Version = "2.0.0" }));
    }

    [Fact]
    public async Task Unhealthy_launches_revert_to_the_retained_good_package()
    {
        _packages.RetainedGoodVersion = "1.0.0";
        _packages.RetainedGoodPackagePath = Path.Combine(_dir, "app-1.0.0-full.nupkg");
        await Guardian().ApplyDownloadedAsync(new UpdateInfo { Version = "2.0.0" });
        // From here every probe fails, so each OnLaunchAsync records an unhealthy launch.
        _probe.Healthy = false;

        Assert.Equal(GuardianState.PendingHealthGate, (await Guardian().OnLaunchAsync()).State);
        Assert.Equal(GuardianState.PendingHealthGate, (await Guardian().OnLaunchAsync()).State);
        // The first two unhealthy launches stay pending. The third triggers the revert.
        var outcome = await Guardian().OnLaunchAsync();

        Assert.Equal(GuardianState.Reverting, outcome.State);
        Assert.True(outcome.RelaunchRequested);
        Assert.Equal("1.0.0", outcome.Version);
        Assert.Equal("2.0.0", outcome.RevertedFromVersion);
        // Rollback goes to the retained path and version set at the top of this test.
        Assert.Equal((_packages.RetainedGoodPackagePath, "1.0.0"), _applier.RolledBackTo);
        Assert.Equal(GuardianState.Reverting, StateOnDisk("2.0.0"));
        // The ledger's own blacklist is checked. The Packages blacklist is a separate in-memory
        // set.
        Assert.True(new JsonLaunchLedger(LedgerPath).IsBlacklisted("2.0.0"));
        Assert.Contains("2.0.0", _packages.Evicted);
    }

    [Fact]
    public async Task Without_a_distinct_retained_package_the_bad_version_ends_reverted_without_rollback()
    {
        // RetainedGoodVersion stays null and TrySnapshotCurrentGood returns false, so there is
        // nothing to roll back to.
        await Guardian().ApplyDownloadedAsync(new UpdateInfo { Version = "2.0.0" });
        _probe.Healthy = false;
        for (var i = 0; i < 2; i++) await Guardian().OnLaunchAsync();

        var outcome = await Guardian().OnLaunchAsync();

        Assert.Equal(GuardianState.Reverted, outcome.State);
        Assert.False(outcome.RelaunchRequested);
        Assert.Null(_applier.RolledBackTo);
        Assert.Equal(GuardianState.Reverted, StateOnDisk("2.0.0"));
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private sealed class Feed : IUpdateFeed
    {
        public Task<UpdateInfo?> CheckForUpdatesAsync() => Task.FromResult<UpdateInfo?>(null);
        public Task DownloadAsync(UpdateInfo update) => Task.CompletedTask;
    }

    private sealed class Packages : IPackageStore
    {
        public required string CurrentVersion { get; set; }
        public string? RetainedGoodVersion { get; set; }
        public string? RetainedGoodPackagePath { get; set; }
        public List<string> Evicted { get; } = [];
        private readonly HashSet<string> _blacklist = [];
        /// <summary>
        /// Never snapshots, so retained values come only from what a test assigns.
        /// </summary>
        public bool TrySnapshotCurrentGood() => false;
        public void EvictPackage(string version) => Evicted.Add(version);
        public void Blacklist(string version) => _blacklist.Add(version);
        public bool IsBlacklisted(string version) => _blacklist.Contains(version);
    }

    private sealed class Applier(Packages packages) : IUpdateApplier
    {
        public (string Path, string Version)? RolledBackTo { get; private set; }

        public Task ApplyAsync(UpdateInfo update)
        {
            // Applying only moves CurrentVersion, which is what the first test checks after
            // ApplyDownloadedAsync.
            packages.CurrentVersion = update.Version;
            return Task.CompletedTask;
        }

        public Task<bool> ApplyPackageAsync(string retainedGoodPackagePath, string targetVersion)
        {
            RolledBackTo = (retainedGoodPackagePath, targetVersion);
            // Rollback always reports success and records its target for assertions.
            return Task.FromResult(true);
        }
    }

    private sealed class Probe : IHealthProbe
    {
        public bool Healthy { get; set; } = true;
        /// <summary>
        /// The timeout is ignored. The result is whatever Healthy holds at call time.
        /// </summary>
        public Task<bool> ProbeReadyAsync(TimeSpan timeout) => Task.FromResult(Healthy);
    }
}
