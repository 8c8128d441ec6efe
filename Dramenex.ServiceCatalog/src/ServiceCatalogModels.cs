/*
 * Positional records with value equality: a snapshot holds catalog URL, root directory, two
 * timestamps and manifest entries.
 */
namespace Dramenex.ServiceCatalog;

public sealed record HostedCatalogManifest(string Id, string ManifestPath);
public sealed record HostedCatalogSnapshot(string CatalogUrl, string RootDirectory, DateTimeOffset FetchedAtUtc, DateTimeOffset FreshUntilUtc, IReadOnlyList<HostedCatalogManifest> Entries);
