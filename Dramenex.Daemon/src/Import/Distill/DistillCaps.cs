namespace Dramenex.Daemon.Import.Distill;

/// <summary>
/// Bounds of one distill run: how many sources, messages per source and characters per message
/// are read, and the total input. The extractor's per-fact and per-session limits and the import
/// caps handed to the parsers follow from them.
/// </summary>
public sealed record DistillCaps(
    int MaxSessions,
    int MaxMessagesPerSession,
    int MaxTextCharsPerMessage,
    int MaxTotalInputChars)
{
    public int MaxFacts => MaxMessagesPerSession;

    public int MaxFactChars => MaxTextCharsPerMessage;

    public int MaxTranscriptCharsPerSession => MaxTotalInputChars / Math.Max(1, MaxSessions);

    public ImportCaps ImportCaps => new(
        MaxMessagesPerSession: MaxMessagesPerSession,
        MaxTextChars: MaxTextCharsPerMessage);
}
