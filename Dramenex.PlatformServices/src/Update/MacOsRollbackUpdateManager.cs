/*
 * Extends the Velopack update manager so the full package of the running version exists in the
 * local packages directory. EnsureInstalledPackageAsync first uses a cached full asset matching
 * CurrentVersion. If there is none, it fetches the release feed, requires the feed to still list
 * that asset, and downloads it. Either way, the resulting file is checked by
 * MacOsUpdateApply.VerifyInstalledPackage against the app root, id and version.
 */
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Dramenex.PlatformServices.Update;

/// <summary>
/// Keeps the exact installed macOS package available locally as a rollback
/// source, downloading it from the feed when it is not already present.
/// </summary>
public sealed class MacOsRollbackUpdateManager : UpdateManager
{
    public MacOsRollbackUpdateManager(string source, UpdateOptions? options, IVelopackLocator? locator)
        : base(source, options, locator) { }

    public MacOsRollbackUpdateManager(IUpdateSource source, UpdateOptions? options, IVelopackLocator? locator)
        : base(source, options, locator) { }

    public async Task EnsureInstalledPackageAsync()
    {
        if (CurrentVersion is null || AppId is null ||
            Locator.PackagesDir is null || Locator.RootAppDir is null)
            throw new InvalidOperationException("No installed Mac package identity.");
        var versionText = CurrentVersion!.ToString();
        // SingleOrDefault throws if two full packages share the version, so an ambiguous cache is
        // never used silently.
        var local = Locator.GetLocalPackages()
            .SingleOrDefault(asset => asset.Type == VelopackAssetType.Full && asset.Version == CurrentVersion);
        if (local is null)
        {
            var feed = await Source.GetReleaseFeed(Log, AppId!, Channel, Locator.GetOrCreateStagedUserId()).ConfigureAwait(false);
            var asset = feed.Assets.SingleOrDefault(a => a.Type == VelopackAssetType.Full && a.Version == CurrentVersion)
                        ?? throw new InvalidOperationException(
                            "The Mac feed must retain the installed full package for safe rollback.");
            await DownloadUpdatesAsync(new Velopack.UpdateInfo(asset, false)).ConfigureAwait(false);
            local = asset;
        }
        MacOsUpdateApply.VerifyInstalledPackage(Path.Combine(Locator.PackagesDir!, local.FileName),
            Locator.RootAppDir!, AppId!, versionText);
    }
}
