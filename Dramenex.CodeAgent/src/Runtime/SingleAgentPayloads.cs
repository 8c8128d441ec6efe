using System.Text.Json.Serialization;

namespace Dramenex.CodeAgent.Runtime;

// Payloads the single-agent runtime serializes through SingleAgentRuntimeJsonContext for the
// session's compaction view and activity log.

/// <summary>One compaction pass: the summary text and how much history it replaced.</summary>
public sealed record CodeAgentCompactionSummary(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("replacedMessageCount")] int ReplacedMessageCount,
    [property: JsonPropertyName("tokensBefore")] int TokensBefore,
    [property: JsonPropertyName("tokensAfter")] int TokensAfter);

/// <summary>One message of the compacted history as the model sees it.</summary>
public sealed record CodeAgentCompactionProjectionEntry(
    [property: JsonPropertyName("index")] int Index,
    [property: JsonPropertyName("role")] string Role,
    [property: JsonPropertyName("excluded")] bool Excluded,
    [property: JsonPropertyName("summary")] string? Summary = null);

public sealed record CompactionProjectionChangedPayload(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("summary")] CodeAgentCompactionSummary Summary,
    [property: JsonPropertyName("entries")] IReadOnlyList<CodeAgentCompactionProjectionEntry> Entries);

public sealed record CompactionProjectionSnapshotPayload(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("entries")] IReadOnlyList<CodeAgentCompactionProjectionEntry> Entries);

/// <summary>One line of the agent's activity log.</summary>
public sealed record CodeAgentActivityRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("at")] DateTimeOffset At,
    [property: JsonPropertyName("turnId")] string? TurnId = null);

public sealed record CodeAgentActivityRecordAddedPayload(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("record")] CodeAgentActivityRecord Record);

public sealed record CodeAgentActivityLogSnapshotPayload(
    [property: JsonPropertyName("sessionId")] string SessionId,
    [property: JsonPropertyName("records")] IReadOnlyList<CodeAgentActivityRecord> Records);
