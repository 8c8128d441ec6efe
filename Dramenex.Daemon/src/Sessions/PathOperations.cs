using System.Text.Json.Serialization;

namespace Dramenex.Daemon.Sessions;

/// <summary>
/// Requests and responses of the path RPCs (createDirectory, deletePath, renamePath, copyPath,
/// statPath). A response carries the resolved path on success and an error code otherwise.
/// </summary>
public sealed record CreateDirectoryRequest(
    [property: JsonPropertyName("parentPath")] string ParentPath,
    [property: JsonPropertyName("name")] string? Name);

/// <summary>
/// The create, delete, rename and copy responses share this three-field shape. Path carries the
/// resolved path on success, and Error carries a code otherwise.
/// </summary>
public sealed record CreateDirectoryResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("error")] string? Error);

/// <summary>
/// A single path names the target. Deleting a directory or a file uses the same request.
/// </summary>
public sealed record DeletePathRequest(
    [property: JsonPropertyName("path")] string Path);

public sealed record DeletePathResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("error")] string? Error);

/// <summary>
/// Both paths are required. The response's Path reports the resolved destination.
/// </summary>
public sealed record RenamePathRequest(
    [property: JsonPropertyName("fromPath")] string FromPath,
    [property: JsonPropertyName("toPath")] string ToPath);

public sealed record RenamePathResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("error")] string? Error);

public sealed record CopyPathRequest(
    [property: JsonPropertyName("fromPath")] string FromPath,
    [property: JsonPropertyName("toPath")] string ToPath);

public sealed record CopyPathResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("path")] string? Path,
    [property: JsonPropertyName("error")] string? Error);

public sealed record StatPathRequest(
    [property: JsonPropertyName("path")] string Path);
