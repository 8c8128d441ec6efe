/*
 * A plain mutable record for one package archive entry. It holds the path, the kind (default
 * "file"), the text content, optional metadata such as mode, mtime, link, digest and bucket, and
 * the sizes.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dramenex.Contracts.Extensions;

public sealed class DramenexExtPackageArchiveEntry
{
    public string Path { get; set; } = "";
    public string Kind { get; set; } = "file";
    public string Content { get; set; } = "";
    public string? Mode { get; set; }
    public string? Mtime { get; set; }
    public string? Link { get; set; }
    public string? Digest { get; set; }
    public string? Bucket { get; set; }
    public int Size { get; set; }
    public int? UncompressedSize { get; set; }
    public bool Executable { get; set; }
}
