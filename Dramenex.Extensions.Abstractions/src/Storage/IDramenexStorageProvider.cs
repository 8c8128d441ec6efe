/*
 * Declares the storage contract extensions use for keyed media objects and named bundles, plus an
 * optional interface for providers that bind to host-supplied credentials. Object puts take an
 * optional etag, while object deletes require one; object and bundle listings are paged through a
 * nullable cursor.
 */
namespace Dramenex.Extensions.Abstractions.Storage;

/// <summary>
/// Object and bundle storage for extensions.
/// </summary>
public interface IDramenexStorageProvider
{
    Task<StorageDescriptor> DescribeAsync(CancellationToken cancellationToken = default);
    Task<ConfigurationReport> ValidateConfigurationAsync(string configJson, CancellationToken cancellationToken = default);

    // Media objects
    Task<string> PutObjectAsync(string key, Stream content, string? etag, CancellationToken cancellationToken = default);
    Task<Stream> GetObjectAsync(string key, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null cursor requests the first page; later pages pass the cursor carried by the previous
    /// ListPage.
    /// </summary>
    Task<ListPage> ListObjectsAsync(string prefix, string? cursor, CancellationToken cancellationToken = default);
    Task DeleteObjectAsync(string key, string etag, CancellationToken cancellationToken = default);

    // Bundles
    Task<string> PutBundleAsync(string name, Stream content, CancellationToken cancellationToken = default);
    Task<Stream> GetBundleAsync(string name, CancellationToken cancellationToken = default);
    Task<ListPage> ListBundlesAsync(string? cursor, CancellationToken cancellationToken = default);
    Task DeleteBundleAsync(string name, CancellationToken cancellationToken = default);

    // Public URL
    Task<PublicUrl> CreatePublicUrlAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>
/// Optional hook for storage plugins that bind themselves to host-supplied credentials.
/// </summary>
public interface IHostBoundStorageProvider
{
    /// <summary>
    /// This interface is separate from IDramenexStorageProvider, so a provider opts in only by
    /// implementing both.
    /// </summary>
    void BindHost(StorageSecretLease lease, StorageGrant grant);
}
