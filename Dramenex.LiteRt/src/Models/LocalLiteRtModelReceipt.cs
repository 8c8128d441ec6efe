/*
 * Records one model file check: schema version, id, size, hash, check time and last-write ticks.
 */
namespace Dramenex.LiteRt.Models;

public sealed record LocalLiteRtModelReceipt(
    int SchemaVersion,
    string ModelId,
    long ByteLength,
    string Sha256,
    DateTimeOffset VerifiedAtUtc,
    long LastWriteTimeUtcTicks);
