/*
 * Immutable input describing one result artifact by kind, relative path and media type, with its
 * bytes and an optional collector receipt id.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionResultArtifactInput(
    string Kind,
    string RelativePath,
    string MediaType,
    ReadOnlyMemory<byte> Content,
    string? CollectorReceiptId = null);
