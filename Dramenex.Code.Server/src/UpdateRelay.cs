/*
 * Immutable records describe a mobile update release for one platform, channel and runtime
 * version, with its assets kept in a dictionary keyed by string.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace Dramenex.Code.Server;

internal sealed record MobileUpdateRelease(string SchemaVersion, string Platform, string Channel,
    string RuntimeVersion, string DesktopVersion,
    string UpdateId, DateTimeOffset CreatedAt, string Manifest,
    string? ExpoSignature, Dictionary<string, MobileUpdateAsset> Assets);

/// <summary>
/// Each asset carries its path, content type, SHA-256 value and size in bytes.
/// </summary>
internal sealed record MobileUpdateAsset(string Path, string ContentType, string Sha256, long SizeBytes);
