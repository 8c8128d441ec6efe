using Dramenex.Daemon.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace Dramenex.Daemon.Tests;

public class DaemonCoreTests
{
    [Fact]
    public async Task WithBackgroundServices_HostedServicesResolveAndTheContainerDisposes()
    {
        var home = Directory.CreateTempSubdirectory("dramenex-core-").FullName;
        try
        {
            var services = new ServiceCollection().AddLogging();
            services.AddSingleton<IHostApplicationLifetime>(new Lifetime());
            // true turns on background services, unlike the tests that pass false.
            services.AddDramenexDaemonCore(new ConfigurationBuilder().Build(), null, true, homeDir: home);
            // The provider is disposed inside the test, so any failure while disposing the
            // registered services fails the test.
            await using (var provider = services.BuildServiceProvider())
            {
                // Services are matched by type name only.
                var hosted = provider.GetServices<IHostedService>().Select(service => service.GetType().Name).ToList();
                Assert.Contains("InstalledWasmContributionHostedService", hosted);
                Assert.Contains("BackgroundCommandService", hosted);
            }
        }
        finally
        {
            Directory.Delete(home, recursive: true);
        }
    }

    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => CancellationToken.None;
        public CancellationToken ApplicationStopping => CancellationToken.None;
        public CancellationToken ApplicationStopped => CancellationToken.None;
        public void StopApplication() { }
    }
}
