using System;
using System.Threading.Tasks;

namespace Dramenex.PlatformServices.Update;

/// <summary>Durable per-version launch record that the update guardian reads and moves.</summary>
public interface ILaunchLedger
{
    VersionLedger RecordLaunch(string version, bool healthy);
    LaunchGateStart BeginAttemptOrClaimRecovery(string version, int crashThreshold);
    bool AbandonAttempt(string version, string attemptId);
    LaunchGateConfirmation ConfirmHealthyAndMaybeCommit(string version, string attemptId, int commitThreshold);
    bool AcceptExternalInstall(string version);
    int InvalidateAttempts(string version);
    VersionLedger Get(string version);
    void SetState(string version, GuardianState state);
    bool TryTransitionState(string version, GuardianState expected, GuardianState next);
    void Blacklist(string version);
    void RemoveFromBlacklist(string version);
    bool IsBlacklisted(string version);
}

/// <summary>Installed packages: the current one, the retained-good rollback target and the bad list.</summary>
public interface IPackageStore
{
    string CurrentVersion { get; }
    string? RetainedGoodVersion { get; }
    string? RetainedGoodPackagePath { get; }
    bool TrySnapshotCurrentGood();
    void EvictPackage(string version);
    void Blacklist(string version);
    bool IsBlacklisted(string version);
}

/// <summary>Switches the active package to a downloaded update or to a retained package.</summary>
public interface IUpdateApplier
{
    Task ApplyAsync(UpdateInfo update);
    Task<bool> ApplyPackageAsync(string retainedGoodPackagePath, string targetVersion);
}

/// <summary>Tells whether the launched product became ready within the time given.</summary>
public interface IHealthProbe
{
    Task<bool> ProbeReadyAsync(TimeSpan timeout);
}

/// <summary>The installation the update status service reports on and builds its feed and guardian from.</summary>
public interface IUpdateInstallation
{
    bool Packaged { get; }
    string CurrentVersion { get; }
    IUpdateFeed? CreateFeed();
    UpdateGuardian? CreateGuardian();
    GuardianState GetGuardianState(string version);
}
