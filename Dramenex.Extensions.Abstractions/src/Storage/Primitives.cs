/*
 * Immutable records that carry data about a storage backend, stored objects, one page of a listing
 * with an optional cursor, and a public URL.
 */
using System.Collections.Generic;

namespace Dramenex.Extensions.Abstractions.Storage;

public sealed record StorageDescriptor(
    string Id,
    string Name,
    string Version,
    IReadOnlyList<string> Capabilities);

public sealed record ObjectMeta(
    string Key,
    string Prefix,
    string ContentType,
    ulong Size,
    string Etag,
    ulong? UpdatedAt);

public sealed record ListPage(
    IReadOnlyList<ObjectMeta> Items,
    string? NextCursor);

/// <summary>
/// ExpiresAt is null unless the caller passes a value.
/// </summary>
public sealed record PublicUrl(string Url, ulong? ExpiresAt = null);
