/*
 * Immutable record carrying one artifact's claim ID, kind, relative path, media type and bytes.
 */
using System;

namespace Dramenex.Code.Server;

/// <summary>
/// Record equality compares Content by memory reference and range, not byte values.
/// </summary>
internal sealed record ExecutionNativeArtifactUpload(
    string ClaimId,
    string Kind,
    string RelativePath,
    string MediaType,
    ReadOnlyMemory<byte> Content);
