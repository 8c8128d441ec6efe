/*
 * Implements IUpdateInstallation on top of Velopack. It decides whether the app runs from a
 * Velopack install, reports the current version, and builds update feeds and guardians that share
 * one launch ledger. Each member asks the locator factory again instead of caching a locator.
 * Locator and manager failures are logged and turned into false, null or a fallback version. The
 * feed URL comes from the saved update channel each time a manager is built, so a channel change
 * applies from the next manager created.
 */
using Dramenex.PlatformServices.AutoUpdate;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using Velopack.Locators;

namespace Dramenex.PlatformServices.Update;

public sealed class VelopackUpdateInstallation : IUpdateInstallation
{
    private readonly Func<IVelopackLocator?> _locatorFactory;
    private readonly ILaunchLedger _ledger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger _log;
    private readonly Func<string> _productInstallRootFactory;

    public VelopackUpdateInstallation(
        Func<IVelopackLocator?>? locatorFactory = null,
        ILaunchLedger? ledger = null,
        ILoggerFactory? loggerFactory = null,
        ILogger<VelopackUpdateInstallation>? logger = null,
        Func<string>? productInstallRootFactory = null)
    {
        // The default locator returns null instead of throwing, which the members below treat as
        // "not installed".
        _locatorFactory = locatorFactory ?? DefaultLocator;
        // The same ledger is used by every guardian created here and by GetGuardianState, so
        // ledger state written through a guardian is what GetGuardianState reads back.
        _ledger = ledger ?? new JsonLaunchLedger();
        _loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        _log = logger ?? NullLogger<VelopackUpdateInstallation>.Instance;
        // Install root for the portable version lookup: DRAMENEX_INSTALL_DIR when set, else the
        // app base directory.
        _productInstallRootFactory = productInstallRootFactory
            ?? (() => Environment.GetEnvironmentVariable("DRAMENEX_INSTALL_DIR")
                ?? AppContext.BaseDirectory);
    }

    /// <summary>
    /// Packaged requires an installed version, a packages directory and an Update executable path,
    /// all non-empty.
    /// </summary>
    public bool Packaged
    {
        get
        {
            try
            {
                var locator = _locatorFactory();
                if (locator?.CurrentlyInstalledVersion is null)
                {
                    return false;
                }
                return !string.IsNullOrEmpty(locator.PackagesDir)
                    && !string.IsNullOrEmpty(locator.UpdateExePath);
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Velopack locator probe failed; reporting not packaged.");
                return false;
            }
        }
    }

    /// <summary>
    /// Sources are tried in order: Velopack version on a full install, then the portable version
    /// file, then the Velopack version string, then the build version. For example, if a locator
    /// has a version but no PackagesDir, the portable file is checked before that version is used.
    /// </summary>
    public string CurrentVersion
    {
        get
        {
            string? velopackInstalled = null;
            try
            {
                var locator = _locatorFactory();
                var installed = locator?.CurrentlyInstalledVersion;
                if (installed is not null)
                {
                    velopackInstalled = installed.ToString();
                    // This is the same test Packaged uses, so a fully packaged install reports the
                    // Velopack version and skips the portable lookup.
                    if (!string.IsNullOrEmpty(locator!.PackagesDir)
                        && !string.IsNullOrEmpty(locator.UpdateExePath))
                    {
                        return velopackInstalled;
                    }
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Reading Velopack installed version failed; falling back to assembly version.");
            }

            try
            {
                var portable = PortableProductVersion.TryRead(_productInstallRootFactory());
                if (portable is not null)
                {
                    return portable;
                }
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Reading portable product version failed.");
            }

            return velopackInstalled ?? VersionProvider.Current;
        }
    }

    /// <summary>
    /// Returns null whenever no manager can be built; the status service treats that as
    /// unsupported.
    /// </summary>
    public IUpdateFeed? CreateFeed()
    {
        var manager = TryCreateManager();
        return manager is null
            ? null
            : new VelopackUpdateFeed(manager, _loggerFactory.CreateLogger<VelopackUpdateFeed>());
    }

    public UpdateGuardian? CreateGuardian()
    {
        try
        {
            // The locator is fetched separately from the one inside the manager; both are
            // required, and a missing one yields null.
            var locator = _locatorFactory();
            var manager = TryCreateManager();
            if (locator is null || manager is null)
            {
                return null;
            }

            return VelopackGuardianFactory.Create(
                manager,
                locator,
                _ledger,
                loggerFactory: _loggerFactory);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Building the update guardian failed.");
            return null;
        }
    }

    public GuardianState GetGuardianState(string version)
    {
        // An empty version returns Idle without consulting the ledger.
        if (string.IsNullOrEmpty(version))
        {
            return GuardianState.Idle;
        }

        // Ledger exceptions are not caught here; the status service's SafeGuardianState turns them
        // into Idle.
        return _ledger.Get(version).State;
    }

    private UpdateManager? TryCreateManager()
    {
        try
        {
            var locator = _locatorFactory();
            if (locator is null)
            {
                return null;
            }

            // The channel is loaded on every call, so managers built later pick up a changed
            // channel.
            var feedUrl = UpdateChannelStore.VelopackFeedUrl(UpdateChannelStore.Load());
            // macOS gets the rollback-capable manager subclass; other systems get the plain
            // manager. Both receive the same feed URL, default options and locator.
            return OperatingSystem.IsMacOS()
                ? new MacOsRollbackUpdateManager(feedUrl, new UpdateOptions(), locator)
                : new UpdateManager(feedUrl, new UpdateOptions(), locator);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Creating Velopack UpdateManager failed.");
            return null;
        }
    }

    private static IVelopackLocator? DefaultLocator()
    {
        try
        {
            // Any exception from the Velopack locator becomes null here.
            return VelopackLocator.Current;
        }
        catch
        {
            return null;
        }
    }
}
