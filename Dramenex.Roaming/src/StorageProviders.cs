/*
 * Declares storage contracts. There is a bundle store keyed by bundle id, and a provider interface
 * that adds an id, a capability set and keyed objects with put options and prefix listing. Paged
 * listing and public URLs are separate optional interfaces, and capability names are plain string
 * constants.
 */
namespace Dramenex.Roaming;

public static class StorageProviderCapabilities
{
    public const string Replication = "replication";
    public const string PublicUrl = "publicUrl";
    public const string Cloud = "cloud";
    public const string HighAvailability = "highAvailability";
}

public interface IReplicationBackend
{
    Task PutAsync(string bundleId, Stream content, CancellationToken ct);
    Task<Stream> GetAsync(string bundleId, CancellationToken ct);
    Task<IReadOnlyList<string>> ListAsync(CancellationToken ct);
    Task DeleteAsync(string bundleId, CancellationToken ct);
}

public interface IStorageProviderBackend : IReplicationBackend
{
    string ProviderId { get; }
    IReadOnlySet<string> Capabilities { get; }

    Task PutObjectAsync(string key, Stream content, StoragePutOptions options, CancellationToken ct);
    Task<Stream> GetObjectAsync(string key, CancellationToken ct);
    Task<IReadOnlyList<StorageObjectInfo>> ListObjectsAsync(string prefix, CancellationToken ct);
    Task DeleteObjectAsync(string key, CancellationToken ct);
}

/// <summary>
/// This interface does not derive from the provider interface, so a backend opts in by also
/// implementing it. The signature allows both prefix and cursor to be null.
/// </summary>
public interface IPagedStorageProviderBackend
{
    Task<StorageListPage> ListObjectsPageAsync(string? prefix, string? cursor, CancellationToken ct);
}

public interface IPublicUrlStorageBackend
{
    Task<PublicUrlResult> CreatePublicUrlAsync(PublicUrlRequest request, CancellationToken ct);
}
