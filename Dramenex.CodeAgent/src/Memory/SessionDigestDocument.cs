using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Memory;

/// <summary>
/// On-disk session digest: the checkpoint metadata and summary for a session, the candidates
/// extracted from it, the fact ids written and the turns it covers.
/// </summary>
public sealed record SessionDigestDocument(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("workspaceId")] string WorkspaceId,
    [property: JsonPropertyName("createdAtMs")] long CreatedAtMs,
    [property: JsonPropertyName("updatedAtMs")] long UpdatedAtMs,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("candidates")] IReadOnlyList<SessionDigestCandidate> Candidates,
    [property: JsonPropertyName("writtenFactIds")] IReadOnlyList<string> WrittenFactIds,
    [property: JsonPropertyName("sourceTurnIds")] IReadOnlyList<string> SourceTurnIds,
    [property: JsonPropertyName("digestedThroughSeq")] long DigestedThroughSeq);

/// <summary>
/// Input slice for the digest agent: a turn and the tool results attached to it.
/// </summary>
public sealed record SessionDigestTurnInput(
    [property: JsonPropertyName("turnId")] string TurnId,
    [property: JsonPropertyName("seq")] long Seq,
    [property: JsonPropertyName("user")] string User,
    [property: JsonPropertyName("assistant")] string Assistant,
    [property: JsonPropertyName("tools")] IReadOnlyList<string>? Tools = null);
