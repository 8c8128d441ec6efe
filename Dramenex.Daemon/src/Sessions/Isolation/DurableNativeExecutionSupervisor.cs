/*
 * Declares the result shapes for native execution: output chunks grouped into a page with a resume
 * cursor, an attachment pairing a record with a page, and start acceptance with its cleanup pin.
 */
using Dramenex.Contracts.Execution;

namespace Dramenex.Daemon.Sessions.Isolation;

public sealed record DurableNativeExecutionOutputChunk(
    string Stream,
    int Sequence,
    string Text,
    bool Truncated);

public sealed record DurableNativeExecutionOutputPage(
    IReadOnlyList<DurableNativeExecutionOutputChunk> Chunks,
    int NextCursor,
    bool Truncated,
    bool Complete);

public sealed record DurableNativeExecutionAttachment(
    DurableNativeExecutionRecord Record,
    DurableNativeExecutionOutputPage Output);

public sealed record DurableNativeExecutionStartIntentResult(
    bool Accepted,
    ExecutionNativeAtStartCleanupPin AtStartCleanupPin);
