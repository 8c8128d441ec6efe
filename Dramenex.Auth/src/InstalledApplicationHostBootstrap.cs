using Dramenex.Cell.Db;

namespace Dramenex.Auth;

/// <summary>
/// Development start-up: registers the products found in the suite inventory as installed on this
/// host, so a locally built suite runs without install receipts.
/// </summary>
public static class InstalledApplicationHostBootstrap
{
    /// <summary>
    /// With <paramref name="preferStalePackageSeed"/> rows already on the host keep what they hold
    /// and only missing products are added; without it every present product is written with the
    /// version the inventory reports now.
    /// </summary>
    public static async Task SeedFromInventoryAsync(
        CellDatabaseOptions options,
        string homeDirectory,
        IInstalledPackageDigestLookup? digests,
        CancellationToken cancellationToken = default,
        bool preferStalePackageSeed = false)
    {
        var host = await HostInstanceIdentity.GetOrCreateAsync(homeDirectory, cancellationToken).ConfigureAwait(false);
        var registry = new InstalledApplicationRegistry(options, digests);
        var present = ProductCompositionInventory.DiscoverCompositions(homeDirectory, allowDevelopmentInventory: true)
            .GroupBy(item => item.ApplicationId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.Last().ProductVersion, StringComparer.Ordinal);
        if (preferStalePackageSeed)
        {
            await registry.SeedPresentProductsAsync(host, present, cancellationToken).ConfigureAwait(false);
            return;
        }
        foreach (var (applicationId, version) in present.Where(item => RegisteredApplications.TryGet(item.Key, out _)))
            await registry.UpsertProductAsync(host, applicationId, version, cancellationToken).ConfigureAwait(false);
    }
}
