/*
 * Immutable record of one component preparation: its digest, cache source, source size, per-phase
 * millisecond timings and the handle it produced.
 */
namespace Dramenex.ExtensionHost;
public sealed record ComponentPreparationResult(
    string ComponentDigest,
    string CacheSource,
    int SourceBytes,
    long ReadMs,
    long CacheLoadMs,
    long CompileMs,
    long TotalMs,
    string PreparationHandle);
