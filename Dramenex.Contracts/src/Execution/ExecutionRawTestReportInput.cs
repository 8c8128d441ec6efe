/*
 * Immutable input holding a raw test report's format, relative path and bytes, plus an optional
 * collector receipt id that defaults to null.
 */
namespace Dramenex.Contracts.Execution;

public sealed record ExecutionRawTestReportInput(
    string Format,
    string RelativePath,
    ReadOnlyMemory<byte> Content,
    string? CollectorReceiptId = null);
