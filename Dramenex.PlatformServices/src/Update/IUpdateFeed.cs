/*
 * A check yields update info or null for the download methods; by default preparation does nothing
 * and the progress overload forwards without reporting progress.
 */
using System;
using System.Threading.Tasks;

namespace Dramenex.PlatformServices.Update;

/// <summary>Application-supplied release feed and exact package preparation.</summary>
public interface IUpdateFeed
{
    Task<UpdateInfo?> CheckForUpdatesAsync();
    Task DownloadAsync(UpdateInfo update);

    Task PrepareInstalledPackageAsync() => Task.CompletedTask;

    Task DownloadAsync(UpdateInfo update, IProgress<int> progress) => DownloadAsync(update);
}
