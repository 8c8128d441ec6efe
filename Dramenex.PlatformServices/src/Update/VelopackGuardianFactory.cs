using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Velopack;
using Velopack.Locators;

namespace Dramenex.PlatformServices.Update;

/// <summary>Builds an <see cref="UpdateGuardian"/> from the Velopack-backed feed, store, applier and the daemon probe.</summary>
public static class VelopackGuardianFactory
{
    public static UpdateGuardian Create(UpdateManager manager, IVelopackLocator locator, ILaunchLedger ledger,
        GuardianOptions? options = null, ILoggerFactory? loggerFactory = null)
    {
        loggerFactory ??= NullLoggerFactory.Instance;
        var feed = new VelopackUpdateFeed(manager, loggerFactory.CreateLogger<VelopackUpdateFeed>());
        return new UpdateGuardian(
            feed,
            new VelopackPackageStore(locator, ledger, logger: loggerFactory.CreateLogger<VelopackPackageStore>()),
            new VelopackUpdateApplier(manager, feed, locator, loggerFactory.CreateLogger<VelopackUpdateApplier>()),
            new DaemonHealthProbe(logger: loggerFactory.CreateLogger<DaemonHealthProbe>()),
            ledger,
            options,
            loggerFactory.CreateLogger<UpdateGuardian>());
    }
}
