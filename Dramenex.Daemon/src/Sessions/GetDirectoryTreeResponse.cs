/*
 * JSON shapes for a directory-tree reply: a success flag with either a root TreeNode or error
 * text.
 */
namespace Dramenex.Daemon.Sessions;

using System.Text.Json.Serialization;

/// <summary>
/// One tree entry; Children nests further TreeNodes, giving a recursive structure, while Type is a
/// free-form string.
/// </summary>
public sealed record TreeNode(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("size")] long? Size,
    [property: JsonPropertyName("modified")] long? Modified,
    [property: JsonPropertyName("children")] IReadOnlyList<TreeNode>? Children = null);

public sealed record GetDirectoryTreeResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("tree")] TreeNode? Tree = null,
    [property: JsonPropertyName("error")] string? Error = null);
