/*
 * Describes one model file by its id, full path, byte length and SHA-256 string.
 */
namespace Dramenex.LiteRt.Models;

public sealed record LocalLiteRtModelFile(
    string Id,
    string FullPath,
    long ByteLength,
    string Sha256);
