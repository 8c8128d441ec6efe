namespace Dramenex.Roaming;

/// <summary>Metadata for a stored object.</summary>
public sealed record StorageObjectInfo(
    string Key,
    long? Size = null,
    string? ContentType = null,
    DateTimeOffset? UpdatedAt = null,
    string? Etag = null);

/// <summary>Options when writing an object (content type, extra metadata).</summary>
/// <param name="IfMatchEtag">Expected ETag of the current object, for optimistic concurrency.</param>
public sealed record StoragePutOptions(
    string? ContentType = null,
    IReadOnlyDictionary<string, string>? Metadata = null,
    string? IfMatchEtag = null);

/// <summary>List page result for pagination.</summary>
public sealed record StorageListPage(
    IReadOnlyList<StorageObjectInfo> Items,
    string? NextCursor);

/// <summary>
/// Arguments for generating a time-limited public link (browser download, etc.).
/// </summary>
public sealed record PublicUrlRequest(
    string Key,
    TimeSpan? Ttl = null,
    string? ContentType = null);

/// <summary>Result of generating a public link.</summary>
public sealed record PublicUrlResult(
    Uri Url,
    DateTimeOffset? ExpiresAt = null,
    string? ContentType = null);
