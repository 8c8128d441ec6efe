using Dramenex.PlatformServices.Update;
using Velopack.Locators;
using Xunit;

namespace Dramenex.PlatformServices.Tests;

/// <summary>
/// The update check from UpdateStatusService through the Velopack feed: the feed is a temp folder
/// in the shape of stubs/update-feed (one channel folder holding releases.&lt;os&gt;.json), named by
/// DRAMENEX_UPDATE_BASE_URL.
/// </summary>
public sealed class UpdateFeedCheckTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dramenex-feed-").FullName;

    [Fact]
    public async Task Update_check_against_a_local_feed_reports_the_newer_version()
    {
        var channel = Directory.CreateDirectory(Path.Combine(_dir, "feed", "stable")).FullName;
        File.WriteAllText(Path.Combine(channel, "releases.linux.json"), """
            {"Assets":[{"PackageId":"Dramenex","Version":"2.0.0","Type":"Full",
              "FileName":"Dramenex-2.0.0-full.nupkg","SHA1":"00","SHA256":"00","Size":1}]}
            """);
        var packages = Directory.CreateDirectory(Path.Combine(_dir, "packages")).FullName;
        var locator = new TestVelopackLocator("Dramenex", "1.0.0", packages, _dir, _dir,
            Path.Combine(_dir, "Update"), null!, null!, null!, null!);
        Environment.SetEnvironmentVariable("DRAMENEX_UPDATE_BASE_URL", Path.Combine(_dir, "feed"));

        var service = new UpdateStatusService(new VelopackUpdateInstallation(
            () => locator, new JsonLaunchLedger(Path.Combine(_dir, "ledger.json"))));
        var status = await service.CheckForUpdatesAsync();

        Assert.Equal("1.0.0", status.CurrentVersion);
        Assert.True(status.UpdateAvailable);
        Assert.Equal("2.0.0", status.LatestVersion);
        Assert.Equal("update-available", status.State);

        // A later check that fails (the feed answers no release list) keeps the known update.
        File.WriteAllText(Path.Combine(channel, "releases.linux.json"), "not json");
        status = await service.CheckForUpdatesAsync();
        Assert.Equal("update-available", status.State);
        Assert.Equal("2.0.0", status.LatestVersion);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("DRAMENEX_UPDATE_BASE_URL", null);
        Directory.Delete(_dir, recursive: true);
    }
}
