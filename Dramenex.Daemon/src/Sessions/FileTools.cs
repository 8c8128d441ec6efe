/*
 * Request and response records for reading, writing and listing files; System.Text.Json maps each
 * property to the wire name in its JsonPropertyName attribute, so renaming a C# property leaves
 * the JSON unchanged.
 */
using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

public sealed record ReadFileRequest(
    [property: JsonPropertyName("path")] string Path);

/// <summary>
/// Only Success is required; content, size, time and error default to null, so one record can carry
/// either a result or an error.
/// </summary>
public sealed record ReadFileResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("content")] string? Content = null,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("modifiedAt")] long? ModifiedAt = null,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// ExpectedHash is optional and defaults to null; this record only carries it and does no check
/// itself.
/// </summary>
public sealed record WriteFileRequest(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("expectedHash")] string? ExpectedHash = null);

public sealed record WriteFileResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("hash")] string? Hash = null,
    [property: JsonPropertyName("modifiedAt")] long? ModifiedAt = null,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("error")] string? Error = null);

public sealed record ListDirectoryRequest(
    [property: JsonPropertyName("path")] string Path);

/// <summary>
/// Type is a plain string, and Size and Modified may be left null.
/// </summary>
public sealed record DirectoryEntry(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("size")] long? Size = null,
    [property: JsonPropertyName("modified")] long? Modified = null);

/// <summary>
/// Entries defaults to null, so a response can be built from Success and Error alone.
/// </summary>
public sealed record ListDirectoryResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("entries")] IReadOnlyList<DirectoryEntry>? Entries = null,
    [property: JsonPropertyName("error")] string? Error = null);
