using System.Security.Cryptography;
using System.Text;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// Distills a session's turns into a digest draft without a model: each new turn's answer becomes
/// one proposed session fact, the summary lists the turns, and the previous digest's candidates,
/// written facts and covered turns are carried on.
/// </summary>
public sealed class SessionDigester
{
    private const int MaxCandidateChars = 500;
    private const int MaxSummaryLines = 50;

    public SessionDigestDocument Digest(
        string sessionId,
        string workspaceId,
        long through,
        IReadOnlyList<SessionDigestTurnInput> turns,
        SessionDigestDocument? previous)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        ArgumentException.ThrowIfNullOrWhiteSpace(workspaceId);
        ArgumentNullException.ThrowIfNull(turns);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var digested = previous?.DigestedThroughSeq ?? 0;
        // Only turns after the previous watermark and up to the requested seq are new.
        var fresh = turns.Where(t => t.Seq > digested && t.Seq <= through).OrderBy(t => t.Seq).ToArray();

        var candidates = previous?.Candidates.ToList() ?? [];
        var sourceTurnIds = previous?.SourceTurnIds.ToList() ?? [];
        var summary = new List<string>();
        if (!string.IsNullOrWhiteSpace(previous?.Summary))
            summary.AddRange(previous.Summary.Split('\n'));
        foreach (var turn in fresh)
        {
            if (!sourceTurnIds.Contains(turn.TurnId, StringComparer.Ordinal))
                sourceTurnIds.Add(turn.TurnId);
            summary.Add("- " + OneLine(turn.User, 120) + " -> " + OneLine(turn.Assistant, 200));
            var text = OneLine(turn.Assistant, MaxCandidateChars);
            if (text.Length == 0)
                continue;
            var id = CandidateId(sessionId, turn.TurnId);
            if (candidates.Any(c => string.Equals(c.Id, id, StringComparison.Ordinal)))
                continue;
            candidates.Add(new SessionDigestCandidate
            {
                Id = id,
                Text = text,
                EntityType = SessionDigestEntityTypes.SessionFact,
                Status = SessionDigestCandidateStatuses.Proposed,
            });
        }

        return new SessionDigestDocument(
            sessionId,
            workspaceId,
            previous?.CreatedAtMs ?? now,
            now,
            SessionDigestStatuses.Draft,
            string.Join('\n', summary.TakeLast(MaxSummaryLines)),
            candidates,
            previous?.WrittenFactIds ?? [],
            sourceTurnIds,
            Math.Max(digested, through));
    }

    /// <summary>
    /// The project run log (newest first) as digest turns, oldest first with seqs from 1. The log
    /// carries no session, so every run of the project counts for the session.
    /// </summary>
    public static IReadOnlyList<SessionDigestTurnInput> FromProjectRuns(IReadOnlyList<ProjectMemoryRun> runs, string sessionId)
    {
        ArgumentNullException.ThrowIfNull(runs);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        return runs.OrderBy(r => r.CreatedAt)
            .Select((r, i) => new SessionDigestTurnInput(r.TurnId, i + 1, r.User, r.Assistant, r.Tools))
            .ToArray();
    }

    private static string CandidateId(string sessionId, string turnId) =>
        "sdc_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sessionId + "\n" + turnId)))[..24];

    private static string OneLine(string? text, int max)
    {
        var line = string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= max ? line : line[..max];
    }
}
