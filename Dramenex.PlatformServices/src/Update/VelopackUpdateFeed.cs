using Microsoft.Extensions.Logging;

namespace Dramenex.PlatformServices.Update;

/// <summary>
/// Velopack-backed implementation of <see cref="IUpdateFeed"/>. Thin
/// pass-through to <c>Velopack.UpdateManager.CheckForUpdatesAsync</c>,
/// translating its types into Dramenex's <see cref="UpdateInfo"/> shape.
/// </summary>
public sealed class VelopackUpdateFeed : IUpdateFeed
{
    private readonly Velopack.UpdateManager _manager;
    private readonly ILogger _log;

    /// <summary>
    /// The Velopack update info from the last check. Kept out of the
    /// public surface so callers don't depend on the SDK's types;
    /// <see cref="DownloadAsync(UpdateInfo)"/> uses it.
    /// </summary>
    private Velopack.UpdateInfo? _pending;

    /// <summary>Construct the feed. `manager` is the Velopack
    /// UpdateManager. `logger` is optional; defaults to a no-op logger
    /// so callers without an ILogger wired up can still use this
    /// adapter.</summary>
    public VelopackUpdateFeed(
        Velopack.UpdateManager manager,
        ILogger<VelopackUpdateFeed>? logger = null)
    {
        _manager = manager ?? throw new ArgumentNullException(nameof(manager));
        _log = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<VelopackUpdateFeed>.Instance;
    }

    /// <inheritdoc />
    public async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        var velopackInfo = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        // Overwritten on every check, including with null, so a check that finds nothing also
        // clears an earlier pending update that the applier would otherwise read through Pending.
        _pending = velopackInfo;

        if (_pending is null)
        {
            // Velopack returns null when the feed has nothing newer
            // for this AppId/channel — not an error condition.
            return null;
        }

        // This version string is what VelopackUpdateApplier.ApplyAsync later compares against
        // update.Version, so both sides must use Version.ToString().
        var targetRelease = _pending.TargetFullRelease;
        return new UpdateInfo
        {
            // TargetFullRelease is the release the SDK will install
            // when Apply is called.
            Version = targetRelease.Version.ToString(),
            FullPackagePath = targetRelease.FileName,
        };
    }

    /// <inheritdoc />
    public Task DownloadAsync(UpdateInfo update)
        => DownloadAsync(update, null);

    /// <summary>macOS: take ownership of the currently installed full
    /// package before Velopack deletes old packages.</summary>
    public Task PrepareInstalledPackageAsync()
    {
        if (!OperatingSystem.IsMacOS())
        {
            return Task.CompletedTask;
        }
        // On macOS only the retaining manager may be used. Any other manager throws here rather
        // than letting Velopack delete old packages with no retained copy.
        if (_manager is not MacOsRollbackUpdateManager retaining)
        {
            throw new InvalidOperationException("The Mac update manager must retain the installed package before updating.");
        }
        return retaining.EnsureInstalledPackageAsync();
    }

    /// <inheritdoc />
    public async Task DownloadAsync(UpdateInfo update, IProgress<int>? progress)
    {
        if (_pending is null)
        {
            // Caller called DownloadAsync without first calling
            // CheckForUpdatesAsync. Re-check to populate _pending from
            // the SDK's own state.
            _log.LogWarning("DownloadAsync called with no pending Velopack UpdateInfo; re-checking.");
            _pending = await _manager.CheckForUpdatesAsync().ConfigureAwait(false);
        }

        if (_pending is null)
        {
            // The feed has nothing to download; treat as a no-op.
            return;
        }

        // Translate IProgress<int> into the SDK's Action<int> callback.
        Action<int>? sdkProgress = p => progress?.Report(p);

        await _manager.DownloadUpdatesAsync(
            _pending,
            sdkProgress,
            CancellationToken.None).ConfigureAwait(false);

        // Reported after the SDK returns so listeners always end on 100, whatever the SDK's last
        // callback was.
        progress?.Report(100);
    }

    /// <summary>
    /// The Velopack update info from the last check, for the applier.
    /// </summary>
    internal Velopack.UpdateInfo? Pending => _pending;
}
