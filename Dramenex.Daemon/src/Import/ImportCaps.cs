/*
 * Per-import size limits, each with a default, such as 5,000 messages per session or 300,000,000
 * source-file bytes.
 */
namespace Dramenex.Daemon.Import;

public sealed record ImportCaps(
    int MaxMessagesPerSession = 5_000,
    int MaxToolResultChars = 64_000,
    int MaxTextChars = 256_000,
    long MaxSourceFileBytes = 300_000_000);
